using System;
using System.Collections.Specialized;
using Paprika.Properties;

namespace Paprika.Data {
    /// <summary>
    /// An ingredient the user keeps at home. Ingredient is the parser's lower-case name.
    /// </summary>
    public class PantryItem : ISyncItemBase {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Status { get; set; }
        public string Ingredient { get; set; }
        public string Aisle { get; set; }

        public void Initialize() {
            Uid = Guid.NewGuid().ToString();
            Status = ItemSyncStatus.MODIFIED;
        }

        /// <summary>
        /// The keys PaprikaSyncService reads when it pulls the pantry.
        /// </summary>
        public OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid },
                { "aisle", Aisle },
                { "ingredient", Ingredient },
                { "deleted", Status == ItemSyncStatus.DELETED }
            };
        }

        /// <summary>
        /// A user's delete: logged in, the item is marked for the next sync to push; otherwise it
        /// is removed at once.
        /// </summary>
        public void DeleteObject() {
            if (IsLoggedIn()) {
                Status = ItemSyncStatus.DELETED;
            } else {
                DeleteObjectFromSync();
            }
        }

        /// <summary>
        /// Removes the item from MainContext; the caller saves.
        /// </summary>
        public void DeleteObjectFromSync() {
            PaprikaContext.MainContext.PantryItems.Remove(this);
        }

        public bool IsLoggedIn() {
            return !String.IsNullOrEmpty(Settings.Default.AccountEmail);
        }
    }
}
