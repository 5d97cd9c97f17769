/*
 * Base exporter that holds the file name, cancellation token and progress counters. It raises
 * ProgressUpdated and Error events, which subclasses fire from their ExportRecipes override.
 * ExportRecipesAsync runs that override on a started task, so event handlers run on that task's
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Paprika.Data;

namespace Paprika.Exporters {
    public class RecipeExporter {
        private string _exportFilename;
        private int? _numProcessed;
        private int? _totalRecipes;

        public ExportType ExportType { get; set; }

        public string ExportFilename {
            get {
                return _exportFilename;
            }
            set {
                // ExportType must be set first. With Paprikarecipes, "dinner" becomes
                // "dinner.paprikarecipes", while a name that already ends in the extension is kept
                // as is.
                _exportFilename = (ExportType == ExportType.Paprikarecipes && !value.EndsWith(".paprikarecipes")) ? value + ".paprikarecipes" : value;
            }
        }

        public event EventHandler<string> ProgressUpdated;
        public event EventHandler<Exception> Error;
        /// <summary>
        /// A default token never cancels, so exports run to completion unless a real token is
        /// assigned.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        public int? NumberOfRecipesProcessed {
            get {
                return _numProcessed;
            }
            // Each assignment raises a progress message such as "3 of 10 recipes exported."
            set {
                _numProcessed = value;
                UpdateStatusMessage($"{_numProcessed} of {_totalRecipes} recipes exported.");
            }
        }

        public int? TotalRecipes {
            get {
                return _totalRecipes;
            }
            set {
                _totalRecipes = value;
                UpdateStatusMessage($"0 of {_totalRecipes} recipes exported.");
            }
        }

        protected void UpdateStatusMessage(string newMessage)
        {
            if (ProgressUpdated != null) {
                ProgressUpdated(this, newMessage);
            }
        }

        protected void OnError(Exception e)
        {
            if (Error != null) {
                Error(this, e);
            }
        }

        public Task<bool> ExportRecipesAsync(IEnumerable<Recipe> recipes)
        {
            // Task.Start schedules the work on the current task scheduler and returns at once; the
            // result is the override's success flag.
            var task = new Task<bool>(() => ExportRecipes(recipes));
            task.Start();
            return task;
        }

        /// <summary>
        /// The base version exports nothing and reports success; subclasses override it.
        /// </summary>
        public virtual bool ExportRecipes(IEnumerable<Recipe> recipes)
        {
            return true;
        }
    }
}
