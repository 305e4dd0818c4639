using System;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Provides a synchronous Progress since Microsoft decided to deal with asynchronous progress updates.
    /// </summary>
    public class SynchronousProgress<T> : IProgress<T>
    {
        private readonly Action<T> reportAction; // The action to be executed after being reported
        /// <summary>
        /// Generates the synchronous progress object.
        /// <param name="action">Action to be executed on progress reported.</param>
        /// </summary>
        public SynchronousProgress(Action<T> action)
        {
            reportAction = action;
        }
        /// <summary>
        /// Reports the progress using the action provided at construction.
        /// </summary>
        /// <param name="value">Value of the progress report.</param>
        public void Report(T value)
        {
            // Runs the action on the caller's thread before Report returns, unlike Progress<T>,
            // which posts to a captured synchronization context; a null action makes reporting a
            // no-op.
            reportAction?.Invoke(value);
        }
    }
}
