/*
 * Provides a recipe list that can be dragged from, built on BaseRecipesControl, whose list, search
 * box and empty-label fields are set in the constructor. Loaded registers a Telerik
 * drag-initialize handler on the list and Unloaded removes it. Each drag packs the recipe under
 * the pointer into a payload under "DraggedData", with a visual drawn from the list's
 * DraggedItemTemplate.
 */
using System.Windows;
using Paprika.Base;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;

namespace Paprika.Views
{
	/// <summary>
	/// Interaction logic for DragRecipesView.xaml
	/// </summary>
	public partial class DragRecipesView : BaseRecipesControl
	{
		public DragRecipesView()
		{
			InitializeComponent();
			
			// Set base references
			listBox = dragRecipesListBox;
			searchBox = dragRecipesSearchBox;
			emptyLabel = dragRecipesEmptyLabel;
		}
		
		protected override void Control_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			base.Control_Loaded(sender, e);
			
			DragDropManager.AddDragInitializeHandler(listBox, OnDragInitialize);
		}

		/// <summary>
		/// Removes the drag handler Control_Loaded added, so the next Loaded adds it once.
		/// </summary>
		protected override void Control_Unloaded(object sender, System.Windows.RoutedEventArgs e)
		{
			base.Control_Unloaded(sender, e);
			DragDropManager.RemoveDragInitializeHandler(listBox, OnDragInitialize);
		}

	    private void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
	        // When the element under the pointer is not bound to a Recipe, draggedData is null and
	        // is packaged anyway.
	        var draggedData = ((FrameworkElement) e.OriginalSource).DataContext as Data.Recipe;
	        
	        // Create the DragPayload
	        var dragPayload = DragDropPayloadManager.GeneratePayload(null);
	        dragPayload.SetData("DraggedData", draggedData);
	        
	        // Set up the DragInitializeEventArgs
	        e.AllowedEffects = System.Windows.DragDropEffects.All;
	        e.Data = dragPayload;
	        
	        e.DragVisual = new DragVisual { Content = draggedData, ContentTemplate = listBox.Resources["DraggedItemTemplate"] as DataTemplate };
            // A start point of (50, 20) gives an offset of (20, 10), 30 units left and 10 units up
            // of the grab point.
            e.DragVisualOffset = new Point(e.RelativeStartPoint.X - 30, e.RelativeStartPoint.Y - 10);
	        // Marking the event handled tells the drag manager that this handler has set up the
	        // drag.
	        e.Handled = true;
        }
	}
}
