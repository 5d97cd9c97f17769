/*
 * Provides a form for creating or editing one recipe. A caller sets SelectedCategories,
 * CurrentPhoto and NewPhoto before Recipe, because the Recipe setter calls PopulateFields, which
 * reads them to fill the category list and the photo. Save copies the cleaned text fields, rating,
 * image URL, photo and categories onto the recipe, creating an entity when there is none. It then
 * adds or refreshes the entity in Context, saves, broadcasts an entity message and raises
 * RecipeEdited; Cancel only raises RecipeEditCancelled. Photo state lives in _newPhoto,
 * _currentPhoto and _imageUrl, and their null or non-null mix decides what Save does with the
 * stored photo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Paprika.Misc;
using Paprika.Base;
using Paprika.Billing;
using Paprika.Data;
using Paprika.Popups;
using Paprika.Utils;
using GalaSoft.MvvmLight.Messaging;

namespace Paprika.Views
{
	/// <summary>
	/// Interaction logic for EditRecipeView.xaml
	/// </summary>
	public partial class EditRecipeView : BaseUserControl
	{
		/// <summary>
		/// Loaded from the recipe in PopulateFields, set to null whenever the photo is replaced or
		/// deleted, and written back to the recipe on save.
		/// </summary>
		private string _imageUrl;
		private Recipe _recipe;
		/// <summary>
		/// Null means no list has been given yet; PopulateFields then fills it, and Save sets
		/// categories only when it is not null.
		/// </summary>
		private List<RecipeCategory> _selectedCategories;
		/// <summary>
		/// Bytes of a photo supplied by the caller; set to null after a new image is picked or the
		/// photo is deleted.
		/// </summary>
		private byte[] _currentPhoto;
		/// <summary>
		/// A thumbnail picked during this edit; when set, it takes precedence over _currentPhoto
		/// both for display and on save.
		/// </summary>
		private System.Windows.Media.Imaging.BitmapSource _newPhoto;

		public event EventHandler<EditRecipeEventArgs> RecipeEdited;
		public event EventHandler RecipeEditCancelled;
		
		public Recipe Recipe
		{
			get { return _recipe; }
			set
			{
				_recipe = value;
				// Each assignment refills every field at once, so the category and photo
				// properties must be set before this one.
				PopulateFields();
			}
		}
		public List<RecipeCategory> SelectedCategories	{
			get { return _selectedCategories; }
			set { _selectedCategories = value; }
		}
		public byte[] CurrentPhoto { 
			get { return _currentPhoto; }
			set { _currentPhoto = value; }
		}
		public System.Windows.Media.Imaging.BitmapSource NewPhoto { 
			get { return _newPhoto; }
			set { _newPhoto = value; }
		}
		
		public EditRecipeView()
		{
			InitializeComponent();
			DataContext = this;
		}

		protected override void Control_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			photoBorder.BorderBrush = SystemColors.ActiveBorderBrush;
            PhotoImage.LostFocus += PhotoImage_LostFocus;

            // Chains the tab order after the source URL box: Ingredients is one step after it and
            // Directions two.
            IngredientsTextBox.TabIndex = SourceUrlTextBox.TabIndex + 1;
            DirectionsTextBox.TabIndex = IngredientsTextBox.TabIndex + 1;

            directionsPanelBar.Expanded += directionsPanelBar_Expanded;
            
            // Registered under the "FontSize" token; Control_Unloaded unregisters the same token,
            // so only one registration is kept.
            Messenger.Default.Register<SettingChangedMessage>(this, "FontSize", FontSizeChanged);
            UpdateFontSize();
        }
        
        public void FontSizeChanged(SettingChangedMessage m)
        {
            UpdateFontSize();
        }

        void UpdateFontSize()
        {
			// The one current size is applied to the four multi-line boxes only.
			double fontSize = SettingsManager.CurrentFontSize();
			
			IngredientsTextBox.FontSize = fontSize;
			DirectionsTextBox.FontSize = fontSize;
			notesTextBox.FontSize = fontSize;
			nutritionTextBox.FontSize = fontSize;
        }

        /// <summary>
        /// After the panel has expanded once, any of these text boxes takes focus when it becomes
        /// visible. Each expansion removes the handlers before adding them, so each is added once.
        /// </summary>
        void directionsPanelBar_Expanded(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            DirectionsTextBox.IsVisibleChanged -= TextBox_IsVisibleChanged;
            notesTextBox.IsVisibleChanged -= TextBox_IsVisibleChanged;
            nutritionTextBox.IsVisibleChanged -= TextBox_IsVisibleChanged;
            DirectionsTextBox.IsVisibleChanged += TextBox_IsVisibleChanged;
            notesTextBox.IsVisibleChanged += TextBox_IsVisibleChanged;
            nutritionTextBox.IsVisibleChanged += TextBox_IsVisibleChanged;
        }

        void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var tb = sender as System.Windows.Controls.TextBox;
            // Focus is taken only when the box becomes visible, not when it is hidden.
            if (tb != null && tb.IsVisible)
            {
                tb.Focus();
            }
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            Telerik.Windows.Controls.RadPanelBarItem directionsPanelBarItem = directionsPanelBar.Items.GetItemAt(0) as Telerik.Windows.Controls.RadPanelBarItem;
            // If the first panel item is collapsed, it is expanded and IsSelected is then cleared
            // on every item.
            if (!directionsPanelBarItem.IsExpanded)
            {
                directionsPanelBarItem.IsExpanded = true;
                directionsPanelBarItem.IsSelected = false;
                foreach (Telerik.Windows.Controls.RadPanelBarItem item in directionsPanelBar.Items)
                    item.IsSelected = false;
            }
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
        }

        void PhotoImage_LostFocus(object sender, RoutedEventArgs e)
        {
            photoBorder.BorderBrush = SystemColors.ActiveBorderBrush;
        }
      
		protected override void Control_Unloaded(object sender, System.Windows.RoutedEventArgs e)
		{
            PhotoImage.LostFocus -= PhotoImage_LostFocus;
            directionsPanelBar.Expanded -= directionsPanelBar_Expanded;
            Messenger.Default.Unregister<SettingChangedMessage>(this, "FontSize");
		}

		#region Private
		#region Actions
		void SaveClicked(object sender, RoutedEventArgs e)
		{
            // A recipe counts as new when none was given or its Id is 0, which includes a
            // duplicate that has not been saved yet. Only new recipes are checked against the
            // limit.
            bool newRecipe = _recipe == null || _recipe.Id == 0;
            
            // If it's a new recipe, check recipe limit
            if (newRecipe && !PurchaseManager.Shared.CheckRecipeLimit())
            {
                // Recipe limit reached, show purchase popup
                new ActivationDialog(syncUnavailable: false, recipeLimit: true) { Owner = Window.GetWindow(this) }.Show();
                return;
            }

            Recipe recipe = _recipe;
			if (recipe == null)
			{
				// With no recipe given, a fresh entity is created here and added to Context
				// further down.
				recipe = Context.Recipes.Create();
				recipe.Initialize();
			}

			// Get all fields
			var name = NameTextBox.Text;
			var prepTime = PrepTextBox.Text;
			var cookTime = CookTextBox.Text;
			var servings = ServingsTextBox.Text;
			var difficulty = DifficultyComboBox.Text;
			var source = SourceTextBox.Text;
			var sourceUrl = SourceUrlTextBox.Text;
			var ingredients = IngredientsTextBox.Text;
			var directions = DirectionsTextBox.Text;
			var notes = notesTextBox.Text;
			var nutrition = nutritionTextBox.Text;

			// Copy them to the recipe
			recipe.Name = StringUtil.CleanAndCollapse(name);
			// Single-line fields are cleaned and collapsed, while the multi-line fields below keep
			// their layout.
			recipe.PrepTime = StringUtil.CleanAndCollapse(prepTime);
			recipe.CookTime = StringUtil.CleanAndCollapse(cookTime);
			recipe.Servings = StringUtil.CleanAndCollapse(servings);
			recipe.Difficulty = StringUtil.CleanAndCollapse(difficulty);
			recipe.Source = StringUtil.CleanAndCollapse(source);
			recipe.SourceUrl = StringUtil.CleanAndCollapse(sourceUrl);

			// For these, do not clean, but check for control characters
			recipe.Ingredients = StringUtil.CleanControlChars(ingredients);
			recipe.Directions = StringUtil.CleanControlChars(directions);
			recipe.Notes = StringUtil.CleanControlChars(notes);
			recipe.NutritionalInfo = StringUtil.CleanControlChars(nutrition);

            // The control's value is a nullable double; null becomes 0 and a fraction is cut off,
            // so 4.0 gives 4.
            recipe.Rating = (int) (rating.Value ?? 0);
            recipe.ImageUrl = _imageUrl;

            // Handle photo
            if (!newRecipe)
            {
                // If we changed the photo, save it
                if (_newPhoto != null)
                {
                    recipe.SetPhoto(BitmapUtil.SavePhoto(_newPhoto));
                }
                
                // Or if we had an existing photo that was removed, delete it
                else if (recipe.Photo != null && _currentPhoto == null && _newPhoto == null)
                {
                    recipe.SetPhoto(null);
                }
            }
            else
            {
                // For a new recipe, a picked image wins; otherwise bytes passed in, such as a
                // duplicated recipe's photo, are saved as this recipe's own photo.
                if (_newPhoto != null)
                {
                    recipe.SetPhoto(BitmapUtil.SavePhoto(_newPhoto));
                }
                else if (_currentPhoto != null)
                {
                    recipe.SetPhoto(BitmapUtil.SavePhoto(_currentPhoto));
                }
            }

			// Set categories
			if (_selectedCategories != null)
			{
				recipe.SetCategories(_selectedCategories);
			}
			
            // Runs after every field is assigned, so the hash covers the final values.
            recipe.MarkModifiedAndCalculateHash();
			
            if (newRecipe)
            {
                Context.Recipes.Add(recipe);
            }
            else
            {
                // Existing recipes are not added again; the context is asked to refresh the
                // tracked entity for the update instead.
                Context.CheckRefreshEntityForUpdate(recipe);
            }
            
			// Persist
			Context.SaveChanges();

            // Listeners on "recipes" receive Add for new recipes and Update for existing ones,
            // marked as coming from the UI.
            MessengerUtil.SendEntityUpdated(Messenger.Default, "recipes", recipe,
                newRecipe ? ChangeType.Add : ChangeType.Update, ChangeSource.UI);
            
			// Tell the delegate
            if (RecipeEdited != null)
			{
				RecipeEdited(this, new EditRecipeEventArgs(recipe));
			}
		}

		void CancelClicked(object sender, RoutedEventArgs e)
		{
			// Tell the delegate
			if (RecipeEditCancelled != null)
			{
				RecipeEditCancelled(this, new EventArgs());
			}
		}
		
		void ChangeImageClicked(object sender, RoutedEventArgs e)
		{
			// Open a photo
			var openFileDialog = new OpenFileDialog();

			// Set filter for file extension and default file extension
            openFileDialog.Filter = "Image Files (*.jpg, *.jpeg, *.png, *.tiff, *.gif, *.bmp) | *.jpg; *.jpeg; *.png; *.tiff; *.gif; *.bmp";

			// Display OpenFileDialog by calling ShowDialog method 
			if (openFileDialog.ShowDialog() == true)
			{                
				// Try to load the picture from the file
                System.Windows.Media.Imaging.BitmapSource decoderAsFrame = null;
                // Any error while opening or decoding the file is swallowed, which leaves
                // decoderAsFrame null and shows the message box below.
                try
                {
                    using (var stream = new System.IO.FileStream(openFileDialog.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        decoderAsFrame = BitmapUtil.CreateFromStream(stream);
                    }
                }
                catch
                {
                }

				if (decoderAsFrame == null)
				{
					MessageBox.Show("Image could not be decoded.", "Image Error", MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}
				
				// Resize and set it
                var image = BitmapUtil.CreateThumbnail(decoderAsFrame, 280, true);
				if (image != null)
				{
					PhotoImage.Source = image;
					_newPhoto = image;
					_currentPhoto = null;
					_imageUrl = null;
				}
			}
		}
	
		void CategoriesClicked(object sender, RoutedEventArgs e)
		{
			// Show popup
			var popup = new EditCategoriesDialog();
			// The dialog gets the current list, and the result replaces it only when the dialog
			// returns true.
			popup.SelectedRecipeCategories = _selectedCategories;
						 
			// The parent window needs to be assigned to another window in order to "behave like a modal window".
			popup.Owner = Window.GetWindow(this);

			// When the ShowDialog method is called
			if (popup.ShowDialog() == true)
			{
				// Keep track of the updated selected categories
				_selectedCategories = popup.SelectedRecipeCategories;
			}
		}
		#endregion
		#region Util

		void PopulateFields()
		{
			NameTextBox.Text = _recipe != null ? _recipe.Name : null;
			PrepTextBox.Text = _recipe != null ? _recipe.PrepTime : null;
			CookTextBox.Text = _recipe != null ? _recipe.CookTime : null;
			ServingsTextBox.Text = _recipe != null ? _recipe.Servings : null;
			DifficultyComboBox.Text = _recipe != null ? _recipe.Difficulty : null;
			SourceTextBox.Text = _recipe != null ? _recipe.Source : null;
			SourceUrlTextBox.Text = _recipe != null ? _recipe.SourceUrl : null;
			IngredientsTextBox.Text = _recipe != null ? _recipe.Ingredients : null;
			DirectionsTextBox.Text = _recipe != null ? _recipe.Directions : null;
            notesTextBox.Text = _recipe != null ? _recipe.Notes : null;
            nutritionTextBox.Text = _recipe != null ? _recipe.NutritionalInfo : null;
            rating.Value = _recipe != null ? _recipe.Rating : 0;
			
			if (_selectedCategories == null)
			{
				// ToList copies the recipe's categories, so changes made in the dialog do not
				// touch the recipe until Save calls SetCategories.
				_selectedCategories = _recipe != null && _recipe.Categories != null ? _recipe.Categories.ToList() : new List<RecipeCategory>();
			}
			
			// A picked image is shown first; otherwise the caller's bytes are decoded, or no image
			// is shown.
			if (_newPhoto != null)
            {
				PhotoImage.Source = _newPhoto;
            }
            else
            {
				PhotoImage.Source = _currentPhoto != null ? BitmapUtil.CreateFromBytes(_currentPhoto) : null;
            }
			_imageUrl = _recipe != null ? _recipe.ImageUrl : null;
		}

		/// <summary>
		/// Clearing both photo fields is what makes Save remove the stored photo of an existing
		/// recipe.
		/// </summary>
		void DeletePhoto()
		{
			PhotoImage.Source = null;
			_newPhoto = null;
			_currentPhoto = null;
			_imageUrl = null;
		}
		#endregion
		#region IBX
		#region Photo
		
		void PhotoImage_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Delete and Backspace both remove the photo while the image has keyboard focus.
			if (e.Key == System.Windows.Input.Key.Delete || e.Key == System.Windows.Input.Key.Back)
			{
				DeletePhoto();
			}
		}

		void PhotoImage_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PhotoImage.Focus();
            // The highlight stays until PhotoImage_LostFocus restores the normal border.
            photoBorder.BorderBrush = SystemColors.HighlightBrush;
        }

        void PhotoImage_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hover changes the border only when the image is not focused, so leaving the image
            // keeps the focus highlight.
            if (!PhotoImage.IsFocused)
            {
                photoBorder.BorderBrush = SystemColors.HighlightBrush;
            }
        }

        void PhotoImage_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!PhotoImage.IsFocused)
            {
                photoBorder.BorderBrush = System.Windows.SystemColors.ActiveBorderBrush;
            }
        }
		
		void ContextMenuOpened(object sender, RoutedEventArgs e)
		{
			// Delete is offered only when a photo is picked or supplied.
			deletePhotoContextMenuItem.IsEnabled = _newPhoto != null || _currentPhoto != null;
		}

		void DeletePhotoClicked(object sender, RoutedEventArgs e)
		{
			DeletePhoto();
		}
		#endregion
		#region Rating

		void rating_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Figure out if we clicked on a star
			var radRating = sender as Telerik.Windows.Controls.RadRating;
			if (radRating == null) return;
			
			var ratingItem = e.Source as Telerik.Windows.Controls.RadRatingItem;
			if (ratingItem != null)
			{
				// With a value of 3, clicking the third star gives index 2, which equals 3 - 1, so
				// the rating is cleared to 0; marking the event handled keeps the control from
				// setting it back to 3.
				int clickIndex = radRating.Items.IndexOf(ratingItem);
				int value = (int) (radRating.Value ?? 0);
				if (clickIndex == value - 1)
				{
					// They clicked on the same star, so set value to 0
					radRating.Value = 0.0;
					
					// Keep the event from firing default
					e.Handled = true;
				}
			}
		}
		#endregion // Rating
		#endregion // IBX
		#endregion // Private
		
		public void FocusName()
		{
			// If the name box is not visible yet, focusing is put off until it becomes visible.
			if (NameTextBox.IsVisible)
			{
				NameTextBox.Focus();
			}
			else
			{
			    NameTextBox.IsVisibleChanged += NameVisibilityChanged;
			}
		}

	    void NameVisibilityChanged(Object sender, DependencyPropertyChangedEventArgs e)
	    {
	        if (NameTextBox.IsVisible)
	        {
	            NameTextBox.Focus();
	            // The handler removes itself after the first time it focuses the box, so it acts
	            // only once.
	            NameTextBox.IsVisibleChanged -= NameVisibilityChanged;
	        }
	    }
	}
}
