// Stand-in for Telerik UI for WPF: the controls the program's XAML and code use. Each derives from
// the nearest WPF control, so XAML can hold it, and adds only the members the program calls as
// plain properties and events: the stand-in raises none of its own events and sorts, filters,
// edits and drags nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.DragDrop")]

namespace Telerik.Windows
{
    /// <summary>
    /// The arguments of the library's routed events.
    /// </summary>
    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs()
        {
        }

        public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }
    }

    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);
}

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Finds the nearest ancestor of a type: visual parents, and logical ones for text elements.
    /// </summary>
    public static class ParentOfTypeExtensions
    {
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (var parent = GetParent(element); parent != null; parent = GetParent(parent))
            {
                if (parent is T) return (T)parent;
            }
            return null;
        }

        private static DependencyObject GetParent(DependencyObject element)
        {
            if (element == null) return null;
            return element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }
    }

    /// <summary>
    /// Lists the visual descendants of a type, depth first.
    /// </summary>
    public static class ChildrenOfTypeExtensions
    {
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T) yield return (T)child;
                foreach (var descendant in child.ChildrenOfType<T>()) yield return descendant;
            }
        }
    }

    public class RadButton : Button
    {
    }

    public class RadToggleButton : ToggleButton
    {
    }

    public class RadDropDownButton : RadButton
    {
        public object DropDownContent { get; set; }

        public event RoutedEventHandler DropDownOpened;
    }

    public class RadBusyIndicator : ContentControl
    {
        public bool IsBusy { get; set; }
    }

    public class RadMenu : Menu
    {
        public Orientation Orientation { get; set; }
    }

    public class RadMenuSeparatorItem : Separator
    {
    }

    public class RadMenuItem : MenuItem
    {
        public new event RadRoutedEventHandler Click;

        public bool IsSeparator { get; set; }

        protected override void OnClick()
        {
            base.OnClick();
            Click?.Invoke(this, new RadRoutedEventArgs(ClickEvent, this));
        }

        /// <summary>
        /// The menu or context menu at the root of this item's menu.
        /// </summary>
        public ItemsControl Menu
        {
            get
            {
                var parent = ItemsControl.ItemsControlFromItemContainer(this);
                while (parent is RadMenuItem) parent = ItemsControl.ItemsControlFromItemContainer(parent);
                return parent;
            }
        }
    }

    /// <summary>
    /// A context menu attached to an element through the ContextMenu attached property, which also
    /// sets the element's own ContextMenu.
    /// </summary>
    public class RadContextMenu : ContextMenu
    {
        public static readonly new DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached(
            "ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu), new PropertyMetadata(null, OnContextMenuChanged));

        public static RadContextMenu GetContextMenu(DependencyObject element)
        {
            return (RadContextMenu)element.GetValue(ContextMenuProperty);
        }

        public static void SetContextMenu(DependencyObject element, RadContextMenu value)
        {
            element.SetValue(ContextMenuProperty, value);
        }

        private static void OnContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = d as FrameworkElement;
            if (element != null) element.ContextMenu = (ContextMenu)e.NewValue;
        }

        public string EventName { get; set; }

        public event RadRoutedEventHandler ItemClick;

        public RadContextMenu()
        {
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((sender, e) => ItemClick?.Invoke(this, new RadRoutedEventArgs(e.RoutedEvent, e.OriginalSource))));
        }

        /// <summary>
        /// The element of a type under the mouse in the element the menu opened on, or null.
        /// </summary>
        public T GetClickedElement<T>() where T : FrameworkElement
        {
            var target = PlacementTarget;
            var hit = target == null ? null : target.InputHitTest(Mouse.GetPosition(target)) as DependencyObject;
            return hit as T ?? (hit == null ? null : hit.ParentOfType<T>());
        }
    }

    /// <summary>
    /// A tree view. Members WPF's TreeView lacks or types otherwise are plain. SelectedItem is
    /// the base selection; setting it selects a top-level item whose container exists.
    /// </summary>
    public class RadTreeView : System.Windows.Controls.TreeView
    {
        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set
            {
                var container = value == null ? null : ItemContainerGenerator.ContainerFromItem(value) as TreeViewItem;
                if (container != null) container.IsSelected = true;
            }
        }
        public DataTemplate ItemEditTemplate { get; set; }
        public static readonly DependencyProperty IsDragDropEnabledProperty = DependencyProperty.Register("IsDragDropEnabled", typeof(bool), typeof(RadTreeView), new PropertyMetadata(false, TreeViewDragDrop.OnIsDragDropEnabledChanged));
        public bool IsDragDropEnabled { get { return (bool)GetValue(IsDragDropEnabledProperty); } set { SetValue(IsDragDropEnabledProperty, value); } }
        public bool IsEditable { get; set; }
        public bool IsEditing { get; private set; }
        public bool IsOptionElementsEnabled { get; set; }
        public bool IsTriStateMode { get; set; }

        public event SelectionChangedEventHandler SelectionChanged;
        public event EventHandler<RadTreeViewItemPreparedEventArgs> ItemPrepared;
        public event EventHandler<RadTreeViewItemEditedEventArgs> Edited;
        public event RadRoutedEventHandler ItemClick;
        public event RadRoutedEventHandler Checked;
        public event RadRoutedEventHandler Unchecked;
        public event RadRoutedEventHandler PreviewUnchecked;
        public event RadRoutedEventHandler PreviewCollapsed;

        public void BringItemIntoView(object item)
        {
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
                e.OldValue == null ? new object[0] : new[] { e.OldValue }, e.NewValue == null ? new object[0] : new[] { e.NewValue }));
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }
    }

    public class RadTreeViewItem : TreeViewItem
    {
        /// <summary>
        /// The data item this container shows.
        /// </summary>
        public object Item { get { return DataContext; } }
        public ImageSource DefaultImageSrc { get; set; }
        public ImageSource SelectedImageSrc { get; set; }
        public static readonly DependencyProperty IsDragOverProperty = DependencyProperty.Register("IsDragOver", typeof(bool), typeof(RadTreeViewItem), new PropertyMetadata(false, TreeViewDragDrop.OnIsDragOverChanged));
        public bool IsDragOver { get { return (bool)GetValue(IsDragOverProperty); } set { SetValue(IsDragOverProperty, value); } }

        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register("IsInEditMode", typeof(bool), typeof(RadTreeViewItem));
        public bool IsInEditMode { get { return (bool)GetValue(IsInEditModeProperty); } set { SetValue(IsInEditModeProperty, value); } }

        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(RadTreeViewItem));
        public bool? IsChecked { get { return (bool?)GetValue(IsCheckedProperty); } set { SetValue(IsCheckedProperty, value); } }

        public void BeginEdit()
        {
        }

        public void CommitEdit()
        {
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }
    }

    public class RadTreeViewItemPreparedEventArgs : EventArgs
    {
        public RadTreeViewItem PreparedItem { get; set; }
    }

    public class RadTreeViewItemEditedEventArgs : RadRoutedEventArgs
    {
        public object NewValue { get; set; }
    }

    public class RadListBox : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadListBoxItem();
        }
    }

    public class RadListBoxItem : ListBoxItem
    {
    }

    public class RadComboBox : ComboBox
    {
    }

    public class RadComboBoxItem : ComboBoxItem
    {
    }

    public class RadSelectionChangedEventArgs : SelectionChangedEventArgs
    {
        public RadSelectionChangedEventArgs(RoutedEvent id, IList removedItems, IList addedItems) : base(id, removedItems, addedItems)
        {
        }
    }

    public delegate void RadSelectionChangedEventHandler(object sender, RadSelectionChangedEventArgs e);

    public class RadTabControl : TabControl
    {
        public new event RadSelectionChangedEventHandler SelectionChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, new RadSelectionChangedEventArgs(e.RoutedEvent, e.RemovedItems, e.AddedItems));
        }
    }

    public class RadTabItem : TabItem
    {
    }

    public class RadWatermarkTextBox : TextBox
    {
        public object WatermarkContent { get; set; }
    }

    /// <summary>
    /// A row of stars, one RadRatingItem each.
    /// </summary>
    public class RadRating : ItemsControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double?), typeof(RadRating));

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public bool IsReadOnly { get; set; }
        public int NumberOfItemsToGenerate { get; set; }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged;
    }

    public class RadRatingItem : ContentControl
    {
    }

    /// <summary>
    /// A calendar whose selection mode is the list controls' one (Single, Multiple, Extended).
    /// </summary>
    public class RadCalendar : Calendar
    {
        public new SelectionMode SelectionMode { get; set; }

        public event SelectionChangedEventHandler SelectionChanged;
    }

    public class RadPanelBar : ItemsControl
    {
        public event RadRoutedEventHandler Expanded;
    }

    public class RadPanelBarItem : HeaderedItemsControl
    {
        public bool IsExpanded { get; set; }
        public bool IsSelected { get; set; }
    }
}
