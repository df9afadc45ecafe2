using System;

namespace UiPath.Core
{
    public static class Setup
    {
        /// <summary>
        /// The program's folder, where the native libraries that activities load lie.
        /// </summary>
        public static string NativeLibrariesFolder => AppDomain.CurrentDomain.BaseDirectory;
    }
}
