/*
 * Node in a tree of sections; each node holds a display name, a Section and its child nodes. The
 * constructor starts with an empty Children collection. Only IsExpanded and IsSelected raise
 * change notifications, so replacing Name, Section or Children after binding is not announced.
 */
using GalaSoft.MvvmLight;
using Paprika.Misc;
using System.Collections.ObjectModel;

namespace Paprika.ViewModel
{
    internal class SectionViewModel : ObservableObject
    {
        public string Name { get; set; }
        public Section Section { get; set; }
        public ObservableCollection<SectionViewModel> Children { get; set; }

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
            set { Set(() => IsSelected, ref _isSelected, value); }
        }

        public SectionViewModel()
        {
            Children = new ObservableCollection<SectionViewModel>();
        }
    }
}
