using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Paprika.Properties;

namespace Paprika.Data {
    /// <summary>
    /// A named set of recipes and notes that can be added to the meal planner at once.
    /// </summary>
    public class Menu : ISyncItemBase {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public int OrderFlag { get; set; }

        public virtual ICollection<MenuItem> MenuItems { get; set; }

        public Menu() {
            MenuItems = new HashSet<MenuItem>();
        }

        public void Initialize() {
            Uid = Guid.NewGuid().ToString();
            Status = ItemSyncStatus.MODIFIED;
        }

        /// <summary>
        /// The menus list shows each menu by this text.
        /// </summary>
        public override string ToString() {
            return Name;
        }

        /// <summary>
        /// The keys PaprikaSyncService reads when it pulls menus.
        /// </summary>
        public OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid },
                { "name", Name },
                { "order_flag", OrderFlag },
                { "notes", Notes },
                { "deleted", Status == ItemSyncStatus.DELETED }
            };
        }

        /// <summary>
        /// A user's delete: logged in, the menu is marked for the next sync to push; otherwise it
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
        /// Removes the menu from MainContext; the caller saves.
        /// </summary>
        public void DeleteObjectFromSync() {
            PaprikaContext.MainContext.Menus.Remove(this);
        }

        public bool IsLoggedIn() {
            return !String.IsNullOrEmpty(Settings.Default.AccountEmail);
        }
    }
}
