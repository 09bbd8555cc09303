using System;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// A task identified by a Guid that signals when it is done
    /// </summary>
    public interface ITask
    {
        Guid Guid { get; }

        /// <summary>
        /// Raised once the task has finished or has been ended.
        /// </summary>
        event EventHandler Done;
    }
}
