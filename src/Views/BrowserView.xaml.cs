/*
 * Hosts an embedded Chromium browser inside a recipe container and turns the page being viewed
 * into a new recipe. The recipe comes either from text the user captures field by field, or from a
 * server-side parse of the whole page. Captured text goes into ClipboardData, keyed by each toggle
 * button's content. UpdateClipboardButtons derives hasData from that text and any copied image,
 * and hasData decides whether the save command builds the recipe locally or calls DownloadRecipe.
 * The browser is created on the first Loaded, recreated when CEF closes it, and detached from its
 * handlers when the main window closes. Its main-frame load events set isLoading, which
 * UpdateButtons shows in the toolbar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json.Linq;
using Paprika.Base;
using Paprika.Billing;
using Paprika.Controls;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Popups;
using Paprika.Properties;
using Paprika.Utils;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Paprika.Views
{
    public partial class BrowserView : BaseUserControl, ILifeSpanHandler, IContextMenuHandler, IRecipeContainer
    {
        /// <summary>
        /// Static, so one command and its Ctrl+S gesture are shared by every instance; each
        /// instance binds it to its own handler through _saveRecipeCommandBinding.
        /// </summary>
        public static RoutedCommand SaveRecipeCommand = new RoutedCommand();

        /// <summary>
        /// Null until the first Loaded, which is how Control_Loaded tells a first load from a later
        /// one; replaced with a new instance in OnBeforeClose.
        /// </summary>
        private ChromiumWebBrowser Browser;

        /// <summary>
        /// Created once in Control_Loaded and present in the main window's CommandBindings only
        /// while the view is shown in its recipe container, so Ctrl+S reaches this view only then.
        /// </summary>
        private CommandBinding _saveRecipeCommandBinding;

        /// <summary>
        /// The Content string of each button doubles as its key into ClipboardData, so button text
        /// must match the keys read in SaveRecipeClicked.
        /// </summary>
        private List<RadToggleButton> clipboardButtons;

        private Binding canGoBackBinding;
        private Binding canGoForwardBinding;

        /// <summary>
        /// Captured text per field; ResetClipboardData replaces it with a new dictionary rather
        /// than clearing it.
        /// </summary>
        private Dictionary<string, string> ClipboardData;

        private RadContextMenu bookmarksMenu;

        /// <summary>
        /// Script resource text, prepended to the style-extraction call in DownloadRecipe so that
        /// its function is defined before it is invoked.
        /// </summary>
        private string javascriptCode;

        /// <summary>
        /// Set only by UpdateClipboardButtons; true when any field has text or an image has been
        /// copied, and it switches saving between local creation and download.
        /// </summary>
        private bool hasData;

        /// <summary>
        /// Thumbnail picked through Copy Image, paired with downloadedImageUrl; ResetClipboardData
        /// clears both.
        /// </summary>
        private BitmapSource downloadedImage;

        private string downloadedImageUrl;

        /// <summary>
        /// Follows the main frame's FrameLoadStart and FrameLoadEnd events and the Refresh/Stop
        /// button, and drives UpdateButtons.
        /// </summary>
        private bool isLoading;

        #region Constructor

        static BrowserView()
        {
            // Ctrl+S fires the command wherever it is bound, which here is the main window while
            // this view is visible.
            SaveRecipeCommand.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));
        }

        public BrowserView()
        {
            InitializeComponent();
        }

        #endregion

        #region BaseUserControl Overrides

        protected override void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on every Loaded, before the early return, because Control_Unloaded
            // unsubscribes; this keeps the close cleanup attached across Unloaded/Loaded cycles.
            App.CurrentApp.MainWindow.Closing += MainWindowClosing;

            // A later Loaded, after an Unloaded such as a theme change's, keeps the browser, its
            // save binding and the captured data.
            if (Browser != null) return;

            _saveRecipeCommandBinding = new CommandBinding(SaveRecipeCommand, SaveRecipeClicked);

            // Browser.Address read next is still just the configured default URL at this point.
            CreateBrowser();

            AddressBarTextBox.Text = Browser.Address;

            // The list must exist before ResetClipboardData, whose call to UpdateClipboardButtons
            // iterates it.
            clipboardButtons = new List<RadToggleButton> { nameButton, ingredientsButton, directionsButton, servingsButton, prepButton, cookButton, difficultyButton, nutritionButton, notesButton };
            ResetClipboardData();

            // Sets the initial toolbar with isLoading false: Refresh label and no spinner.
            UpdateButtons();

            if (javascriptCode == null)
            {
                // The script is read once per instance.
                using (var streamReader = new StreamReader(Application.GetResourceStream(new Uri("pack://application:,,,/Resources/browser.js")).Stream))
                    javascriptCode = streamReader.ReadToEnd();
            }
        }

        protected override void Control_Unloaded(object sender, RoutedEventArgs e)
        {
            // MainWindow may already be null during shutdown, so the unsubscribe is guarded.
            if (App.CurrentApp.MainWindow != null)
                App.CurrentApp.MainWindow.Closing -= MainWindowClosing;
        }

        private void MainWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Detaches handlers and bindings from the browser as the window closes; the control
            // stays in its container.
            CleanupBrowser();
        }

        public override void ViewWillAppear()
        {
            // Forwards to the container view instead of the base class; the base ViewWillAppear
            // runs in ViewWillAppearInRecipeContainer.
            recipeContainerView.ViewWillAppear();
        }

        public override void ViewWillDisappear()
        {
            recipeContainerView.ViewWillDisappear();
        }

        #endregion

        public void ViewWillAppearInRecipeContainer()
        {
            base.ViewWillAppear();
            // Binding at window level lets Ctrl+S work wherever focus is in the window; the
            // matching disappear call removes it so a hidden view no longer handles the gesture.
            App.CurrentApp.MainWindow.CommandBindings.Add(_saveRecipeCommandBinding);
        }

        public void ViewWillDisappearInRecipeContainer()
        {
            base.ViewWillDisappear();
            App.CurrentApp.MainWindow.CommandBindings.Remove(_saveRecipeCommandBinding);
        }

        #region Listeners

        private void ResetClicked(object sender, RoutedEventArgs e)
        {
            ResetClipboardData();
        }
        
        private void SaveRecipeClicked(object sender, RoutedEventArgs e)
        {
            // The recipe limit is checked before anything is created; when it fails an activation
            // dialog opens non-modally and the save stops.
            if (!PurchaseManager.Shared.CheckRecipeLimit())
            {
                new ActivationDialog(false, true) { Owner = Window.GetWindow(this) }.Show();
                return;
            }

            // With captured data the recipe is built locally from ClipboardData; otherwise the
            // whole page goes to DownloadRecipe for parsing.
            if (hasData)
            {
                var recipe = Context.Recipes.Create();
                recipe.Initialize();

                // Keys match the toggle buttons' Content strings; a field never captured leaves
                // its recipe property empty.
                recipe.Name = ClipboardData.GetValueOrDefault("Name");
                recipe.Ingredients = ClipboardData.GetValueOrDefault("Ingredients");
                recipe.Directions = ClipboardData.GetValueOrDefault("Directions");
                recipe.Servings = ClipboardData.GetValueOrDefault("Servings");
                recipe.PrepTime = ClipboardData.GetValueOrDefault("Prep");
                recipe.CookTime = ClipboardData.GetValueOrDefault("Cook");
                recipe.Difficulty = ClipboardData.GetValueOrDefault("Difficulty");
                recipe.Notes = ClipboardData.GetValueOrDefault("Notes");
                recipe.NutritionalInfo = ClipboardData.GetValueOrDefault("Nutrition");

                // Image URL and bitmap come only from Copy Image; with no copied image both are
                // null.
                recipe.ImageUrl = downloadedImageUrl;
                recipe.SourceUrl = Browser.Address;
                recipe.Source = StringUtil.GetSource(Browser.Address);

                recipeContainerView.EditRecipe(recipe, downloadedImage, null, null);

                // Clears fields, image and preview, so the save button returns to Download for the
                // next page.
                ResetClipboardData();
            }
            else
            {
                DownloadRecipe();
            }
        }
        
        private void BackClicked(object sender, RoutedEventArgs e)
        {
            Browser.Back();
        }
        
        private void ForwardClicked(object sender, RoutedEventArgs e)
        {
            Browser.Forward();
        }
        
        private void BookmarksClicked(object sender, RoutedEventArgs e)
        {
            // Rebuilt on every click so added, edited or deleted bookmarks appear without a
            // restart.
            bookmarksMenu = BuildBookmarksMenu();
            bookmarksMenu.PlacementTarget = sender as Button;
            bookmarksMenu.IsOpen = true;
        }
        
        private void ReloadClicked(object sender, RoutedEventArgs e)
        {
            // The button toggles between Stop and Refresh; isLoading is set here at once rather
            // than waiting for the frame events, so the label flips immediately.
            if (isLoading)
            {
                Browser.Stop();
                isLoading = false;
            }
            else
            {
                Browser.Reload();
                isLoading = true;
            }
            UpdateButtons();
        }
        
        private void AddressBarKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var inputUrl = AddressBarTextBox.Text.Trim();
                if (string.IsNullOrEmpty(inputUrl))
                    return;

                string url = null;

                if (inputUrl.StartsWith("chrome://") || inputUrl.StartsWith("about:"))
                {
                    url = inputUrl;
                }
                else if (inputUrl.Contains(" ") || !inputUrl.Contains("."))
                {
                    url = $"http://www.google.com/search?q={Uri.EscapeDataString(inputUrl)}";
                }
                else
                {
                    url = inputUrl.StartsWith("http") ? inputUrl : $"http://{inputUrl}";
                }

                LoadUrl(url);
            }
        }
        
        private async void ClipboardButtonClicked(object sender, RoutedEventArgs e)
        {
            var button = (RadToggleButton)sender;
            // The button's Content is the field key, the same string SaveRecipeClicked reads back.
            var key = (string)button.Content;

            // The field is processed in a later dispatcher operation; the await finishes once the
            // async lambda reaches its first await, not when ProcessField completes.
            await Dispatcher.BeginInvoke((Action)(async () => await ProcessField(key)));
        }
        
        private void AddBookmarkClicked(object sender, RoutedEventArgs e)
        {
            // Pre-fills the dialog with the current page title and address.
            new AddBookmarkDialog { BookmarkTitle = Browser.Title, BookmarkUrl = Browser.Address, Owner = Window.GetWindow(this) }.ShowDialog();
        }
        
        private void EditBookmarksClicked(object sender, RoutedEventArgs e)
        {
            new EditBookmarksDialog { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        
        private void BookmarkClicked(object sender, RoutedEventArgs e)
        {
            // Each bookmark item's Tag holds its URL, set by BuildBookmarksMenu.
            var url = (string)((RadMenuItem)sender).Tag;
            LoadUrl(url);
        }

        #endregion

        #region Browser Events

        private void WebViewLoadError(object sender, LoadErrorEventArgs e)
        {
            // Aborted is raised when a load is cancelled, as by Stop or by LoadUrl starting a new
            // load, so it is not logged.
            if (e.ErrorCode != CefErrorCode.Aborted)
                Console.WriteLine("WebView Load Error. Code: {0} Text: {1}", e.ErrorCode.ToString(), e.ErrorText);
        }
        
        private void WebViewFrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Subframes such as iframes raise these events too; only the main frame drives the
            // loading state.
            if (!e.Frame.IsMain)
                return;

            // CEF raises these events off the UI thread, so UI state is changed through the
            // dispatcher.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                isLoading = false;
                UpdateButtons();
            }));
        }
        
        private void WebViewFrameLoadStart(object sender, FrameLoadStartEventArgs e)
        {
            if (!e.Frame.IsMain)
                return;

            Dispatcher.BeginInvoke((Action)(() =>
            {
                isLoading = true;
                // The address bar follows each main-frame navigation, including ones started by
                // links in the page.
                AddressBarTextBox.Text = e.Url;
                UpdateButtons();
            }));
        }
        
        private void ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            Console.WriteLine(e.Message);
        }
        
        /// <summary>
        /// Returns null instead of throwing when base64 decoding, the download or image decoding
        /// fails, so callers receive a null bitmap.
        /// </summary>
        private async Task<BitmapSource> DownloadRecipeImage(string url, bool createThumbnail)
        {
            byte[] data;
            // Only JPEG data URLs are decoded inline; any other URL takes the HTTP branch.
            var base64Header = "data:image/jpeg;base64,";
            if (url.StartsWith(base64Header))
            {
                try
                {
                    data = Convert.FromBase64String(url.Replace(base64Header, ""));
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                try
                {
                    // Responses are capped at 16 * 1024 * 1024 = 16,777,216 bytes; a larger body
                    // makes GetByteArrayAsync throw, which the catch turns into null.
                    using (var httpClient = new HttpClient {MaxResponseContentBufferSize = 16 * 1024 * 1024, DefaultRequestHeaders = { { "User-Agent", SystemUtil.UserAgent() } }})
                        data = await httpClient.GetByteArrayAsync(url);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            try
            {
                using (var ms = new MemoryStream(data))
                {
                    var image = BitmapUtil.CreateFromStream(ms);
                    // Thumbnails (280 passed to CreateThumbnail) serve the preview and new
                    // recipes; SaveImageClicked requests the full image.
                    return createThumbnail ? BitmapUtil.CreateThumbnail(image, 280, true) : image;
                }
            }
            catch
            {
                return null;
            }
        }
        
        private RadContextMenu BuildBookmarksMenu()
        {
            var menu = new RadContextMenu();
            
            // Order: the two bookmark actions, a separator, the fixed supported-sites link,
            // another separator, then the user's bookmarks.
            menu.AddItem("Add Bookmark...", AddBookmarkClicked, null, false, true);
            menu.AddItem("Edit Bookmarks...", EditBookmarksClicked, null, false, true);
            
            menu.AddSeparator();
            
            menu.AddItem("Supported Sites", BookmarkClicked, "http://www.recipes.example/sites/", false, true);
            
            menu.AddSeparator();
            
            // Bookmarks marked "deleted" stay in the store but are hidden; the rest sort by
            // lowercased title, so ordering ignores case.
            foreach (var bookmark in Context.Bookmarks.Where(b => b.Status != "deleted").OrderBy(b => b.Title.ToLower()))
                menu.AddItem(bookmark.Title, BookmarkClicked, bookmark.Url, false, true);
            
            return menu;
        }
        
        /// <summary>
        /// Text source priority: the page selection, then the system clipboard, then an empty
        /// string.
        /// </summary>
        private async Task ProcessField(string key)
        {
            string clipboardText = null;

            try
            {
                // Only OutOfMemoryException is caught here; it leaves clipboardText null.
                clipboardText = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (OutOfMemoryException ex)
            {
                Console.WriteLine("Clipboard threw out of memory when getting text. " + ex.Message);
            }
            
            string selectedText = null;

            try
            {
                // Reads the selection through script; a failure is logged and leaves selectedText
                // null, so the clipboard text is used.
                var response = await Browser.EvaluateScriptAsync("window.getSelection().toString()");
                selectedText = (string)response.Result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Selection could not be copied. Reason:\n" + ex.Message);
            }

            var text = !string.IsNullOrEmpty(selectedText) ? selectedText : clipboardText;
            if (text == null) text = "";

            var existingValue = ClipboardData.GetValueOrDefault(key);

            // A first, non-empty capture is stored directly; clearing the clipboard and the page
            // selection keeps the same text from being picked up by the next field button.
            if (string.IsNullOrEmpty(existingValue) && text.Length > 0)
            {
                ClipboardData[key] = text;
                Clipboard.Clear();
                UpdateClipboardButtons();
                Browser.ExecuteScriptAsync("window.getSelection().removeAllRanges()");
                ShowNotification($"{key} captured.");
            }
            else
            {
                // Otherwise the field already has text or nothing new was found: existing "2 eggs"
                // plus selected "1 cup flour" opens the editor with "2 eggs\n1 cup flour"; an
                // empty field with no text opens it empty, and Cancel keeps the stored value.
                var newValue = string.IsNullOrEmpty(existingValue) ? text : $"{existingValue}\n{text}";

                var dialog = new EditTextDialog {InitialText = newValue, Key = key};
                // The key is taken back from the dialog, so the value is stored under whatever Key
                // it returns.
                if (dialog.ShowDialog() == true)
                    ClipboardData[dialog.Key] = dialog.Text;

                UpdateClipboardButtons();
            }
        }
        
        private void UpdateClipboardButtons()
        {
            // A copied image alone counts as data and switches the button to Create Recipe.
            var hasData = downloadedImage != null;

            foreach (var button in clipboardButtons)
            {
                var key = (string)button.Content;
                var hasValue = !string.IsNullOrEmpty(ClipboardData.GetValueOrDefault(key));
                
                button.IsChecked = hasValue;

                if (hasValue)
                    hasData = true;
            }

            this.hasData = hasData;

            // Icon and label switch together with hasData.
            saveButtonIcon.Text = this.hasData ? "\uF0C7" : "\uF019";
            saveButtonText.Text = this.hasData ? "Create Recipe" : "Download";
        }
        
        private void ResetClipboardData()
        {
            ClipboardData = new Dictionary<string, string>();
            downloadedImage = null;
            downloadedImageUrl = null;
            // Clearing the preview keeps it in step with the emptied image fields.
            image.Source = null;
            UpdateClipboardButtons();
        }
        
        /// <summary>
        /// Async void, called without await from SaveRecipeClicked; the busy indicator is turned
        /// off on the error paths and at the end.
        /// </summary>
        private async void DownloadRecipe()
        {
            busyIndicator.IsBusy = true;

            string html = null;
            string styles = null;
            
            try
            {
                // Script body and call are sent together so the function exists in the page before
                // it runs; a failure only loses style info and parsing continues with styles null.
                var response = await Browser.EvaluateScriptAsync($"{javascriptCode}\n PaprikaGetStyleAndPositionInfoFromPage()");
                styles = (string)response.Result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Styles could not be retrieved from page. Reason:\n" + ex.Message);
            }

            try
            {
                // Without the page HTML nothing can be parsed, so this failure ends the download
                // with an error box.
                var response = await Browser.EvaluateScriptAsync("document.documentElement.outerHTML");
                html = (string)response.Result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("HTML could not be retrieved from page. Reason:\n" + ex.Message);
                busyIndicator.IsBusy = false;
                MessageBox.Show(ex.Message, "Error Processing Recipe", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var client = PaprikaApiClient.SharedClient;

            JObject result = null;

            try
            {
                // On failure result stays null, so the recipe block below is skipped and the
                // method falls through to the end.
                result = await client.GetRecipeAsync(Browser.Address, html, styles);
            }
            catch (Exception ex)
            {
                busyIndicator.IsBusy = false;
                MessageBox.Show(ex.Message, "Error Processing Recipe", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (result != null)
            {
                var recipe = Context.Recipes.Create();
                recipe.Initialize();

                // The parse result's snake_case fields map onto recipe properties; a missing field
                // converts to null.
                recipe.Name = (string)result["name"];
                recipe.PrepTime = (string)result["prep_time"];
                recipe.CookTime = (string)result["cook_time"];
                recipe.Difficulty = (string)result["difficulty"];
                recipe.Servings = (string)result["servings"];
                recipe.Ingredients = (string)result["ingredients"];
                recipe.Directions = (string)result["directions"];
                recipe.Notes = (string)result["notes"];
                recipe.NutritionalInfo = (string)result["nutritional_info"];
                recipe.ImageUrl = (string)result["image_url"];
                recipe.SourceUrl = Browser.Address;
                recipe.Source = StringUtil.GetSource(Browser.Address);

                BitmapSource img = null;
                // The image is fetched as a thumbnail only when the parse returned a non-empty
                // URL.
                if (recipe.ImageUrl != null && recipe.ImageUrl.Length > 0)
                    img = await DownloadRecipeImage(recipe.ImageUrl, true);

                recipeContainerView.EditRecipe(recipe, img, null, null);
            }

            busyIndicator.IsBusy = false;
        }
        
        private void UpdateButtons()
        {
            // While loading: Stop label, spinner on, and 26 units of right padding in the address
            // bar instead of 4.
            reloadButtonIcon.Text = isLoading ? "\uF00D" : "\uF01E";
            reloadButtonText.Text = isLoading ? "Stop" : "Refresh";

            spinningWheel.IsSpinning = isLoading;

            AddressBarTextBox.Padding = isLoading ? new Thickness(4, 2, 26, 2) : new Thickness(4, 2, 4, 2);
        }

        #endregion

        #region IContextMenuHandler Implementation

        /// <summary>
        /// Left empty; RunContextMenu replaces the menu entirely, so the model is not changed here.
        /// </summary>
        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            // false leaves every command to CEF's default handling.
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
            // CEF calls this off the UI thread, so the WPF menu set by RunContextMenu is cleared
            // on the browser's dispatcher.
            Browser.Dispatcher.Invoke((Action)(() => Browser.ContextMenu = null));
        }

        /// <summary>
        /// Always returns true, so CEF shows no native menu; with neither an image nor selected
        /// text no menu appears.
        /// </summary>
        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // Images take precedence: right-clicking a selected image offers only the image items.
            var imageUrl = parameters.HasImageContents ? parameters.SourceUrl : null;
            var selectedText = parameters.SelectionText;

            // Runs synchronously on the browser's dispatcher because CEF calls this handler from
            // its own thread.
            Browser.Dispatcher.Invoke((Action)(() =>
            {
                var contextMenu = new ContextMenu();
                var anyItemsAdded = false;

                if (!string.IsNullOrEmpty(imageUrl))
                {
                    contextMenu.AddItem("Copy Image", CopyImageClicked, imageUrl);
                    contextMenu.AddItem("Save Image", SaveImageClicked, imageUrl);
                    anyItemsAdded = true;
                }
                else if (!string.IsNullOrEmpty(selectedText))
                {
                    contextMenu.AddItem("Copy", CopyTextClicked, selectedText);
                    anyItemsAdded = true;
                }

                if (anyItemsAdded)
                {
                    contextMenu.IsOpen = true;
                    Browser.ContextMenu = contextMenu;
                }
            }));

            return true;
        }
        
        private async void CopyImageClicked(object sender, RoutedEventArgs e)
        {
            // The URL comes from the Tag that RunContextMenu set on the item.
            var imageUrl = ((MenuItem)sender).Tag as string;

            // Replaces any earlier copied image; the thumbnail becomes both the preview and the
            // image used on the next local save.
            downloadedImage = await DownloadRecipeImage(imageUrl, true);
            downloadedImageUrl = imageUrl;

            image.Source = downloadedImage;
            UpdateClipboardButtons();
        }
        
        private async void SaveImageClicked(object sender, RoutedEventArgs e)
        {
            var imageUrl = ((MenuItem) sender).Tag as string;

            var suggestedFilename = "Image.jpg";

            try
            {
                // Suggests the last path segment, so a URL path ending in /photos/cake.jpg gives
                // "cake.jpg"; a URL that cannot be parsed keeps "Image.jpg".
                suggestedFilename = Path.GetFileName(new Uri(imageUrl).LocalPath);
            }
            catch { }
            
            var dialog = new Microsoft.Win32.SaveFileDialog {FileName = suggestedFilename, DefaultExt = ".jpg", Filter = "JPEG File (*.jpg) | *.jpg;"};
            
            var result = dialog.ShowDialog();
            if (result == true)
            {
                // Downloaded at full size, and only after the user picks a file name.
                var image = await DownloadRecipeImage(imageUrl, false);
                BitmapUtil.SavePhoto(image, dialog.FileName);
            }
        }
        
        private void CopyTextClicked(object sender, RoutedEventArgs args)
        {
            var txt = ((MenuItem)sender).Tag as string;

            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; the error
                // is only logged.
                Clipboard.SetText(txt);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing to clipboard: {0}", ex.Message);
            }
        }

        #endregion

        #region ILifeSpanHandler Implementation 

        /// <summary>
        /// Popups with a positive X, Y, width and height open as usual (false); if any of them is
        /// zero or less, the URL loads in this browser and the popup is cancelled (true).
        /// </summary>
        public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;

            if (windowInfo.X > 0 && windowInfo.Y > 0 && windowInfo.Width > 0 && windowInfo.Height > 0)
                return false;

            Console.WriteLine("onBeforePopup, no dimensions, loading in main browser");

            // Loads through the control that raised the event, which for this view's handler is
            // its own browser.
            browserControl.Load(targetUrl);

            return true;
        }

        public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
            Console.WriteLine("onBeforeClose");
            
            // Only this view's own browser is recreated, not a popup it opened. Handler callbacks
            // arrive off the WPF dispatcher thread, so removing and rebuilding the control is
            // queued onto the UI thread.
            if (browserControl == Browser && !browser.IsPopup)
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    WebViewContainer.Children.Remove(Browser);

                    CleanupBrowser();
                    CreateBrowser();

                }));
            }
        }

        /// <summary>
        /// false lets CEF carry on with its normal close, which then reaches OnBeforeClose.
        /// </summary>
        public bool DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            return false;
        }

        public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        #endregion

        #region ChromiumWebBrowser Helpers

        private void CreateBrowser()
        {
            // Plugins follow the user setting read at creation; a changed setting applies to the
            // next browser created.
            var browserSettings = new BrowserSettings { Plugins = Settings.Default.DisableBrowserPlugins ? CefState.Disabled : CefState.Enabled };
            Browser = new ChromiumWebBrowser();
            Browser.BrowserSettings = browserSettings;
            Browser.Address = Settings.Default.DefaultUrl;

            // This view handles the browser's popups, closes and context menus.
            Browser.LifeSpanHandler = this;
            Browser.MenuHandler = this;

            Browser.FrameLoadStart += WebViewFrameLoadStart;
            Browser.FrameLoadEnd += WebViewFrameLoadEnd;
            Browser.LoadError += WebViewLoadError;

            // Back and Forward enabled states bind to CanGoBack and CanGoForward, so they track
            // history without manual updates; CleanupBrowser clears these bindings.
            canGoBackBinding = new Binding("CanGoBack");
            canGoBackBinding.Source = Browser;
            BindingOperations.SetBinding(backButton, IsEnabledProperty, canGoBackBinding);
            
            canGoForwardBinding = new Binding("CanGoForward");
            canGoForwardBinding.Source = Browser;
            BindingOperations.SetBinding(forwardButton, IsEnabledProperty, canGoForwardBinding);

            // Adding to the container shows the browser; OnBeforeClose removes the old control
            // before a new one is added here.
            WebViewContainer.Children.Add(Browser);
        }
        
        /// <summary>
        /// Undoes CreateBrowser's wiring on the current Browser, so it must run before
        /// CreateBrowser assigns a new one.
        /// </summary>
        private void CleanupBrowser()
        {
            Browser.LifeSpanHandler = null;
            
            Browser.FrameLoadStart -= WebViewFrameLoadStart;
            Browser.FrameLoadEnd -= WebViewFrameLoadEnd;
            Browser.LoadError -= WebViewLoadError;

            // Clears any Telerik context menu attached to the browser.
            RadContextMenu.SetContextMenu(Browser, null);

            BindingOperations.ClearBinding(backButton, IsEnabledProperty);
            BindingOperations.ClearBinding(forwardButton, IsEnabledProperty);
        }

        #endregion

        #region Public Functions

        public void LoadUrl(string url)
        {
            // Stops a load already in progress first; the resulting Aborted error is skipped by
            // WebViewLoadError.
            if (Browser.IsLoading)
                Browser.Stop();

            Browser.Load(url);
        }

        public void HighlightAddressBar()
        {
            // Moves keyboard focus to the address bar.
            AddressBarTextBox.Focus();
        }

        #endregion
    }
}
