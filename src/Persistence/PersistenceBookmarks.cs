/*
 * Tracks bookmarks registered during a run, writes their names into the workflow's persisted state
 * and, when that state is loaded again, resumes each saved name as a bookmark on the running
 * instance. The runtime hands over the instance proxy through SetInstance, asks for values through
 * CollectValues when saving and gives them back through PublishValues when loading. Resumption
 * uses that proxy, so SetInstance must run before values are published. Registered bookmarks'
 * serialized resume triggers can also be read out for the host.
 */
using System;
using System.Activities;
using System.Activities.Hosting;
using System.Activities.Persistence;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.DurableInstancing;
using System.Xml.Linq;
using UiPath.Activities.Contracts.Persistence;
using UiPath.Executor.Core.Properties;
using UiPath.Shared;

namespace UiPath.Executor.Persistence
{
    /// <inherits>PersistenceParticipant</inherits>
    /// <summary>
    /// Provides functionality for persisting bookmarks between resume commands
    /// </summary>
    public class PersistenceBookmarks : PersistenceParticipant, IPersistenceBookmarks, IWorkflowInstanceExtension
    {
        private readonly List<PersistenceBookmark> _bookmarks = new List<PersistenceBookmark>();
        private const string PersistenceNamespace = "urn:schemas-uipath-com:UiPath.Executor.Persistence/1.0";

        /// <summary>
        /// Namespaced key under which the bookmark names sit in the instance data, kept apart from
        /// other participants' entries.
        /// </summary>
        private XName KeyName => XName.Get(nameof(PersistenceBookmarks), PersistenceNamespace);

        /// <summary>
        /// Set by the runtime through SetInstance and used by ResumeBookmark; it is null until
        /// then.
        /// </summary>
        private WorkflowInstanceProxy _proxy;

        public void RegisterBookmark(PersistenceBookmark bookmark)
        {
            // Names must be unique; a duplicate throws and leaves the list unchanged.
            if (_bookmarks.Any(info => info.Name == bookmark.Name))
            {
                throw new InvalidOperationException(string.Format(Resources.BookmarkAlreadyRegistered, bookmark.Name));
            }

            _bookmarks.Add(bookmark);
        }

        public IReadOnlyCollection<string> GetSerializedTriggers()
        {
            // Bookmarks without a trigger are skipped, and ToArray takes a snapshot, so later
            // registrations do not change the returned collection.
            var serializedTriggers = _bookmarks.Select(b => b.SerializedResumeTrigger).Where(t => t != null);
            return serializedTriggers.ToArray();
        }

        protected override void CollectValues(out IDictionary<XName, object> readWriteValues,
            out IDictionary<XName, object> writeOnlyValues)
        {
            readWriteValues = new Dictionary<XName, object>();
            // Only the names are persisted, as a List of string wrapped in an InstanceValue;
            // PublishValues casts the value back to IList of string, so both sides must keep this
            // shape.
            readWriteValues.Add(KeyName,
                new InstanceValue(_bookmarks.Select(bi => bi.Name).ToList()));
            // No write-only values are contributed.
            writeOnlyValues = null;
        }

        protected override void PublishValues(IDictionary<XName, object> readWriteValues)
        {
            base.PublishValues(readWriteValues);

            foreach (var item in readWriteValues)
            {
                // The dictionary also carries other participants' values; only the entry under
                // this class's key is handled.
                if (!item.Key.Equals(KeyName))
                {
                    continue;
                }

                // Each saved name is resumed, but the names are not added back to _bookmarks, so a
                // later save persists only bookmarks registered again after the load.
                foreach (var bookmark in (IList<string>) ((InstanceValue) item.Value).Value)
                {
                    ResumeBookmark(bookmark);
                }
            }
        }

        private void ResumeBookmark(string bookmark)
        {
            // Resumption is asynchronous and passes no value to the bookmark; the outcome is only
            // checked in the callback.
            _proxy.BeginResumeBookmark(new Bookmark(bookmark), null, ar =>
            {
                try
                {
                    var result = _proxy.EndResumeBookmark(ar);
                    // Any result other than Success, such as a name with no matching bookmark, is
                    // turned into an exception so it reaches the trace below.
                    if (result != BookmarkResumptionResult.Success)
                    {
                        throw new Exception(string.Format(Resources.Executor_ResumeBookmarkError, bookmark, result));
                    }
                }
                catch (Exception e)
                {
                    // Failures are traced and swallowed, so one failed resumption does not stop
                    // the others or the load.
                    e.Trace();
                }
            }, null);
        }

        #region IWorkflowInstanceExtension members

        void IWorkflowInstanceExtension.SetInstance(WorkflowInstanceProxy proxy)
        {
            _proxy = proxy;
        }

        IEnumerable<object> IWorkflowInstanceExtension.GetAdditionalExtensions()
        {
            return Enumerable.Empty<object>();
        }

        #endregion
    }
}
