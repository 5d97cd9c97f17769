/*
 * Starts a Telerik drag from a RadListBox inside a MealDayView, carrying that view's selected
 * meals rather than only the item under the pointer. The handler is registered when the behavior
 * attaches and removed when it detaches, so it fires only while attached.
 */
using System.Windows;
using System.Windows.Interactivity;
using Paprika.Data;
using Paprika.Utils;
using Paprika.Views;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;
using Telerik.Windows.DragDrop.Behaviors;

namespace Paprika.Behaviors
{
    class MealDayDragDropBehavior : Behavior<Telerik.Windows.Controls.RadListBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            DragDropManager.AddDragInitializeHandler(AssociatedObject, OnDragInitialize);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            DragDropManager.RemoveDragInitializeHandler(AssociatedObject, OnDragInitialize);
        }

        private void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
            // The payload comes from the enclosing MealDayView, so the list box must sit inside
            // one.
            var mealDayView = ((FrameworkElement)sender).ParentOfType<MealDayView>();
            var selectedMeals = mealDayView.SelectedMeals;
            IDragPayload dragPayload = DragDropPayloadManager.GeneratePayload(null);
            // Drop targets read the meals back under the "DraggedData" key.
            dragPayload.SetData("DraggedData", selectedMeals);
            e.AllowedEffects = DragDropEffects.All;
            e.Data = dragPayload;
            e.DragVisual = new DragVisual
            {
                IsDraggingMultipleItems = selectedMeals.Count > 1,
                Content = selectedMeals,
                ContentTemplate = AssociatedObject.Resources["DraggedItemTemplate"] as DataTemplate
            };
            // Places the drag visual 30 pixels left and 10 pixels up from the press point; a press
            // at (100, 50) gives an offset of (70, 40).
            e.DragVisualOffset = new Point(e.RelativeStartPoint.X - 30, e.RelativeStartPoint.Y - 10);
            e.Handled = true;
        }
    }
}
