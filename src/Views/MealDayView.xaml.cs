/*
 * Shows one week of meals as seven day sections in a list box, moves between weeks through buttons
 * or a calendar, and changes meals through drag and drop, context menus and an edit dialog. Drops,
 * pastes and deletes save the Context and then send an entity-updated message on the "meals"
 * token. The control listens on that same token and queues a refresh, so RefreshData rebuilds
 * every section from the database instead of patching the list. _date picks the week shown,
 * RefreshData rebuilds _meals and _sections and clears _selectedMeals, and SelectionChanged
 * recomputes the selection from the cells' IsSelected flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Paprika.Base;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Utils;
using Paprika.ViewModel;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;

namespace Paprika.Views {
  public partial class MealDayView : BaseUserControl {
    /// <summary>
    /// Set while SelectDates rewrites the calendar's selected dates, so SelectedDateChanged ignores
    /// the change events that the rewrite raises instead of starting another rewrite.
    /// </summary>
    private bool _isUpdatingCalendar = false;

    /// <summary>
    /// Any day inside the week shown, not necessarily its first day; GetDaysInWeek derives the
    /// seven displayed days from it.
    /// </summary>
    private DateTime _date;
    private List<MealSectionViewModel> _sections;
    private List<Meal> _meals;
    /// <summary>
    /// Starts empty, so Copy and Delete do nothing before anything is selected; SelectionChanged
    /// and RefreshData replace the list rather than changing it in place.
    /// </summary>
    private List<Meal> _selectedMeals = new List<Meal>();

    /// <summary>
    /// The parent view prints, e-mails and builds grocery lists from this list, so those actions
    /// cover the whole week shown, not just the selection.
    /// </summary>
    public List<Meal> Meals => _meals;
    public List<Meal> SelectedMeals => _selectedMeals;

    /// <summary>
    /// Raised only when a handler is attached, by a double click or by Open Recipe.
    /// </summary>
    public event EventHandler<ShowRecipeEventArgs> ShowRecipe;

    public MealDayView() {
      InitializeComponent();
    }

    protected override void Control_Loaded(object sender, RoutedEventArgs e) {
      SetDate(DateTime.Today);
      DragDropManager.AddDropHandler(listBox, OnDrop);
      DragDropManager.AddDragEnterHandler(listBox, OnDragEnter);
      DragDropManager.AddDragLeaveHandler(listBox, OnDragLeave);
      // Drops, pastes and deletes in this control send on this token too, so the control's own
      // edits reach the screen through this handler.
      Messenger.Default.Register<EntityUpdatedMessage>(this, "meals", (m) =>
      {
        QueueRefresh();
      });
      QueueRefresh();
    }

    protected override void Control_Unloaded(object sender, RoutedEventArgs e) {
      DragDropManager.RemoveDropHandler(listBox, OnDrop);
      DragDropManager.RemoveDragEnterHandler(listBox, OnDragEnter);
      DragDropManager.RemoveDragLeaveHandler(listBox, OnDragLeave);
      // Uses the same token as the registration, so an unloaded control stops refreshing on meal
      // updates.
      Messenger.Default.Unregister<EntityUpdatedMessage>(this, "meals");
    }

    public override void ViewWillAppear() {
      base.ViewWillAppear();
    }

    public override void ViewWillDisappear() {
      base.ViewWillDisappear();
    }

    private void PreviousWeekClicked(object sender, RoutedEventArgs e) {
      SetDate(DateUtil.PreviousWeekStartDay(_date));
    }

    private void NextWeekClicked(object sender, RoutedEventArgs e) {
      SetDate(DateUtil.NextWeekStartDay(_date));
    }

    /// <summary>
    /// GetSection resolves to the day even when the pointer is over a meal cell, so the highlight
    /// is always set on a whole day.
    /// </summary>
    private void OnDragEnter(object sender, DragEventArgs args) {
      MealSectionViewModel section = GetSection(args);
      if (section != null) {
        section.IsDragOver = true;
      }
    }

    private void OnDragLeave(object sender, DragEventArgs args) {
      MealSectionViewModel section = GetSection(args);
      if (section != null) {
        section.IsDragOver = false;
      }
    }

    /// <summary>
    /// A dragged Recipe becomes a new meal and a dragged List&lt;Meal&gt; moves existing meals; any
    /// other payload changes nothing but the drop is still marked handled.
    /// </summary>
    private void OnDrop(object sender, DragEventArgs args) {
      MealSectionViewModel section = GetSection(args);
      if (section == null) {
        return;
      }

      section.IsDragOver = false;
            
      var data = ((DataObject)args.Data).GetData("DraggedData");
      if (data is Recipe) {
        ProcessDrop(section, data as Recipe);
      } else if (data is List<Meal>) {
        ProcessDrop(section, data as List<Meal>);
      }

      args.Handled = true;
    }

    /// <summary>
    /// Treats the calendar as a week picker. Adding one day selects its whole week and moves the
    /// view to that day. Removing one day re-selects the week it belonged to and leaves _date
    /// unchanged. Any other mix of added and removed days is ignored.
    /// </summary>
    private void SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
      if (_isUpdatingCalendar) {
        return;
      }
      if (e.AddedItems.Count == 0 && e.RemovedItems.Count == 1) {
        DateTime removedDate = (DateTime)e.RemovedItems[0];
        var daysInWeek = DateUtil.GetDaysInWeek(removedDate);
        SelectDates(daysInWeek);
      } else if (e.AddedItems.Count == 1 && e.RemovedItems.Count == 0) {
        DateTime addedDate = (DateTime)e.AddedItems[0];
        var daysInWeek = DateUtil.GetDaysInWeek(addedDate);
        SelectDates(daysInWeek);
        SetDate(addedDate);
      }
    }

    /// <summary>
    /// Scrolls the calendar to the week shown and marks its seven days before the user picks.
    /// </summary>
    private void CalendarOpened(object sender, RoutedEventArgs e) {
      calendar.DisplayDate = _date;
      SelectDates(DateUtil.GetDaysInWeek(_date));
    }

    /// <summary>
    /// Only the first added item is looked at. Without Ctrl, every cell in the other day sections
    /// is deselected, so a plain click keeps the selection inside one day.
    /// </summary>
    private void SelectionChanged(object sender, SelectionChangedEventArgs e) {
      
      var isControlPressed = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

      if (e.AddedItems.Count > 0) {
        MealViewModel addedMeal = e.AddedItems[0] as MealViewModel;
        if (!isControlPressed) {
          foreach(MealSectionViewModel s in _sections) {
            if (addedMeal.Section != s) {
              foreach(MealViewModel c in s.Cells) {
                c.IsSelected = false;
              }
            }
          }
        }
      }

      // Built from the IsSelected flags of all sections rather than from e.AddedItems, so cells
      // kept in other days with Ctrl are counted.
      _selectedMeals = _sections.SelectMany(s => s.Cells).Where(c => c.IsSelected).Select(c => c.Meal).ToList();
    }

    /// <summary>
    /// A day item or a note (a meal without a recipe) gives no recipe, so nothing is raised for it.
    /// </summary>
    private void ListBoxDoubleClicked(object sender, MouseButtonEventArgs e) {
      MealViewModel meal = GetClickedItem<RadListBoxItem>(e) as MealViewModel;
      if (meal != null && meal.Meal.Recipe != null && ShowRecipe != null) {
        ShowRecipe(this, new ShowRecipeEventArgs(meal.Meal.Recipe));
      }
    }

    private void SectionContextMenuOpened(object sender, RoutedEventArgs e) {
      RadContextMenu contextMenu = sender as RadContextMenu;

      MenuUtil.Clear(contextMenu);

      // Paste needs a day to paste to, so a right-click outside every day leaves it disabled.
      MenuUtil.AddItem(contextMenu, "Paste", this.PasteClicked, null, isEnabled: Clipboard.ContainsData(Meal.ClipboardKey) && GetRightClickedItem<RadListBoxItem>(sender) != null);
    }

    /// <summary>
    /// Open Recipe and Edit are offered only when the right-clicked meal is the single selected
    /// one. Copy and Delete act on _selectedMeals, not on the clicked cell. Right-clicking outside
    /// any meal cell leaves the menu empty.
    /// </summary>
    private void CellContextMenuOpened(object sender, RoutedEventArgs e) {
      RadContextMenu contextMenu = sender as RadContextMenu;

      MenuUtil.Clear(contextMenu);

      MealViewModel meal = GetRightClickedItem<RadListBoxItem>(sender) as MealViewModel;
      if (meal == null) {
        return;
      }

      if (_selectedMeals.Count == 1 && _selectedMeals.First() == meal.Meal) {
        if (meal.Meal.Recipe != null) {
          MenuUtil.AddItem(contextMenu, "Open Recipe", this.OpenRecipeClicked);
          MenuUtil.AddSeparator(contextMenu);
        }
        MenuUtil.AddItem(contextMenu, "Edit", this.EditClicked);
      }
      MenuUtil.AddItem(contextMenu, "Copy", this.CopyClicked);
      MenuUtil.AddItem(contextMenu, "Delete", this.DeleteClicked);
    }

    /// <summary>
    /// The menu adds this item only for meals that have a recipe.
    /// </summary>
    private void OpenRecipeClicked(object sender, RoutedEventArgs e) {
      MealViewModel meal = GetRightClickedItem<RadListBoxItem>(sender) as MealViewModel;
      if (ShowRecipe != null) {
        ShowRecipe(this, new ShowRecipeEventArgs(meal.Meal.Recipe));
      }
    }

    /// <summary>
    /// A meal with a recipe is edited as a Recipe kind and any other meal as a Note.
    /// </summary>
    private void EditClicked(object sender, RoutedEventArgs e) {
      MealViewModel meal = GetRightClickedItem<RadListBoxItem>(sender) as MealViewModel;
      var dialog = new EditMealDialog()
      {
        Owner = Window.GetWindow(this),
        Kind = meal.Meal.Recipe != null ? MealKind.Recipe : MealKind.Note,
        Meal = meal.Meal,
      };
      dialog.ShowDialog();
    }

    /// <summary>
    /// Stores meal Uids under Meal.ClipboardKey, not the meals themselves; PasteClicked looks each
    /// Uid up again in the Context.
    /// </summary>
    private void CopyClicked(object sender, RoutedEventArgs e) {
      if (_selectedMeals.Count == 0) {
        return;
      }
      Clipboard.SetData(Meal.ClipboardKey, _selectedMeals.Select((m) => m.Uid).ToList());
    }

    private void DeleteClicked(object sender, RoutedEventArgs e) {
      ConfirmDeleteMeals();
    }

    /// <summary>
    /// Each copied Uid still found in the Context is duplicated into the right-clicked day. Name,
    /// recipe and type are kept, and the date and order flag are new. Uids that are no longer found
    /// are skipped, and one save and one message cover the whole paste.
    /// </summary>
    private void PasteClicked(object sender, RoutedEventArgs e) {
      MealSectionViewModel section = GetRightClickedItem<RadListBoxItem>(sender) as MealSectionViewModel;
      var uids = Clipboard.GetData(Meal.ClipboardKey) as List<string>;
      foreach (var uid in uids) {
        var origMeal = Context.Meals.Where(m => m.Uid == uid).FirstOrDefault();
        if (origMeal != null) {
          var newMeal = Context.Meals.Create();
          newMeal.Initialize();
          newMeal.Name = origMeal.Name;
          newMeal.Recipe = origMeal.Recipe;
          newMeal.Date = section.Date;
          newMeal.Type = origMeal.Type;
          newMeal.OrderFlag = Context.NextMealOrderFlagForDay(section.Date);
          Context.Meals.Add(newMeal);
        }
      }
      Context.SaveChanges();

      MessengerUtil.SendEntityUpdated(Messenger.Default, "meals", ChangeSource.UI);
    }

    /// <summary>
    /// Only queues a refresh; RefreshData reads _date when it runs.
    /// </summary>
    private void SetDate(DateTime date) {
      _date = date;
      QueueRefresh();
    }

    protected override void RefreshData() {
      var days = DateUtil.GetDaysInWeek(_date);
      _meals = FetchMealsForDates(days);
      _sections = ProcessMealsForDates(Meals, days);
      listBox.ItemsSource = _sections;
      // The new sections start with nothing selected, and so does the selection Copy, Delete and
      // drags act on.
      _selectedMeals = new List<Meal>();

      // Takes the first and seventh entries of GetDaysInWeek as the week's bounds for the button
      // caption.
      DateTime startOfWeek = days[0];
      DateTime endOfWeek = days[6];
      chooseWeekButton.Content = string.Format("{0} - {1}", startOfWeek.ToShortDateString(), endOfWeek.ToShortDateString());
    }

    /// <summary>
    /// The range runs from the first date to the end of the last day, both ends included, and meals
    /// with status "deleted" are left out. Grouping keeps this order, so within a day cells sort by
    /// type and then order flag: two Lunch meals with flags 2 and 1 show flag 1 first.
    /// </summary>
    private List<Meal> FetchMealsForDates(List<DateTime> dates) {
      DateTime startOfWeek = dates[0];
      DateTime endOfWeek = DateUtil.EndOfDay(dates.Last());
      return Context
        .Meals
        .Where(i => i.Status != "deleted")
        .Where(i => i.Date >= startOfWeek && i.Date <= endOfWeek)
        .OrderBy(i => i.Date)
        .ThenBy(i => i.Type)
        .ThenBy(i => i.OrderFlag)
        .ToList();
    }

    /// <summary>
    /// Groups the meals by start of day, with a meal whose Date is null filed under today. Every
    /// given date gets a section even if it has no meals. Dates are looked up exactly, so a date
    /// only finds its meals when it equals the start-of-day key.
    /// </summary>
    private List<MealSectionViewModel> ProcessMealsForDates(IEnumerable<Meal> meals, List<DateTime> dates) {
      var dateToMealsMap = new Dictionary<DateTime, List<Meal>>();
      foreach (var meal in meals) {
        DateTime date = DateUtil.StartOfDay(meal.Date ?? DateTime.Today);
        List<Meal> dateMeals = dateToMealsMap.GetValueOrDefault(date);
        if (dateMeals == null) {
          dateMeals = new List<Meal>();
          dateToMealsMap[date] = dateMeals;
        }
        dateMeals.Add(meal);
      }

      var sections = new List<MealSectionViewModel>();
      foreach (var date in dates) {
        var dateMeals = dateToMealsMap.GetValueOrDefault(date);
        var section = new MealSectionViewModel(date);
        if (dateMeals != null) {
          foreach (var meal in dateMeals) {
            var cell = new MealViewModel(meal, section);
            section.Cells.Add(cell);
          }
        }
        sections.Add(section);
      }

      return sections;
    }

    /// <summary>
    /// Walks up from the element under the pointer to the nearest list item. If that item is a meal
    /// cell, it walks one more level to reach the enclosing day item. Returns null outside any
    /// item.
    /// </summary>
    private MealSectionViewModel GetSection(DragEventArgs args) {
      var item = (args.OriginalSource as FrameworkElement).ParentOfType<RadListBoxItem>();
      if (item == null) {
        return null;
      }
      var section = item.DataContext as MealSectionViewModel;
      if (section == null && item.DataContext is MealViewModel) {
        // A meal cell sits in a list box nested inside a day item, which is why a second walk
        // upward finds the day.
        section = item.ParentOfType<RadListBoxItem>().DataContext as MealSectionViewModel;
      }
      return section;
    }

    /// <summary>
    /// The new meal takes the recipe's name, the target day and the meal type saved in the settings
    /// as SelectedMealType.
    /// </summary>
    private void ProcessDrop(MealSectionViewModel section, Recipe recipe) {
      Meal meal = Context.Meals.Create();
      meal.Initialize();
      meal.Name = recipe.Name;
      meal.Recipe = recipe;
      meal.Date = section.Date;
      meal.Type = (MealType)Properties.Settings.Default.SelectedMealType;
      meal.OrderFlag = Context.NextMealOrderFlagForDay(section.Date);
      Context.Meals.Add(meal);
      Context.SaveChanges();

      MessengerUtil.SendEntityUpdated(Messenger.Default, "meals", ChangeSource.UI);
    }

    /// <summary>
    /// Moves existing meals to the target day by changing only Date and marking them "modified";
    /// type and order flag stay as they were.
    /// </summary>
    private void ProcessDrop(MealSectionViewModel section, List<Meal> meals) {
      foreach (Meal meal in meals) {
        Context.CheckRefreshEntityForUpdate(meal);
        meal.Date = section.Date;
        meal.Status = "modified";
      }
      Context.SaveChanges();

      MessengerUtil.SendEntityUpdated(Messenger.Default, "meals", ChangeSource.UI);
    }

    /// <summary>
    /// The flag stays set for the whole clear-and-add sequence, which itself raises
    /// SelectedDateChanged events.
    /// </summary>
    private void SelectDates(IEnumerable<DateTime> dates) {
      _isUpdatingCalendar = true;
      if (calendar.SelectedDates.Count > 0) {
        calendar.SelectedDates.Clear();
      }
      foreach (var date in dates) {
        calendar.SelectedDates.Add(date);
      }
      _isUpdatingCalendar = false;
    }

    /// <summary>
    /// Does nothing when nothing is selected. Picks a singular or plural question, and on Yes
    /// deletes every selected meal before a single save and a single update message.
    /// </summary>
    private void ConfirmDeleteMeals() {
      if (_selectedMeals.Count == 0) {
        return;
      }
      string message = _selectedMeals.Count > 1 ? "Are you sure you want to delete these items?" : "Are you sure you want to delete this item?";
      if (MessageBox.Show(message, "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
        foreach (var meal in _selectedMeals) {
          meal.DeleteObject();
        }
        Context.SaveChanges();
        MessengerUtil.SendEntityUpdated(Messenger.Default, "meals", ChangeSource.UI);
      }
    }
  }
}
