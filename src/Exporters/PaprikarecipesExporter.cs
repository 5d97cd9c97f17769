/*
 * Packs recipes into a zip archive with one compressed JSON entry per recipe, written either to a
 * .paprikarecipes file on disk or to an in-memory stream. Both entry points create the archive in
 * the shared _archive field and then call ExportRecipesToArchive, which disposes it when done.
 * Each archive therefore serves exactly one export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.IO.Compression;
using System.Threading.Tasks;
using Paprika.Data;
using Paprika.Utils;
using Newtonsoft.Json;
using System.Threading;

namespace Paprika.Exporters {
    public class PaprikarecipesExporter : RecipeExporter {
        /// <summary>
        /// Set by each public entry point just before ExportRecipesToArchive runs; that method
        /// disposes it.
        /// </summary>
        private ZipArchive _archive;

        public MemoryStream ExportRecipesToMemoryStream(IEnumerable<Recipe> recipes)
        {
            // Disposing the archive finalizes the zip and closes ms. ToArray still works on a
            // closed MemoryStream, so the bytes are copied into a new readable stream at position
            // 0. Returns null on failure or cancellation.
            var ms = new MemoryStream();
            _archive = new ZipArchive(ms, ZipArchiveMode.Create);
            if (!ExportRecipesToArchive(recipes))
                return null;
            return new MemoryStream(ms.ToArray());
        }
        
        public override bool ExportRecipes(IEnumerable<Recipe> recipes)
        {
            // ZipFile.Open in Create mode fails when the file already exists, so an earlier export
            // is removed first. After a failure, the partial archive is deleted as well.
            if (File.Exists(ExportFilename)) {
                File.Delete(ExportFilename);
            }
            _archive = ZipFile.Open(ExportFilename, ZipArchiveMode.Create, Encoding.UTF8);
            bool success = ExportRecipesToArchive(recipes);
            if(!success && File.Exists(ExportFilename)) {
                File.Delete(ExportFilename);
            }
            return success;
        }

        public Task<bool> ExportRecipesToFileAsync(IEnumerable<Recipe> recipes)
        {
            // Starts the same work as ExportRecipesAsync in the base class, on a task started
            // right away.
            var task = new Task<bool>(() => ExportRecipes(recipes));
            task.Start();
            return task;
        }

        private bool ExportRecipesToArchive(IEnumerable<Recipe> recipes)
        {
            int numRecipesExported = 0;
            TotalRecipes = recipes.Count();
            try {
                using (_archive)
                {
                    // Names are sanitized before sorting here, so duplicates are detected in their
                    // sanitized form.
                    var recipesSorted = recipes.Select(r => new Tuple<string, Recipe>(FileUtil.Sanitize((r.Name == null || r.Name.Trim().Length == 0) ? "Untitled" : r.Name.Trim()), r)).OrderBy(f => f.Item1).ToList();
                    string lastRecipeFilename = null;
                    int lastModifier = 0;
                    CancellationToken.ThrowIfCancellationRequested();

                    foreach (var r in recipesSorted)
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        var outputFilename = r.Item1;
                        // Repeated names get a counter with no space before it: Pie, Pie(1),
                        // Pie(2).
                        if (lastRecipeFilename != null && outputFilename.ToLower() == lastRecipeFilename.ToLower())
                        {
                            lastModifier += 1;
                            outputFilename = string.Format("{0}({1})", outputFilename, lastModifier);
                        } else {
                            lastModifier = 0;
                        }

                        // Each entry holds the recipe's export dictionary, serialized to JSON and
                        // passed through StringUtil.Compress. The entry is then zip-compressed on
                        // top of that.
                        using (var writer = new BinaryWriter(_archive.CreateEntry(outputFilename + ".paprikarecipe", CompressionLevel.Optimal).Open())) {
                            var data = r.Item2.ToExportDictionary();
                            var json = JsonConvert.SerializeObject(data);
                            var bytes = StringUtil.Compress(json);
                            writer.Write(bytes);
                            NumberOfRecipesProcessed = ++numRecipesExported;
                        }

                        // Keeps the unsuffixed name so that a run of duplicates keeps counting.
                        lastRecipeFilename = r.Item1;
                    }
                }
            } catch(OperationCanceledException) {
                Console.WriteLine("Export canceled");
                return false;
            } catch(Exception e) {
                OnError(e);
                return false;
            }

            UpdateStatusMessage($"Exported {numRecipesExported} recipes.");
            return true;
        }
    }
}
