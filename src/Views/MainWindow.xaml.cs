/*
 * Runs the main window: a tree menu of sections beside a container whose children are the section
 * views, with one view shown at a time. Tree clicks, Ctrl+digit shortcuts and menu actions all
 * lead to ChangeSection, which hides the old view, shows the new one and brings the tree selection
 * in line. The Section enum value is also the child index, so the container's children must be in
 * enum order. WindowLoaded builds the menu before binding, subscribes to sync and purchase
 * messages and sets the trial or full-version title. Sync state drives a spinner and button, and
 * short notifications fade in and out around a one-second timer.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Paprika.Base;
using Paprika.Billing;
using Paprika.Commands;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Utils;
using Paprika.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace Paprika.Views
{
    public partial class MainWindow : BaseWindow
    {
        /// <summary>
        /// Section whose view is currently visible. It starts at the enum's default value, so
        /// before any navigation the child at index 0 counts as current, and calling ChangeSection
        /// with that section does nothing.
        /// </summary>
        private Section _section;
        /// <summary>
        /// Created in WindowLoaded and started only when a notification's fade-in completes. It is
        /// stopped on its first tick, so it works as a one-shot delay for how long a message stays
        /// fully visible.
        /// </summary>
        DispatcherTimer _notificationTimer;

        /// <summary>
        /// Shared by all instances; their key gestures are attached once in the static constructor
        /// below.
        /// </summary>
        public static RoutedCommand ExitCommand = new RoutedCommand();
        public static RoutedCommand HelpCommand = new RoutedCommand();
        public static RoutedCommand OpenLocationCommand = new RoutedCommand();
        public static RoutedCommand NewRecipeCommand = new RoutedCommand();
        /// <summary>
        /// Each Show command carries its target Section, which NavigateToSectionClicked reads back
        /// from the executed command, so one handler serves all six.
        /// </summary>
        public static RoutedCommand ShowRecipesCommand = new NavigateToSectionCommand(Section.Recipes);
        public static RoutedCommand ShowBrowserCommand = new NavigateToSectionCommand(Section.Browser);
        public static RoutedCommand ShowGroceriesCommand = new NavigateToSectionCommand(Section.Groceries);
        public static RoutedCommand ShowPantryCommand = new NavigateToSectionCommand(Section.Pantry);
        public static RoutedCommand ShowMealsCommand = new NavigateToSectionCommand(Section.Meals);
        public static RoutedCommand ShowMenusCommand = new NavigateToSectionCommand(Section.Menus);

        private ObservableCollection<TreeViewHeader> _mainMenu;
        /// <summary>
        /// The getter raises no change notification, so the binding only sees the menu if
        /// ConstructMainMenu has filled _mainMenu before DataContext is set.
        /// </summary>
        public ObservableCollection<TreeViewHeader> MainMenu { get { return _mainMenu; } }
        public BaseUserControl CurrentView
        {
            // Indexes the container by the current section's enum value; the cast throws if that
            // child is not a BaseUserControl.
            get { return (BaseUserControl)mainContainer.Children[(int)this._section]; }
        }

        /// <summary>
        /// Ctrl+1 to Ctrl+6 follow the same order as the tree items: Recipes, Browser, Groceries,
        /// Pantry, Meals, Menus.
        /// </summary>
        static MainWindow()
        {
            ExitCommand.InputGestures.Add(new KeyGesture(Key.F4, ModifierKeys.Alt));
            HelpCommand.InputGestures.Add(new KeyGesture(Key.F1));
            OpenLocationCommand.InputGestures.Add(new KeyGesture(Key.L, ModifierKeys.Control));
            NewRecipeCommand.InputGestures.Add(new KeyGesture(Key.N, ModifierKeys.Control));
            ShowRecipesCommand.InputGestures.Add(new KeyGesture(Key.D1, ModifierKeys.Control));
            ShowBrowserCommand.InputGestures.Add(new KeyGesture(Key.D2, ModifierKeys.Control));
            ShowGroceriesCommand.InputGestures.Add(new KeyGesture(Key.D3, ModifierKeys.Control));
            ShowPantryCommand.InputGestures.Add(new KeyGesture(Key.D4, ModifierKeys.Control));
            ShowMealsCommand.InputGestures.Add(new KeyGesture(Key.D5, ModifierKeys.Control));
            ShowMenusCommand.InputGestures.Add(new KeyGesture(Key.D6, ModifierKeys.Control));
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Must run before DataContext is assigned, or MainMenu would be read while still null
            // and never re-read.
            ConstructMainMenu();
            DataContext = this;
            this.treeView.Focus();

            _notificationTimer = new DispatcherTimer();
            _notificationTimer.Interval = TimeSpan.FromSeconds(1);
            _notificationTimer.Tick += this.NotificationTimerTick;

            // Registered with this window as recipient, these handlers update the sync button or
            // the title whenever the sync and purchase code posts a message after load.
            Messenger.Default.Register<SyncMessage>(this, this.SyncMessageReceived);
            Messenger.Default.Register<PurchaseCompleted>(this, PurchaseCompleted );
            Messenger.Default.Register<PurchaseDeactivated>(this, PurchaseDeactivated );

            // import recipes from the file the app was launched with, if any
            if (App.CurrentApp.LaunchFile != null)
            {
                // Deferred through the dispatcher so the import prompt appears after loading
                // finishes. The launch file is cleared afterwards so it is not imported a second
                // time.
                this.Dispatcher.BeginInvoke(new Action(() => { this.ShowImportDialog(App.CurrentApp.LaunchFile); App.CurrentApp.LaunchFile = null; }));
            }

            // move keyboard focus out of the window
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));

            // see what version we are at
            SetUnlocked(PurchaseManager.Shared.IsFullVersion);
            // SetUnlocked shows the state known at load; after that, the registered purchase
            // handlers are what change the title and menu header.
            PurchaseManager.Shared.ValidatePurchase();
        }

        #region File Menu

        private void SettingsClicked(object sender, RoutedEventArgs e)
        {
            SettingsWindow win = new SettingsWindow() { Owner = this };
            win.ShowDialog();
        }

        private void ImportClicked(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            // The importer supplies the filter string, so the dialog lists only the extensions it
            // reports.
            dialog.Filter = PaprikaImporter.SupportedFileExtensions();
            if (dialog.ShowDialog() == true)
            {
                ShowImportDialog(dialog.FileName);
            }
        }

        private async void SyncNowClicked(object sender, RoutedEventArgs e)
        {
            // Sync runs only when the user is logged in and has the full version. If either
            // condition fails, the user lands on the cloud sync settings panel instead.
            if (App.CurrentApp.SyncManager.IsLoggedIn && PurchaseManager.Shared.IsFullVersion)
            {
                await App.CurrentApp.SyncManager.RunSyncAsync(true, true);
            }
            else
            {
                this.ShowSyncSettings();
            }
        }

        private void SyncSettingsClicked(object sender, RoutedEventArgs e)
        {
            this.ShowSyncSettings();
        }

        #endregion

        #region Help Menu

        private async void ActivateClicked(object sender, RoutedEventArgs e)
        {
            // One menu item toggles the license. With the full version it offers deactivation; in
            // trial it opens the activation dialog modally. The item's header text is set by
            // SetUnlocked.
            if (PurchaseManager.Shared.IsFullVersion)
            {
                if (MessageBox.Show("Are you sure you want to deactivate your license?",
                                    "Deactivate License",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // If Deactivate throws, SetUnlocked is skipped and the window keeps its
                        // full-version title, and the exception's message is shown instead.
                        await PurchaseManager.Shared.Deactivate();
                        this.SetUnlocked( false );
                        MessageBox.Show("Your license key has been deactivated from this device.",
                                        "Success",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Exclamation);
                    }
                    catch( Exception ex )
                    {
                        MessageBox.Show(ex.Message,
                                        "Error",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                ActivationDialog win = new ActivationDialog(false, false);
                win.Owner = this;
                win.ShowDialog();
            }
        }

        private void CheckForUpdatesClicked(object sender, RoutedEventArgs e)
        {
            (Application.Current as App).UpdateManager.CheckForUpdates(true);
        }

        private void AboutClicked(object sender, RoutedEventArgs e)
        {
            AboutDialog win = new AboutDialog();
            win.Owner = this;
            win.ShowDialog();
        }

        private void ReportBugClicked(object sender, RoutedEventArgs e)
        {
            SystemUtil.OpenURL("https://helpdesk.example");
        }

        #endregion

        #region Other

        private void ExitClicked(object sender, ExecutedRoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void NavigateToSectionClicked(object sender, ExecutedRoutedEventArgs e)
        {
            var command = e.Command as NavigateToSectionCommand;
            ChangeSection(command.Section);
        }

        private void OpenLocationClicked(object sender, ExecutedRoutedEventArgs e)
        {
            // Switches first so that CurrentView is already the browser when the cast runs; the
            // child at the Browser index must be a BrowserView.
            ChangeSection(Section.Browser);
            ((BrowserView)CurrentView).HighlightAddressBar();
        }

        private void NewRecipeClicked(object sender, ExecutedRoutedEventArgs e)
        {
            // As above, the child at the Recipes index must be a CategoriesView for this cast to
            // succeed.
            ChangeSection(Section.Recipes);

            // convert view to recipes, tell it to new recipe
            ((CategoriesView)CurrentView).AddRecipe();
        }

        private void HelpClicked(object sender, ExecutedRoutedEventArgs e)
        {
            SystemUtil.OpenURL("http://www.recipemanager.example/help/windows/");
        }

        public void SetUnlocked( bool unlocked )
        {
            // Changes only the menu header and window title. It is called from WindowLoaded, the
            // deactivate path and both purchase message handlers.
            activateMenuItem.Header = unlocked ? "Deactivate License" : "Unlock Full Version";
            Title = unlocked ? "Paprika Recipe Manager" : "Paprika Recipe Manager - Trial Version";
        }

        public void ShowNotification(string message)
        {
            // Sequence: fade in over 0.25 s, hold for the timer's 1 s, then fade out over 0.1 s
            // and hide, about 1.35 s in all.
            notificationTextBlock.Text = message;

            DoubleAnimation fadeIn = new DoubleAnimation();
            fadeIn.From = 0.0;
            fadeIn.To = 1.0;
            fadeIn.Duration = new Duration(TimeSpan.FromSeconds(0.25));
            fadeIn.Completed += delegate(Object sender, EventArgs e) {
                this._notificationTimer.Start();
            };

            // Set visible before animating, because the previous fade-out's completion leaves the
            // element Hidden.
            notification.Visibility = Visibility.Visible;
            notification.BeginAnimation(OpacityProperty, fadeIn);
        }

        public void ShowSyncSettings()
        {
            // Opens the same settings window as the Settings menu item, but modally on the cloud
            // sync panel; ShowEmailSettings does the same for the email panel.
            SettingsWindow win = new SettingsWindow() { Owner = this, InitialPanel = SettingsPanel.CloudSync };
            win.ShowDialog();
        }

        public void ShowEmailSettings()
        {
            SettingsWindow win = new SettingsWindow() { Owner = this, InitialPanel = SettingsPanel.Email };
            win.ShowDialog();
        }

        private void TreeViewSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selectedItem = treeView.SelectedItem;
            // Header items are ignored here; only SectionViewModel selections trigger navigation.
            if( selectedItem is SectionViewModel )
            {
                var item = (SectionViewModel)selectedItem;
                ChangeSection(item.Section);
            }
        }

        private void TreeViewPreviewMouseEvent(object sender, MouseButtonEventArgs e)
        {
            var item = this.GetClickedItem<Telerik.Windows.Controls.RadTreeViewItem>(e);
            // Marks the press handled when the clicked item is a TreeViewHeader, so the tree does
            // not process clicks on it further.
            e.Handled = item is TreeViewHeader;
        }

        private void TreeViewPreviewCollapsed(object sender, RoutedEventArgs e)
        {
            // Handling every preview-collapse event stops the tree from collapsing any item, so
            // the header and the expanded groups stay open.
            e.Handled = true;
        }

        private void TreeViewItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            RadTreeViewItem preparedItem = e.PreparedItem;
            var item = preparedItem.DataContext as SectionViewModel;
            if (item == null)
                return;

            string imageName = null;
            // The icon is chosen by display name. Any unmatched name falls back to folder.png, so
            // imageName is never null at the check below.
            if (item.Name == "Recipes") imageName = "box.png";
            else if (item.Name == "Browser") imageName = "globe.png";
            else if (item.Name == "Groceries") imageName = "cart.png";
            else if (item.Name == "Pantry") imageName = "drawer.png";
            else if (item.Name == "Meals") imageName = "calendar.png";
            else if (item.Name == "Menus") imageName = "book.png";
            else imageName = "folder.png";

            if (imageName != null)
            {
                BitmapImage image = BitmapUtil.CreateFromResource("/Resources/Images/Icons/" + imageName);
                // A white-tinted copy of the icon is shown while the item is selected; the
                // untinted one is shown otherwise.
                BitmapSource imageInvert = BitmapUtil.ColorImage(image, Colors.White);
                preparedItem.DefaultImageSrc = image;
                preparedItem.SelectedImageSrc = imageInvert;
            }
        }

        private void NotificationTimerTick(object sender, EventArgs e)
        {
            // Stopped first, so each notification gets a single fade-out and the timer waits for
            // the next fade-in to start it again.
            _notificationTimer.Stop();

            DoubleAnimation fadeOut = new DoubleAnimation();
            fadeOut.From = 1.0;
            fadeOut.To = 0.0;
            fadeOut.Duration = new Duration(TimeSpan.FromSeconds(0.1));
            fadeOut.Completed += delegate(Object s, EventArgs args) {
                notification.Visibility = Visibility.Hidden;
            };

            notification.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void SyncMessageReceived(SyncMessage message)
        {
            // Started spins the wheel and disables the button; Finished reverses that. Any other
            // state is ignored.
            if( message.State == SyncState.Started )
            {
                this.UpdateSyncButton(true);
            }
            else if( message.State == SyncState.Finished )
            {
                this.UpdateSyncButton(false);

                // display error if we got one
                if( message.UserInitiated && message.Error != null )
                {
                    // Only user-initiated syncs pop up a message box. Background sync errors show
                    // up only through the stored SyncError setting, which picks the button icon.
                    MessageBox.Show(message.Error.Message, "Sync Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void PurchaseCompleted(PurchaseCompleted message)
        {
            this.SetUnlocked(true);
        }

        private void PurchaseDeactivated(PurchaseDeactivated message)
        {
            this.SetUnlocked(false);
        }

        #endregion

        #region Main Menu

        private void ConstructMainMenu()
        {
            _mainMenu = new ObservableCollection<TreeViewHeader>();
            
            // Recipes starts selected. Pantry and Menus are children of Groceries and Meals, which
            // start expanded so their children are visible.
            var recipes = new SectionViewModel { Name = "Recipes", Section = Section.Recipes, IsSelected = true };
            var browser = new SectionViewModel { Name = "Browser", Section = Section.Browser };
            var groceries = new SectionViewModel { Name = "Groceries", Section = Section.Groceries, IsExpanded = true };
            var pantry = new SectionViewModel { Name = "Pantry", Section = Section.Pantry };
            var meals = new SectionViewModel { Name = "Meals", Section = Section.Meals, IsExpanded = true };
            var menus = new SectionViewModel { Name = "Menus", Section = Section.Menus };
            groceries.Children.Add(pantry);
            meals.Children.Add(menus);

            // There is a single header, at index 0, and ChangeSection relies on that when it walks
            // _mainMenu[0].Items.
            var main = new TreeViewHeader { Name = "MAIN MENU", IsExpanded = true };
            main.Items.Add(recipes);
            main.Items.Add(browser);
            main.Items.Add(groceries);
            main.Items.Add(meals);
            _mainMenu.Add(main);
        }

        public void ChangeSection(Section section)
        {
            // Besides skipping needless work, this guard ends the round trip if setting IsSelected
            // below leads back here through TreeViewSelectionChanged with the section already
            // current.
            if( this._section == section )
                return;

            // pass view will disappear
            BaseUserControl currentView = (BaseUserControl)this.mainContainer.Children[(int)this._section];
            // Order matters: the old view is told it will disappear and is hidden, then the new
            // view is told it will appear and is shown. Only after that is _section updated, so
            // CurrentView still returns the old view during these calls.
            if( currentView != null )
            {
                currentView.ViewWillDisappear();

                // make hidden
                currentView.Visibility = Visibility.Hidden;
            }

            // pass view will appear
            BaseUserControl newView = (BaseUserControl)mainContainer.Children[(int)section];
            newView.ViewWillAppear();

            // make visible
            newView.Visibility = Visibility.Visible;

            // set current section
            _section = section;

            // update tree view selection
            if( (treeView.SelectedItem as SectionViewModel).Section != _section )
            {
                // Runs only when the tree's selection differs from the new section, as after a
                // shortcut or menu action. When the tree itself started the change, its selection
                // already matches.
                var childItems = this._mainMenu[0].Items;
                // The cast assumes every item under the header is a SectionViewModel.
                SetTreeViewSelectionFromCurrentSection(childItems.Cast<SectionViewModel>());
            }
        }

        /// <summary>
        /// Depth-first search for the item whose Section equals _section. For example, going to
        /// Pantry checks Recipes, Browser and Groceries, then recurses into Groceries' children and
        /// selects Pantry. An item that is already selected is passed over, null entries are
        /// skipped, and a return inside a recursive call ends only that level.
        /// </summary>
        private void SetTreeViewSelectionFromCurrentSection(IEnumerable<SectionViewModel> items)
        {
            foreach( var item in items )
            {
                if( item == null )
                    continue;

                if( item.Section == _section && !item.IsSelected )
                {
                    item.IsSelected = true;
                    return;
                }

                if( item.Children != null && item.Children.Count > 0 )
                {
                    SetTreeViewSelectionFromCurrentSection(item.Children);
                }
            }
        }

        private void UpdateSyncButton( bool isSyncing )
        {
            // The button stays disabled while a sync runs, so Sync Now cannot start a second run
            // from this window.
            syncSpinningWheel.IsSpinning = isSyncing;
            syncButton.IsEnabled = !isSyncing;

            if( !isSyncing )
            {
                // After a sync, the glyph depends on the stored SyncError setting: a non-empty
                // value picks the first glyph, and null or empty picks the second.
                bool hasError = !String.IsNullOrEmpty(Paprika.Properties.Settings.Default.SyncError);
                syncButtonIcon.Text = hasError ? "\xF06A" : "\xF021";
            }
        }

        #endregion

        #region Import

        public void ShowImportDialog( string filename )
        {
            // Show popup here if they are over the recipe limit.
            if( !PurchaseManager.Shared.CheckRecipeLimit() )
            {
                // Over the limit, the activation dialog opens modeless and the import stops. When
                // called for a launch file, the caller still clears that file, so it will not be
                // offered again.
                ActivationDialog win = new ActivationDialog( false, true );
                win.Owner = this;
                win.Show();
                return;
            }

            // The import needs a Yes confirmation, then the importer dialog runs modally, owned by
            // the window that contains this one.
            if (MessageBox.Show("Are you sure you want to import the recipes contained in this file?",
                                    "Import Recipes",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Import the recipes.
                RecipeImporterDialog dialog = new RecipeImporterDialog();
                dialog.FileName = filename;
                dialog.Owner = Window.GetWindow(this);
                dialog.ShowDialog();
            }
        }

        #endregion
    }
}
