// Stand-in for the Windows Runtime's async action (Windows.Foundation.IAsyncAction and the Task
// conversions of System.WindowsRuntimeSystemExtensions) and for the dispatcher types of
// Windows.UI.Core. Part of the plain Windows Phone platform stand-in.
using System.Threading.Tasks;

namespace Windows.Foundation
{
    /// <summary>
    /// An action that runs in the background; AsTask waits on it.
    /// </summary>
    public interface IAsyncAction
    {
        Task Task { get; }
    }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority
    {
        Idle = -2,
        Low = -1,
        Normal = 0,
        High = 1
    }

    public delegate void DispatchedHandler();
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        private sealed class TaskAction : global::Windows.Foundation.IAsyncAction
        {
            public Task Task { get; set; }
        }

        public static global::Windows.Foundation.IAsyncAction AsAsyncAction(this Task task)
        {
            return new TaskAction { Task = task };
        }

        public static Task AsTask(this global::Windows.Foundation.IAsyncAction action)
        {
            return action.Task;
        }
    }
}
