using System.Collections.Generic;
using UiPath.Models.Logging;

namespace UiPath.Executor.Logging
{
    /// <summary>
    /// Adds the current activity to log entries while one is set.
    /// </summary>
    public class ActivityInfoProvider : IExtraInformationProvider
    {
        public ActivityInfo ActivityInfo { get; set; }

        public IDictionary<string, object> GetExtraInformation()
        {
            var information = new Dictionary<string, object>();
            if (ActivityInfo != null)
                information["activityInfo"] = ActivityInfo;
            return information;
        }
    }
}
