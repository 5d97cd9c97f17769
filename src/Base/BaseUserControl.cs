/*
 * Serves as the base for the app's user controls. It exposes the shared main data context and,
 * outside the designer, forwards Loaded and Unloaded to overridable hooks. While the control is
 * hidden it postpones RefreshData until ViewWillAppear. It also provides property-change
 * notification and helpers for notifications and clicked items.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Paprika.Data;
using Paprika.Utils;
using Paprika.Views;
using System.Runtime.CompilerServices;


namespace Paprika.Base
{
	public class BaseUserControl : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Every control reads the same static main context, so entities loaded by one control are
		/// visible to all.
		/// </summary>
		public PaprikaContext Context {
			get {
				return PaprikaContext.MainContext;
			}
		}
		protected bool _needsRefresh = false;
		protected bool _inEditMode = false;
		
		public BaseUserControl()
		{
			// In the designer no handlers are attached, so subclasses' load logic does not run
			// there.
			if (!DesignerProperties.GetIsInDesignMode(this)) {
				this.Loaded += Control_Loaded;
				this.Unloaded += Control_Unloaded;
			}
		}
		
		protected virtual void Control_Loaded(object sender, RoutedEventArgs e) {}
		protected virtual void Control_Unloaded(object sender, RoutedEventArgs e) {}
		
		public virtual void ViewWillAppear() {
			// A refresh requested while the control was hidden runs once here; the flag is cleared
			// either way.
			if (_needsRefresh) {
				RefreshData();
			}
			_needsRefresh = false;
		}
		
		public virtual void ViewWillDisappear() {
		}
		
		protected virtual void QueueRefresh() {
			// A visible control refreshes at once; a hidden one waits for ViewWillAppear.
			if (this.IsVisible) {
				RefreshData();
			}
			else {
				_needsRefresh = true;
			}
		}
		
		protected virtual void RefreshData() {}
		
		#region notification
		public event PropertyChangedEventHandler PropertyChanged;
		protected void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		/// <summary>
		/// Raises PropertyChanged only when the value changes by Equals; assigning null over null
		/// does nothing.
		/// </summary>
		protected void Set<T>(ref T field, T newValue, [CallerMemberName] string propertyName = "") {
			if (field == null && newValue == null) { return; }
			if (field == null || !field.Equals(newValue)) {
				field = newValue;
				NotifyPropertyChanged(propertyName);
			}
		}
		#endregion
		
		protected void ShowNotification(string message) {
			// The main window is cast to MainWindow, which displays the message.
			MainWindow window = Application.Current.MainWindow as MainWindow;
			window.ShowNotification(message);
		}
		
		protected object GetClickedItem<T>(RoutedEventArgs e) where T : FrameworkElement {
			return ViewUtil.GetClickedItem<T>(e);
		}
		
		protected object GetRightClickedItem<T>(object obj) where T : FrameworkElement {
			return ViewUtil.GetRightClickedItem<T>(obj);
		}
	}
}
