/*
 * Saves and restores the main window's placement and the layout of its Telerik controls. Assigning
 * MainWindow hooks the window's events: placement is restored once the native window handle
 * exists, control state once the window has loaded, and both are saved while the window closes.
 * Placement is stored in the app settings, and control state goes to isolated storage through
 * Telerik's persistence framework, using converters registered in the constructor.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Telerik.Windows.Persistence.Services;
using Telerik.Windows.Persistence.Storage;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using System.Windows.Interop;
using Paprika.Properties;
using System.Runtime.InteropServices;

namespace Paprika.Misc
{
    /// <summary>
    /// Sequential layout matches the native Win32 rectangle of four 32-bit edges in this order.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }
    }

    public class UIPersistenceManager
    {
        private System.Windows.Window _mainWindow;
        public System.Windows.Window MainWindow
        {
            get { return _mainWindow; }
            set { _mainWindow = value;
                _mainWindow.Closing += _mainWindow_Closing;
                _mainWindow.SourceInitialized += _mainWindow_SourceInitialized;
                _mainWindow.Loaded += _mainWindow_Loaded;
            }
        }

        public UIPersistenceManager()
        {
            // These converters must be registered before any save or load so that GridLength
            // values and RadGridView settings can be persisted.
            ServiceProvider.RegisterPersistenceProvider<ITypeConverterProvider>(typeof(GridLength), new GridLengthTypeConverterProvider());
            ServiceProvider.RegisterPersistenceProvider<ICustomPropertyProvider>(typeof(RadGridView), new GridViewCustomPropertyProvider());
        }

        void _mainWindow_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized is the first point at which the window handle used by
            // WindowPlacement exists, and it comes before the window is shown.
            this.RestoreWindowState();
        }

        void _mainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.RestoreControlState();
        }

        void _mainWindow_Closing(object sender, CancelEventArgs e)
        {
            this.SaveControlState();
            this.SaveWindowState();
        }

        public void SaveWindowState()
        {
            // The placement is read while the handle still exists during Closing, and it is saved
            // to settings immediately.
            Settings.Default.MainWindowPlacement = WindowPlacement.GetPlacement(
              new WindowInteropHelper(_mainWindow).Handle);
            Settings.Default.Save();
        }

        public void RestoreWindowState()
        {
            WindowPlacement.SetPlacement(
               new WindowInteropHelper(_mainWindow).Handle,
               Settings.Default.MainWindowPlacement);
        }

        public void SaveControlState()
        {
            var isolatedStorageProvider = new IsolatedStorageProvider();
            isolatedStorageProvider.SaveToStorage();
        }

        public void RestoreControlState()
        {
            var isolatedStorageProvider = new IsolatedStorageProvider();
            isolatedStorageProvider.LoadFromStorage();
        }
    }
}
