// Stand-in for Telerik UI for WPF: the persistence framework's registry and storage, the touch and
// automation switches, and namespaces the program imports without using them. Storage saves and
// loads nothing.
using System;
using System.ComponentModel;

namespace Telerik.Windows.Persistence.Services
{
    /// <summary>
    /// Converts a value type the persistence framework cannot store by itself.
    /// </summary>
    public interface ITypeConverterProvider
    {
        TypeConverter ProvideConverter();
    }

    /// <summary>
    /// Stores and restores properties of a control that the persistence framework cannot reach
    /// by itself.
    /// </summary>
    public interface ICustomPropertyProvider
    {
        CustomPropertyInfo[] GetCustomProperties();
        void InitializeObject(object context);
        object InitializeValue(CustomPropertyInfo customPropertyInfo, object context);
        object ProvideValue(CustomPropertyInfo customPropertyInfo, object context);
        void RestoreValue(CustomPropertyInfo customPropertyInfo, object context, object value);
    }

    /// <summary>
    /// A property a provider stores, by name and type; it keeps neither, as storage stores nothing.
    /// </summary>
    public class CustomPropertyInfo
    {
        public CustomPropertyInfo(string name, Type propertyType)
        {
        }
    }

    public static class ServiceProvider
    {
        public static void RegisterPersistenceProvider<T>(Type type, T provider)
        {
        }
    }
}

namespace Telerik.Windows.Persistence.Storage
{
    public class IsolatedStorageProvider
    {
        public void SaveToStorage()
        {
        }

        public void LoadFromStorage()
        {
        }
    }
}

namespace Telerik.Windows.Input.Touch
{
    public static class TouchManager
    {
        public static bool IsTouchEnabled { get; set; }
    }
}

namespace Telerik.Windows.Automation.Peers
{
    public enum AutomationMode { Disabled }

    public static class AutomationManager
    {
        public static AutomationMode AutomationMode { get; set; }
    }
}

namespace Telerik.Windows.Input
{
    // Imported by the program, nothing of it used: this anchors the namespace.
    internal static class NamespaceAnchor
    {
    }
}

namespace Telerik.Windows.Controls.Input
{
    // Imported by the program, nothing of it used: this anchors the namespace.
    internal static class NamespaceAnchor
    {
    }
}
