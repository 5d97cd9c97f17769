/*
 * Shows one recipe in a WPF view. Header fields are written straight into XAML controls, and the
 * ingredients and directions are rendered as HTML in two embedded Chromium browsers. Setting
 * CurrentRecipe clears the selection state and calls QueueRefresh. RefreshData fills the fields
 * only once both browsers are initialized, and each page load then injects a shared script, sizes
 * its browser to the content height, restores the saved selection and installs click handlers.
 * Page script reports selections back through an object registered as "Paprika". Messenger
 * subscriptions close or reload the view when the recipe changes elsewhere, and the Edit and Back
 * shortcuts are attached to the main window only while the view is shown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CefSharp;
using CefSharp.Wpf;
using Fractions;
using GalaSoft.MvvmLight.Messaging;
using Paprika.Base;
using Paprika.Controls;
using Paprika.Data;
using Paprika.Ingredients;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Exporters;
using Paprika.Utils;
using System.ComponentModel;
using System.IO;
using Paprika.Windows.Utils;

namespace Paprika.Views
{
    /// <summary>
    /// Page script in both browsers calls these methods through the object registered as "Paprika".
    /// They only store strings on the view, and WebViewFrameLoadEnd hands those strings back to the
    /// page after the next load, so a highlighted selection survives a reload.
    /// </summary>
    internal class PaprikaJavascriptObject
    {
        private RecipeView recipeView;

        public PaprikaJavascriptObject(RecipeView recipeView)
        {
            this.recipeView = recipeView;
        }

        /// <summary>
        /// Stores the string exactly as the page sends it. It is later passed unchanged to
        /// PaprikaReselectIngredients.
        /// </summary>
        public void changeSelectedIngredients_(string ingredients)
        {
            recipeView.SelectedIngredients = ingredients;
        }

        /// <summary>
        /// Turns the index into text, so 2 becomes "2", which is later passed to
        /// PaprikaReselectDirection the same way.
        /// </summary>
        public void changeSelectedDirection_(int direction)
        {
            recipeView.SelectedDirection = direction + "";
        }
    }

    /// <summary>
    /// Interaction logic for RecipeView.xaml
    /// </summary>
    public partial class RecipeView : BaseUserControl, IContextMenuHandler
    {
        /// <summary>
        /// Each of these three events is raised only if it has subscribers. The edit and duplicate
        /// events carry the recipe shown at the time of the click.
        /// </summary>
        public event EventHandler<EditRecipeEventArgs> EditRecipe;
        public event EventHandler<EditRecipeEventArgs> DuplicateRecipe;
        public event EventHandler CloseRecipe;


        /// <summary>
        /// Kept across reloads of the same recipe. ResetData clears it whenever CurrentRecipe is
        /// assigned.
        /// </summary>
        public string SelectedIngredients { get; set; }

        public string SelectedDirection { get; set; }

        /// <summary>
        /// Static, so the script resource is read by the first view to load and then shared by
        /// every instance.
        /// </summary>
        private static string JavascriptCode;

        /// <summary>
        /// Stays null until Control_Loaded runs, which is why RefreshData checks for null before
        /// using either browser.
        /// </summary>
        private RecipeWebView IngredientsWebView { get; set; }

        private RecipeWebView DirectionsWebView { get; set; }

        /// <summary>
        /// The gestures are added once in the static constructor, so every instance shares Ctrl+E
        /// for edit and Escape for back.
        /// </summary>
        public static RoutedCommand EditCommand = new RoutedCommand();
        /// <summary>
        /// Created per instance in Control_Loaded and attached only between ViewWillAppear and
        /// ViewWillDisappear.
        /// </summary>
        private CommandBinding _editCommandBinding;

        public static RoutedCommand BackCommand = new RoutedCommand();
        private CommandBinding _backCommandBinding;
        
        static RecipeView()
        {
            EditCommand.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control));
            BackCommand.InputGestures.Add(new KeyGesture(Key.Escape, ModifierKeys.None));
        }

        /// <summary>
        /// Holds the image set in XAML, captured at load. It is shown when the recipe has no photo
        /// or its thumbnail cannot be made.
        /// </summary>
        ImageSource _placeholderSource;

        /// <summary>
        /// Only used to make a distinct query string for each page load URL.
        /// </summary>
        private Random _random;
        
        public RecipeView()
        {
            this.InitializeComponent();
        }

        protected override void Control_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;
            _random = new Random();
            _placeholderSource = recipeImage.Source;

            // Resize tracking is left out in the designer, where no browser content is measured.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                SizeChanged += RecipeViewSizeChanged;

            }

            // The bindings do nothing until ViewWillAppear adds them to the main window.
            _editCommandBinding = new CommandBinding(EditCommand, EditClicked);
            _backCommandBinding = new CommandBinding(BackCommand, BackClicked);

            // create webviews
            IngredientsWebView = new RecipeWebView();
            // Makes this view the context menu handler, so the IContextMenuHandler members below
            // can suppress the browser menu.
            IngredientsWebView.MenuHandler = this;
            IngredientsWebView.FrameLoadEnd += WebViewFrameLoadEnd;
            IngredientsWebView.ConsoleMessage += WebViewConsoleMessage;
            IngredientsWebView.RequestBringIntoView += WebViewRequestBringIntoView;
            IngredientsWebView.LoadError += WebViewLoadError;
            // A starting height only. It is replaced by the measured content height after each
            // load.
            IngredientsWebView.Height = 500;

            // register javascript
            IngredientsWebView.RegisterJsObject("Paprika", new PaprikaJavascriptObject(this));

            // add it to our view
            IngredientsWebViewContainer.Children.Add(IngredientsWebView);

            // create webviews
            DirectionsWebView = new RecipeWebView();
            // Set up the same way as the ingredients browser. The shared handlers tell the two
            // apart by comparing the sender.
            DirectionsWebView.MenuHandler = this;
            DirectionsWebView.FrameLoadEnd += WebViewFrameLoadEnd;
            DirectionsWebView.ConsoleMessage += WebViewConsoleMessage;
            DirectionsWebView.RequestBringIntoView += WebViewRequestBringIntoView;
            DirectionsWebView.LoadError += WebViewLoadError;
            DirectionsWebView.Height = 500;

            // register javascript
            DirectionsWebView.RegisterJsObject("Paprika", new PaprikaJavascriptObject(this));

            // add it to our view
            DirectionsWebViewContainer.Children.Add(DirectionsWebView);

            // The script is read at most once per process. Later views reuse the static text.
            if (JavascriptCode == null)
            {
                Uri uri = new Uri("pack://application:,,,/Resources/functions.js");
                using (StreamReader streamReader = new StreamReader(Application.GetResourceStream(uri).Stream))
                {
                    JavascriptCode = streamReader.ReadToEnd();
                }
            }

            // Registers the messenger subscriptions with this instance as recipient.
            AddRecipeChangeHandlers();
        }

        protected override void Control_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            // Adding the bindings to the main window lets the shortcuts work wherever focus is in
            // that window, but only while this view is shown.
            App.CurrentApp.MainWindow.CommandBindings.Add(_editCommandBinding);
            App.CurrentApp.MainWindow.CommandBindings.Add(_backCommandBinding);
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            // Removes the same binding objects that ViewWillAppear added.
            App.CurrentApp.MainWindow.CommandBindings.Remove(_editCommandBinding);
            App.CurrentApp.MainWindow.CommandBindings.Remove(_backCommandBinding);
        }

        /// <summary>
        /// Handles changes to the recipes
        /// </summary>
        private void AddRecipeChangeHandlers()
        {
            // The "recipes" token also matches the messages this view sends after saving a
            // favorite or scale change, so those saves come back here as Update and reload the
            // page.
            Messenger.Default.Register<EntityUpdatedMessage>(this, "recipes", m =>
            {
                // Acts only when the changed list contains the recipe currently shown. Messages
                // about other recipes are ignored.
                if (m.ChangedEntities != null && m.ChangedEntities.Contains(_CurrentRecipe))
                {
                    if (m.Type == ChangeType.Remove)
                    {
                        // On removal the view clears itself through the property and then raises
                        // CloseRecipe, just as Back does.
                        CurrentRecipe = null;

                        if (CloseRecipe != null)
                        {
                            CloseRecipe(this, new EventArgs());
                        }
                    }
                    else if (m.Type == ChangeType.Update)
                    {
                        QueueRefresh();
                    }
                }
            });

            // A change to the FontSize setting reloads both HTML pages.
            Messenger.Default.Register<SettingChangedMessage>(this, "FontSize", FontSizeChanged);
        }

        protected override void RefreshData()
        {
            base.RefreshData();

            //  do we have something? could be null
            if (IngredientsWebView != null && IngredientsWebView.IsBrowserInitialized && DirectionsWebView != null && DirectionsWebView.IsBrowserInitialized)
            {
                PopulateFields();

            }


        }

        #region Events

        private void BackClicked(object sender, RoutedEventArgs e)
        {
            // Assigning null goes through the setter, which resets selection and queues a refresh.
            // PopulateFields then returns early because there is no recipe.
            CurrentRecipe = null;

            if (CloseRecipe != null)
            {
                CloseRecipe(this, new EventArgs());
            }
        }

        private void EditClicked(object sender, RoutedEventArgs e)
        {
            if (EditRecipe != null)
            {
                EditRecipe(this, new EditRecipeEventArgs(CurrentRecipe));
            }
        }

        private void DuplicateClicked(object sender, RoutedEventArgs e)
        {
            if (DuplicateRecipe != null)
            {
                DuplicateRecipe(this, new EditRecipeEventArgs(CurrentRecipe));
            }
        }

        private void AddToGroceryListClicked(object sender, RoutedEventArgs e)
        {
            // The dialog gets a one-item list holding the current recipe. A notification appears
            // only when the dialog returns true.
            var dialog = new ChooseIngredientsDialog
            {
                Recipes = new List<Recipe> {CurrentRecipe},
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                ShowNotification("Recipe added to grocery list.");

            }
        }

        private void FavoritesClicked(object sender, RoutedEventArgs e)
        {
            // Toggles the flag and keeps the button in step with it before saving, so the button
            // and the stored value agree.
            CurrentRecipe.OnFavorites = !CurrentRecipe.OnFavorites;
            favoritesButton.IsChecked = CurrentRecipe.OnFavorites;

            CurrentRecipe.MarkModifiedAndCalculateHash();
            Context.SaveChanges();

            // Broadcasting the update brings this view's own subscription back round to queue a
            // refresh.
            MessengerUtil.SendEntityUpdated(Messenger.Default, "recipes", _CurrentRecipe, ChangeType.Update, ChangeSource.UI);

            ShowNotification(CurrentRecipe.OnFavorites ? "Recipe added to favorites." : "Recipe removed from favorites");
        }

        private void AddToMealPlanClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new EditMealDialog
            {
                Owner = Window.GetWindow(this),
                Kind = MealKind.Recipe,
                Recipe = CurrentRecipe
            };

            if (dialog.ShowDialog() == true)
            {
                ShowNotification("Recipe added to meal plan.");
            }
        }

        private void DeleteClicked(object sender, RoutedEventArgs e)
        {
            // The confirmation is queued on the dispatcher, so the message box opens after the
            // click finishes processing.
            Dispatcher.BeginInvoke(new Action(() =>
            {
            if (MessageBox.Show("Are you sure you want to delete this recipe?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                CurrentRecipe.DeleteObject();
                Context.SaveChanges();

                // The Remove message reaches this view's own subscription, which clears the recipe
                // and raises CloseRecipe.
                MessengerUtil.SendEntityUpdated(Messenger.Default, "recipes", CurrentRecipe, ChangeType.Remove, ChangeSource.UI);
            }
            }));
        }
        
        private void EmailClicked(object sender, RoutedEventArgs e)
        {
            // The export actions are queued on the dispatcher the same way, each wrapping the
            // current recipe in a one-item list.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ExportHelper.ExportRecipesAndEmail(new List<Recipe> { CurrentRecipe });
            }));
        }

        private void ExportPaprikaRecipesClicked(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ExportHelper.ExportRecipesToFile(new List<Recipe> { CurrentRecipe }, ExportType.Paprikarecipes);
            }));
        }

        private void ExportHtmlClicked(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ExportHelper.ExportRecipesToFile(new List<Recipe> { CurrentRecipe }, ExportType.HTML);
            }));
        }

        private void PrintClicked(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                 // Builds printable HTML with the print option defaults and sends it to the shared
                 // printer.
                 HtmlExporter exporter = new HtmlExporter(HtmlOptions.PrintDefaults);
                string html = exporter.HtmlForRecipe(CurrentRecipe);
                Printer.Shared.PrintHtml(html);
            }));
        }

        private void ScaleClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new IngredientScaleDialog();
            dialog.Owner = Window.GetWindow(this);
            // The dialog opens with the stored scale printed as a fraction.
            dialog.InitialScale = IngredientParser.PrintFraction(_CurrentRecipe.ScaledFraction);

            if (dialog.ShowDialog() == true)
            {
                Fraction? newScale = RecipeScaler.FractionFromString(dialog.CurrentScale);

                // An entry that cannot be parsed, or that parses to zero, resets the scale to
                // "1/1" rather than storing it.
                if (newScale == null || newScale.Value.Equals(Fraction.Zero))
                {
                    _CurrentRecipe.Scale = "1/1";
                }
                else
                {
                    // Stored as numerator and denominator, so a parsed value of 3/2 is saved as
                    // "3/2".
                    _CurrentRecipe.Scale = string.Format("{0}/{1}", newScale.Value.Numerator, newScale.Value.Denominator);
                }

                _CurrentRecipe.MarkModifiedAndCalculateHash();
                Context.SaveChanges();

                // Saving and then broadcasting makes this view reload with the newly scaled
                // ingredients and servings.
                MessengerUtil.SendEntityUpdated(Messenger.Default, "recipes", _CurrentRecipe, ChangeType.Update, ChangeSource.UI);
            }
        }

        private void SourceClicked(object sender, RoutedEventArgs e)
        {
            NavigationManager.SharedManager.NavigateToBrowser(CurrentRecipe.SourceUrl);
        }

        #endregion

        #region WebView

        /// <summary>
        /// CefSharp raises FrameLoadEnd outside the WPF UI thread, so the work is marshalled to the
        /// Dispatcher before touching any controls. The outer await ends when the async lambda
        /// first yields, not when it completes.
        /// </summary>
        private async void WebViewFrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            await this.Dispatcher.BeginInvoke(new Action(async () =>
            {
                var webView = (ChromiumWebBrowser)sender;

                // Skips the work when the browser control is no longer loaded in the visual tree.
                if (!webView.IsLoaded)
                {
                    return;
                }

                try
                {
                    // Each LoadHtml replaces the page, so the shared functions must be injected
                    // again after every load. A failure is logged and the rest still runs.
                    await webView.EvaluateScriptAsync(JavascriptCode);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error loading Javascript. Error: " + ex.Message);
                }

                if (webView == IngredientsWebView)
                {
                    // The height is measured after the script runs, and the browser is made
                    // visible only once it has its real height.
                    IngredientsWebView.Height = await GetWebViewHeight(IngredientsWebView);
                    IngredientsWebView.Visibility = Visibility.Visible;

                    if (!string.IsNullOrEmpty(SelectedIngredients))
                    {
                        // Restores the saved selection before installing click handlers for new
                        // clicks.
                        webView.ExecuteScriptAsync(string.Format("PaprikaReselectIngredients('{0}')", SelectedIngredients));
                    }

                    webView.ExecuteScriptAsync("PaprikaAddOnClickHandlerIngredients()");
                }
                else if (webView == DirectionsWebView)
                {
                    DirectionsWebView.Height = await GetWebViewHeight(DirectionsWebView);
                    DirectionsWebView.Visibility = Visibility.Visible;

                    if (!string.IsNullOrEmpty(SelectedDirection))
                    {
                        webView.ExecuteScriptAsync(string.Format("PaprikaReselectDirection('{0}')", SelectedDirection));
                    }

                    webView.ExecuteScriptAsync("PaprikaAddOnClickHandlerDirections()");
                }

                // Restores the outer scroll bar to Auto after UpdateIngredients or
                // UpdateDirections forced it to Visible.
                RecipeScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

                // disable scroll bars
                webView.ExecuteScriptAsync("document.body.style.overflow ='hidden';");
            }));
        }

        private void WebViewRequestBringIntoView(object sender, RoutedEventArgs e)
        {
            // Marking the request handled stops it bubbling to RecipeScrollViewer, so focusing a
            // browser does not jump the outer scroll position.
            e.Handled = true;
        }

        private void WebViewConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            Console.WriteLine("WebView Console Message. Message: {0}", e.Message);
        }

        private void WebViewLoadError(object sender, LoadErrorEventArgs e)
        {
            Console.WriteLine("WebView Load Error. Code: {0} Text: {1}", e.ErrorCode.ToString(), e.ErrorText);
        }

        /// <summary>
        /// Reloads only the two HTML pages. The header fields are not rebuilt.
        /// </summary>
        public void FontSizeChanged(SettingChangedMessage m)
        {
            if (CurrentRecipe != null)
            {
                UpdateIngredients();
                UpdateDirections();
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Text reflows when the width changes, so both content heights are measured again, but
        /// only once both browsers are initialized.
        /// </summary>
        private async void RecipeViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsLoaded && IngredientsWebView.IsBrowserInitialized && DirectionsWebView.IsBrowserInitialized)
            {
                IngredientsWebView.Height = await GetWebViewHeight(IngredientsWebView);
                DirectionsWebView.Height = await GetWebViewHeight(DirectionsWebView);
            }
        }

        #endregion

        #region IContextMenuHandler

        /// <summary>
        /// Called prior to showing the context menu.  We don't want one at all.
        /// </summary>
        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Removing every item leaves the browser with an empty menu.
            model.Clear();
        }

        /// <summary>
        /// Called whena model is clicked.  Whatever.
        /// </summary>
        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            // Returning false reports that no menu command was handled.
            return false;
        }

        /// <summary>
        /// Called once the context menu is dismissed.
        /// </summary>
        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        /// <summary>
        /// Called before a context menu is displayed.  Whatever.
        /// </summary>
        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // We don't want to show a context menu, so always return true
            return true;
        }

        #endregion

        #region Data Population

        /// <summary>
        /// Fills the header controls from the recipe, then reloads both pages and updates the scale
        /// display. With no recipe it leaves everything as it was.
        /// </summary>
        private void PopulateFields()
        {
            if (CurrentRecipe == null)
            {
                return;
            }

            nameText.Text = CurrentRecipe.Name;
            prepText.Text = CurrentRecipe.PrepTime;
            cookText.Text = CurrentRecipe.CookTime;
            difficultyText.Text = CurrentRecipe.Difficulty;
            servingsText.Text = CurrentRecipe.Servings;
            categoriesText.Text = RecipeCategory.CategoriesToString(CurrentRecipe.Categories);
            rating.Value = CurrentRecipe.Rating;
            favoritesButton.IsChecked = CurrentRecipe.OnFavorites;

            // Uses the Source text when it is present. Otherwise it derives a source from the URL,
            // so a recipe with only a URL still shows one.
            string source = string.IsNullOrWhiteSpace(CurrentRecipe.Source) ? StringUtil.GetSource(CurrentRecipe.SourceUrl) : CurrentRecipe.Source;

            if (string.IsNullOrWhiteSpace(source))
            {
                sourceTextBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                sourceTextBlock.Visibility = Visibility.Visible;
                sourceText.Text = source;

                // The link is enabled only when there is a URL. Source text without a URL is shown
                // in dark grey with no underline.
                sourceHyperlink.IsEnabled = !string.IsNullOrWhiteSpace(CurrentRecipe.SourceUrl);

                if (sourceHyperlink.IsEnabled)
                {
                    sourceText.Foreground = sourceHyperlink.Foreground;
                    sourceHyperlink.TextDecorations = TextDecorations.Underline;
                }
                else
                {
                    var brush = App.CurrentApp.Resources["PaprikaDarkGreyColorBrush"] as SolidColorBrush;
                    sourceText.Foreground = brush;

                    sourceHyperlink.TextDecorations = null;
                }
            }

            // hide our boxes that don't have values
            prepBlock.Visibility = string.IsNullOrEmpty(CurrentRecipe.PrepTime) ? Visibility.Collapsed : Visibility.Visible;
            // Each of these blocks is collapsed when its value is null or empty.
            cookBlock.Visibility = string.IsNullOrEmpty(CurrentRecipe.CookTime) ? Visibility.Collapsed : Visibility.Visible;
            difficultyBlock.Visibility = string.IsNullOrEmpty(CurrentRecipe.Difficulty) ? Visibility.Collapsed : Visibility.Visible;
            servingsBlock.Visibility = string.IsNullOrEmpty(CurrentRecipe.Servings) ? Visibility.Collapsed : Visibility.Visible;

            // load the image for this recipe
            if (CurrentRecipe.PhotoPath != null)
            {
                // The thumbnail is sized to the image control's width. A null result falls back to
                // the placeholder.
                BitmapSource thumbnail = BitmapUtil.CreateScreenThumbFromFile(CurrentRecipe.PhotoPath, (int)recipeImage.Width);
                recipeImage.Source = thumbnail ?? _placeholderSource;
            }
            else
            {
                recipeImage.Source = _placeholderSource;
            }

            // AdjustRecipeScale runs last and overwrites servingsText with the scaled servings,
            // while servingsBlock visibility still follows the unscaled Servings.
            UpdateIngredients();
            UpdateDirections();
            AdjustRecipeScale();
        }

        private void UpdateIngredients()
        {
            // The browser is collapsed to height 0 and hidden, with the outer scroll bar forced
            // visible, until WebViewFrameLoadEnd measures the new page. Handlers left from earlier
            // loads are cleared before LoadHtml registers the next page.
            IngredientsWebView.Height = 0;
            RecipeScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;

            (IngredientsWebView.ResourceHandlerFactory as DefaultResourceHandlerFactory).Handlers.Clear();
            IngredientsWebView.Visibility = Visibility.Hidden;

            // load in the html
            string html = PaprikaHtml.BodyWithString(PaprikaHtml.IngredientsForString(_CurrentRecipe.ScaledIngredients));
            // The random query gives each load a distinct URL, for example
            // ".../ingredients?12345".
            IngredientsWebView.LoadHtml(html, "http://paprika/recipe/ingredients?" + _random.Next());
        }

        private void UpdateDirections()
        {
            DirectionsWebView.Height = 0;           
            RecipeScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;

            (DirectionsWebView.ResourceHandlerFactory as DefaultResourceHandlerFactory).Handlers.Clear();
            DirectionsWebView.Visibility = Visibility.Hidden;

            // load in the html
            string html = PaprikaHtml.BodyWithString(PaprikaHtml.DirectionsForString(_CurrentRecipe.Directions, _CurrentRecipe.Notes, _CurrentRecipe.NutritionalInfo));
            // The directions page combines the directions, notes and nutritional info into one
            // body.
            DirectionsWebView.LoadHtml(html, "http://paprika/recipe/directions?" + _random.Next());
        }

        private void AdjustRecipeScale()
        {
            servingsText.Text = _CurrentRecipe.ScaledServings;

            var scale = _CurrentRecipe.ScaledFraction;
            // With no scale the button reads "Scale 1x".
            var scaleFormatted = (scale != null) ? IngredientParser.PrintFraction(scale) : "1";
            scaleButton.Content = string.Format("{0} {1}x", "Scale", scaleFormatted);
        }

        private void ResetData()
        {
            // Clearing the selections stops a newly assigned recipe from re-highlighting lines
            // chosen for the previous one.
            SelectedIngredients = null;
            SelectedDirection = null;

            RecipeScrollViewer.ScrollToTop();
        }

        Recipe _CurrentRecipe;
        public Recipe CurrentRecipe
        {
            get => _CurrentRecipe;

            // The reset and refresh run on every assignment, even when the same recipe or null is
            // assigned again.
            set
            {
                _CurrentRecipe = value;

                ResetData();
                QueueRefresh();
            }
        }

        #endregion

        #region Utility

        private async Task<double> GetWebViewHeight(ChromiumWebBrowser webView)
        {
            return Convert.ToDouble((await webView.EvaluateScriptAsync("document.body.scrollHeight")).Result);
        }

        #endregion
    }
}
