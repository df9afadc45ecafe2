/*
 * A contract that turns a path string into a workflow Activity.
 */
using System.Activities;

namespace UiPath.Core.Workflow
{
    public interface IWorkflowReader
    {
        Activity Load(string path);
    }
}
