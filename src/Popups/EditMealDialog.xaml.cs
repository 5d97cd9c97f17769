/*
 * Lets the user add or edit one planned meal built from a recipe or a free-text note, or add every
 * item of a menu as separate meals. The caller sets Kind, and optionally Meal, Recipe, Menu or
 * Date, before the window loads; WindowLoaded fills the controls from them. The choose buttons
 * switch this one window between the edit grid and embedded chooser panels through UpdateView, and
 * each chooser's completion handler copies the pick back and re-enables Save. SaveClicked writes
 * to Context, saves, stores the chosen meal type in settings, broadcasts a "meals" update and
 * closes with DialogResult true.
 */
using Paprika.Base;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Utils;
using System;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace Paprika.Popups
{
    public partial class EditMealDialog : BaseWindow
    {
        public Recipe Recipe { get; set; }
        public Meal Meal { get; set; }
        public Menu Menu { get; set; }
        public DateTime? Date { get; set; }
        /// <summary>
        /// Kind decides which first field is shown and which save path runs, so it has to be set
        /// before the window loads.
        /// </summary>
        public MealKind Kind { get; set; }

        public EditMealDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Runs first so the label and visible input match Kind before any values are filled
            // in.
            UpdateFirstField();

            // An existing Meal takes precedence over a preset Recipe, which takes precedence over
            // a preset Date; a Date alone only preselects the calendar.
            if (Meal != null)
            {
                calendar.SelectedDate = Meal.Date;
                // The combo index is treated as the MealType value, and SaveClicked casts it back
                // the same way, so the combo's item order must follow the enum.
                typeComboBox.SelectedIndex = (int)Meal.Type;

                if (Meal.Recipe != null)
                {
                    // Copying the meal's recipe into Recipe lets Save keep it when the user does
                    // not choose a new one.
                    Recipe = Meal.Recipe;
                    recipeButton.Content = Meal.Recipe.Name;
                }
                else
                {
                    // A meal without a recipe keeps its note text as its Name.
                    noteTextBox.Text = Meal.Name;
                }
            }
            else if (Recipe != null)
            {
                recipeButton.Content = Recipe.Name;
            }
            else if (Date != null)
            {
                calendar.SelectedDate = Date.Value;
            }

            if (Meal == null)
            {
                Title = "Add Meal";
                editMealBox.Header = "Add Meal";
            }
            else
            {
                Title = "Edit Meal";
                editMealBox.Header = "Edit Meal";
            }

            // For the Note kind the Save button's enabled state is left untouched here.
            if (Kind == MealKind.Recipe)
            {
                saveButton.IsEnabled = Recipe != null;
            }
            else if (Kind == MealKind.Menu)
            {
                saveButton.IsEnabled = Menu != null;
            }

            if (Kind == MealKind.Note)
            {
                noteTextBox.Focus();
            }
        }

        private void ChooseRecipeClicked(object sender, RoutedEventArgs e)
        {
            // Hands the current selection to the chooser so it can start from it.
            chooseMealRecipeDialog.Recipe = Recipe;
            UpdateView(View.ChooseRecipe);
        }

        private void ChooseMenuClicked(object sender, RoutedEventArgs e)
        {
            chooseMealMenuDialog.Menu = Menu;
            UpdateView(View.ChooseMenu);
        }

        private void SaveClicked(object sender, RoutedEventArgs e)
        {
            MealType type = (MealType)typeComboBox.SelectedIndex;
            // With no calendar selection the meal goes on today's date.
            DateTime date = calendar.SelectedDate ?? DateTime.Today;
            string mealNote = noteTextBox.Text;

            // Recipe and Note share one path that produces a single meal; an existing Meal is
            // updated in place rather than replaced.
            if (Kind == MealKind.Recipe || Kind == MealKind.Note)
            {
                Meal meal = Meal;
                if (meal == null)
                {
                    meal = Context.Meals.Create();
                    meal.Initialize();
                }

                // Recipe.Name is read only for the Recipe kind, where Save is enabled only once a
                // recipe is set.
                meal.Name = (Kind == MealKind.Note) ? mealNote : Recipe.Name;
                meal.Status = "modified";
                meal.Date = date;
                meal.Recipe = (Kind == MealKind.Recipe) ? Recipe : null;
                // The order flag is reassigned from NextMealOrderFlagForDay even when an existing
                // meal is edited.
                meal.OrderFlag = Context.NextMealOrderFlagForDay(date);
                meal.Type = type;

                if (Meal == null)
                {
                    Context.Meals.Add(meal);
                }
                else
                {
                    // An existing meal is already known to the context, so it is refreshed for
                    // update instead of being added again.
                    Context.CheckRefreshEntityForUpdate(meal);
                }

                Context.SaveChanges();
            }
            else if (Kind == MealKind.Menu)
            {
                // Each menu item becomes its own meal on the same date and type, in the menu's
                // OrderFlag order, with consecutive flags; if the day's next flag is 5 and the
                // menu has three items, they get 5, 6 and 7.
                var menuItems = Menu.MenuItems.OrderBy(i => i.OrderFlag).ToList();
                int orderFlag = Context.NextMealOrderFlagForDay(date);

                foreach (MenuItem menuItem in menuItems)
                {
                    Meal meal = Context.Meals.Create();
                    meal.Initialize();

                    meal.Name = menuItem.Name;
                    meal.Date = date;
                    meal.Recipe = menuItem.Recipe;
                    meal.OrderFlag = orderFlag;
                    meal.Type = type;

                    Context.Meals.Add(meal);
                    orderFlag++;
                }

                Context.SaveChanges();
            }

            // Reached after either save path, so the last used meal type is stored in user
            // settings.
            Properties.Settings.Default.SelectedMealType = (int)type;
            Properties.Settings.Default.Save();

            // Tells listeners that meals changed, marked as coming from the UI.
            MessengerUtil.SendEntityUpdated(Messenger.Default, "meals", ChangeSource.UI);

            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ChooseRecipeCompleted(object sender, EventArgs e)
        {
            Recipe = chooseMealRecipeDialog.Recipe;
            saveButton.IsEnabled = Recipe != null;
            // Clearing the selection resets the button to its prompt text.
            recipeButton.Content = Recipe != null ? Recipe.Name : "Choose Recipe";
            UpdateView(View.EditMeal);
        }

        private void ChooseRecipeCancelled(object sender, EventArgs e)
        {
            UpdateView(View.EditMeal);
        }

        private void ChooseMenuCompleted(object sender, EventArgs e)
        {
            Menu = chooseMealMenuDialog.Menu;
            saveButton.IsEnabled = Menu != null;
            menuButton.Content = Menu != null ? Menu.Name : "Choose Menu";
            UpdateView(View.EditMeal);
        }

        private void ChooseMenuCancelled(object sender, EventArgs e)
        {
            UpdateView(View.EditMeal);
        }

        private void UpdateView(View view)
        {
            // Exactly one of the three panels is visible at a time.
            editMealGrid.Visibility = (view == View.EditMeal) ? Visibility.Visible : Visibility.Collapsed;
            chooseMealRecipeDialog.Visibility = (view == View.ChooseRecipe) ? Visibility.Visible : Visibility.Collapsed;
            chooseMealMenuDialog.Visibility = (view == View.ChooseMenu) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateFirstField()
        {
            if (Kind == MealKind.Recipe)
            {
                firstFieldLabel.Content = "Recipe";
            }
            else if (Kind == MealKind.Note)
            {
                firstFieldLabel.Content = "Note";
            }
            else if (Kind == MealKind.Menu)
            {
                firstFieldLabel.Content = "Menu";
            }

            // Only the input that matches Kind is shown; the other two are collapsed.
            recipeButton.Visibility = (Kind == MealKind.Recipe) ? Visibility.Visible : Visibility.Collapsed;
            noteTextBox.Visibility = (Kind == MealKind.Note) ? Visibility.Visible : Visibility.Collapsed;
            menuButton.Visibility = (Kind == MealKind.Menu) ? Visibility.Visible : Visibility.Collapsed;
        }

        enum View
        {
            EditMeal,
            ChooseRecipe,
            ChooseMenu
        }
    }
}
