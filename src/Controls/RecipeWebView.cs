using CefSharp;
using CefSharp.Wpf;

namespace Paprika.Controls
{
	/// <summary>
	/// The web view RecipeView shows a recipe's ingredients or directions in. Its pages come from
	/// LoadHtml, which serves them through the default resource handler factory, so that is its
	/// factory (RecipeView clears its handlers before each load).
	/// </summary>
	public class RecipeWebView : ChromiumWebBrowser
	{
		public RecipeWebView()
		{
			ResourceHandlerFactory = new DefaultResourceHandlerFactory();
		}
	}
}
