namespace Paprika.Views
{
	/// <summary>
	/// The views of a RecipeContainerView, in the order of its grid's children.
	/// </summary>
	public enum RecipeContainerType { Content, Recipe, EditRecipe }
	/// <summary>
	/// The settings window's tabs, in their order: the SMTP fields are on the second tab.
	/// </summary>
	public enum SettingsPanel { General, Email, CloudSync }
	/// <summary>
	/// The panels of the settings window's Cloud Sync tab.
	/// </summary>
	public enum SyncPanel { Disabled, SyncStatus, Login, CreateAccount }
}
