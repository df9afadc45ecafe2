/*
 * Changes the display resolution of the console session through the Win32 display-settings API.
 * SetResolution returns early when nothing is requested or when the process is not in the active
 * console session. Otherwise it builds a DEVMODE that flags only the requested fields, calls
 * ChangeDisplaySettings up to ten times one second apart, and traces the outcome.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using UiPath.Robot.Api.Shared;

namespace UiPath.Executor
{
    public static class ResolutionUtils
    {
        [DllImport(dllName: "Kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// A zero or negative argument leaves that setting as it is, because its DEVMODE field is
        /// neither set nor flagged.
        /// </summary>
        public static void SetResolution(int preferredWidth, int preferredHeight, int preferredDepth)
        {
            if (preferredWidth == 0 && preferredHeight == 0 && preferredDepth == 0)
            {
                return;
            }

            var currentSessionId = EnvironmentUtils.CurrentSessionId;
            var activeConsoleSessionId = WTSGetActiveConsoleSessionId();
            Trace.TraceInformation($"currentSessionId={currentSessionId}; activeConsoleSessionId={activeConsoleSessionId};");
            // The session this process runs in must match the physical console session; other
            // sessions are logged and skipped.
            if (currentSessionId != activeConsoleSessionId)
            {
                Trace.TraceInformation($"Resolution can be changed only on console session.");
                return;
            }

            // dmSize must hold the structure's size so the API knows which DEVMODE layout it is
            // reading.
            var devMode = new DEVMODE { dmSize = (ushort)Marshal.SizeOf(new DEVMODE()) };

            // For example, 1920, 1080, 0 flags width and height only, so the colour depth is not
            // changed.
            if (preferredWidth > 0)
            {
                devMode.dmPelsWidth = (uint)preferredWidth;
                devMode.dmFields |= DEVMODE.DM.PELSWIDTH;
            }

            if (preferredHeight > 0)
            {
                devMode.dmPelsHeight = (uint)preferredHeight;
                devMode.dmFields |= DEVMODE.DM.PELSHEIGHT;
            }

            if (preferredDepth > 0)
            {
                devMode.dmBitsPerPel = (uint)preferredDepth;
                devMode.dmFields |= DEVMODE.DM.BITSPERPEL;
            }

            var repeat = 0;
            const int retries = 10;
            const int dispChangeFailed = -1;

            // sometimes there is a new windows logon session that has not finished initializing
            // and the Desktop session would not be prepared => function will fail
            // workaround: try again after a second
            var result = -1;
            while (repeat < retries)
            {
                // Flags 0 applies the mode dynamically without saving it to the registry.
                result = Win32DisplaySettingsWrapper.ChangeDisplaySettings(ref devMode, 0u);
                repeat++;
                // Only the generic failure code is retried; any other code ends the loop at once.
                // A sleep also follows the tenth failure, so this can wait about ten seconds.
                if (result == dispChangeFailed)
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    break;
                }
            }

            var actionDescription = $"SetResolution({preferredWidth}x{preferredHeight}x{preferredDepth}):";
            // repeat counts calls made, so success on the first call logs 1.
            var actionResult = $"by executing {repeat} retries: {result}";
            Trace.TraceInformation($"{actionDescription} Result {actionResult}");
            if (result != (int)DisplayChangeSettingsResult.DISP_CHANGE_SUCCESSFUL)
            {
                Trace.TraceError($"{actionDescription} Error updating screen resolution {actionResult}");
            }
        }
    }

    /// <summary>
    /// Bit values for the ChangeDisplaySettings flags argument, which may be combined;
    /// SetResolution passes none of them.
    /// </summary>
    public enum ChangeDisplaySettingsFlag
    {
        CDS_UPDATEREGISTRY = 0x00000001,
        CDS_TEST = 0x00000002,
        CDS_FULLSCREEN = 0x00000004,
        CDS_GLOBAL = 0x00000008,
        CDS_SET_PRIMARY = 0x00000010,
        CDS_RESET = 0x40000000,
        CDS_SETRECT = 0x20000000,
        CDS_NORESET = 0x10000000,
    }
}
