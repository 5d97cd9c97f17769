// Stand-in for CefSharp: the namespaces the program imports.
namespace CefSharp
{
}
