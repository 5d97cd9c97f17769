// Stand-in for Telerik UI for WPF: the data descriptors (filter, sort, group) and the collection
// view they belong to. They are plain: nothing applies them.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Data;

namespace Telerik.Windows.Data
{
    /// <summary>
    /// A view over a collection, with the descriptors the program sets on it.
    /// </summary>
    public class QueryableCollectionView : CollectionView
    {
        public QueryableCollectionView(IEnumerable sourceCollection) : base(sourceCollection)
        {
        }

        public FilterDescriptorCollection FilterDescriptors { get; } = new FilterDescriptorCollection();
        public ObservableCollection<ISortDescriptor> SortDescriptors { get; } = new ObservableCollection<ISortDescriptor>();
    }

    public interface IFilterDescriptor
    {
    }

    public class FilterDescriptor<T> : IFilterDescriptor
    {
        public Expression<Func<T, bool>> FilteringExpression { get; set; }
    }

    public class FilterDescriptorCollection : ObservableCollection<IFilterDescriptor>
    {
        public void SuspendNotifications()
        {
        }

        public void ResumeNotifications()
        {
        }
    }

    public interface ISortDescriptor
    {
    }

    public class SortDescriptor : ISortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    public class SortDescriptor<TElement, TKey> : ISortDescriptor
    {
        public Expression<Func<TElement, TKey>> SortingExpression { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    public class GroupDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }
}
