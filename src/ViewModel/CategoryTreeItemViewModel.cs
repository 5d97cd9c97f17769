/*
 * View model for one node of the recipe category tree; it wraps a RecipeCategory or, for header
 * and special nodes, only a name. The category constructor builds the whole subtree recursively
 * and makes itself the Parent of each child. Changes made through OrderFlag, Name and Parent are
 * written back to the wrapped category, which is marked "modified" when the value really differs.
 * Checked state flows down from SelectedCategories, and a node that becomes checked expands its
 * parent.
 */
using GalaSoft.MvvmLight;
using Paprika.Data;
using Paprika.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Paprika.ViewModel
{
    public class CategoryTreeItemViewModel : ObservableObject
    {
        int _orderFlag;
        /// <summary>
        /// Writes through only when the category's value differs, so assigning the current value
        /// leaves Status untouched.
        /// </summary>
        public int OrderFlag
        {
            get { return _orderFlag; }
            set
            {
                Set(() => OrderFlag, ref _orderFlag, value);
                if (Category != null && Category.OrderFlag != value)
                {
                    Category.OrderFlag = value;
                    Category.Status = "modified";
                }
            }
        }

        private bool _isHeader;
        public bool IsHeader 
        {
            get { return _isHeader; }
            set { Set(() => IsHeader, ref _isHeader, value); }
        }

        RecipeCategory _category;
        public RecipeCategory Category 
        {
            get { return _category; }
            set { Set(() => Category, ref _category, value); }
        }

        string _name;
        public string Name
        {
            get { return _name; }
            set
            { 
                Set(() => Name, ref _name, value);
                if (Category != null && !Category.Name.Equals(value))
                {
                    Category.Name = value;
                    Category.Status = "modified";
                }
            }
        }

        ObservableCollection<CategoryTreeItemViewModel> _children;
        public ObservableCollection<CategoryTreeItemViewModel> Children 
        {
            get { return _children; }
            set { Set(() => Children, ref _children, value); }
        }

        CategoryTreeItemViewModel _parent;
        public CategoryTreeItemViewModel Parent 
        {
            get { return _parent; }
            set 
            {
                Set(() => Parent, ref _parent, value);
                var parent = value == null ? null : value.Category;
                if (Category != null && Category.Parent != parent) 
                { 
                    Category.Parent = parent; 
                    Category.Status = "modified"; 
                }
            }
        }

        /// <summary>
        /// Write-only. A category node checks itself when its category is in the set and passes the
        /// set on to every child. A node named "Uncategorized" with no category is checked only
        /// when the set is empty, and other nodes without a category ignore the set.
        /// </summary>
        public ICollection<RecipeCategory> SelectedCategories 
        {
            set 
            { 
                if (Category != null)
                {
                    IsChecked = value.Contains(Category);

                    foreach (var child in Children)
                    {
                        child.SelectedCategories = value;
                    }
                }
                else if (Name == "Uncategorized")
                {
                    IsChecked = value.Count == 0;
                }
            }
        }
        private bool _inEditMode;
        public bool InEditMode 
        {
            get { return _inEditMode; }
            set { Set(() => InEditMode, ref _inEditMode, value); }
        }
        private bool _isExpanded;
        public bool IsExpanded 
        { 
            get { return _isExpanded; }
            set { Set(() => IsExpanded, ref _isExpanded, value); }
        }
        private bool _isSelected;
        public bool IsSelected 
        {
            get { return _isSelected; }
            set 
            {
                // Header nodes refuse to become selected but can still be deselected.
                if (value && _isHeader) return;
                Set(() => IsSelected, ref _isSelected, value);
            }
        }

        private bool _isDropAllowed;
        public bool IsDropAllowed 
        {
            get { return _isDropAllowed; }
            set { Set(() => IsDropAllowed, ref _isDropAllowed, value); }
        }
        private bool _isDragAllowed;
        public bool IsDragAllowed 
        {
            get { return _isDragAllowed; }
            set { Set(() => IsDragAllowed, ref _isDragAllowed, value); }
        }
        private bool _isEditable;
        public bool IsEditable 
        {
            get { return _isEditable; }
            set { Set(() => IsEditable, ref _isEditable, value); }
        }

        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                Set(() => IsChecked, ref _isChecked, value);
                // Only the direct parent is expanded; ancestors above it open only if that parent
                // is checked as well.
                if (_isChecked && Parent != null)
                {
                    Parent.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Constructor for category that is actually the header of the tree
        /// </summary>
        /// <param name="categoryName"></param>
        public CategoryTreeItemViewModel(string categoryName)
        {
            // This constructor leaves Category and Children null, which is why UncheckAll and
            // SelectedCategories do not walk into such nodes.
            IsEditable = false;
            IsDropAllowed = false;
            IsDragAllowed = false;
            Name = categoryName;
        }

        /// <summary>
        /// Standard constructor for an actual category
        /// </summary>
        /// <param name="category"></param>
        public CategoryTreeItemViewModel(RecipeCategory category)
        {
            IsEditable = true;
            IsDropAllowed = true;
            IsDragAllowed = true;
            // OrderFlag is assigned before Category, so its setter finds no category and does not
            // mark the freshly loaded category as modified. Name is assigned after Category but
            // equals the category's name, so it marks nothing either.
            OrderFlag = category.OrderFlag;
            Category = category;
            Name = category.Name;

            var items = new ObservableCollection<CategoryTreeItemViewModel>();

            // Compares names in the invariant culture while ignoring case and diacritics, so "Été"
            // and "ete" compare as equal.
            var nameComparer = Comparer<string>.Create((x, y) => string.Compare(x, y, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace));            
            // With AlphabetizeCategories set, children sort by name only; otherwise they sort by
            // OrderFlag, with ties broken by name.
            var orderedSubs = Settings.Default.AlphabetizeCategories ? 
                category.Subcategories.OrderBy(c => c.Name, nameComparer)
                :
                category.Subcategories.OrderBy(c => c.OrderFlag).ThenBy(c => c.Name, nameComparer);

            foreach (var c in orderedSubs)
            {
                // Parent is assigned after the child has built its own subtree. The setter marks
                // the child's category modified only if its Parent differs from this node's
                // category.
                var item = new CategoryTreeItemViewModel(c) { Parent = this};
                items.Add(item);
            }
            Children = items;
        }

        /// <summary>
        /// Clears checks depth first through the whole subtree.
        /// </summary>
        public void UncheckAll()
        {
            IsChecked = false;
            // Nodes without a category have no Children, so returning here avoids walking a null
            // collection.
            if (Category == null)
                return;
            foreach (var child in Children)
            {
                child.UncheckAll();
            }
        }
    }
}
