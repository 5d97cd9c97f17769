/*
 * Defines the string keys that name user settings, and the message sent through the MvvmLight
 * messenger when one of them changes, so receivers can filter on the key.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Paprika.Misc
{
    /// <summary>
    /// Each key is used both as a setting name and as a messenger token; SyncManager registers for
    /// SettingChangedMessage with the SyncUpdate token.
    /// </summary>
    public class Setting
    {
        // Constants
        public const string DefaultUrl = "DefaultUrl";
        public const string DisableBrowserPlugins = "DisableBrowserPlugins";
        public const string DefaultEmail = "DefaultEmail";
        public const string FromEmailAddress = "FromEmailAddress";
        public const string FontSize = "FontSize";
        public const string AlphabetizeCategories = "AlphabetizeCategories";
        public const string ShowRecipeImagePlaceholder = "ShowRecipeImagePlaceholder";
        public const string GroceryListAisles = "GroceryListAisles";
        public const string GroceryListConsolidation = "GroceryListConsolidation";
        public const string WeekStartDay = "WeekStartDay";
        public const string SyncUpdate = "SyncUpdate";
        public const string SmtpServer = "SmtpServer";
        public const string SmtpPort = "SmtpPort";
        public const string SmtpUsername = "SmtpUsername";
        public const string SmtpPassword = "SmtpPassword";
        public const string SmtpUseSsl = "SmtpUseSsl";
        public const string RecipesViewMode = "RecipesViewMode";
    }

    /// <summary>
    /// Holds only the key of the changed setting, so SyncManager's handler reads the new value from
    /// the settings store itself.
    /// </summary>
    public class SettingChangedMessage
    {
        public string Setting { get; set; }
        public SettingChangedMessage(string setting)
        {
            this.Setting = setting;
        }
    }
}
