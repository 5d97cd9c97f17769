/*
 * Imports a zip of Paprika recipe files by passing every entry to ProcessRecipe. It reports
 * progress by setting TotalRecipes to the entry count first and then NumberOfRecipesProcessed
 * after each entry.
 */
using System.IO;
using System.IO.Compression;

namespace Paprika.Importers
{
    class PaprikaRecipesImporter : PaprikaRecipeImporter
    {
        public override int ParseFile(string filename)
        {
            int count = 0;

            using (ZipArchive archive = ZipFile.OpenRead(filename))
            {
                // Setting this property also sends the "0 of N" progress message.
                TotalRecipes = archive.Entries.Count;

                foreach (ZipArchiveEntry zippedFile in archive.Entries)
                {
                    using (Stream unzippedStream = zippedFile.Open())
                    {
                        ProcessRecipe(unzippedStream);
                        count++;
                        NumberOfRecipesProcessed = count;
                    }
                }
            }

            return count;
        }
    }
}
