/*
 * Extension methods on an MVVM Light messenger that deliver sync, entity-change and import
 * messages on the WPF UI thread. Sync and import messages always go through a blocking
 * Dispatcher.Invoke. Entity updates are sent directly when the caller is already on the dispatcher
 * thread and are marshalled otherwise. Entity messages use the entity name as the messenger token,
 * so only recipients registered with that token receive them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Paprika.Data;
using Paprika.Misc;

namespace Paprika.Utils
{
    public static class MessengerUtil
    {
        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the message has been sent on the UI
        /// thread.
        /// </summary>
        public static void SendSyncMessage(this IMessenger messenger, SyncState state, bool userInitiated, System.Exception error)
        {
            Application.Current.Dispatcher.Invoke(() => {
                messenger.Send(new SyncMessage(state, userInitiated, error));
            });
        }

        public static void SendEntityUpdated(this IMessenger messenger, string entityName, ChangeSource source = ChangeSource.UI, object dispatchingSource = null)
        {
            // The cast makes the call resolve to the single-entity overload, so recipients get a
            // one-element list holding null rather than a null list.
            SendEntityUpdated(messenger, entityName, (ISyncItemBase)null, ChangeType.Refresh, source, dispatchingSource);
        }

        public static void SendEntityUpdated(this IMessenger messenger, string entityName, ISyncItemBase entity, ChangeType type, ChangeSource source = ChangeSource.UI, object dispatchingSource = null)
        {
            SendEntityUpdated(messenger, entityName, new List<object>() { entity }, type, source, dispatchingSource);
        }

        public static void SendEntityUpdated(this IMessenger messenger, string entityName, List<object> entities, ChangeType type, ChangeSource source = ChangeSource.UI, object dispatchingSource = null)
        {
            // Sending directly on the UI thread skips the dispatcher. Both paths finish sending
            // before the method returns.
            if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
            {
                messenger.Send(new EntityUpdatedMessage(entityName, entities, type, source, dispatchingSource), entityName);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => {
                    messenger.Send(new EntityUpdatedMessage(entityName, entities, type, source, dispatchingSource), entityName);
                });
            }
        }

        public static void SendImportStarted(this IMessenger messenger)
        {
            Application.Current.Dispatcher.Invoke(() => {
                messenger.Send(new ImportMessage(ImportStatus.ImportStarted));
            });
        }

        public static void SendImportFinished(this IMessenger messenger)
        {
            Application.Current.Dispatcher.Invoke(() => {
                messenger.Send(new ImportMessage(ImportStatus.ImportFinished));
            });
        }
    }
}
