/*
 * Message reporting a sync state, whether the user started the sync, and any error, all set at
 * construction.
 */
using System;

namespace Paprika.Misc
{
    public class SyncMessage
    {
        public bool UserInitiated
        {
            get;
            set;
        }

        public Exception Error
        {
            get;
            set;
        }

        public SyncState State
        {
            get;
            set;
        }

        public SyncMessage(SyncState state, bool userInitiated, Exception error)
        {
            State = state;
            UserInitiated = userInitiated;
            Error = error;
        }
    }
}
