/*
 * Picks a recipe importer by file extension, runs it on one file, and broadcasts import start,
 * entity updates and finish over the default MvvmLight messenger. The caller sets
 * MainThreadDispatcher and CancellationToken before calling ImportFile, which copies them into the
 * chosen importer. Subscribers to ProgressUpdated receive the importer's progress text. One
 * importer is held at a time and released by Dispose or by the next ImportFile.
 */
using Paprika.Importers;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Paprika.Utils;
using GalaSoft.MvvmLight.Messaging;

namespace Paprika.Misc
{
    public class PaprikaImporter : IDisposable
    {
        private RecipeImporter importer;

        public event EventHandler<String> ProgressUpdated;

        public CancellationToken CancellationToken
        {
            get;
            set;
        }
        
        public Dispatcher MainThreadDispatcher
        {
            get;
            set;
        }

        /// <summary>
        /// Builds an open-file dialog filter whose description half and pattern half repeat the
        /// same globs, e.g. "*.paprikarecipe; *.paprikarecipes; ..."; it lists the nine extensions
        /// that ImportFile recognizes.
        /// </summary>
        public static String SupportedFileExtensions()
        {
            var supportedExtensions = new string[] {
                "paprikarecipe", "paprikarecipes", "yml", "mx2", "mxp", "mz2", "mmf", "fdx", "fdxz",
            };
            var globInfo = String.Join("; ", supportedExtensions.Select(x => String.Format("*.{0}", x)));
            return String.Format("Recipe Files ({0}) | {1}", globInfo, globInfo);
        }
        
        public int ImportFile(string filename)
        {
            // Case and leading dots are dropped, so "Soup.MX2" gives "mx2"; a name without an
            // extension gives an empty string and falls through to the unrecognized-file error.
            String extension = Path.GetExtension(filename).ToLower().TrimStart(new char[]{'.'});
            // The importer of an earlier file is released first, so an unrecognized file finds none.
            Dispose();
            importer = null;
            if (extension.Equals("mx2")) {
                importer = new MasterCookImporter();
            } else if (extension.Equals("mxp")) {
                importer = new MasterCookMxpImporter();
            } else if (extension.Equals("mz2")) {
                importer = new MasterCookMz2Importer();
            } else if (extension.Equals("paprikarecipe")) {
                importer = new PaprikaRecipeImporter();
            } else if (extension.Equals("paprikarecipes")) {
                importer = new PaprikaRecipesImporter();
            } else if (extension.Equals("yml")) {
                importer = new YamlImporter();
            } else if (extension.Equals("mmf")) {
                importer = new MealMasterImporter();
            } else if (extension.Equals("fdx")) {
                importer = new LivingCookbookImporter();
            } else if (extension.Equals("fdxz")) {
                importer = new LivingCookbookFdxzImporter();
            }

            // Recipe and category updates and import-finished are sent whenever the import ends,
            // also when parsing throws (the recipe limit, a cancel, a failure) after some recipes
            // and their categories were saved.
            int count = 0;
            if (importer != null) {
                importer.MainThreadDispatcher = MainThreadDispatcher;
                importer.CancellationToken = CancellationToken;
                
                try {
                    MessengerUtil.SendImportStarted(Messenger.Default);
                    // The handler is attached just before parsing; Dispose detaches it again.
                    importer.ProgressUpdated += importer_ProgressUpdated;
                    // Returns the importer's count; if ParseFile throws, the exception propagates
                    // after the finally block's messages are sent.
                    count = importer.ParseFile(filename);
                } finally {
                    MessengerUtil.SendEntityUpdated(Messenger.Default, "recipes", ChangeSource.Import);
                    MessengerUtil.SendEntityUpdated(Messenger.Default, "categories", ChangeSource.Import);
                    MessengerUtil.SendImportFinished(Messenger.Default);
                }
            } else {
                // Thrown after the earlier importer was released, so no import messages are sent
                // for an unrecognized file.
                throw new Exception("This file was not recognized.");
            }
            
            return count;
        }

        /// <summary>
        /// Forwards the text with the importer as sender, and only when there is a subscriber.
        /// </summary>
        void importer_ProgressUpdated(object sender, string e)
        {
            if (ProgressUpdated != null) {
                ProgressUpdated(sender, e);
            }
        }

        public void Dispose()
        {
            if (importer != null) {
                importer.ProgressUpdated -= importer_ProgressUpdated;
                importer.Dispose();
            }
        }
    }
}
