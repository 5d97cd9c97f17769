using System;
using System.Collections.Specialized;
using Paprika.Properties;

namespace Paprika.Data {
    /// <summary>
    /// One entry of a menu: a recipe, or a note when Recipe is null.
    /// </summary>
    public class MenuItem : ISyncItemBase {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
        public int OrderFlag { get; set; }

        public virtual Menu Menu { get; set; }
        public virtual Recipe Recipe { get; set; }

        public void Initialize() {
            Uid = Guid.NewGuid().ToString();
            Status = ItemSyncStatus.MODIFIED;
        }

        /// <summary>
        /// The menu's item list shows each item by this text.
        /// </summary>
        public override string ToString() {
            return Name;
        }

        /// <summary>
        /// The keys PaprikaSyncService reads when it pulls menu items; menu and recipe go by
        /// their uids.
        /// </summary>
        public OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid },
                { "name", Name },
                { "order_flag", OrderFlag },
                { "recipe_uid", Recipe != null ? Recipe.Uid : null },
                { "menu_uid", Menu != null ? Menu.Uid : null },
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
            PaprikaContext.MainContext.MenuItems.Remove(this);
        }

        public bool IsLoggedIn() {
            return !String.IsNullOrEmpty(Settings.Default.AccountEmail);
        }
    }
}
