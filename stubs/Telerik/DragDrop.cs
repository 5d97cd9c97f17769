// Stand-in for Telerik UI for WPF: the drag-and-drop manager, its event arguments and payloads, and
// the tree view's own item drag with its drag options, all on WPF's own drag and drop. The
// manager's six events are attached routed events. An element given a DragInitialize handler
// starts a drag when the left button is held and the mouse moves past the system drag distance:
// DragInitialize is raised from the pressed element, and unless cancelled, the data it sets is
// dragged by System.Windows.DragDrop.DoDragDrop, after which DragDropCompleted is raised on that
// element. An element given a DragEnter, DragOver, DragLeave or Drop handler raises these from
// WPF's drag events of the same names, passing Effects and Handled back; a Drop handler or the
// AllowDrop attached property makes it take drops. A payload is a WPF DataObject. The drag visual
// is not shown, and AllowDrag and AllowCapturedDrag are stored only. A tree view with
// IsDragDropEnabled drags its items with TreeViewDragDropOptions and, on a drop that the options
// allow, moves the item in its bound collections.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.DragDrop.Behaviors;

namespace Telerik.Windows.DragDrop
{
    public delegate void DragInitializeEventHandler(object sender, DragInitializeEventArgs e);

    public delegate void DragEventHandler(object sender, DragEventArgs e);

    public delegate void DragDropCompletedEventHandler(object sender, DragDropCompletedEventArgs e);

    public static class DragDropManager
    {
        public static readonly DependencyProperty AllowCapturedDragProperty = DependencyProperty.RegisterAttached("AllowCapturedDrag", typeof(bool), typeof(DragDropManager));
        public static readonly DependencyProperty AllowDragProperty = DependencyProperty.RegisterAttached("AllowDrag", typeof(bool), typeof(DragDropManager));

        /// <summary>
        /// Sets WPF's AllowDrop of the element, so that it takes drops.
        /// </summary>
        public static readonly DependencyProperty AllowDropProperty = DependencyProperty.RegisterAttached("AllowDrop", typeof(bool), typeof(DragDropManager),
            new PropertyMetadata(false, (d, e) => ((UIElement)d).AllowDrop = (bool)e.NewValue));

        public static readonly RoutedEvent DragInitializeEvent = Register("DragInitialize", typeof(DragInitializeEventHandler));
        public static readonly RoutedEvent DragEnterEvent = Register("DragEnter", typeof(DragEventHandler));
        public static readonly RoutedEvent DragOverEvent = Register("DragOver", typeof(DragEventHandler));
        public static readonly RoutedEvent DragLeaveEvent = Register("DragLeave", typeof(DragEventHandler));
        public static readonly RoutedEvent DropEvent = Register("Drop", typeof(DragEventHandler));
        public static readonly RoutedEvent DragDropCompletedEvent = Register("DragDropCompleted", typeof(DragDropCompletedEventHandler));

        // Set on an element once its mouse or WPF drag events are translated, so that is done once.
        private static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDropManager));
        private static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDropManager));

        // The last left-button press on a drag source: the source, the pressed element and the
        // press point relative to the source. Cleared when a drag starts from it.
        private static UIElement _pressedSource;
        private static IInputElement _pressedElement;
        private static Point _pressPoint;

        public static void SetAllowCapturedDrag(DependencyObject element, bool value) { element.SetValue(AllowCapturedDragProperty, value); }
        public static void SetAllowDrag(DependencyObject element, bool value) { element.SetValue(AllowDragProperty, value); }
        public static void SetAllowDrop(DependencyObject element, bool value) { element.SetValue(AllowDropProperty, value); }

        /// <summary>
        /// True while WPF's drag runs, from DoDragDrop until it returns.
        /// </summary>
        public static bool IsDragInProgress { get; private set; }

        public static void AddDragInitializeHandler(DependencyObject element, DragInitializeEventHandler handler, bool handledEventsToo = false)
        {
            ((UIElement)element).AddHandler(DragInitializeEvent, handler, handledEventsToo);
            MakeDragSource((UIElement)element);
        }

        public static void AddDragEnterHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo = false)
        {
            AddDropTargetHandler(element, DragEnterEvent, handler, handledEventsToo);
        }

        public static void AddDragOverHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo = false)
        {
            AddDropTargetHandler(element, DragOverEvent, handler, handledEventsToo);
        }

        public static void AddDragLeaveHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo = false)
        {
            AddDropTargetHandler(element, DragLeaveEvent, handler, handledEventsToo);
        }

        public static void AddDropHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo = false)
        {
            AddDropTargetHandler(element, DropEvent, handler, handledEventsToo);
            ((UIElement)element).AllowDrop = true;
        }

        public static void AddDragDropCompletedHandler(DependencyObject element, DragDropCompletedEventHandler handler, bool handledEventsToo = false)
        {
            ((UIElement)element).AddHandler(DragDropCompletedEvent, handler, handledEventsToo);
        }

        public static void RemoveDragInitializeHandler(DependencyObject element, DragInitializeEventHandler handler) { ((UIElement)element).RemoveHandler(DragInitializeEvent, handler); }
        public static void RemoveDragEnterHandler(DependencyObject element, DragEventHandler handler) { ((UIElement)element).RemoveHandler(DragEnterEvent, handler); }
        public static void RemoveDragOverHandler(DependencyObject element, DragEventHandler handler) { ((UIElement)element).RemoveHandler(DragOverEvent, handler); }
        public static void RemoveDragLeaveHandler(DependencyObject element, DragEventHandler handler) { ((UIElement)element).RemoveHandler(DragLeaveEvent, handler); }
        public static void RemoveDropHandler(DependencyObject element, DragEventHandler handler) { ((UIElement)element).RemoveHandler(DropEvent, handler); }
        public static void RemoveDragDropCompletedHandler(DependencyObject element, DragDropCompletedEventHandler handler) { ((UIElement)element).RemoveHandler(DragDropCompletedEvent, handler); }

        private static RoutedEvent Register(string name, Type handlerType)
        {
            return EventManager.RegisterRoutedEvent(name, RoutingStrategy.Bubble, handlerType, typeof(DragDropManager));
        }

        private static void AddDropTargetHandler(DependencyObject element, RoutedEvent routedEvent, DragEventHandler handler, bool handledEventsToo)
        {
            ((UIElement)element).AddHandler(routedEvent, handler, handledEventsToo);
            MakeDropTarget((UIElement)element);
        }

        /// <summary>
        /// Sets a flag on the element and tells whether it was unset before.
        /// </summary>
        private static bool SetFirstTime(UIElement element, DependencyProperty flag)
        {
            if ((bool)element.GetValue(flag)) return false;
            element.SetValue(flag, true);
            return true;
        }

        /// <summary>
        /// Lets a drag start from the element: its left-button presses and mouse moves are watched,
        /// handled ones too, as list boxes and grids handle them.
        /// </summary>
        internal static void MakeDragSource(UIElement element)
        {
            if (!SetFirstTime(element, IsDragSourceProperty)) return;
            element.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPress), true);
            element.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnMouseMove), true);
        }

        /// <summary>
        /// Raises the manager's drag events from WPF's ones that reach the element.
        /// </summary>
        internal static void MakeDropTarget(UIElement element)
        {
            if (!SetFirstTime(element, IsDropTargetProperty)) return;
            Translate(element, System.Windows.DragDrop.DragEnterEvent, DragEnterEvent);
            Translate(element, System.Windows.DragDrop.DragOverEvent, DragOverEvent);
            Translate(element, System.Windows.DragDrop.DragLeaveEvent, DragLeaveEvent);
            Translate(element, System.Windows.DragDrop.DropEvent, DropEvent);
        }

        private static void Translate(UIElement element, RoutedEvent wpfEvent, RoutedEvent ownEvent)
        {
            element.AddHandler(wpfEvent, new System.Windows.DragEventHandler((sender, e) =>
            {
                var args = new DragEventArgs { RoutedEvent = ownEvent, Data = e.Data, Effects = e.Effects, Handled = e.Handled, WpfArgs = e };
                ((IInputElement)e.OriginalSource).RaiseEvent(args);
                e.Effects = args.Effects;
                e.Handled = args.Handled;
            }), true);
        }

        // Tunnelling runs outside in, so a drag source inside another one takes the press last.
        private static void OnPress(object sender, MouseButtonEventArgs e)
        {
            _pressedSource = (UIElement)sender;
            _pressedElement = (IInputElement)e.OriginalSource;
            _pressPoint = e.GetPosition(_pressedSource);
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (sender != _pressedSource) return;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _pressedSource = null;
                return;
            }
            Vector moved = e.GetPosition(_pressedSource) - _pressPoint;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var source = _pressedSource;
            _pressedSource = null;
            // A drag that ran used up this move, so list boxes and grids don't select with it.
            if (DoDrag(source)) e.Handled = true;
        }

        /// <summary>
        /// Asks the DragInitialize handlers for the data and drags it. Tells whether a drag ran.
        /// </summary>
        private static bool DoDrag(UIElement source)
        {
            var init = new DragInitializeEventArgs { RoutedEvent = DragInitializeEvent, RelativeStartPoint = _pressPoint };
            _pressedElement.RaiseEvent(init);
            var data = DragDropPayloadManager.ToDataObject(init.Data);
            if (init.Cancel || data == null || data.GetFormats().Length == 0) return false;

            IsDragInProgress = true;
            try
            {
                System.Windows.DragDrop.DoDragDrop(source, data, init.AllowedEffects);
            }
            finally
            {
                IsDragInProgress = false;
            }
            source.RaiseEvent(new DragDropCompletedEventArgs { RoutedEvent = DragDropCompletedEvent, Data = init.Data });
            return true;
        }
    }

    public class DragInitializeEventArgs : RadRoutedEventArgs
    {
        public DragDropEffects AllowedEffects { get; set; }
        public object Data { get; set; }
        public object DragVisual { get; set; }
        public Point DragVisualOffset { get; set; }

        /// <summary>
        /// The press point, relative to the element the drag starts from.
        /// </summary>
        public Point RelativeStartPoint { get; set; }
        public bool Cancel { get; set; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((DragInitializeEventHandler)genericHandler)(genericTarget, this);
        }
    }

    public class DragEventArgs : RadRoutedEventArgs
    {
        public object Data { get; set; }
        public DragDropEffects Effects { get; set; }

        /// <summary>
        /// WPF's event this one was raised from.
        /// </summary>
        internal System.Windows.DragEventArgs WpfArgs { get; set; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((DragEventHandler)genericHandler)(genericTarget, this);
        }
    }

    public class DragDropCompletedEventArgs : RadRoutedEventArgs
    {
        public object Data { get; set; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((DragDropCompletedEventHandler)genericHandler)(genericTarget, this);
        }
    }

    /// <summary>
    /// What is shown under the mouse while dragging; the stand-in shows nothing.
    /// </summary>
    public class DragVisual : System.Windows.Controls.ContentControl
    {
        public bool IsDraggingMultipleItems { get; set; }
    }

    public static class DragDropPayloadManager
    {
        /// <summary>
        /// A new, empty payload.
        /// </summary>
        public static IDragPayload GeneratePayload(object dataConverter)
        {
            return new DragPayload();
        }

        /// <summary>
        /// The data stored under a format in a drag's data (a payload or WPF's data), or null.
        /// </summary>
        public static object GetDataFromObject(object data, string format)
        {
            var dataObject = ToDataObject(data);
            return dataObject == null ? null : dataObject.GetData(format);
        }

        /// <summary>
        /// WPF's data object of a payload, or the data itself if it is one.
        /// </summary>
        internal static IDataObject ToDataObject(object data)
        {
            var payload = data as DragPayload;
            return payload != null ? payload.DataObject : data as IDataObject;
        }
    }

    /// <summary>
    /// A payload on a WPF DataObject, which DoDragDrop hands to the drop targets as their Data.
    /// </summary>
    internal class DragPayload : IDragPayload
    {
        internal readonly DataObject DataObject = new DataObject();

        /// <summary>
        /// Stores the data under the format; null stores nothing, as WPF's DataObject refuses it.
        /// </summary>
        public void SetData(string format, object data)
        {
            if (data != null) DataObject.SetData(format, data);
        }
    }
}

namespace Telerik.Windows.DragDrop.Behaviors
{
    /// <summary>
    /// The data a drag carries.
    /// </summary>
    public interface IDragPayload
    {
        void SetData(string format, object data);
    }
}

namespace Telerik.Windows.DragDrop.Commands
{
    // Imported by the program, nothing of it used: this anchors the namespace.
    internal static class NamespaceAnchor
    {
    }
}

namespace Telerik.Windows.Controls
{
    using System.Windows.Controls;
    using Telerik.Windows.Controls.TreeView;
    using Telerik.Windows.DragDrop;
    using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;

    /// <summary>
    /// A RadTreeView's own item drag, on while its IsDragDropEnabled is set. Its handlers are class
    /// handlers, so they run before the program's handlers on the tree: a drag from an item
    /// carries TreeViewDragDropOptions, a drag over an item sets the options' target, position and
    /// action, and a drop with DropAction.Move moves the item in the bound collections.
    /// </summary>
    internal static class TreeViewDragDrop
    {
        static TreeViewDragDrop()
        {
            var tree = typeof(RadTreeView);
            EventManager.RegisterClassHandler(tree, DragDropManager.DragInitializeEvent, new DragInitializeEventHandler(OnDragInitialize), true);
            EventManager.RegisterClassHandler(tree, DragDropManager.DragOverEvent, new Telerik.Windows.DragDrop.DragEventHandler(OnDragOver), true);
            EventManager.RegisterClassHandler(tree, DragDropManager.DragLeaveEvent, new Telerik.Windows.DragDrop.DragEventHandler(OnDragLeave), true);
            EventManager.RegisterClassHandler(tree, DragDropManager.DropEvent, new Telerik.Windows.DragDrop.DragEventHandler(OnDrop), true);
        }

        /// <summary>
        /// Makes the tree a drag source and a drop target once IsDragDropEnabled is set.
        /// </summary>
        internal static void OnIsDragDropEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tree = (RadTreeView)d;
            if (!(bool)e.NewValue) return;
            DragDropManager.MakeDragSource(tree);
            DragDropManager.MakeDropTarget(tree);
            tree.AllowDrop = true;
        }

        /// <summary>
        /// Highlights the item's header while IsDragOver is set.
        /// </summary>
        internal static void OnIsDragOverChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (RadTreeViewItem)d;
            if ((bool)e.NewValue) item.Background = System.Windows.Media.Brushes.LightBlue;
            else item.ClearValue(Control.BackgroundProperty);
        }

        private static RadTreeViewItem ItemOf(object element)
        {
            return element as RadTreeViewItem ?? ((DependencyObject)element).ParentOfType<RadTreeViewItem>();
        }

        private static TreeViewDragDropOptions OptionsOf(DragEventArgs e)
        {
            return DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
        }

        private static void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
            var item = ItemOf(e.OriginalSource);
            if (!((RadTreeView)sender).IsDragDropEnabled || item == null || item.IsInEditMode) return;
            var payload = DragDropPayloadManager.GeneratePayload(null);
            payload.SetData(TreeViewDragDropOptions.Key, new TreeViewDragDropOptions
            {
                DragSourceItem = item,
                DropAction = DropAction.None
            });
            e.Data = payload;
            e.AllowedEffects = DragDropEffects.Move;
        }

        /// <summary>
        /// The item under the mouse is the target, unless it is the dragged item or inside it. The
        /// top quarter of its header drops before it, the bottom quarter after it, the rest inside.
        /// Outside any target nothing is dropped.
        /// </summary>
        private static void OnDragOver(object sender, DragEventArgs e)
        {
            var options = OptionsOf(e);
            if (options == null) return;
            var target = ItemOf(e.OriginalSource);
            if (target != null && (target == options.DragSourceItem || options.DragSourceItem.IsAncestorOf(target))) target = null;

            options.DropTargetItem = target;
            options.DropPosition = DropPosition.Inside;
            options.DropAction = target == null ? DropAction.None : DropAction.Move;
            if (target != null)
            {
                var header = target.Template.FindName("PART_Header", target) as FrameworkElement ?? target;
                double y = e.WpfArgs.GetPosition(header).Y;
                if (y < header.ActualHeight / 4) options.DropPosition = DropPosition.Before;
                else if (y > header.ActualHeight * 3 / 4) options.DropPosition = DropPosition.After;
            }
            options.DragOverArgs = e;
            options.UpdateDragVisual();
        }

        /// <summary>
        /// WPF raises DragLeave when the mouse leaves an element, and on the last one when the drag
        /// leaves the tree or is cancelled; a DragOver follows only inside the tree. So a drag that
        /// ends without a drop here ends with DropAction.None.
        /// </summary>
        private static void OnDragLeave(object sender, DragEventArgs e)
        {
            var options = OptionsOf(e);
            if (options != null) options.DropAction = DropAction.None;
        }

        /// <summary>
        /// Moves the dragged item out of its parent's items (the root's or an item's Children) to
        /// its target place. DragSourceItem then names the item's new container: the old one lost
        /// its item when it was removed. The target of a drop inside is expanded, so that its
        /// children's containers exist.
        /// </summary>
        private static void OnDrop(object sender, DragEventArgs e)
        {
            var options = OptionsOf(e);
            if (options == null || options.DropAction != DropAction.Move) return;
            var target = options.DropTargetItem;
            object item = options.DragSourceItem.Item;
            var oldItems = (IList)ItemsControl.ItemsControlFromItemContainer(options.DragSourceItem).ItemsSource;
            var newParent = options.DropPosition == DropPosition.Inside ? target : ItemsControl.ItemsControlFromItemContainer(target);
            var newItems = (IList)newParent.ItemsSource;

            oldItems.Remove(item);
            int index = newItems.Count;
            if (options.DropPosition != DropPosition.Inside) index = newItems.IndexOf(target.Item) + (options.DropPosition == DropPosition.After ? 1 : 0);
            newItems.Insert(index, item);

            if (options.DropPosition == DropPosition.Inside) target.IsExpanded = true;
            newParent.UpdateLayout();
            options.DragSourceItem = (RadTreeViewItem)newParent.ItemContainerGenerator.ContainerFromItem(item);
        }
    }
}

namespace Telerik.Windows.Controls.TreeView
{
    public enum DropAction { Move, None }

    public enum DropPosition { Before, Inside, After }

    /// <summary>
    /// A tree view drag's source, target and outcome, set by the tree as the drag goes.
    /// </summary>
    public class TreeViewDragDropOptions
    {
        public const string Key = "TreeViewDragDropOptions";

        public RadTreeViewItem DragSourceItem { get; set; }
        public RadTreeViewItem DropTargetItem { get; set; }
        public DropPosition DropPosition { get; set; }
        public DropAction DropAction { get; set; }

        /// <summary>
        /// The DragOver being handled, whose Effects show the drop action.
        /// </summary>
        internal Telerik.Windows.DragDrop.DragEventArgs DragOverArgs { get; set; }

        /// <summary>
        /// Shows the drop action in the mouse pointer: a move, or no drop.
        /// </summary>
        public void UpdateDragVisual()
        {
            if (DragOverArgs != null) DragOverArgs.Effects = DropAction == DropAction.Move ? DragDropEffects.Move : DragDropEffects.None;
        }
    }
}
