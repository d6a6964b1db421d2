/*
 * Event data holding one boolean result, set once at construction and read-only to subscribers.
 */
using System;

namespace MELMELIN.Events
{
    /// <summary>
    /// SetDenominationRouteFinished event
    /// </summary>
    public class SetDenominationRouteFinishedArgs : EventArgs
    {
        public bool Result { get; private set; }

        /// <summary>
        /// Internal, so only this assembly can create these arguments.
        /// </summary>
        internal SetDenominationRouteFinishedArgs(bool result)
        {
            Result = result;
        }
    }
}
