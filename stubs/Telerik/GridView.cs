// Stand-in for Telerik UI for WPF: the data grid (RadGridView), its columns, commands, keyboard
// handling and event arguments, on WPF's DataGrid. Each declared column becomes a DataGrid column;
// the grid's filter, sort and group descriptors are applied to its items' view; header clicks,
// cell edits, row edits, double-clicks and Enter raise the grid's own events; BeginInsert adds the
// item AddingNewDataItem gives and edits it. Rows and cells are in GridViewRows.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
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
    /// The data grid the program's XAML declares.
    /// </summary>
    public class RadGridView : GridViewDataControl
    {
    }

    /// <summary>
    /// A grid column, declared in XAML under RadGridView.Columns. The grid shows it through a
    /// DataGrid column made once XAML has set its properties; Header, Width and IsReadOnly set
    /// later reach that column too, and Width reads back the width the user gave it.
    /// </summary>
    public class GridViewColumn : FrameworkContentElement
    {
        private static readonly DependencyProperty OwnerProperty = DependencyProperty.RegisterAttached(
            "Owner", typeof(GridViewColumn), typeof(GridViewColumn));

        // A template's cells leave the row's binding group, so a value their controls change
        // reaches the item at once instead of when the row's edit commits.
        private static readonly Style TemplateCellStyle = CreateTemplateCellStyle();

        private protected DataGridColumn dataGridColumn;
        private object header;
        private GridLength width;
        private bool isReadOnly;

        public object Header
        {
            get { return header; }
            set
            {
                header = value;
                if (dataGridColumn != null) dataGridColumn.Header = value;
            }
        }

        public GridLength Width
        {
            get { return dataGridColumn == null ? width : ToGridLength(dataGridColumn.Width); }
            set
            {
                width = value;
                if (dataGridColumn != null) dataGridColumn.Width = ToDataGridLength(value);
            }
        }

        public DataTemplate CellTemplate { get; set; }

        public bool IsReadOnly
        {
            get { return isReadOnly; }
            set
            {
                isReadOnly = value;
                if (dataGridColumn != null) dataGridColumn.IsReadOnly = value;
            }
        }

        /// <summary>
        /// The stand-in offers no column filters, so there are none to clear.
        /// </summary>
        public void ClearFilters()
        {
        }

        /// <summary>
        /// The DataGrid column that shows this column, made on first use.
        /// </summary>
        internal DataGridColumn DataGridColumn
        {
            get
            {
                if (dataGridColumn == null)
                {
                    dataGridColumn = CreateDataGridColumn();
                    dataGridColumn.SetValue(OwnerProperty, this);
                    dataGridColumn.Header = header;
                    dataGridColumn.Width = ToDataGridLength(width);
                    dataGridColumn.IsReadOnly = isReadOnly;
                    if (MemberPath != null) dataGridColumn.SortMemberPath = MemberPath;
                }
                return dataGridColumn;
            }
        }

        /// <summary>
        /// The property of the items this column shows, or null.
        /// </summary>
        internal virtual string MemberPath
        {
            get { return null; }
        }

        /// <summary>
        /// A column whose cells are made from CellTemplate.
        /// </summary>
        internal virtual DataGridColumn CreateDataGridColumn()
        {
            return new DataGridTemplateColumn { CellTemplate = CellTemplate, CellStyle = TemplateCellStyle };
        }

        /// <summary>
        /// The column a DataGrid column shows, or null for one the DataGrid generated itself.
        /// </summary>
        internal static GridViewColumn FromDataGridColumn(DataGridColumn column)
        {
            return (GridViewColumn)column.GetValue(OwnerProperty);
        }

        private static Style CreateTemplateCellStyle()
        {
            var style = new Style(typeof(DataGridCell));
            style.Setters.Add(new Setter(FrameworkElement.BindingGroupProperty, null));
            return style;
        }

        private static DataGridLength ToDataGridLength(GridLength length)
        {
            if (length.IsStar) return new DataGridLength(length.Value, DataGridLengthUnitType.Star);
            return length.IsAbsolute ? new DataGridLength(length.Value, DataGridLengthUnitType.Pixel) : DataGridLength.Auto;
        }

        private static GridLength ToGridLength(DataGridLength length)
        {
            if (length.IsStar) return new GridLength(length.Value, GridUnitType.Star);
            return length.IsAbsolute ? new GridLength(length.Value) : GridLength.Auto;
        }
    }

    /// <summary>
    /// A column bound to a property of the items through DataMemberBinding.
    /// </summary>
    public class GridViewBoundColumnBase : GridViewColumn
    {
        public Binding DataMemberBinding { get; set; }

        public bool CanEdit(object item)
        {
            return !IsReadOnly;
        }

        internal override string MemberPath
        {
            get { return DataMemberBinding.Path.Path; }
        }
    }

    /// <summary>
    /// A text cell bound to DataMemberBinding, editable unless IsReadOnly, or the CellTemplate
    /// where one is given.
    /// </summary>
    public class GridViewDataColumn : GridViewBoundColumnBase
    {
        internal override DataGridColumn CreateDataGridColumn()
        {
            return CellTemplate == null ? new DataGridTextColumn { Binding = DataMemberBinding } : base.CreateDataGridColumn();
        }
    }

    /// <summary>
    /// A cell that picks DataMemberBinding's value from ItemsSource.
    /// </summary>
    public class GridViewComboBoxColumn : GridViewBoundColumnBase
    {
        private IEnumerable itemsSource;

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                if (dataGridColumn != null) ((DataGridComboBoxColumn)dataGridColumn).ItemsSource = value;
            }
        }

        internal override DataGridColumn CreateDataGridColumn()
        {
            return new DataGridComboBoxColumn { SelectedItemBinding = DataMemberBinding, ItemsSource = itemsSource };
        }
    }

    /// <summary>
    /// A check box per row, bound both ways to whether the row is selected.
    /// </summary>
    public class GridViewSelectColumn : GridViewColumn
    {
        internal override DataGridColumn CreateDataGridColumn()
        {
            var checkBox = new FrameworkElementFactory(typeof(CheckBox));
            checkBox.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1),
                Mode = BindingMode.TwoWay
            });
            return new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = checkBox } };
        }
    }

    public enum SortingState { None, Ascending, Descending }

    public enum GridViewClipboardPasteMode { None }

    public enum GridViewClipboardCopyMode { None }

    /// <summary>
    /// The grid's commands, which run on the grid the key or call that executes them comes from.
    /// </summary>
    public static class RadGridViewCommands
    {
        /// <summary>
        /// Commits the edit of the current row.
        /// </summary>
        public static readonly RoutedUICommand CommitEdit = new RoutedUICommand("Commit Edit", "CommitEdit", typeof(RadGridViewCommands));

        /// <summary>
        /// Raises RowActivated for the current row.
        /// </summary>
        public static readonly RoutedUICommand ActivateRow = new RoutedUICommand("Activate Row", "ActivateRow", typeof(RadGridViewCommands));
    }

    public class GridViewBeginningEditRoutedEventArgs : RadRoutedEventArgs
    {
    }

    public class GridViewRowEditEndedEventArgs : EventArgs
    {
        public GridViewEditOperationType EditOperationType { get; set; }
        public GridViewEditAction EditAction { get; set; }
        public object EditedItem { get; set; }

        /// <summary>
        /// The values of the columns' members when the row's edit began, by member name.
        /// </summary>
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
    /// The grid: a DataGrid whose rows are GridViewRows, inside a GridViewScrollViewer. Its
    /// descriptors are applied to the view of its ItemsSource whenever they or the source change.
    /// It raises BeginningEdit before a cell edit, RowEditEnded once a row edit has been committed
    /// or cancelled, RowActivated on a row's double-click or the ActivateRow command, and Sorting
    /// on a header click. Keys for which KeyboardCommandProvider gives commands run those commands;
    /// other keys are the DataGrid's.
    /// </summary>
    public abstract class GridViewDataControl : DataGrid
    {
        public static readonly new DependencyProperty SelectionModeProperty = DependencyProperty.Register(
            "SelectionMode", typeof(SelectionMode), typeof(GridViewDataControl), new PropertyMetadata(SelectionMode.Single, OnSelectionModeChanged));

        private static readonly ControlTemplate GridTemplate = CreateGridTemplate();
        private static readonly DataTemplate GroupHeaderTemplate = CreateGroupHeaderTemplate();

        private IDictionary<string, object> oldValues;
        private GridViewClipboardCopyMode clipboardCopyMode;

        // The column whose Sorting the handlers cancelled, the direction of the state they gave it
        // and the sort descriptors they left: the column shows that direction while those stay.
        private GridViewColumn keptSortColumn;
        private ListSortDirection? keptSortDirection;
        private List<ISortDescriptor> keptSortDescriptors;

        protected GridViewDataControl()
        {
            Template = GridTemplate;
            HeadersVisibility = DataGridHeadersVisibility.Column;
            CanUserAddRows = false;
            base.SelectionMode = DataGridSelectionMode.Single;
            CanSelectMultipleItems = true;
            GroupStyle.Add(new GroupStyle { HeaderTemplate = GroupHeaderTemplate });
            Columns.CollectionChanged += ColumnsAdded;
            FilterDescriptors.CollectionChanged += DescriptorsChanged;
            SortDescriptors.CollectionChanged += DescriptorsChanged;
            GroupDescriptors.CollectionChanged += DescriptorsChanged;
            CommandBindings.Add(new CommandBinding(RadGridViewCommands.CommitEdit, (sender, e) => CommitEdit(DataGridEditingUnit.Row, true)));
            CommandBindings.Add(new CommandBinding(RadGridViewCommands.ActivateRow,
                (sender, e) => ActivateRow(ItemContainerGenerator.ContainerFromItem(CurrentItem) as GridViewRow)));
        }

        public new ObservableCollection<GridViewColumn> Columns { get; } = new ObservableCollection<GridViewColumn>();
        public FilterDescriptorCollection FilterDescriptors { get; } = new FilterDescriptorCollection();
        public ObservableCollection<ISortDescriptor> SortDescriptors { get; } = new ObservableCollection<ISortDescriptor>();
        public ObservableCollection<GroupDescriptor> GroupDescriptors { get; } = new ObservableCollection<GroupDescriptor>();

        public bool ShowGroupPanel { get; set; }
        public Visibility RowIndicatorVisibility { get; set; }
        public bool CanUserInsertRows { get; set; }
        public GridViewClipboardPasteMode ClipboardPasteMode { get; set; }
        public IKeyboardCommandProvider KeyboardCommandProvider { get; set; }

        /// <summary>
        /// The cell whose last press ends on the release, until the release or another press.
        /// </summary>
        internal GridViewCell PressedCell { get; set; }

        /// <summary>
        /// Single lets a click select one row, Extended several with Ctrl and Shift, and in
        /// Multiple a click toggles a row. In every mode the program may change SelectedItems.
        /// </summary>
        public new SelectionMode SelectionMode
        {
            get { return (SelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        /// <summary>
        /// None, the only mode the program sets, turns the DataGrid's copying off.
        /// </summary>
        public new GridViewClipboardCopyMode ClipboardCopyMode
        {
            get { return clipboardCopyMode; }
            set
            {
                clipboardCopyMode = value;
                base.ClipboardCopyMode = DataGridClipboardCopyMode.None;
            }
        }

        /// <summary>
        /// The cell of the DataGrid's current cell, or null when there is none or its row isn't
        /// shown.
        /// </summary>
        public new GridViewCell CurrentCell
        {
            get
            {
                var current = base.CurrentCell;
                var content = current.IsValid ? current.Column.GetCellContent(current.Item) : null;
                return content == null ? null : content.ParentOfType<GridViewCell>();
            }
        }

        public new event EventHandler<GridViewBeginningEditRoutedEventArgs> BeginningEdit;
        public event EventHandler<GridViewRowEditEndedEventArgs> RowEditEnded;
        public event EventHandler<RowEventArgs> RowActivated;
        public new event EventHandler<GridViewSortingEventArgs> Sorting;
        public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem;

        /// <summary>
        /// Holds back the refresh of the items until the returned object is disposed. An open row
        /// edit is committed first, since a WPF view can't defer while an item is being edited.
        /// </summary>
        public IDisposable DeferRefresh()
        {
            CommitItemEdit();
            return Items.DeferRefresh();
        }

        /// <summary>
        /// Re-reads the items: filters, sorts and groups them again.
        /// </summary>
        public void Rebind()
        {
            ApplyDescriptors();
        }

        /// <summary>
        /// Adds the item AddingNewDataItem sets in NewObject to the items and edits it.
        /// </summary>
        public void BeginInsert()
        {
            CommitItemEdit();
            var e = new GridViewAddingNewEventArgs();
            AddingNewDataItem?.Invoke(this, e);
            var item = ((IEditableCollectionViewAddNewItem)Items).AddNewItem(e.NewObject);
            ScrollIntoView(item);
            UpdateLayout();
            CurrentItem = item;
            BeginEdit();
        }

        /// <summary>
        /// Edits the current cell; when the current row has no current cell that can be edited,
        /// its first editable one.
        /// </summary>
        public new bool BeginEdit()
        {
            if (CurrentColumn == null || CurrentColumn.IsReadOnly) CurrentColumn = base.Columns.First(c => !c.IsReadOnly);
            return base.BeginEdit();
        }

        /// <summary>
        /// Raises RowActivated for a row, if there is one.
        /// </summary>
        internal void ActivateRow(GridViewRow row)
        {
            if (row != null) RowActivated?.Invoke(this, new RowEventArgs { Row = row });
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new GridViewRow();
        }

        /// <summary>
        /// A press forgets the press before it, whose release a drag may have taken.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            PressedCell = null;
            base.OnPreviewMouseLeftButtonDown(e);
        }

        /// <summary>
        /// The release ends the click on the pressed cell, before the program's handlers of the
        /// release on the grid run. A drag takes the release, so a press that starts one ends no
        /// click.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            var cell = PressedCell;
            PressedCell = null;
            if (cell != null) cell.EndClick();
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            ApplyDescriptors();
        }

        /// <summary>
        /// Refuses the edit WPF's cell begins on a press, as a click edits on its release.
        /// Records the row's values when its edit begins, then raises BeginningEdit.
        /// </summary>
        protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
        {
            if (e.EditingEventArgs is MouseButtonEventArgs) e.Cancel = true;
            base.OnBeginningEdit(e);
            if (e.Cancel) return;
            var item = e.Row.Item;
            if (((IEditableCollectionView)Items).CurrentEditItem != item)
            {
                oldValues = new Dictionary<string, object>();
                foreach (var member in Columns.Select(c => c.MemberPath).Where(m => m != null))
                {
                    oldValues[member] = Descriptors.ValueOf(item, member);
                }
            }
            BeginningEdit?.Invoke(this, new GridViewBeginningEditRoutedEventArgs());
        }

        /// <summary>
        /// Commits the DataGrid's way; RowEditEnded follows once that has ended the row's edit.
        /// </summary>
        protected override void OnExecutedCommitEdit(ExecutedRoutedEventArgs e)
        {
            EndRowEdit(() => base.OnExecutedCommitEdit(e), GridViewEditAction.Commit);
        }

        /// <summary>
        /// Cancels the DataGrid's way; RowEditEnded follows once that has ended the row's edit,
        /// also where the DataGrid ends it without RowEditEnding, as it does for an item that
        /// can't cancel its own edit.
        /// </summary>
        protected override void OnExecutedCancelEdit(ExecutedRoutedEventArgs e)
        {
            EndRowEdit(() => base.OnExecutedCancelEdit(e), GridViewEditAction.Cancel);
        }

        /// <summary>
        /// Raises Sorting for a header click, then sorts by that column alone in the direction the
        /// handlers leave in NewSortingState. When they cancel, having sorted in their own way,
        /// the column keeps their NewSortingState until the sort descriptors change. Columns the
        /// DataGrid generated itself sort the DataGrid's way.
        /// </summary>
        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            var column = GridViewColumn.FromDataGridColumn(eventArgs.Column);
            if (column == null)
            {
                base.OnSorting(eventArgs);
                return;
            }
            eventArgs.Handled = true;
            var direction = eventArgs.Column.SortDirection;
            var state = direction == null ? SortingState.None : direction == ListSortDirection.Ascending ? SortingState.Ascending : SortingState.Descending;
            var e = new GridViewSortingEventArgs
            {
                DataControl = this,
                Column = column,
                OldSortingState = state,
                NewSortingState = state == SortingState.None ? SortingState.Ascending : state == SortingState.Ascending ? SortingState.Descending : SortingState.None
            };
            Sorting?.Invoke(this, e);
            if (e.Cancel)
            {
                keptSortColumn = column;
                keptSortDirection = DirectionOf(e.NewSortingState);
                keptSortDescriptors = SortDescriptors.ToList();
                ShowSortDirections();
                return;
            }
            using (DeferRefresh())
            {
                SortDescriptors.Clear();
                if (e.NewSortingState != SortingState.None)
                {
                    SortDescriptors.Add(new ColumnSortDescriptor
                    {
                        Column = column,
                        SortDirection = DirectionOf(e.NewSortingState).Value
                    });
                }
            }
        }

        /// <summary>
        /// Runs the commands KeyboardCommandProvider (or the default one) gives for the key, if it
        /// gives any; otherwise the DataGrid handles the key.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            var commands = (KeyboardCommandProvider ?? new DefaultKeyboardCommandProvider(this)).ProvideCommandsForKey(e.Key).ToList();
            if (commands.Count == 0)
            {
                base.OnKeyDown(e);
                return;
            }
            foreach (var command in commands)
            {
                command.Execute(null);
            }
            e.Handled = true;
        }

        private static void OnSelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (GridViewDataControl)d;
            ((DataGrid)grid).SelectionMode = (SelectionMode)e.NewValue == SelectionMode.Single ? DataGridSelectionMode.Single : DataGridSelectionMode.Extended;
            grid.CanSelectMultipleItems = true;
        }

        /// <summary>
        /// Columns are only ever added, from XAML, which adds each one before it sets the column's
        /// properties. Each is shown through its DataGrid column once it is initialized, so the
        /// DataGrid column is made from all that XAML sets.
        /// </summary>
        private void ColumnsAdded(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (GridViewColumn column in e.NewItems)
            {
                if (column.IsInitialized) base.Columns.Add(column.DataGridColumn);
                else column.Initialized += (s, args) => base.Columns.Add(column.DataGridColumn);
            }
        }

        /// <summary>
        /// Ends an edit and, when that ended the edit of a row, raises RowEditEnded after the
        /// DataGrid has finished the row: only then have the cells' values reached the item, and
        /// a new item its place among the others.
        /// </summary>
        private void EndRowEdit(Action endEdit, GridViewEditAction action)
        {
            var items = (IEditableCollectionView)Items;
            var item = items.CurrentAddItem ?? items.CurrentEditItem;
            var ended = new GridViewRowEditEndedEventArgs
            {
                EditOperationType = items.IsAddingNew ? GridViewEditOperationType.Insert : GridViewEditOperationType.Edit,
                EditAction = action,
                EditedItem = item,
                OldValues = oldValues
            };
            endEdit();
            if (item == null || item == items.CurrentAddItem || item == items.CurrentEditItem) return;
            Dispatcher.BeginInvoke(new Action(() => RowEditEnded?.Invoke(this, ended)));
        }

        private void DescriptorsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ApplyDescriptors();
        }

        /// <summary>
        /// Applies the descriptors to the view of ItemsSource, the one the DataGrid shows, and
        /// shows each column's sort direction in its header.
        /// </summary>
        private void ApplyDescriptors()
        {
            var view = CollectionViewSource.GetDefaultView(ItemsSource) as ListCollectionView;
            if (view == null) return;
            CommitItemEdit();
            Descriptors.Apply(view, FilterDescriptors, SortDescriptors, GroupDescriptors);
            ShowSortDirections();
        }

        /// <summary>
        /// Shows in each column's header the direction it is sorted in: its ColumnSortDescriptor's,
        /// or the state a cancelled Sorting gave it while the descriptors are those it left.
        /// </summary>
        private void ShowSortDirections()
        {
            bool keepsSort = keptSortDescriptors != null && keptSortDescriptors.SequenceEqual(SortDescriptors);
            foreach (var column in Columns)
            {
                var sort = SortDescriptors.OfType<ColumnSortDescriptor>().FirstOrDefault(d => d.Column == column);
                column.DataGridColumn.SortDirection = sort != null ? sort.SortDirection : keepsSort && column == keptSortColumn ? keptSortDirection : null;
            }
        }

        private static ListSortDirection? DirectionOf(SortingState state)
        {
            if (state == SortingState.None) return null;
            return state == SortingState.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
        }

        /// <summary>
        /// Commits an open row edit, its cell's edit first: a WPF view can't be refiltered,
        /// resorted, deferred or added to while one of its items is being edited.
        /// </summary>
        private void CommitItemEdit()
        {
            var items = (IEditableCollectionView)Items;
            if (items.IsEditingItem || items.IsAddingNew) CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// The column headers above the rows, both in a GridViewScrollViewer, over a Grid that
        /// takes the clicks outside the rows.
        /// </summary>
        private static ControlTemplate CreateGridTemplate()
        {
            var headers = new FrameworkElementFactory(typeof(DataGridColumnHeadersPresenter), "PART_ColumnHeadersPresenter");
            headers.SetValue(DockPanel.DockProperty, Dock.Top);
            var content = new FrameworkElementFactory(typeof(ScrollContentPresenter), "PART_ScrollContentPresenter");
            content.SetValue(ScrollContentPresenter.CanContentScrollProperty, new TemplateBindingExtension(ScrollViewer.CanContentScrollProperty));
            var scrollPanel = new FrameworkElementFactory(typeof(DockPanel));
            scrollPanel.AppendChild(headers);
            scrollPanel.AppendChild(CreateScrollBar(Orientation.Horizontal));
            scrollPanel.AppendChild(CreateScrollBar(Orientation.Vertical));
            scrollPanel.AppendChild(content);

            var scrollViewer = new FrameworkElementFactory(typeof(GridViewScrollViewer), "DG_ScrollViewer");
            scrollViewer.SetValue(FocusableProperty, false);
            scrollViewer.SetValue(ScrollViewer.CanContentScrollProperty, new TemplateBindingExtension(ScrollViewer.CanContentScrollProperty));
            scrollViewer.SetValue(TemplateProperty, new ControlTemplate(typeof(ScrollViewer)) { VisualTree = scrollPanel });
            scrollViewer.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));

            var background = new FrameworkElementFactory(typeof(Grid));
            background.SetValue(Panel.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            background.AppendChild(scrollViewer);
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.AppendChild(background);
            return new ControlTemplate(typeof(GridViewDataControl)) { VisualTree = border };
        }

        /// <summary>
        /// A scroll bar of the scroll viewer's template, following the viewer's offset.
        /// </summary>
        private static FrameworkElementFactory CreateScrollBar(Orientation orientation)
        {
            bool vertical = orientation == Orientation.Vertical;
            var scrollBar = new FrameworkElementFactory(typeof(ScrollBar), vertical ? "PART_VerticalScrollBar" : "PART_HorizontalScrollBar");
            scrollBar.SetValue(ScrollBar.OrientationProperty, orientation);
            scrollBar.SetValue(DockPanel.DockProperty, vertical ? Dock.Right : Dock.Bottom);
            scrollBar.SetValue(RangeBase.MaximumProperty, new TemplateBindingExtension(vertical ? ScrollViewer.ScrollableHeightProperty : ScrollViewer.ScrollableWidthProperty));
            scrollBar.SetValue(ScrollBar.ViewportSizeProperty, new TemplateBindingExtension(vertical ? ScrollViewer.ViewportHeightProperty : ScrollViewer.ViewportWidthProperty));
            scrollBar.SetValue(VisibilityProperty, new TemplateBindingExtension(
                vertical ? ScrollViewer.ComputedVerticalScrollBarVisibilityProperty : ScrollViewer.ComputedHorizontalScrollBarVisibilityProperty));
            scrollBar.SetBinding(RangeBase.ValueProperty, new Binding(vertical ? "VerticalOffset" : "HorizontalOffset")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.OneWay
            });
            return scrollBar;
        }

        /// <summary>
        /// A group's header: the value its items share.
        /// </summary>
        private static DataTemplate CreateGroupHeaderTemplate()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            text.SetValue(MarginProperty, new Thickness(4, 6, 4, 2));
            return new DataTemplate { VisualTree = text };
        }
    }

    public interface IKeyboardCommandProvider
    {
        IEnumerable<ICommand> ProvideCommandsForKey(Key key);
    }

    /// <summary>
    /// The grid's default keys: Enter commits the edit in progress, or else activates the current
    /// row. Other keys get no command and are left to the DataGrid.
    /// </summary>
    public class DefaultKeyboardCommandProvider : IKeyboardCommandProvider
    {
        private readonly GridViewDataControl grid;

        public DefaultKeyboardCommandProvider(GridViewDataControl grid)
        {
            this.grid = grid;
        }

        public virtual IEnumerable<ICommand> ProvideCommandsForKey(Key key)
        {
            var commands = new List<ICommand>();
            if (key == Key.Enter)
            {
                var cell = grid.CurrentCell;
                commands.Add(cell != null && cell.IsInEditMode ? RadGridViewCommands.CommitEdit : RadGridViewCommands.ActivateRow);
            }
            return commands;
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

    /// <summary>
    /// Sorts by the member a column shows.
    /// </summary>
    public class ColumnSortDescriptor : ISortDescriptor, ISortKey
    {
        public GridViewColumn Column { get; set; }
        public ListSortDirection SortDirection { get; set; }

        Func<object, object> ISortKey.CreateKey()
        {
            return item => Descriptors.ValueOf(item, Column.MemberPath);
        }
    }
}
