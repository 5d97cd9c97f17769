// Stand-in for Telerik UI for WPF: the data grid (RadGridView), its columns, rows, cells and event
// arguments. The grid is a WPF multi-selector; its descriptors are plain collections that nothing
// applies, and it raises none of its own events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A grid whose items sit in a GridViewScrollViewer, as the program's code looks it up.
    /// </summary>
    public class RadGridView : GridViewDataControl
    {
        public RadGridView()
        {
            var scrollViewer = new FrameworkElementFactory(typeof(GridViewScrollViewer));
            scrollViewer.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            Template = new ControlTemplate(typeof(RadGridView)) { VisualTree = scrollViewer };
        }
    }

    /// <summary>
    /// A grid column, declared in XAML under RadGridView.Columns.
    /// </summary>
    public class GridViewColumn : FrameworkContentElement
    {
        public object Header { get; set; }
        public GridLength Width { get; set; }
        public DataTemplate CellTemplate { get; set; }
        public bool IsReadOnly { get; set; }

        public void ClearFilters()
        {
        }
    }

    public class GridViewBoundColumnBase : GridViewColumn
    {
        public Binding DataMemberBinding { get; set; }

        public bool CanEdit(object item)
        {
            return !IsReadOnly;
        }
    }

    public class GridViewDataColumn : GridViewBoundColumnBase
    {
    }

    public class GridViewComboBoxColumn : GridViewBoundColumnBase
    {
        public System.Collections.IEnumerable ItemsSource { get; set; }
    }

    public class GridViewSelectColumn : GridViewColumn
    {
    }

    public enum SortingState { None, Ascending, Descending }

    public enum GridViewClipboardPasteMode { None }

    public enum GridViewClipboardCopyMode { None }

    public static class RadGridViewCommands
    {
        public static readonly RoutedUICommand CommitEdit = new RoutedUICommand("Commit Edit", "CommitEdit", typeof(RadGridViewCommands));
    }

    public class GridViewBeginningEditRoutedEventArgs : RadRoutedEventArgs
    {
    }

    public class GridViewRowEditEndedEventArgs : EventArgs
    {
        public GridViewEditOperationType EditOperationType { get; set; }
        public GridViewEditAction EditAction { get; set; }
        public object EditedItem { get; set; }
        public IDictionary<string, object> OldValues { get; set; }
    }

    public class GridViewSortingEventArgs : EventArgs
    {
        public GridViewDataControl DataControl { get; set; }
        public GridViewColumn Column { get; set; }
        public SortingState OldSortingState { get; set; }
        public SortingState NewSortingState { get; set; }
        public bool Cancel { get; set; }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>
    /// The grid's base: the members the program calls on RadGridView.
    /// </summary>
    public abstract class GridViewDataControl : MultiSelector
    {
        public ObservableCollection<GridViewColumn> Columns { get; } = new ObservableCollection<GridViewColumn>();
        public FilterDescriptorCollection FilterDescriptors { get; } = new FilterDescriptorCollection();
        public ObservableCollection<ISortDescriptor> SortDescriptors { get; } = new ObservableCollection<ISortDescriptor>();
        public ObservableCollection<GroupDescriptor> GroupDescriptors { get; } = new ObservableCollection<GroupDescriptor>();

        public bool AutoGenerateColumns { get; set; }
        public bool ShowGroupPanel { get; set; }
        public Visibility RowIndicatorVisibility { get; set; }
        public SelectionMode SelectionMode { get; set; }
        public bool CanUserInsertRows { get; set; }
        public bool CanUserDeleteRows { get; set; }
        public bool IsReadOnly { get; set; }
        public GridViewClipboardPasteMode ClipboardPasteMode { get; set; }
        public GridViewClipboardCopyMode ClipboardCopyMode { get; set; }
        public IKeyboardCommandProvider KeyboardCommandProvider { get; set; }
        public GridViewCell CurrentCell { get; set; }
        public object CurrentItem { get; set; }

        public event EventHandler<GridViewBeginningEditRoutedEventArgs> BeginningEdit;
        public event EventHandler<GridViewRowEditEndedEventArgs> RowEditEnded;
        public event EventHandler<RowEventArgs> RowActivated;
        public event EventHandler<GridViewSortingEventArgs> Sorting;
        public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem;

        public IDisposable DeferRefresh()
        {
            return Items.DeferRefresh();
        }

        public void Rebind()
        {
        }

        public void BeginInsert()
        {
        }

        public void BeginEdit()
        {
        }
    }

    public interface IKeyboardCommandProvider
    {
        IEnumerable<ICommand> ProvideCommandsForKey(Key key);
    }

    /// <summary>
    /// The grid's key handling: the stand-in gives no command for any key.
    /// </summary>
    public class DefaultKeyboardCommandProvider : IKeyboardCommandProvider
    {
        public DefaultKeyboardCommandProvider(GridViewDataControl grid)
        {
        }

        public virtual IEnumerable<ICommand> ProvideCommandsForKey(Key key)
        {
            return new List<ICommand>();
        }
    }

    public class GridViewRowItem : Control
    {
        public bool IsSelected { get; set; }
    }

    public class GridViewRow : GridViewRowItem
    {
        public object Item { get { return DataContext; } }
    }

    public class GridViewCell : ContentControl
    {
        public GridViewBoundColumnBase DataColumn { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsInEditMode { get; set; }

        public void CommitEdit()
        {
        }
    }

    public class GridViewScrollViewer : ScrollViewer
    {
    }

    public enum GridViewEditOperationType { Edit, Insert }

    public enum GridViewEditAction { Commit, Cancel }

    public class GridViewAddingNewEventArgs : EventArgs
    {
        public object NewObject { get; set; }
    }

    public class RowEventArgs : EventArgs
    {
        public GridViewRowItem Row { get; set; }
    }

    public class ColumnSortDescriptor : ISortDescriptor
    {
        public GridViewColumn Column { get; set; }
    }
}
