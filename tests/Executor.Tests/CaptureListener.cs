/*
 * Collects every trace message into one static queue that all instances share and nothing clears,
 * so lines from earlier tests stay; WaitFor polls a condition for up to 20 seconds, and LineWith
 * returns the first line containing the text, or null.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Executor.Tests
{
    /// <summary>
    /// Keeps every line written to the trace sources it listens to.
    /// </summary>
    public class CaptureListener : TraceListener
    {
        public static ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public override void Write(string message) => Lines.Enqueue(message);

        public override void WriteLine(string message) => Lines.Enqueue(message);

        public static bool WaitFor(Func<bool> condition)
        {
            return SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(20));
        }

        public static string LineWith(string text) => Lines.FirstOrDefault(line => line.Contains(text));
    }
}
