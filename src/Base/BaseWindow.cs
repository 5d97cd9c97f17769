/*
 * Works as the window counterpart of BaseUserControl. It gives access to the shared main context
 * and routes Loaded and Unloaded to overridable hooks except in the designer. It also provides the
 * same change-notifying Set and the clicked-item helpers.
 */
using System;
using System.Windows;
using System.ComponentModel;
using Paprika.Data;
using System.Runtime.CompilerServices;
using Paprika.Utils;

namespace Paprika.Base
{
	public class BaseWindow : Window, INotifyPropertyChanged
	{
		public PaprikaContext Context {
			get { return PaprikaContext.MainContext; }
		}
		
		public BaseWindow() {
			if (!DesignerProperties.GetIsInDesignMode(this)) {
				this.Loaded += WindowLoaded;
				this.Unloaded += WindowUnloaded;
			}
		}
		
		protected virtual void WindowLoaded(object sender, RoutedEventArgs e) {}
		protected virtual void WindowUnloaded(object sender, RoutedEventArgs e) {}
				
		#region notification
		public event PropertyChangedEventHandler PropertyChanged;
		protected void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		/// <summary>
		/// Follows the same rule as BaseUserControl.Set: it notifies only on a change by Equals and
		/// ignores null over null.
		/// </summary>
		protected void Set<T>(ref T field, T newValue, [CallerMemberName] string propertyName = "")
		{
			if (field == null && newValue == null) { return; }
			if (field == null || !field.Equals(newValue)) {
				field = newValue;
				NotifyPropertyChanged(propertyName);
			}
		}
		#endregion
		
		protected object GetClickedItem<T>(RoutedEventArgs e) where T : FrameworkElement {
			return ViewUtil.GetClickedItem<T>(e);
		}
		
		protected object GetRightClickedItem<T>(object obj) where T : FrameworkElement {
			return ViewUtil.GetRightClickedItem<T>(obj);
		}
	}
}
