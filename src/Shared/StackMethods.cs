using System.Collections.Generic;

namespace UiPath.Shared
{
    public static class StackMethods
    {
        /// <summary>
        /// Pops the top item, or gives the default value when the stack is empty.
        /// </summary>
        public static T TryPop<T>(Stack<T> stack)
        {
            return stack.Count > 0 ? stack.Pop() : default(T);
        }
    }

    /// <summary>
    /// The executor's process exit codes.
    /// </summary>
    public enum ExecutionExitCode
    {
        Success = 0,
        SystemError = 1
    }

    /// <summary>
    /// The trace sources that the configuration names.
    /// </summary>
    public static class TraceSourceNames
    {
        public const string WorkflowDefault = "WorkflowDefault";
        public const string WorkflowUser = "WorkflowUser";
        public const string ConsoleOutput = "ConsoleOutput";
    }
}
