using System;
using System.Collections.Specialized;
using Paprika.Properties;

namespace Paprika.Data {
    /// <summary>
    /// A page the user keeps in the browser's bookmark list, ordered by OrderFlag.
    /// </summary>
    public class Bookmark : ISyncItemBase {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Status { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public int OrderFlag { get; set; }

        public void Initialize() {
            Uid = Guid.NewGuid().ToString();
            Status = ItemSyncStatus.MODIFIED;
        }

        /// <summary>
        /// The keys PaprikaSyncService reads when it pulls bookmarks.
        /// </summary>
        public OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid },
                { "title", Title },
                { "url", Url },
                { "order_flag", OrderFlag },
                { "deleted", Status == ItemSyncStatus.DELETED }
            };
        }

        /// <summary>
        /// A user's delete: logged in, the bookmark is marked for the next sync to push;
        /// otherwise it is removed at once.
        /// </summary>
        public void DeleteObject() {
            if (IsLoggedIn()) {
                Status = ItemSyncStatus.DELETED;
            } else {
                DeleteObjectFromSync();
            }
        }

        /// <summary>
        /// Removes the bookmark from MainContext; the caller saves.
        /// </summary>
        public void DeleteObjectFromSync() {
            PaprikaContext.MainContext.Bookmarks.Remove(this);
        }

        public bool IsLoggedIn() {
            return !String.IsNullOrEmpty(Settings.Default.AccountEmail);
        }
    }
}
