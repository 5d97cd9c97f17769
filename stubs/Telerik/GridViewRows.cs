// Stand-in for Telerik UI for WPF: the grid's rows and cells, on WPF's DataGridRow and DataGridCell.
// A row lays its cells out in a presenter that makes them GridViewCells; a left double-click
// activates the row, and in Multiple selection mode a click toggles the row's selection. A cell
// answers for its column, whether it is current or being edited, and commits its row's edit. A
// press on a selected cell that would select its row alone or edit the cell does so only on the
// release, so a drag from it keeps the selection and opens no editor.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewRowItem : DataGridRow
    {
    }

    /// <summary>
    /// A row of the grid: a DataGridRow whose template holds only its cells.
    /// </summary>
    public class GridViewRow : GridViewRowItem
    {
        private static readonly ControlTemplate RowTemplate = CreateRowTemplate();

        public GridViewRow()
        {
            Template = RowTemplate;
        }

        private GridViewDataControl DataControl
        {
            get { return this.ParentOfType<GridViewDataControl>(); }
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.ChangedButton == MouseButton.Left) DataControl.ActivateRow(this);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            if (DataControl.SelectionMode == SelectionMode.Multiple)
            {
                IsSelected = !IsSelected;
                e.Handled = true;
            }
        }

        private static ControlTemplate CreateRowTemplate()
        {
            var cells = new FrameworkElementFactory(typeof(GridViewCellsPresenter));
            cells.SetValue(ItemsControl.ItemsPanelProperty, new TemplateBindingExtension(ItemsPanelProperty));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(SnapsToDevicePixelsProperty, true);
            border.AppendChild(cells);
            return new ControlTemplate(typeof(GridViewRow)) { VisualTree = border };
        }
    }

    /// <summary>
    /// A row's cells, made GridViewCells.
    /// </summary>
    internal class GridViewCellsPresenter : DataGridCellsPresenter
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new GridViewCell();
        }
    }

    /// <summary>
    /// A cell of the grid, as far as the program reads it.
    /// </summary>
    public class GridViewCell : DataGridCell
    {
        // What this cell's last press does on the release: select its row alone, edit the cell.
        private bool selectsOnRelease;
        private bool editsOnRelease;

        /// <summary>
        /// The program's bound column this cell is in, or null.
        /// </summary>
        public GridViewBoundColumnBase DataColumn
        {
            get { return GridViewColumn.FromDataGridColumn(Column) as GridViewBoundColumnBase; }
        }

        /// <summary>
        /// Whether this is the grid's current cell. Clearing it leaves the grid without a current
        /// cell, which commits an edit of this cell's row.
        /// </summary>
        public bool IsCurrent
        {
            get { return DataControl.CurrentCell == this; }
            set { ((DataGrid)DataControl).CurrentCell = value ? new DataGridCellInfo(this) : new DataGridCellInfo(); }
        }

        /// <summary>
        /// Whether the cell is being edited. Setting it makes the cell current and edits it;
        /// clearing it commits the cell's edit.
        /// </summary>
        public bool IsInEditMode
        {
            get { return IsEditing; }
            set
            {
                if (value)
                {
                    IsCurrent = true;
                    DataControl.BeginEdit();
                }
                else
                {
                    DataControl.CommitEdit(DataGridEditingUnit.Cell, true);
                }
            }
        }

        /// <summary>
        /// Commits the edit of this cell and of its row.
        /// </summary>
        public void CommitEdit()
        {
            DataControl.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Does on the release what WPF's cell does on the press: selects the row alone and makes
        /// the cell current, then edits the cell. A cell whose row has left the grid since the press
        /// does nothing.
        /// </summary>
        internal void EndClick()
        {
            var grid = DataControl;
            if (grid == null) return;
            if (selectsOnRelease)
            {
                grid.UnselectAll();
                grid.SelectedItem = DataContext;
                IsCurrent = true;
                Focus();
            }
            if (editsOnRelease) IsInEditMode = true;
        }

        /// <summary>
        /// A plain single press on this selected cell's content (not on a control of its template)
        /// that would select its row alone out of several selected, or edit the cell, leaves that
        /// to the release, which the grid passes to EndClick. To keep the selection, the press is
        /// handled, so WPF's cell doesn't see it; the grid refuses the edit WPF's cell begins on a
        /// press.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            var grid = DataControl;
            var control = ((DependencyObject)e.OriginalSource).SelfOrParentOfType<Control>();
            if (e.Handled || e.ClickCount > 1 || IsEditing || !IsSelected || Keyboard.Modifiers != ModifierKeys.None
                || (control != this && control != Content)) return;
            selectsOnRelease = grid.SelectionMode == SelectionMode.Extended && grid.SelectedItems.Count > 1;
            editsOnRelease = IsKeyboardFocusWithin && !IsReadOnly;
            if (selectsOnRelease) e.Handled = true;
            if (selectsOnRelease || editsOnRelease) grid.PressedCell = this;
        }

        private GridViewDataControl DataControl
        {
            get { return this.ParentOfType<GridViewDataControl>(); }
        }
    }
}
