using System.Windows.Controls;

namespace Paprika.Controls
{
	/// <summary>
	/// A search field with a menu that picks what is searched. BaseRecipesControl hooks textBox and
	/// contextMenu itself.
	/// </summary>
	public partial class RecipeSearchBox : UserControl
	{
		public RecipeSearchBox()
		{
			InitializeComponent();
		}
	}
}
