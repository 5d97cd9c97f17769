using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Paprika.Properties;
using Paprika.Utils;

namespace Paprika.Data {
    /// <summary>
    /// A meal in the planner: a recipe or a note on a date, in one of the day's slots.
    /// </summary>
    public class Meal : ISyncItemBase {
        /// <summary>
        /// The clipboard format of copied meals, which holds their uids.
        /// </summary>
        public const string ClipboardKey = "PaprikaMeals";

        public int Id { get; set; }
        public string Uid { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
        public DateTime? Date { get; set; }
        public MealType Type { get; set; }
        public int OrderFlag { get; set; }

        public virtual Recipe Recipe { get; set; }

        /// <summary>
        /// The slot's name as the meal dialog lists it.
        /// </summary>
        public string TypeString {
            get {
                switch (Type) {
                    case MealType.BREAKFAST: return "Breakfast";
                    case MealType.LUNCH: return "Lunch";
                    case MealType.DINNER: return "Dinner";
                    default: return "Snack";
                }
            }
        }

        public string MealName {
            get {
                return Name;
            }
        }

        public static string CommaSeparatedMealNames(IEnumerable<Meal> meals) {
            return String.Join(", ", meals.Select(m => m.Name));
        }

        public void Initialize() {
            Uid = Guid.NewGuid().ToString();
            Status = ItemSyncStatus.MODIFIED;
        }

        /// <summary>
        /// The keys PaprikaSyncService reads when it pulls meals; the recipe goes by its uid.
        /// </summary>
        public OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid },
                { "name", Name },
                { "order_flag", OrderFlag },
                { "type", (int)Type },
                { "date", Date.HasValue ? DateUtil.ToString(Date.Value) : null },
                { "recipe_uid", Recipe != null ? Recipe.Uid : null },
                { "deleted", Status == ItemSyncStatus.DELETED }
            };
        }

        /// <summary>
        /// A user's delete: logged in, the meal is marked for the next sync to push; otherwise it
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
        /// Removes the meal from MainContext; the caller saves.
        /// </summary>
        public void DeleteObjectFromSync() {
            PaprikaContext.MainContext.Meals.Remove(this);
        }

        public bool IsLoggedIn() {
            return !String.IsNullOrEmpty(Settings.Default.AccountEmail);
        }
    }
}
