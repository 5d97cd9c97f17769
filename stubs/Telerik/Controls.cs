// Stand-in for Telerik UI for WPF: the controls the program's XAML and code use. Each derives from
// the nearest WPF control, so XAML can hold it, and does what the program sets with WPF's own
// controls and events: the context menu opens on its element's right click (or left click, with
// EventName "Click") and gives back the element clicked; the drop-down button shows its content in
// a popup; the tree raises its item events, edits headers, checks option boxes, blocks collapses
// and keeps selections asked for before the containers exist; the rating, calendar, panel bar,
// separator items, watermark box and busy indicator show and set what the program gives them.
// The tree's own item drag is in DragDrop.cs, the grid in GridView.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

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

        /// <summary>
        /// The element itself when it is of the type, else its nearest ancestor of the type.
        /// </summary>
        internal static T SelfOrParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            return element as T ?? element.ParentOfType<T>();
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

    /// <summary>
    /// Stack panels the controls lay their items out on.
    /// </summary>
    internal static class Panels
    {
        public static FrameworkElementFactory Stack(Orientation orientation)
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, orientation);
            return panel;
        }
    }

    public class RadButton : Button
    {
    }

    public class RadToggleButton : ToggleButton
    {
    }

    /// <summary>
    /// A button whose click shows DropDownContent in a popup under it and raises DropDownOpened.
    /// A menu item clicked inside the popup closes it, as does a click outside it.
    /// </summary>
    public class RadDropDownButton : RadButton
    {
        private readonly ContentControl dropDown = new ContentControl();
        private readonly Popup popup;

        public RadDropDownButton()
        {
            popup = new Popup
            {
                PlacementTarget = this,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                Child = new Border { Background = SystemColors.MenuBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1), Child = dropDown },
            };
            popup.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((sender, e) => popup.IsOpen = false));
        }

        public object DropDownContent
        {
            get { return dropDown.Content; }
            set { dropDown.Content = value; }
        }

        public event RoutedEventHandler DropDownOpened;

        protected override void OnClick()
        {
            base.OnClick();
            if (DropDownContent == null) return;
            popup.IsOpen = true;
            DropDownOpened?.Invoke(this, new RoutedEventArgs(ClickEvent, this));
        }
    }

    /// <summary>
    /// Shows its content; while IsBusy a pale layer with a running progress bar covers it and keeps
    /// clicks off it.
    /// </summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(RadBusyIndicator));

        private static readonly ControlTemplate BusyTemplate = CreateBusyTemplate();

        public RadBusyIndicator()
        {
            Template = BusyTemplate;
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        private static ControlTemplate CreateBusyTemplate()
        {
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));
            var bar = new FrameworkElementFactory(typeof(ProgressBar));
            bar.SetValue(ProgressBar.IsIndeterminateProperty, true);
            bar.SetValue(WidthProperty, 150.0);
            bar.SetValue(HeightProperty, 14.0);
            var layer = new FrameworkElementFactory(typeof(Border));
            layer.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF)));
            layer.SetBinding(VisibilityProperty, new Binding("IsBusy") { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            layer.AppendChild(bar);
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(content);
            grid.AppendChild(layer);
            return new ControlTemplate(typeof(RadBusyIndicator)) { VisualTree = grid };
        }
    }

    /// <summary>
    /// A menu whose Orientation lays its items out in a row or a column.
    /// </summary>
    public class RadMenu : Menu
    {
        private Orientation orientation;

        public Orientation Orientation
        {
            get { return orientation; }
            set
            {
                orientation = value;
                ItemsPanel = new ItemsPanelTemplate(Panels.Stack(value));
            }
        }
    }

    public class RadMenuSeparatorItem : Separator
    {
    }

    public class RadMenuItem : MenuItem
    {
        private static readonly ControlTemplate SeparatorTemplate = new ControlTemplate(typeof(MenuItem)) { VisualTree = new FrameworkElementFactory(typeof(Separator)) };

        public new event RadRoutedEventHandler Click;

        /// <summary>
        /// A separator item shows a separator line and is disabled, so it cannot be clicked.
        /// </summary>
        public bool IsSeparator
        {
            get { return Template == SeparatorTemplate; }
            set
            {
                if (value)
                {
                    Template = SeparatorTemplate;
                    IsEnabled = false;
                }
                else
                {
                    ClearValue(TemplateProperty);
                    ClearValue(IsEnabledProperty);
                }
            }
        }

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
    /// sets the element's own ContextMenu. It keeps the element the menu was opened on (under the
    /// mouse, or focused for the keyboard) for GetClickedElement. With EventName "Click" it opens,
    /// placed as Placement says, on a click of the element instead of on a right click.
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
            if (element == null) return;
            element.ContextMenu = (ContextMenu)e.NewValue;
            if (e.OldValue == null)
            {
                element.ContextMenuOpening += OnElementContextMenuOpening;
                element.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnElementClick));
            }
        }

        private static void OnElementContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var menu = GetContextMenu((DependencyObject)sender);
            if (menu == null) return;
            if (menu.EventName == "Click") e.Handled = true;
            else menu.clickedElement = e.OriginalSource as DependencyObject;
        }

        private static void OnElementClick(object sender, RoutedEventArgs e)
        {
            var menu = GetContextMenu((DependencyObject)sender);
            if (menu == null || menu.EventName != "Click") return;
            menu.clickedElement = e.OriginalSource as DependencyObject;
            menu.PlacementTarget = (UIElement)sender;
            menu.IsOpen = true;
        }

        private DependencyObject clickedElement;

        public string EventName { get; set; }

        public event RadRoutedEventHandler ItemClick;

        public RadContextMenu()
        {
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((sender, e) => ItemClick?.Invoke(this, new RadRoutedEventArgs(e.RoutedEvent, e.OriginalSource))));
        }

        /// <summary>
        /// The element of a type, or its nearest ancestor of that type, that was clicked to open the
        /// menu, or null.
        /// </summary>
        public T GetClickedElement<T>() where T : FrameworkElement
        {
            return clickedElement.SelfOrParentOfType<T>();
        }
    }

    /// <summary>
    /// A tree view of RadTreeViewItems. It raises ItemPrepared for each item container made, once
    /// the code that made it has run; ItemClick, Edited, Checked, PreviewUnchecked, Unchecked and
    /// PreviewCollapsed for its items; and SelectionChanged when its selected item changes.
    /// SelectedItem may be an item at any depth: one whose container is not made yet stays the
    /// selected item and its container is selected when made. Replacing the items keeps the
    /// selected item (WPF's tree would drop it or pick the first item).
    /// </summary>
    public class RadTreeView : System.Windows.Controls.TreeView
    {
        /// <summary>
        /// The selected item while its container is not made yet.
        /// </summary>
        private object requestedItem;
        /// <summary>
        /// The selected item SelectionChanged last told of.
        /// </summary>
        private object reportedItem;
        /// <summary>
        /// Set while the stand-in moves WPF's selection itself, which is not reported as it goes.
        /// </summary>
        private bool quiet;

        public new object SelectedItem
        {
            get { return requestedItem ?? base.SelectedItem; }
            set
            {
                Select(value);
                ReportSelection();
            }
        }
        public DataTemplate ItemEditTemplate { get; set; }
        public static readonly DependencyProperty IsDragDropEnabledProperty = DependencyProperty.Register("IsDragDropEnabled", typeof(bool), typeof(RadTreeView), new PropertyMetadata(false, TreeViewDragDrop.OnIsDragDropEnabledChanged));
        public bool IsDragDropEnabled { get { return (bool)GetValue(IsDragDropEnabledProperty); } set { SetValue(IsDragDropEnabledProperty, value); } }
        public bool IsEditable { get; set; }
        public bool IsEditing { get; internal set; }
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

        /// <summary>
        /// Makes the containers still to be made for shown items, then scrolls the item's into view.
        /// </summary>
        public void BringItemIntoView(object item)
        {
            UpdateLayout();
            var container = FindContainer(this, item);
            if (container != null) container.BringIntoView();
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            if (quiet) return;
            requestedItem = null;
            ReportSelection();
        }

        /// <summary>
        /// WPF's tree drops its selection, or moves it to the first item, when the items are
        /// replaced; the item selected before is selected again instead.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Reset)
            {
                base.OnItemsChanged(e);
                return;
            }
            var selected = SelectedItem;
            quiet = true;
            base.OnItemsChanged(e);
            Select(selected);
            quiet = false;
        }

        /// <summary>
        /// Selects the item's container, or, when it is not made yet, keeps the item as the
        /// selected one and unselects WPF's selected container.
        /// </summary>
        private void Select(object item)
        {
            bool wasQuiet = quiet;
            quiet = true;
            requestedItem = null;
            var container = item == null ? null : FindContainer(this, item);
            if (container != null)
            {
                container.SetCurrentValue(TreeViewItem.IsSelectedProperty, true);
            }
            else
            {
                var selected = base.SelectedItem == null ? null : FindContainer(this, base.SelectedItem);
                if (selected != null) selected.SetCurrentValue(TreeViewItem.IsSelectedProperty, false);
                requestedItem = item;
            }
            quiet = wasQuiet;
        }

        private void ReportSelection()
        {
            var item = SelectedItem;
            if (Equals(item, reportedItem)) return;
            var old = reportedItem;
            reportedItem = item;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
                old == null ? new object[0] : new[] { old }, item == null ? new object[0] : new[] { item }));
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            PrepareItem((RadTreeViewItem)element, item);
        }

        /// <summary>
        /// Sets up a container made by this tree or one of its items.
        /// </summary>
        internal void PrepareItem(RadTreeViewItem container, object item)
        {
            container.Prepare(this);
            if (requestedItem != null && requestedItem.Equals(item)) Select(item);
            // The program may still be setting up the item when its container is made (a new
            // category is added, then marked for rename), so the event waits for that code.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                ItemPrepared?.Invoke(this, new RadTreeViewItemPreparedEventArgs { PreparedItem = container });
                container.ShowImage();
            }));
        }

        internal void OnItemClick(RadTreeViewItem item)
        {
            Raise(ItemClick, UIElement.MouseLeftButtonUpEvent, item);
        }

        /// <summary>
        /// Raises PreviewCollapsed for an item about to collapse; true when a handler stops it.
        /// </summary>
        internal bool CancelsCollapse(RadTreeViewItem item)
        {
            return Raise(PreviewCollapsed, TreeViewItem.CollapsedEvent, item);
        }

        /// <summary>
        /// An item's option check box was clicked: it checks the item, or unchecks it unless a
        /// PreviewUnchecked handler stops that.
        /// </summary>
        internal void ToggleChecked(RadTreeViewItem item)
        {
            if (item.IsChecked == true)
            {
                if (Raise(PreviewUnchecked, ToggleButton.UncheckedEvent, item)) return;
                item.SetCurrentValue(RadTreeViewItem.IsCheckedProperty, false);
                Raise(Unchecked, ToggleButton.UncheckedEvent, item);
            }
            else
            {
                item.SetCurrentValue(RadTreeViewItem.IsCheckedProperty, true);
                Raise(Checked, ToggleButton.CheckedEvent, item);
            }
        }

        internal void OnItemEdited(object newValue)
        {
            Edited?.Invoke(this, new RadTreeViewItemEditedEventArgs { NewValue = newValue });
        }

        /// <summary>
        /// Raises one of the item events with the item as OriginalSource; true when a handler set
        /// Handled.
        /// </summary>
        private bool Raise(RadRoutedEventHandler handler, RoutedEvent routedEvent, RadTreeViewItem item)
        {
            var args = new RadRoutedEventArgs(routedEvent, item);
            handler?.Invoke(this, args);
            return args.Handled;
        }

        /// <summary>
        /// The container of an item at any depth, among the containers made so far, or null.
        /// </summary>
        private static RadTreeViewItem FindContainer(ItemsControl parent, object item)
        {
            var container = parent.ItemContainerGenerator.ContainerFromItem(item) as RadTreeViewItem;
            for (int i = 0; container == null && i < parent.Items.Count; i++)
            {
                var child = parent.ItemContainerGenerator.ContainerFromIndex(i) as ItemsControl;
                if (child != null) container = FindContainer(child, item);
            }
            return container;
        }
    }

    /// <summary>
    /// A tree item. Its header shows a check box (bound to IsChecked) when the tree's option
    /// elements are enabled, then DefaultImageSrc (SelectedImageSrc while selected), then the item's
    /// own header. In edit mode, on an editable tree, the tree's ItemEditTemplate, or else a text
    /// box, takes the header's place: Enter or focus leaving it commits, Escape cancels. A click on
    /// the item raises the tree's ItemClick; a collapse goes through the tree's PreviewCollapsed.
    /// </summary>
    public class RadTreeViewItem : TreeViewItem
    {
        private static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(ImageSource), typeof(RadTreeViewItem));
        private static readonly DependencyProperty ShownHeaderTemplateProperty = DependencyProperty.Register("ShownHeaderTemplate", typeof(DataTemplate), typeof(RadTreeViewItem));
        private static readonly DataTemplate HeaderTemplateWithOptions;
        private static readonly DataTemplate TextEditTemplate;

        internal RadTreeView tree;
        private DataTemplate headerTemplate;
        private bool editing;

        static RadTreeViewItem()
        {
            IsExpandedProperty.OverrideMetadata(typeof(RadTreeViewItem), new FrameworkPropertyMetadata(false, null, CoerceIsExpanded));
            HeaderTemplateWithOptions = CreateHeaderTemplate();
            var editor = new FrameworkElementFactory(typeof(TextBox));
            editor.SetBinding(TextBox.TextProperty, new Binding { Mode = BindingMode.OneWay });
            TextEditTemplate = new DataTemplate { VisualTree = editor };
        }

        /// <summary>
        /// The data item this container shows.
        /// </summary>
        public object Item { get { return DataContext; } }
        public ImageSource DefaultImageSrc { get; set; }
        public ImageSource SelectedImageSrc { get; set; }
        public static readonly DependencyProperty IsDragOverProperty = DependencyProperty.Register("IsDragOver", typeof(bool), typeof(RadTreeViewItem), new PropertyMetadata(false, TreeViewDragDrop.OnIsDragOverChanged));
        public bool IsDragOver { get { return (bool)GetValue(IsDragOverProperty); } set { SetValue(IsDragOverProperty, value); } }

        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register("IsInEditMode", typeof(bool), typeof(RadTreeViewItem));

        /// <summary>
        /// Whether the item is being edited. Setting it keeps a binding of the property (the
        /// items' style binds it to the view model both ways) and updates its source.
        /// </summary>
        public bool IsInEditMode { get { return (bool)GetValue(IsInEditModeProperty); } set { SetCurrentValue(IsInEditModeProperty, value); } }

        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(RadTreeViewItem));
        public bool? IsChecked { get { return (bool?)GetValue(IsCheckedProperty); } set { SetValue(IsCheckedProperty, value); } }

        public void BeginEdit()
        {
            SetCurrentValue(IsInEditModeProperty, true);
        }

        public void CommitEdit()
        {
            if (editing) EndEdit(true);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            tree.PrepareItem((RadTreeViewItem)element, item);
        }

        /// <summary>
        /// Puts the options, image and editor around the header template WPF gave the container.
        /// </summary>
        internal void Prepare(RadTreeView tree)
        {
            this.tree = tree;
            if (HeaderTemplate != HeaderTemplateWithOptions) headerTemplate = HeaderTemplate;
            HeaderTemplate = HeaderTemplateWithOptions;
            ShowHeader();
        }

        internal void ShowImage()
        {
            SetValue(ImageProperty, IsSelected && SelectedImageSrc != null ? SelectedImageSrc : DefaultImageSrc);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == IsInEditModeProperty) ShowHeader();
            if (e.Property == IsSelectedProperty) ShowImage();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (((DependencyObject)e.OriginalSource).SelfOrParentOfType<RadTreeViewItem>() == this) tree.OnItemClick(this);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (editing && (e.Key == Key.Enter || e.Key == Key.Escape))
            {
                EndEdit(e.Key == Key.Enter);
                e.Handled = true;
            }
            else
            {
                base.OnKeyDown(e);
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            if (editing && e.OriginalSource == Editor) EndEdit(true);
        }

        /// <summary>
        /// Shows the header, or its editor while the item is in edit mode on an editable tree.
        /// </summary>
        private void ShowHeader()
        {
            bool wasEditing = editing;
            editing = IsInEditMode && tree != null && tree.IsEditable;
            SetValue(ShownHeaderTemplateProperty, editing ? tree.ItemEditTemplate ?? TextEditTemplate : headerTemplate);
            if (editing != wasEditing) tree.IsEditing = editing;
            if (editing) Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(FocusEditor));
        }

        /// <summary>
        /// The text box in the header while editing, or null.
        /// </summary>
        private TextBox Editor
        {
            get
            {
                var header = GetTemplateChild("PART_Header");
                return header == null ? null : header.ChildrenOfType<TextBox>().FirstOrDefault();
            }
        }

        private void FocusEditor()
        {
            var editor = Editor;
            if (!editing || editor == null) return;
            editor.Focus();
            editor.SelectAll();
        }

        /// <summary>
        /// Leaves edit mode. A commit writes the editor's text to its binding's source and raises
        /// the tree's Edited with the item (the text, for the plain text box); a cancel puts the
        /// source's text back.
        /// </summary>
        private void EndEdit(bool commit)
        {
            var editor = Editor;
            var binding = editor == null ? null : editor.GetBindingExpression(TextBox.TextProperty);
            if (binding != null && commit) binding.UpdateSource();
            if (binding != null && !commit) binding.UpdateTarget();
            object newValue = tree.ItemEditTemplate == null && editor != null ? editor.Text : Item;
            bool editorFocused = editor != null && editor.IsKeyboardFocusWithin;
            SetCurrentValue(IsInEditModeProperty, false);
            if (editorFocused) Focus();
            if (commit) tree.OnItemEdited(newValue);
        }

        private static object CoerceIsExpanded(DependencyObject d, object value)
        {
            var item = (RadTreeViewItem)d;
            if (!(bool)value && item.IsExpanded && item.tree != null && item.tree.CancelsCollapse(item)) return true;
            return value;
        }

        /// <summary>
        /// The header every item shows: the option check box, the image, then the item's own
        /// header template or its editor.
        /// </summary>
        private static DataTemplate CreateHeaderTemplate()
        {
            var box = new FrameworkElementFactory(typeof(OptionCheckBox));
            box.SetBinding(ToggleButton.IsCheckedProperty, AncestorBinding(typeof(RadTreeViewItem), new PropertyPath(IsCheckedProperty)));
            var options = AncestorBinding(typeof(RadTreeView), new PropertyPath("IsOptionElementsEnabled"));
            options.Converter = new BooleanToVisibilityConverter();
            box.SetBinding(VisibilityProperty, options);
            box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var image = new FrameworkElementFactory(typeof(Image), "image");
            image.SetBinding(Image.SourceProperty, AncestorBinding(typeof(RadTreeViewItem), new PropertyPath(ImageProperty)));
            image.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetBinding(ContentPresenter.ContentProperty, new Binding());
            header.SetBinding(ContentPresenter.ContentTemplateProperty, AncestorBinding(typeof(RadTreeViewItem), new PropertyPath(ShownHeaderTemplateProperty)));
            var panel = Panels.Stack(Orientation.Horizontal);
            panel.AppendChild(box);
            panel.AppendChild(image);
            panel.AppendChild(header);
            var template = new DataTemplate { VisualTree = panel };
            var noImage = new DataTrigger { Binding = AncestorBinding(typeof(RadTreeViewItem), new PropertyPath(ImageProperty)), Value = null };
            noImage.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "image"));
            template.Triggers.Add(noImage);
            return template;
        }

        private static Binding AncestorBinding(Type ancestorType, PropertyPath path)
        {
            return new Binding { Path = path, RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, ancestorType, 1) };
        }

        /// <summary>
        /// The option element's check box: a click asks the tree to check or uncheck the item
        /// instead of toggling the box, which follows the item's IsChecked.
        /// </summary>
        private class OptionCheckBox : CheckBox
        {
            protected override void OnToggle()
            {
                var item = this.ParentOfType<RadTreeViewItem>();
                item.tree.ToggleChecked(item);
            }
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

    /// <summary>
    /// A list box item. In Extended mode a plain press on its own content, when it is one of
    /// several selected items, selects it alone only on the release, so a drag that starts from
    /// it carries the whole selection.
    /// </summary>
    public class RadListBoxItem : ListBoxItem
    {
        private bool selectsOnRelease;

        /// <summary>
        /// Holds the press back: handled, WPF's item neither selects nor captures with it.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            var listBox = (ListBox)ItemsControl.ItemsControlFromItemContainer(this);
            selectsOnRelease = !e.Handled && IsSelected && listBox.SelectionMode == SelectionMode.Extended && listBox.SelectedItems.Count > 1
                && Keyboard.Modifiers == ModifierKeys.None && ((DependencyObject)e.OriginalSource).SelfOrParentOfType<Control>() == this;
            if (selectsOnRelease) e.Handled = true;
        }

        /// <summary>
        /// A release that ends a held-back press, with no drag between them, selects the item alone.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            if (!selectsOnRelease) return;
            selectsOnRelease = false;
            ((ListBox)ItemsControl.ItemsControlFromItemContainer(this)).UnselectAll();
            SetCurrentValue(IsSelectedProperty, true);
            Focus();
        }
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

    /// <summary>
    /// A text box that shows WatermarkContent, in grey, while it is empty.
    /// </summary>
    public class RadWatermarkTextBox : TextBox
    {
        private readonly Label watermark = new Label { Foreground = Brushes.Gray, Background = SystemColors.WindowBrush, Padding = new Thickness(3, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };

        public RadWatermarkTextBox()
        {
            watermark.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = this });
            watermark.SetBinding(HeightProperty, new Binding("ActualHeight") { Source = this });
            ShowWatermark();
        }

        public object WatermarkContent
        {
            get { return watermark.Content; }
            set
            {
                watermark.Content = value;
                ShowWatermark();
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            ShowWatermark();
        }

        /// <summary>
        /// Paints the watermark as the box's background while the text is empty.
        /// </summary>
        private void ShowWatermark()
        {
            if (string.IsNullOrEmpty(Text)) Background = new VisualBrush(watermark) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
            else ClearValue(BackgroundProperty);
        }
    }

    /// <summary>
    /// A row of NumberOfItemsToGenerate stars, one RadRatingItem each, filled up to Value. A click
    /// on a star sets Value to its number unless IsReadOnly; ValueChanged follows every change.
    /// </summary>
    public class RadRating : ItemsControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double?), typeof(RadRating), new PropertyMetadata(null, OnValueChanged));

        public RadRating()
        {
            ItemsPanel = new ItemsPanelTemplate(Panels.Stack(Orientation.Horizontal));
        }

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public bool IsReadOnly { get; set; }

        public int NumberOfItemsToGenerate
        {
            get { return Items.Count; }
            set
            {
                Items.Clear();
                for (int i = 0; i < value; i++) Items.Add(new RadRatingItem());
                ShowValue();
            }
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged;

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var star = ((DependencyObject)e.OriginalSource).SelfOrParentOfType<RadRatingItem>();
            if (star != null && !IsReadOnly) SetCurrentValue(ValueProperty, (double?)(Items.IndexOf(star) + 1));
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var rating = (RadRating)d;
            rating.ShowValue();
            rating.ValueChanged?.Invoke(rating, new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue));
        }

        private void ShowValue()
        {
            for (int i = 0; i < Items.Count; i++) ((RadRatingItem)Items[i]).Content = i < (Value ?? 0) ? "\u2605" : "\u2606";
        }
    }

    public class RadRatingItem : ContentControl
    {
    }

    /// <summary>
    /// A calendar whose selection mode is the list controls' one: Single picks one date, Multiple
    /// and Extended pick ranges (the calendar's MultipleRange). In Extended a click on a day adds
    /// it to the selection or removes it. SelectionChanged is raised from the calendar's
    /// SelectedDatesChanged.
    /// </summary>
    public class RadCalendar : Calendar
    {
        public static readonly new DependencyProperty SelectionModeProperty = DependencyProperty.Register(
            "SelectionMode", typeof(SelectionMode), typeof(RadCalendar), new PropertyMetadata(SelectionMode.Single, OnSelectionModeChanged));

        // Set while the selection a click replaced is put back, whose changes are not reported.
        private bool restoringSelection;

        public new SelectionMode SelectionMode
        {
            get { return (SelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        protected override void OnSelectedDatesChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectedDatesChanged(e);
            if (restoringSelection) return;
            if (SelectionMode == SelectionMode.Extended && e.AddedItems.Count == 1 && e.RemovedItems.Count > 0) e = ToggleClickedDate(e);
            SelectionChanged?.Invoke(this, e);
        }

        /// <summary>
        /// A plain click in MultipleRange replaces the selection with the clicked date, reported as
        /// one change. This puts the rest of the selection back and toggles that date instead, and
        /// gives the change to report: that date added, or removed if it was selected.
        /// </summary>
        private SelectionChangedEventArgs ToggleClickedDate(SelectionChangedEventArgs e)
        {
            var date = (DateTime)e.AddedItems[0];
            bool wasSelected = e.RemovedItems.Contains(date);
            restoringSelection = true;
            foreach (DateTime removed in e.RemovedItems)
            {
                if (removed != date) SelectedDates.Add(removed);
            }
            if (wasSelected) SelectedDates.Remove(date);
            restoringSelection = false;
            var changed = new[] { date };
            var none = new DateTime[0];
            return new SelectionChangedEventArgs(e.RoutedEvent, wasSelected ? changed : none, wasSelected ? none : changed);
        }

        private static void OnSelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Calendar)d).SelectionMode = (SelectionMode)e.NewValue == SelectionMode.Single ? CalendarSelectionMode.SingleDate : CalendarSelectionMode.MultipleRange;
        }
    }

    /// <summary>
    /// A column of RadPanelBarItems; raises Expanded when one of them expands.
    /// </summary>
    public class RadPanelBar : ItemsControl
    {
        public event RadRoutedEventHandler Expanded;

        public RadPanelBar()
        {
            AddHandler(Expander.ExpandedEvent, new RoutedEventHandler((sender, e) => Expanded?.Invoke(this, new RadRoutedEventArgs(e.RoutedEvent, e.OriginalSource))));
        }
    }

    /// <summary>
    /// A panel bar item: WPF's expander, showing its header and, while IsExpanded, its content.
    /// </summary>
    public class RadPanelBarItem : Expander
    {
        public bool IsSelected { get; set; }
    }
}
