// Stand-in for Telerik UI for WPF: the namespaces the program imports.
namespace Telerik.Windows.Controls
{
}
