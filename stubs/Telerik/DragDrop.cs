// Stand-in for Telerik UI for WPF: the drag-and-drop manager, its event arguments and payloads, and
// the tree view's drag options. The stand-in starts no drag and raises no drag event: handlers are
// accepted and never called.
using System.Windows;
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
        public static readonly DependencyProperty AllowDropProperty = DependencyProperty.RegisterAttached("AllowDrop", typeof(bool), typeof(DragDropManager));

        public static bool GetAllowCapturedDrag(DependencyObject element) { return (bool)element.GetValue(AllowCapturedDragProperty); }
        public static void SetAllowCapturedDrag(DependencyObject element, bool value) { element.SetValue(AllowCapturedDragProperty, value); }
        public static void SetAllowDrag(DependencyObject element, bool value) { element.SetValue(AllowDragProperty, value); }
        public static bool GetAllowDrop(DependencyObject element) { return (bool)element.GetValue(AllowDropProperty); }
        public static void SetAllowDrop(DependencyObject element, bool value) { element.SetValue(AllowDropProperty, value); }

        public static bool IsDragInProgress { get { return false; } }

        public static void AddDragInitializeHandler(DependencyObject element, DragInitializeEventHandler handler, bool handledEventsToo = false) { }
        public static void RemoveDragInitializeHandler(DependencyObject element, DragInitializeEventHandler handler) { }
        public static void AddDragEnterHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo = false) { }
        public static void AddDragOverHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo = false) { }
        public static void AddDragLeaveHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo = false) { }
        public static void AddDropHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo = false) { }
        public static void AddDragDropCompletedHandler(DependencyObject element, DragDropCompletedEventHandler handler, bool handledEventsToo = false) { }
    }

    public class DragInitializeEventArgs : RadRoutedEventArgs
    {
        public DragDropEffects AllowedEffects { get; set; }
        public object Data { get; set; }
        public object DragVisual { get; set; }
        public Point DragVisualOffset { get; set; }
        public Point RelativeStartPoint { get; set; }
        public bool Cancel { get; set; }
    }

    public class DragEventArgs : RadRoutedEventArgs
    {
        public object Data { get; set; }
        public DragDropEffects Effects { get; set; }
    }

    public class DragDropCompletedEventArgs : RadRoutedEventArgs
    {
        public object Data { get; set; }
    }

    /// <summary>
    /// What is shown under the mouse while dragging.
    /// </summary>
    public class DragVisual : System.Windows.Controls.ContentControl
    {
        public bool IsDraggingMultipleItems { get; set; }
    }

    public static class DragDropPayloadManager
    {
        public static IDragPayload GeneratePayload(object dataConverter)
        {
            throw new System.NotSupportedException("The stand-in starts no drag.");
        }

        /// <summary>
        /// The data stored under a format in a drag's data, or null.
        /// </summary>
        public static object GetDataFromObject(object data, string format)
        {
            var dataObject = data as IDataObject;
            return dataObject == null ? null : dataObject.GetData(format);
        }
    }
}

namespace Telerik.Windows.DragDrop.Behaviors
{
    /// <summary>
    /// The data a drag carries.
    /// </summary>
    public interface IDragPayload : IDataObject
    {
    }
}

namespace Telerik.Windows.DragDrop.Commands
{
    // Imported by the program, nothing of it used: this anchors the namespace.
    internal static class NamespaceAnchor
    {
    }
}

namespace Telerik.Windows.Controls.TreeView
{
    public enum DropAction { Move, None }

    public enum DropPosition { Before, Inside, After }

    /// <summary>
    /// A tree view drag's source, target and outcome.
    /// </summary>
    public class TreeViewDragDropOptions
    {
        public const string Key = "TreeViewDragDropOptions";

        public RadTreeViewItem DragSourceItem { get; set; }
        public RadTreeViewItem DropTargetItem { get; set; }
        public DropPosition DropPosition { get; set; }
        public DropAction DropAction { get; set; }

        public void UpdateDragVisual()
        {
        }
    }
}
