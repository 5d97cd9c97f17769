namespace Paprika.Views
{
	/// <summary>
	/// A view whose content sits inside a RecipeContainerView. The container tells it when that
	/// content is shown again or hidden behind a recipe.
	/// </summary>
	public interface IRecipeContainer
	{
		void ViewWillAppearInRecipeContainer();
		void ViewWillDisappearInRecipeContainer();
	}
}
