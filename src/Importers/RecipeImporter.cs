/*
 * Base class for the importers. It owns a PaprikaContext, created in the constructor and released
 * in Dispose. It gives subclasses the shared steps for each recipe: cancellation and limit checks,
 * photo saving, category lookup-or-create, and the final save. Subclasses override ParseFile and
 * return how many recipes they stored; the base version returns 0. Progress text goes out through
 * ProgressUpdated whenever TotalRecipes or NumberOfRecipesProcessed is set.
 */
using System;
using System.Linq;
using System.Threading;
using Paprika.Billing;
using System.Data.Entity;
using Paprika.Data;
using Paprika.Utils;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Paprika.Importers
{
    class RecipeImporter : IDisposable
    {
        public event EventHandler<string> ProgressUpdated;
        public CancellationToken CancellationToken { get; set; }
        public Dispatcher MainThreadDispatcher { get; set; }
        /// <summary>
        /// Shared by all steps of one importer, so recipes, categories and saves go through the
        /// same unit of work until Dispose.
        /// </summary>
        protected PaprikaContext context;

        private int? _numProcessed;
        public int? NumberOfRecipesProcessed
        {
            get { return _numProcessed; }
            set
            {
                _numProcessed = value;
                // With 3 processed out of 10, the message is "3 of 10 recipes imported.".
                UpdateStatusMessage(string.Format("{0} of {1} recipes imported.", _numProcessed, _totalRecipes));
            }
        }

        private int? _totalRecipes;
        public int? TotalRecipes
        {
            get { return _totalRecipes; }
            set
            {
                _totalRecipes = value;
                UpdateStatusMessage(string.Format("0 of {0} recipes imported.", _totalRecipes));
            }
        }

        public RecipeImporter()
        {
            context = new PaprikaContext();
        }

        public void Dispose()
        {
            context.Dispose();
        }

        public virtual int ParseFile(string filename)
        {
            return 0;
        }

        protected string SavePhoto(byte[] image)
        {
            return BitmapUtil.SavePhoto(image);
        }

        protected string SavePhoto(BitmapSource image)
        {
            return BitmapUtil.SavePhoto(image);
        }

        protected void AddCategoryToRecipe(string name, Recipe recipe)
        {
            var category = GetCategory(name);

            if (category != null)
            {
                recipe.Categories.Add(category);
            }
        }

        /// <summary>
        /// Returns null for a blank name, reuses a non-deleted category whose name matches the
        /// trimmed name exactly, or else creates one.
        /// </summary>
        protected RecipeCategory GetCategory(string name)
        {
            var trimmed = name.Trim();
            if (trimmed.Length == 0)
            {
                return null;
            }

            var category = context.RecipeCategories.Where(c => c.Name == trimmed && c.Status != "deleted").FirstOrDefault();
            
            if (category == null)
            {
                category = context.RecipeCategories.Create();
                category.Initialize();
                category.Name = trimmed;
                // Places the new category after all non-deleted top-level ones. The cast to int?
                // makes Max return null on an empty set, giving 0 + 1 = 1; with a current maximum
                // of 4 the new category gets 5.
                category.OrderFlag = (context.RecipeCategories.Where(c => c.Parent == null && c.Status != "deleted").Select(c => (int?)c.OrderFlag).Max() ?? 0) + 1;
                context.RecipeCategories.Add(category);
                // Saved at once because the lookup above queries the database. An unsaved category
                // would not be found for the next recipe with the same name and would be created
                // again.
                context.SaveChanges();
            }

            return category;
        }

        protected void SaveRecipe(Recipe recipe)
        {
            // The hash is computed from the recipe's final field values, so it must be set after
            // every field and before the save.
            recipe.HashValue = recipe.GenerateHash();
            context.SaveChanges();

            // After saving, the recipe is looked up with its categories in the main context on the
            // dispatcher thread, and a console message is written if it is not found.
            MainThreadDispatcher.Invoke(async () =>
            {                
                var mainRecipe = await Paprika.Data.PaprikaContext.MainContext.Recipes.Include("Categories")
                                        .Where(r => r.Id == recipe.Id)
                                        .FirstOrDefaultAsync();
                if(mainRecipe == null)
                {
                    Console.WriteLine("Imported recipe could not be found in main context");
                }                                        
            });
        }

        protected void UpdateStatusMessage(string newMessage)
        {
            if (ProgressUpdated != null)
            {
                // Raised only when at least one handler is attached.
                ProgressUpdated(this, newMessage);
            }
        }

        protected void CheckForCancellation()
        {
            if (CancellationToken != null)
            {
                // Throws OperationCanceledException once cancellation is requested; a default
                // token never cancels, so this does nothing when no token was set.
                CancellationToken.ThrowIfCancellationRequested();
            }
        }

        protected void CheckRecipeLimit()
        {
            // Each recipe is saved before the next check, so hitting the limit stops the import
            // while keeping the recipes already stored.
            if (!PurchaseManager.Shared.CheckRecipeLimit())
            {
                throw new RecipeLimitException();
            }
        }
    }
}
