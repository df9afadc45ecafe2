using System;
using System.Activities;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;

namespace UiPath.Models
{
    /// <summary>
    /// The job that the host hands to an executor.
    /// </summary>
    [DataContract]
    public class JobModel
    {
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Guid.Empty unless the job was started by another job.
        /// </summary>
        [DataMember]
        public Guid ParentId { get; set; }

        [DataMember]
        public string ProjectName { get; set; }

        [DataMember]
        public string RobotName { get; set; }

        [DataMember]
        public bool Debug { get; set; }

        /// <summary>
        /// The workflow's input arguments as a JSON object; null or empty when there are none.
        /// </summary>
        [DataMember]
        public string InputArguments { get; set; }

        [DataMember]
        public WorkflowFileInfo WorkflowFile { get; set; }

        [DataMember]
        public LogLevel LogLevel { get; set; }

        /// <summary>
        /// True for a file of the job's installed package: the workflow file is neither a bare XAML
        /// nor a project.json, and the file lies in the package's folder.
        /// </summary>
        public bool Installed(string path)
        {
            if (WorkflowFile == null || WorkflowFile.IsXaml || WorkflowFile.IsJson)
                return false;

            var folder = Path.GetFullPath(WorkflowFile.Directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }
    }

    [DataContract]
    public class WorkflowFileInfo
    {
        [DataMember]
        public string FullPath { get; set; }

        [DataMember]
        public Version PackageVersion { get; set; }

        public string Directory => Path.GetDirectoryName(FullPath);

        public string FileName => Path.GetFileName(FullPath);

        public bool IsXaml => string.Equals(Path.GetExtension(FullPath), ".xaml", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A project.json, whose project names the main workflow.
        /// </summary>
        public bool IsJson => string.Equals(FileName, "project.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The levels match SourceLevels, so a level is also the filter for a trace listener.
    /// </summary>
    public enum LogLevel
    {
        Off = SourceLevels.Off,
        Critical = SourceLevels.Critical,
        Error = SourceLevels.Error,
        Warning = SourceLevels.Warning,
        Information = SourceLevels.Information,
        Verbose = SourceLevels.Verbose
    }

    /// <summary>
    /// The result of a job, sent to the host as JSON.
    /// </summary>
    public class InvokeCompletedArgs
    {
        public ActivityInstanceState State { get; set; }
        public Exception Error { get; set; }
        public string WorkflowFile { get; set; }
        public IDictionary<string, object> Output { get; set; }
        public Guid Token { get; set; }
        public string ProcessName { get; set; }
        public string FaultedActivityId { get; set; }
        public string FaultedWorkflowFile { get; set; }
    }
}
