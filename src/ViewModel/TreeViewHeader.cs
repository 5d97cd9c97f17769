/*
 * Header node for a tree view that holds a name and a list of child items of any type, with its
 * expansion state published through change notification.
 */
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;

namespace Paprika.ViewModel
{
    public class TreeViewHeader : ObservableObject
    {
        public string Name { get; set; }
        ObservableCollection<object> _items;
        public ObservableCollection<object> Items 
        {
            get { return _items;}
            set { Set(() => Items, ref _items, value); }
        }
        private bool _IsExpanded;
        public bool IsExpanded
        {
            get { return _IsExpanded; }
            set { Set(() => IsExpanded, ref _IsExpanded, value); }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            // Any assignment stores false and raises no notification, so the header always reports
            // itself as unselected.
            set { _isSelected = false; }
        }

        public TreeViewHeader()
        {
            Items = new ObservableCollection<object>();
        }
    }
}
