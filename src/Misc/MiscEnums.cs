/*
 * Collects shared enums for API version, change origin and kind, import and sync progress, and the
 * app's main sections.
 */
namespace Paprika.Misc
{
	public enum ApiVersion { v1, v2 }
	public enum ChangeSource { UI, Sync, Import }
	public enum ChangeType { Add, Remove, Update, Refresh }
	public enum ImportStatus { ImportStarted, ImportFinished }
	public enum Section { Recipes, Browser, Groceries, Pantry, Meals, Menus }
	public enum SyncState { Started, Finished }
}
