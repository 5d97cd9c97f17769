/*
 * Maps font-size names to pixel sizes and looks up the size for the saved FontSize setting.
 */
using System.Collections.Generic;

namespace Paprika.Misc
{
    public class SettingsManager
    {
        public static Dictionary<string, int> FontSizes = new Dictionary<string, int>
        {
            { "Tiny", 14 },
            { "Small", 16 },
            { "Medium", 19 },
            { "Large", 21 },
            { "Extra Large", 24 },
        };

        public static int CurrentFontSize()
        {
            // If the saved name is not one of the five keys, the indexer throws
            // KeyNotFoundException.
            return SettingsManager.FontSizes[Properties.Settings.Default.FontSize];
        }
    }
}
