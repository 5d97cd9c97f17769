// Stand-in for Telerik UI for WPF: the data descriptors (filter, sort, group) and the collection
// view they belong to. QueryableCollectionView is a ListCollectionView that applies its filter and
// sort descriptors whenever they change; the grid applies its own descriptors the same way. Sorting
// is stable: items the descriptors rank equal keep their source order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Data;

namespace Telerik.Windows.Data
{
    /// <summary>
    /// A view over a list that filters and sorts it by its descriptors. A change to either
    /// collection refilters and resorts the view at once, or when DeferRefresh ends.
    /// </summary>
    public class QueryableCollectionView : ListCollectionView
    {
        public QueryableCollectionView(IEnumerable sourceCollection) : base((IList)sourceCollection)
        {
            FilterDescriptors.CollectionChanged += DescriptorsChanged;
            SortDescriptors.CollectionChanged += DescriptorsChanged;
        }

        public FilterDescriptorCollection FilterDescriptors { get; } = new FilterDescriptorCollection();
        public ObservableCollection<ISortDescriptor> SortDescriptors { get; } = new ObservableCollection<ISortDescriptor>();

        private void DescriptorsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Descriptors.Apply(this, FilterDescriptors, SortDescriptors, new GroupDescriptor[0]);
        }
    }

    public interface IFilterDescriptor
    {
    }

    /// <summary>
    /// What the views ask of a filter descriptor: a test of an item.
    /// </summary>
    internal interface IItemFilter
    {
        Predicate<object> CreatePredicate();
    }

    /// <summary>
    /// Keeps the items for which the expression is true.
    /// </summary>
    public class FilterDescriptor<T> : IFilterDescriptor, IItemFilter
    {
        public Expression<Func<T, bool>> FilteringExpression { get; set; }

        Predicate<object> IItemFilter.CreatePredicate()
        {
            var filter = FilteringExpression.Compile();
            return item => filter((T)item);
        }
    }

    /// <summary>
    /// Filter descriptors whose change notifications can be held back: ResumeNotifications
    /// reports everything changed since SuspendNotifications as one reset.
    /// </summary>
    public class FilterDescriptorCollection : ObservableCollection<IFilterDescriptor>
    {
        private bool suspended;

        public void SuspendNotifications()
        {
            suspended = true;
        }

        public void ResumeNotifications()
        {
            suspended = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!suspended) base.OnCollectionChanged(e);
        }
    }

    public interface ISortDescriptor
    {
    }

    /// <summary>
    /// What the views ask of a sort descriptor: the key it sorts an item by, and the direction.
    /// </summary>
    internal interface ISortKey
    {
        Func<object, object> CreateKey();
        ListSortDirection SortDirection { get; }
    }

    /// <summary>
    /// Sorts by the value of a property of the items.
    /// </summary>
    public class SortDescriptor : ISortDescriptor, ISortKey
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }

        Func<object, object> ISortKey.CreateKey()
        {
            return item => Descriptors.ValueOf(item, Member);
        }
    }

    /// <summary>
    /// Sorts by the value of an expression over the items.
    /// </summary>
    public class SortDescriptor<TElement, TKey> : ISortDescriptor, ISortKey
    {
        public Expression<Func<TElement, TKey>> SortingExpression { get; set; }
        public ListSortDirection SortDirection { get; set; }

        Func<object, object> ISortKey.CreateKey()
        {
            var key = SortingExpression.Compile();
            return item => key((TElement)item);
        }
    }

    /// <summary>
    /// Groups by the value of a property of the items; the groups are sorted by that value.
    /// </summary>
    public class GroupDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    /// <summary>
    /// Applies descriptors to a WPF list view, and reads the members they name.
    /// </summary>
    internal static class Descriptors
    {
        /// <summary>
        /// Sets the view's filter, sort and grouping from the descriptors, refreshing it once (or
        /// when the refresh the caller deferred ends). An item must match every filter.
        /// </summary>
        public static void Apply(ListCollectionView view, IEnumerable<IFilterDescriptor> filterDescriptors,
            IEnumerable<ISortDescriptor> sortDescriptors, IEnumerable<GroupDescriptor> groupDescriptors)
        {
            var filters = filterDescriptors.Cast<IItemFilter>().Select(f => f.CreatePredicate()).ToList();
            var keys = sortDescriptors.Cast<ISortKey>().ToList();
            using (view.DeferRefresh())
            {
                view.Filter = filters.Count == 0 ? null : new Predicate<object>(item => filters.All(f => f(item)));
                view.CustomSort = keys.Count == 0 ? null : new KeyComparer(keys, view.SourceCollection);
                view.GroupDescriptions.Clear();
                foreach (var descriptor in groupDescriptors)
                {
                    var group = new PropertyGroupDescription(descriptor.Member);
                    group.SortDescriptions.Add(new SortDescription("Name", descriptor.SortDirection));
                    view.GroupDescriptions.Add(group);
                }
            }
        }

        /// <summary>
        /// The value of an item's property.
        /// </summary>
        public static object ValueOf(object item, string member)
        {
            return TypeDescriptor.GetProperties(item)[member].GetValue(item);
        }

        /// <summary>
        /// Orders items by each key in turn, then by their position in the source when the view
        /// was sorted; items added to the source since then come after those equal to them.
        /// </summary>
        private class KeyComparer : IComparer
        {
            private readonly List<Func<object, object>> keys;
            private readonly List<ListSortDirection> directions;
            private readonly Dictionary<object, int> sourceIndex = new Dictionary<object, int>();

            public KeyComparer(List<ISortKey> sortKeys, IEnumerable source)
            {
                keys = sortKeys.Select(k => k.CreateKey()).ToList();
                directions = sortKeys.Select(k => k.SortDirection).ToList();
                int index = 0;
                foreach (var item in source) sourceIndex[item] = index++;
            }

            public int Compare(object x, object y)
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    int result = Comparer.Default.Compare(keys[i](x), keys[i](y));
                    if (result != 0) return directions[i] == ListSortDirection.Descending ? -result : result;
                }
                return IndexOf(x).CompareTo(IndexOf(y));
            }

            private int IndexOf(object item)
            {
                int index;
                return sourceIndex.TryGetValue(item, out index) ? index : int.MaxValue;
            }
        }
    }
}
