/*
 * Extension methods that insert an item into an already sorted List or ObservableCollection at the
 * position binary search finds, keeping the order. An item that compares equal to one already
 * present is not inserted, because BinarySearch then returns a non-negative index.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Paprika.Utils
{
    public static class ListUtil
    {
        public static void SortedInsert<T>(this List<T> list, T item)
        {
            // When the item is not found, BinarySearch returns the bitwise complement of the
            // insertion point. For example, searching for 5 in [1,3,7] returns ~2, so ~i gives
            // index 2. The result is only right if the list is already sorted by the same
            // ordering.
            int i = list.BinarySearch(item);

            if (i < 0)
                list.Insert(~i, item);
        }

        public static void SortedInsert<T>(this ObservableCollection<T> collection, T item)
        {
            // ToList copies the collection so that BinarySearch can run on it. The insert still
            // goes into the collection itself, so its change notification is raised.
            int i = collection.ToList().BinarySearch(item);

            if (i < 0)
                collection.Insert(~i, item);
        }

        public static void SortedInsert<T>(this List<T> list, T item, IComparer<T> comparer)
        {
            int i = list.BinarySearch(item, comparer);

            if (i < 0)
                list.Insert(~i, item);
        }

        public static void SortedInsert<T>(this ObservableCollection<T> collection, T item, IComparer<T> comparer)
        {
            int i = collection.ToList().BinarySearch(item, comparer);

            if (i < 0)
                collection.Insert(~i, item);
        }
    }
}
