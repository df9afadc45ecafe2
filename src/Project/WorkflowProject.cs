using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UiPath.Project
{
    /// <summary>
    /// A workflow project: its folder and what its project.json says.
    /// </summary>
    public class WorkflowProject
    {
        public string Name { get; set; }

        [JsonProperty("main")]
        public string MainWorkflow { get; set; } = "Main.xaml";

        [JsonIgnore]
        public string ProjectDirectory { get; private set; }

        public Version ProjectVersion { get; set; } = new Version(1, 0);

        /// <summary>
        /// Names, or patterns with * and ?, of activities, variables and arguments whose data is
        /// left out of tracking.
        /// </summary>
        public List<string> ExcludedData { get; set; } = new List<string>();

        /// <summary>
        /// Activity package names with their versions.
        /// </summary>
        public Dictionary<string, string> Dependencies { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Without JSON, the project is named after its folder and keeps the defaults.
        /// </summary>
        public WorkflowProject(string directory, string json)
        {
            ProjectDirectory = directory;
            Name = Path.GetFileName(directory);
            if (json != null)
                JsonConvert.PopulateObject(json, this);
        }
    }

    public static class ProjectManager
    {
        public const string ProjectFileName = "project.json";

        /// <summary>
        /// Reads the project.json in the directory; null when there is none.
        /// </summary>
        public static WorkflowProject GetProject(string directory)
        {
            var projectFile = Path.Combine(directory, ProjectFileName);
            return File.Exists(projectFile) ? new WorkflowProject(directory, File.ReadAllText(projectFile)) : null;
        }
    }
}
