// Stand-in for Microsoft.WindowsAPICodePack: the namespaces the program imports.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
}
