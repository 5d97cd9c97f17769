/*
 * Shows the recipe list through a filtered, sorted view over the shared context's local recipe
 * cache. Category, search text, search context and sort order each rebuild a stored descriptor,
 * and every change ends in ResetFiltersAndSort. That method reapplies the stored descriptors to
 * the view in one deferred refresh and then shows or hides the empty label. listBox, searchBox and
 * emptyLabel must be set before Loaded, because Control_Loaded and the refresh path use them
 * without checks. Recipe change messages from other senders cause either a reapply or a recount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Paprika.Data;
using Paprika.Controls;
using Paprika.Misc;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Paprika.Utils;
using System.Data.Entity;
using System.ComponentModel;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Messaging;

namespace Paprika.Base
{
	/// <summary>
	/// The search and sort menus turn an item's position into one of these values, so the menu
	/// items must be listed in the same order as the enum members.
	/// </summary>
	public enum RecipeSortOrder { Name, Rating, MostRecent }
	public enum RecipeSearchContext { Name, Ingredient, Source }

	public class BaseRecipesControl : BaseUserControl
	{
		protected Telerik.Windows.Controls.RadListBox listBox;
		protected QueryableCollectionView recipeCollectionView;
		protected RecipeSearchBox searchBox;
		protected RadWatermarkTextBox searchTextBox;
		protected RadContextMenu searchContextMenu;
		protected TextBlock emptyLabel;
		protected ObservableCollection<Recipe> recipeCollection;
		protected string normalizedSearchString;
		protected List<string> normalizedIngredientSearchList;
		protected List<RecipeCategory> categoriesToSearch;
		protected bool searchUncategorized;
		protected bool searchFavorites;
		/// <summary>
		/// Each descriptor is rebuilt by its Refresh method and stays here until
		/// ResetFiltersAndSort copies it into the view; null means that filter is off.
		/// </summary>
		protected FilterDescriptor<Recipe> _searchFilterDescriptor;
		protected FilterDescriptor<Recipe> _categoryFilterDescriptor;
		protected FilterDescriptor<Recipe> _deletedFilterDescriptor;
		protected SortDescriptor _recipeSortDescriptor;
		/// <summary>
		/// Holds one of the strings "Favorites", "Uncategorized", "Most Recent" or "Top Rated", a
		/// RecipeCategory, or null; any other value adds no category filter.
		/// </summary>
		protected object _category;
		private RecipeSearchContext _searchContext;
		private RecipeSortOrder _sortOrder;
		
		/// <summary>
		/// Unlike the other two properties, assigning Category refreshes even when the value is
		/// unchanged.
		/// </summary>
		public object Category { 
			get { return _category; } 
			set { _category = value; RefreshCategoryFilter(); }
		}
		public RecipeSearchContext SearchContext {
			get { return _searchContext; }
			set {
				if (_searchContext != value) {
					_searchContext = value;
					RefreshSearchFilter();
				}
			}
		}
		public RecipeSortOrder SortOrder {
			get { return _sortOrder; }
			set {
				if (_sortOrder != value) {
					_sortOrder = value;
					RefreshSortDescriptor();
				}
			}
		}
		
		protected override void Control_Loaded(object sender, RoutedEventArgs e) {
			// Built before QueueRefresh so that the first ResetFiltersAndSort has the deleted
			// filter to add.
			_deletedFilterDescriptor = new FilterDescriptor<Recipe>() {
				FilteringExpression = r => r.Status != "deleted"
			};
			searchTextBox = searchBox.textBox;
			searchContextMenu = searchBox.contextMenu;
			searchTextBox.TextChanged += SearchBoxTextChanged;
			searchContextMenu.Opened += SearchContextMenuOpened;
			searchContextMenu.ItemClick += SearchContextChanged;
			// Messages tagged "recipes" keep this view in step with other controls. An update
			// reapplies filters and sort, since edited fields may change which recipes match. An
			// add or a refresh only recounts. A removal also reapplies the category filter when
			// the first removed recipe is marked deleted.
			Messenger.Default.Register<EntityUpdatedMessage>(this, "recipes", 
				(EntityUpdatedMessage m) => { 
					// Changes that this control sent itself are ignored.
					if (m.DispatchingSource == this) { return; }
					if (m.Type == ChangeType.Update) {
						ResetFiltersAndSort();
					}
					else if (m.Type == ChangeType.Add) {
						UpdateCount();
					}
					else if (m.Type == ChangeType.Remove) {
						Recipe r = m.ChangedEntities.FirstOrDefault() as Recipe;
						if (r != null && r.Status == "deleted") {
							RefreshCategoryFilter();
						}
						UpdateCount();
					}
					else if (m.Type == ChangeType.Refresh) {
						UpdateCount();
					}
				}
			);
			QueueRefresh();
		}
		
		/// <summary>
		/// Takes back what Control_Loaded adds, so the next Loaded adds each once.
		/// </summary>
		protected override void Control_Unloaded(object sender, RoutedEventArgs e) {
			searchTextBox.TextChanged -= SearchBoxTextChanged;
			searchContextMenu.Opened -= SearchContextMenuOpened;
			searchContextMenu.ItemClick -= SearchContextChanged;
			Messenger.Default.Unregister<EntityUpdatedMessage>(this, "recipes");
		}

		protected virtual void SearchBoxTextChanged(object sender, TextChangedEventArgs e) {
			NormalizeSearchStrings();
			RefreshSearchFilter();
		}
		
		protected virtual void NormalizeSearchStrings() {
			// Null means no search; otherwise, for example, "  Flour, Eggs " becomes "flour,
			// eggs".
			normalizedSearchString = String.IsNullOrWhiteSpace(searchTextBox.Text) ? null : searchTextBox.Text.ToLower().Trim();
			if (normalizedSearchString != null && SearchContext == RecipeSearchContext.Ingredient) {
				// Ingredient terms are split on commas: "flour, eggs" gives ["flour", "eggs"], and
				// a trailing comma adds an empty term.
				normalizedIngredientSearchList = normalizedSearchString.Split(',').Select(p => p.Trim()).ToList();
			}
			else {
				normalizedIngredientSearchList = null;
			}
		}
		
		protected void SearchContextMenuOpened(object sender, RoutedEventArgs e) {
			RadContextMenu cm = (RadContextMenu)sender;
			// Checks the item whose index equals the current context's enum value and unchecks the
			// rest.
			for (int i = 0; i < cm.Items.Count; i++) {
				((RadMenuItem)cm.Items[i]).IsChecked = (int)_searchContext == i;
			}
		}
		
		protected void SearchContextChanged(object sender, RoutedEventArgs e) {
			RadMenuItem mi = (RadMenuItem)e.OriginalSource;
			for (int i = 0; i < mi.Menu.Items.Count; i++) {
				if (((RadMenuItem)mi.Menu.Items[i]) == mi) {
					// Setting the property rebuilds the search filter, and the watermark then
					// shows the clicked item's header.
					SearchContext = (RecipeSearchContext)i;
					searchTextBox.WatermarkContent = String.Format("Search By {0}", mi.Header);
				}
			}
			// The ingredient term list depends on the context, so an active search is normalized
			// again under the new context.
			if (normalizedSearchString != null) {
				NormalizeSearchStrings();
				RefreshSearchFilter();
			}
		}
		
		protected void SortContextMenuOpened(object sender, RoutedEventArgs e) {
			RadContextMenu cm = (RadContextMenu)sender;
			for (int i = 0; i < cm.Items.Count; i++) {
				((RadMenuItem)cm.Items[i]).IsChecked = (int)_sortOrder == i;
			}
		}
		
		protected void SortOrderChanged(object sender, RoutedEventArgs e) {
			RadMenuItem mi = (RadMenuItem)sender;
			// The clicked item's index becomes the sort order through the enum's numeric value.
			for (int i = 0; i < mi.Menu.Items.Count; i++) {
				if (((RadMenuItem)mi.Menu.Items[i]) == mi) {
					SortOrder = (RecipeSortOrder)i;
				}
			}
			RefreshSortDescriptor();
		}
		
		protected override async void RefreshData() {
			// The view is built once; later calls only reapply filters and sort.
			if (recipeCollection == null) {
				// Recipes are loaded only when the context's local cache is empty; deleted ones
				// are left out and Categories are included, which the category filters read.
				if (Context.Recipes.Local.Count == 0) {
					await Context.Recipes.Where(r => r.Status != "deleted").Include("Categories").OrderBy(r => r.Name.ToLower()).LoadAsync();
				}
				// The view wraps the shared Local collection itself, not a copy.
				recipeCollection = Context.Recipes.Local;
				recipeCollectionView = new QueryableCollectionView(recipeCollection);
				listBox.ItemsSource = recipeCollectionView;
			}
			ResetFiltersAndSort();
		}
		
		/// <summary>
		/// The default is Name ascending. The Most Recent test runs first, so Category "Top Rated"
		/// with SortOrder MostRecent gives Created descending. Passing false only stores the
		/// descriptor, for callers that reapply everything themselves.
		/// </summary>
		protected virtual void RefreshSortDescriptor(bool shouldRefresh = true) {
			_recipeSortDescriptor = new SortDescriptor();
			_recipeSortDescriptor.Member = "Name";
			_recipeSortDescriptor.SortDirection = ListSortDirection.Ascending;
			if (_category != null && _category.Equals("Most Recent") || _sortOrder == RecipeSortOrder.MostRecent) {
				_recipeSortDescriptor.Member = "Created";
				_recipeSortDescriptor.SortDirection = ListSortDirection.Descending;
			}
			else if (_category != null && _category.Equals("Top Rated") || _sortOrder == RecipeSortOrder.Rating) {
				_recipeSortDescriptor.Member = "Rating";
				_recipeSortDescriptor.SortDirection = ListSortDirection.Descending;
			}
			if (shouldRefresh) {
				ResetFiltersAndSort(false, true);
			}
		}
		
		protected virtual void RefreshCategoryFilter() {
			// Captures the current sort so that the descriptor is rebuilt only when the category
			// implies a different member or direction.
			ListSortDirection prevSortDirection = (_recipeSortDescriptor == null) ? ListSortDirection.Ascending : _recipeSortDescriptor.SortDirection;
			string prevSortMember = (_recipeSortDescriptor == null) ? "Name" : _recipeSortDescriptor.Member;
			ListSortDirection newSortDirection = ListSortDirection.Ascending;
			string newSortMember = "Name";
			
			_categoryFilterDescriptor = null;
			if (_category != null) {
				if (_category is String) {
					if (_category.Equals("Favorites")) {
						_categoryFilterDescriptor = new FilterDescriptor<Recipe>() {
							FilteringExpression = r => r.OnFavorites == true
						};
					}
					else if (_category.Equals("Uncategorized")) {
						_categoryFilterDescriptor = new FilterDescriptor<Recipe>() {
							FilteringExpression = r => r.Categories.Count == 0
						};
					}
					else if (_category.Equals("Most Recent")) {
						newSortMember = "Created";
						newSortDirection = ListSortDirection.Descending;
					}
					else if (_category.Equals("Top Rated")) {
						newSortMember = "Rating";
						newSortDirection = ListSortDirection.Descending;
					}
				}
				else if (_category is RecipeCategory) {
					// The filter matches a recipe in the chosen category or in any of its
					// descendants, comparing by Id.
					List<RecipeCategory> cats = ((RecipeCategory)_category).Descendants();
					cats.Add((RecipeCategory)_category);
					// Ids are collected into a list once, so the filter expression does no tree
					// walk per recipe.
					List<int> catIds = cats.Select(c => c.Id).ToList();
					_categoryFilterDescriptor = new FilterDescriptor<Recipe>() {
						FilteringExpression = r => r.Categories.Any(c => catIds.Contains(c.Id))
					};
				}
				// For "Most Recent", a previous Name ascending differs from Created descending, so
				// the sort is rebuilt. Passing false leaves applying it to the ResetFiltersAndSort
				// call below.
				if (_recipeSortDescriptor == null || prevSortDirection != newSortDirection || prevSortMember != newSortMember) {
					RefreshSortDescriptor(false);
				}
			}
			ResetFiltersAndSort();
		}
		
		protected virtual void ResetFiltersAndSort(bool resetFilters = true, bool resetSort = true) {
			// Before RefreshData builds the view nothing is applied; RefreshData's own call picks
			// up the stored descriptors later.
			if (recipeCollectionView == null) { return; }
			// DeferRefresh batches the clears and adds, so the view re-evaluates once, when the
			// using block ends.
			using (recipeCollectionView.DeferRefresh()) {				
				if (resetFilters) {
					recipeCollectionView.FilterDescriptors.Clear();
					// The deleted filter is always added first after a clear, so deleted recipes
					// stay hidden whatever else is active.
					recipeCollectionView.FilterDescriptors.Add(_deletedFilterDescriptor);
					if (_categoryFilterDescriptor != null) {
						recipeCollectionView.FilterDescriptors.Add(_categoryFilterDescriptor);
					}
					if (_searchFilterDescriptor != null) {
						recipeCollectionView.FilterDescriptors.Add(_searchFilterDescriptor);
					}
				}
				if (resetSort) {
					recipeCollectionView.SortDescriptors.Clear();
					if (_recipeSortDescriptor != null) {
						recipeCollectionView.SortDescriptors.Add(_recipeSortDescriptor);
					}
				}
			}
			UpdateCount();
		}
		
		protected virtual void RefreshSearchFilter() {
			if (normalizedSearchString != null) {
				// The expression calls SearchFilter, which reads the current context and
				// normalized strings each time it runs rather than values captured here.
				_searchFilterDescriptor = new FilterDescriptor<Recipe>() {
					FilteringExpression = r => SearchFilter(r)
				};
			}
			else {
				_searchFilterDescriptor = null;
			}
			// Only filters are reapplied; the sort is left as it is.
			ResetFiltersAndSort(true, false);
		}
		
		/// <summary>
		/// Matching uses the current culture and ignores case and diacritics, so "creme" finds
		/// "Crème". A recipe whose searched field is blank never matches.
		/// </summary>
		private bool SearchFilter(Recipe r) {
			CompareInfo compareinfo = CultureInfo.CurrentCulture.CompareInfo;
			string memberValue = r.Name;
			if (SearchContext == RecipeSearchContext.Ingredient) {
				memberValue = r.Ingredients;
			}
			else if (SearchContext == RecipeSearchContext.Source) {
				memberValue = r.Source;
			}
			if (String.IsNullOrWhiteSpace(memberValue)) {
				return false;
			}
			if (SearchContext == RecipeSearchContext.Ingredient) {
				if (normalizedIngredientSearchList == null || normalizedIngredientSearchList.Count == 0) {
					return false;
				}
				// Every term must occur somewhere in the ingredients text, so "flour, eggs" needs
				// both words. An empty term matches any text.
				return normalizedIngredientSearchList.TrueForAll(i => {
					return i != null && compareinfo.IndexOf(memberValue, i, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) > -1;
				});
			}
			else {
				// Reached only when the field has text; with no search string every such recipe
				// passes.
				if (String.IsNullOrWhiteSpace(normalizedSearchString)) {
					return true;
				}
				return compareinfo.IndexOf(memberValue, normalizedSearchString, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) > -1;
			}
		}
		
		protected virtual void UpdateCount() {
			if (recipeCollectionView == null) { return; }
			// Counts the view after filtering, so the label shows whenever the filters hide every
			// recipe, not only when there are no recipes.
			emptyLabel.Visibility = (recipeCollectionView.Count > 0) ? Visibility.Collapsed : Visibility.Visible;
		}
	}
}
