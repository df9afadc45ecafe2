namespace UiPath.Executor.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// A strongly-typed resource class for looking up the strings of Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("UiPath.Executor.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string DefaultExecutorEndpointName => ResourceManager.GetString("DefaultExecutorEndpointName", Culture);

        internal static string DefaultServiceName => ResourceManager.GetString("DefaultServiceName", Culture);

        internal static string InvalidProjectPackage => ResourceManager.GetString("InvalidProjectPackage", Culture);

        internal static string ProcessRole => ResourceManager.GetString("ProcessRole", Culture);

        internal static string ExecutorRole => ResourceManager.GetString("ExecutorRole", Culture);
    }
}
