/*
 * Wraps a caller-supplied function that has the shape of the platform dispatcher's RunAsync, so
 * code can queue work at a priority without holding a CoreDispatcher. The constructor is internal,
 * so code outside the assembly builds one through the factory.
 */
using System;
using Windows.Foundation;
using Windows.UI.Core;

namespace ThreadUtils.Dispatcher
{
    /// <summary>
    /// Runs work through the function that the platform's dispatcher was wrapped in.
    /// </summary>
    public sealed class PortableUIDispatcher
    {
        private readonly Func<CoreDispatcherPriority, DispatchedHandler, IAsyncAction> runAsync;

        internal PortableUIDispatcher(Func<CoreDispatcherPriority, DispatchedHandler, IAsyncAction> runAsync)
        {
            this.runAsync = runAsync;
        }

        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler handler)
        {
            // Passes both arguments straight through and returns whatever action the wrapped
            // function returns; a null function throws here, not at construction.
            return runAsync(priority, handler);
        }
    }

    public static class PortableUIDispatcherFactory
    {
        public static PortableUIDispatcher CreateCustomDispatcher(Func<CoreDispatcherPriority, DispatchedHandler, IAsyncAction> runAsync)
        {
            return new PortableUIDispatcher(runAsync);
        }
    }
}
