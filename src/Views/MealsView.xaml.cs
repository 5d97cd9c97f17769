/*
 * Hosts the meal planner page made of a day view, a drag-recipes panel and a recipe container. It
 * passes appear and disappear calls on to all three and routes the day view's ShowRecipe event to
 * the recipe container. Toolbar handlers add meals, send the week's recipes to the grocery dialog,
 * print, or e-mail the meal plan, each working from mealDayView.Meals. Dialogs are opened through
 * Dispatcher.BeginInvoke, so they run after the current click handler has returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using Paprika.Base;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Utils;
using Paprika.Windows.Utils;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Paprika.Views {
  /// <summary>
  /// Interaction logic for MealsView.xaml
  /// </summary>
  public partial class MealsView : BaseUserControl {

    public MealsView() {
      InitializeComponent();
    }

    protected override void Control_Loaded(object sender, RoutedEventArgs e) {
      // Each load attaches one handler and each unload removes it, so a reloaded view does not
      // show a recipe twice.
      mealDayView.ShowRecipe += ShowRecipe;
    }

    protected override void Control_Unloaded(object sender, RoutedEventArgs e) {
      mealDayView.ShowRecipe -= ShowRecipe;
    }

    public override void ViewWillAppear() {
      base.ViewWillAppear();
      mealDayView.ViewWillAppear();
      dragRecipesView.ViewWillAppear();
      recipeContainerView.ViewWillAppear();
    }

    public override void ViewWillDisappear() {
      base.ViewWillDisappear();
      mealDayView.ViewWillDisappear();
      dragRecipesView.ViewWillDisappear();
      recipeContainerView.ViewWillDisappear();
    }

    private void AddRecipeClicked(object sender, RadRoutedEventArgs e) {
      AddMeal(MealKind.Recipe);
    }

    private void AddNoteClicked(object sender, RadRoutedEventArgs e) {
      AddMeal(MealKind.Note);
    }
    
    private void AddMenuClicked(object sender, RadRoutedEventArgs e) {
      AddMeal(MealKind.Menu);
    }

    private void AddToGroceryListClicked(object sender, RadRoutedEventArgs e) {
      // Only meals with a recipe contribute, and there is no de-duplication, so a recipe planned
      // on two days is passed twice.
      List<Recipe> recipes = mealDayView.Meals.Where(m => m.Recipe != null).Select(m => m.Recipe).ToList();
      var dialog = new ChooseIngredientsDialog();
      dialog.Recipes = recipes;
      dialog.Owner = Window.GetWindow(this);
      this.Dispatcher.BeginInvoke(new Action(() => {
        bool? result = dialog.ShowDialog();
        if (result == true) {
          ShowNotification("Meals added to grocery list.");
        }
      }));
    }

    private void PrintClicked(object sender, RadRoutedEventArgs e) {
      this.Dispatcher.BeginInvoke(new Action(() => {
        // The printed copy is built without the signature, unlike the e-mail.
        var html = PaprikaHtml.HtmlForMeals(mealDayView.Meals, false);
        Printer.Shared.PrintHtml(html);
      }));
    }

    private void EmailClicked(object sender, RadRoutedEventArgs e) {
      var meals = mealDayView.Meals;
      // Gives a subject such as "Meal Plan (range)", where the range comes from the meals shown.
      string subject = string.Format("{0} ({1})",
        "Meal Plan",
        PaprikaHtml.DateRangeForMeals(meals));
      // The e-mail copy of the HTML carries the signature.
      var html = PaprikaHtml.HtmlForMeals(meals, includeSignature: true);
      var dialog = new EmailDialog();
      dialog.Subject = subject;
      dialog.Html = html;
      dialog.Owner = Window.GetWindow(this);
      this.Dispatcher.BeginInvoke(new Action(() => {
        bool? result = dialog.ShowDialog();
        if (result == true) {
          MessageBox.Show("Email sent.");
        }
      }));
    }

    private void ToggleRecipesClicked(object sender, RoutedEventArgs e) {
    }

    private void ShowRecipe(object sender, ShowRecipeEventArgs e) {
      recipeContainerView.ShowRecipe(e.Recipe);
    }

    /// <summary>
    /// Unlike EditClicked in the day view, no Meal is passed to the dialog, only the kind chosen on
    /// the toolbar.
    /// </summary>
    private void AddMeal(MealKind kind) {
      this.Dispatcher.BeginInvoke(new Action(() => {
        var dialog = new EditMealDialog() {
          Owner = Window.GetWindow(this),
          Kind = kind,
        };
        dialog.ShowDialog();
      }));
    }
  }
}
