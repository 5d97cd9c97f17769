/*
 * Synchronizes each kind of local record with a sync server in a fixed order, each step first
 * pulling server data and then pushing local edits. RunSyncAsync fetches the server's revision
 * numbers and loads the local ones into fields that every step reads. Most types go through the
 * generic SyncEntityAsync with delegates that copy fields and resolve links, while recipes take
 * their own path that compares hashes and downloads photos. Any push sets a flag so the run ends
 * with one notify call, and the outcome is saved to user settings and broadcast through the
 * messenger.
 */
using Newtonsoft.Json.Linq;
using Paprika.Data;
using Paprika.Utils;
using System;
using System.Collections.Specialized;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;

namespace Paprika.Misc
{
    /// <summary>
    /// The private fields hold the state of one run and are read by every step, so two runs must
    /// not overlap on one instance.
    /// </summary>
    public class PaprikaSyncService
    {
        /// <summary>
        /// Token to cancel a sync.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Whether the sync is a full sync or not.
        /// </summary>
        private bool _isFullSync;

        /// <summary>
        /// Whether the sync was initiated by the user.
        /// </summary>
        private bool _userInitiated;

        /// <summary>
        /// Whether to send the notify command for the client had changes to sync.
        /// </summary>
        private bool _clientHasChangesToPush;

        /// <summary>
        /// Sync statuses based on the revision numbers from the local database.
        /// </summary>
        private Dictionary<string, SyncStatus> _clientSyncStatus;

        /// <summary>
        /// Sync statuses based on the revision numbers from the sync server.
        /// </summary>
        private JObject _serverSyncStatus;

        /// <summary>
        /// Runs a full or partial sync with the sync server.
        /// </summary>
        /// <param name="runFullSync">true to run a full sync, false to run a partial sync.</param>
        public async Task RunSyncAsync(bool runFullSync, bool userInitiated)
        {
            PostSyncStarted();

            _isFullSync = runFullSync;
            _userInitiated = userInitiated;
            // Reset per run because each step that uploads sets it to true, and it must reflect
            // only this run's pushes.
            _clientHasChangesToPush = false;

            // A new source for each run; Cancel acts on whichever source the latest run created,
            // and the same token is passed to every server call and database query below.
            _cts = new CancellationTokenSource();

            try
            {
                // Fetched once per run; each step looks up its own entity name in this object to
                // decide whether a pull is needed.
                _serverSyncStatus = await PaprikaApiClient.SharedClient.GetSyncStatusAsync(_cts.Token);
                // Keyed by Name, so two local rows with the same name make ToDictionary throw and
                // the run fails before any step. Steps that create a new SyncStatus row keep it in
                // a local variable and do not add it here.
                _clientSyncStatus = PaprikaContext.MainContext.SyncStatuses.ToDictionary(s => s.Name);

                // The order matters: categories come before recipes because UpdateRecipeAsync
                // links categories by uid from the local database, recipes come before meals and
                // menu items because those look up recipe_uid, and menus come before menu items
                // because of menu_uid.
                await SyncGroceryListItemsAsync();
                await SyncBookmarksAsync();
                await SyncCategoriesAsync();
                await SyncRecipesAsync();
                await SyncMealsAsync();
                await SyncMenusAsync();
                await SyncMenuItemsAsync();
                await SyncPantryItemsAsync();

                // Sent once after all steps, not per entity type, and skipped when no step
                // uploaded anything.
                if (_clientHasChangesToPush)
                {
                    await PaprikaApiClient.SharedClient.PostNotifyAsync(_cts.Token);
                }

                Console.WriteLine(String.Format("Sync finished. Partial? {0}", _isFullSync ? "no" : "yes"));
                PostSyncFinished(null);

            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported through the same finish path as an error, so SyncError
                // becomes "Sync cancelled." and LastSyncedDate keeps its earlier value.
                Console.WriteLine("Sync cancelled.");
                PostSyncFinished(new Exception("Sync cancelled."));
            }
            catch (Exception e)
            {
                // Any other failure stops the remaining steps; rows and revisions that earlier
                // steps already saved stay in the database, because each step saves as it goes.
                Console.WriteLine("Sync error:" + e.Message);
                PostSyncFinished(e);
            }
            finally
            {
                // Cleared on every exit path so no server or client status from this run is left
                // behind for the next one.
                _serverSyncStatus = null;
                _clientSyncStatus = null;
            }
        }

        public void Cancel()
        {
            // RunSyncAsync must have run at least once, because _cts is only assigned there.
            _cts.Cancel();
        }

        private void PostSyncStarted()
        {
            MessengerUtil.SendSyncMessage(Messenger.Default, SyncState.Started, _userInitiated, null);
        }

        private void PostSyncFinished(Exception e)
        {
            // A failure records only the message; LastSyncedDate is left at the time of the last
            // successful run.
            if (e != null)
            {
                Properties.Settings.Default.SyncError = e.Message;
            }
            else
            {
                // Success stamps the current local time and clears the error to an empty string.
                Properties.Settings.Default.LastSyncedDate = DateUtil.ToString(DateTime.Now);
                Properties.Settings.Default.SyncError = "";
            }

            // Settings are saved before the message is sent, so anything reacting to the Finished
            // message reads the updated values.
            Properties.Settings.Default.Save();

            MessengerUtil.SendSyncMessage(Messenger.Default, SyncState.Finished, _userInitiated, e);
        }
        
        private async Task SyncBookmarksAsync()
        {
            await SyncEntityAsync(
                "bookmarks",
                PaprikaContext.MainContext.Bookmarks,
                getObjectsTask: token => PaprikaApiClient.SharedClient.GetBookmarksAsync(token),
                updateTask: (bookmarks, token) => PaprikaApiClient.SharedClient.UpdateBookmarksAsync(bookmarks, token),
                updateItem: (Bookmark bookmark, JObject serverItem) =>
                {
                    // order_flag must be present and numeric, or the int cast throws and the whole
                    // run ends with an error.
                    string title = (string)serverItem["title"];
                    int orderFlag = (int)serverItem["order_flag"];
                    string url = (string)serverItem["url"];

                    if (bookmark.Title != title) { bookmark.Title = title; }
                    if (bookmark.Url != url) { bookmark.Url = url; }
                    if (bookmark.OrderFlag != orderFlag) { bookmark.OrderFlag = orderFlag; }
                },
                updateRelationships: null);
        }

        private async Task SyncGroceryListItemsAsync()
        {
            await SyncEntityAsync(
                "groceries",
                PaprikaContext.MainContext.GroceryListItems,
                getObjectsTask: token => PaprikaApiClient.SharedClient.GetGroceryListItemsAsync(token),
                updateTask: (groceryItems, token) => PaprikaApiClient.SharedClient.UpdateGroceriesAsync(groceryItems, token),
                updateItem: (GroceryListItem groceryItem, JObject serverItem) =>
                {
                    string name = (string)serverItem["name"];
                    int orderFlag = (int)serverItem["order_flag"];
                    string aisle = (string)serverItem["aisle"];
                    string recipe = (string)serverItem["recipe"];
                    // purchased must be present and boolean, or the bool cast throws.
                    bool purchased = (bool)serverItem["purchased"];
                    string ingredient = (string)serverItem["ingredient"];

                    if (groceryItem.Name != name) { groceryItem.Name = name; }
                    if (groceryItem.OrderFlag != orderFlag) { groceryItem.OrderFlag = orderFlag; }
                    if (groceryItem.Aisle != aisle) { groceryItem.Aisle = aisle; }
                    if (groceryItem.RecipeName != recipe) { groceryItem.RecipeName = recipe; }
                    if (groceryItem.Purchased != purchased) { groceryItem.Purchased = purchased; }
                    if (groceryItem.Ingredient != ingredient) { groceryItem.Ingredient = ingredient; }
                },
                updateRelationships: null);
        }

        private async Task SyncCategoriesAsync()
        {
            await SyncEntityAsync(
                "categories",
                PaprikaContext.MainContext.RecipeCategories,
                getObjectsTask: token => PaprikaApiClient.SharedClient.GetCategoriesAsync(token),
                updateTask: (categories, token) => PaprikaApiClient.SharedClient.UpdateCategoriesAsync(categories, token),
                updateItem: (RecipeCategory category, JObject serverItem) =>
                {
                    string name = (string)serverItem["name"];
                    int orderFlag = (int)serverItem["order_flag"];

                    if (category.Name != name) { category.Name = name; }
                    if (category.OrderFlag != orderFlag) { category.OrderFlag = orderFlag; }
                },
                updateRelationships: async (RecipeCategory category, JObject serverItem, CancellationToken token) =>
                {
                    var context = PaprikaContext.MainContext;

                    // A null or missing parent_uid clears the parent; a non-null one is looked up
                    // only when it differs from the current link.
                    string parentUid = (string)serverItem["parent_uid"];
                    if (parentUid != null)
                    {
                        if (category.Parent == null || category.Parent.Uid != parentUid)
                        {
                            // This queries the database, and the first pass of SyncEntityAsync has
                            // already saved every server category, so a parent listed after its
                            // child in the server array is still found. A uid that matches no
                            // local category sets Parent to null.
                            RecipeCategory parentCategory = await context.RecipeCategories.FirstOrDefaultAsync(c => c.Uid == parentUid, token);
                            category.Parent = parentCategory;
                        }
                    }
                    else if (category.Parent != null)
                    {
                        category.Parent = null;
                    }
                });
        }

        private async Task SyncRecipesAsync()
        {
            var context = PaprikaContext.MainContext;

            // A missing or null server entry reads as null and is treated as revision 0 below.
            int? serverRevision = (int?)_serverSyncStatus["recipes"];
            SyncStatus clientStatus = _clientSyncStatus.GetValueOrDefault("recipes");
            // For example, server revision 12 and local revision 12 skip the pull and only push;
            // local revision 10, a missing local row or a full sync runs the pull.
            if (_isFullSync || clientStatus == null || clientStatus.Revision != serverRevision.GetValueOrDefault())
            {
                Console.WriteLine("Running recipes server side sync...");

                JArray serverRecipes = await PaprikaApiClient.SharedClient.GetRecipesAsync(_cts.Token);
                // Only four columns per recipe are read here; the full entity is loaded with
                // FindAsync only for recipes that need an update.
                var clientRecipes = await context.Recipes.Select(r => new { r.Id, r.Uid, r.Status, HashValue = r.HashValue}).ToListAsync(_cts.Token);

                foreach (JObject serverRecipe in serverRecipes)
                {
                    string serverUid = (string)serverRecipe["uid"];
                    string serverHash = (string)serverRecipe["hash"];
                    var clientRecipe = clientRecipes.FirstOrDefault(r => r.Uid == serverUid);
                    // Any status other than "unmodified" marks a pending local edit, and the
                    // server copy is ignored so the push below can send the local one.
                    if (clientRecipe != null && clientRecipe.Status != "unmodified")
                    {
                        // skip over it without changes if a local change exists
                        continue;
                    }

                    // A recipe is downloaded in detail only when it is new locally or its stored
                    // hash differs from the server's list hash.
                    if (clientRecipe == null || clientRecipe.HashValue != serverHash)
                    {
                        // The id comes from the projection loaded before this loop, so the row may
                        // have been removed in the meantime and FindAsync can return null.
                        var fullRecipe = clientRecipe == null ? context.Recipes.Create() : await context.Recipes.FindAsync(clientRecipe.Id);
                        if (fullRecipe == null)
                        {
                            // entity could have been deleted since loading, create new entity to be safe
                            fullRecipe = context.Recipes.Create();
                            fullRecipe.Status = "unmodified";
                        }
                        var serverRecipeDetail = await PaprikaApiClient.SharedClient.GetSyncRecipeAsync(serverUid, _cts.Token);
                        await UpdateRecipeAsync(fullRecipe, serverRecipeDetail);
                        // A recipe from Create is not yet tracked by the context, while one from
                        // FindAsync already is; Add is needed only for the former.
                        if (!context.Recipes.Local.Contains(fullRecipe))
                        {
                            context.Recipes.Add(fullRecipe);
                        }
                        // Saved one recipe at a time, so a failure later in the loop keeps the
                        // recipes already stored.
                        await context.SaveChangesAsync(_cts.Token);

                        // Decided from the earlier projection, so a recipe that existed there
                        // counts as an update even if it was recreated above.
                        ChangeType changeType = clientRecipe == null ? ChangeType.Add : ChangeType.Update;
                        MessengerUtil.SendEntityUpdated(Messenger.Default, "recipes", fullRecipe, changeType, ChangeSource.Sync, null);
                        fullRecipe = null;
                    }
                }

                // Uids are collected from the server list for the deletion check below.
                var serverRecipeUids = serverRecipes.Select(o => (string)o["uid"]).ToList();
                // Only rows from the projection loaded before the pull are checked, so recipes
                // added in this pass are never deletion candidates.
                foreach (var unmodClientRecipe in clientRecipes.Where(o => o.Status == "unmodified"))
                {
                    // They don't exist on the server anymore - remove them on the client
                    if (!serverRecipeUids.Contains(unmodClientRecipe.Uid))
                    {
                        var recipeToDelete = await context.Recipes.FindAsync(unmodClientRecipe.Id);
                        if (recipeToDelete != null)
                        {
                            recipeToDelete.DeleteObjectFromSync();
                            await context.SaveChangesAsync(_cts.Token);
                            MessengerUtil.SendEntityUpdated(Messenger.Default, "recipes", recipeToDelete, ChangeType.Remove, ChangeSource.Sync, null);
                        }
                        recipeToDelete = null;
                    }
                }

                // The revision row is created on the first pull of recipes and then tracked by the
                // context.
                if (clientStatus == null)
                {
                    clientStatus = new SyncStatus() { Name = "recipes" };
                    context.SyncStatuses.Add(clientStatus);
                }
                // Stored only after all pulled recipes are saved, so a failure part-way leaves the
                // old revision and the next run pulls again.
                clientStatus.Revision = serverRevision.GetValueOrDefault();
                context.SaveChanges();

                serverRecipes = null;
                serverRecipeUids = null;
            }

            Console.WriteLine("Running recipes client side sync...");            
            // Runs on every sync, full or partial, after any pull; recipes just pulled were set to
            // "unmodified" and are not picked up here.
            var clientModifiedRecipes = await context.Recipes.Where(o => o.Status != "unmodified").ToListAsync(_cts.Token);
            if (clientModifiedRecipes.Count > 0)
            {
                _clientHasChangesToPush = true;

                foreach (var modifiedRecipe in clientModifiedRecipes)
                {
                    // Recipes are uploaded one per call, unlike the generic path which sends a
                    // whole batch.
                    await PaprikaApiClient.SharedClient.UpdateRecipeAsync(modifiedRecipe, _cts.Token);
                    // Any status other than "modified" is treated as a local deletion and the row
                    // is removed after the upload.
                    if (modifiedRecipe.Status == "modified")
                    {
                        modifiedRecipe.Status = "unmodified";
                    }
                    else
                    {
                        modifiedRecipe.DeleteObjectFromSync();
                    }
                    // Each recipe's new status is saved right after its upload, so a failure on a
                    // later recipe does not resend the earlier ones.
                    await context.SaveChangesAsync(_cts.Token);
                }

                if (clientStatus == null)
                {
                    clientStatus = new SyncStatus() { Name = "recipes" };
                    context.SyncStatuses.Add(clientStatus);
                }
                // The local revision is raised by the number of recipes pushed, e.g. revision 12
                // with 3 pushed recipes becomes 15.
                clientStatus.Revision += clientModifiedRecipes.Count;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Overwrites every field from the server detail, but keeps the recipe hash when the photo
        /// download fails. rating and on_favorites must be present, or the casts throw. A missing
        /// created value falls back to the current time.
        /// </summary>
        private async Task UpdateRecipeAsync(Recipe clientRecipe, JObject serverRecipe)
        {
            // Every field is copied unconditionally, unlike the generic path which compares before
            // assigning.
            clientRecipe.Uid = (string)serverRecipe["uid"];
            clientRecipe.Name = (string)serverRecipe["name"];
            clientRecipe.Difficulty = (string)serverRecipe["difficulty"];
            clientRecipe.Rating = (int)serverRecipe["rating"];
            clientRecipe.Ingredients = (string)serverRecipe["ingredients"];
            clientRecipe.Directions = (string)serverRecipe["directions"];
            clientRecipe.Notes = (string)serverRecipe["notes"];
            clientRecipe.NutritionalInfo = (string)serverRecipe["nutritional_info"];
            clientRecipe.Source = (string)serverRecipe["source"];
            clientRecipe.SourceUrl = (string)serverRecipe["source_url"];
            clientRecipe.Servings = (string)serverRecipe["servings"];
            clientRecipe.Scale = (string)serverRecipe["scale"];
            clientRecipe.CookTime = (string)serverRecipe["cook_time"];
            clientRecipe.PrepTime = (string)serverRecipe["prep_time"];
            clientRecipe.ImageUrl = (string)serverRecipe["image_url"];
            clientRecipe.OnFavorites = (bool)serverRecipe["on_favorites"];

            var createdStr = (string)serverRecipe["created"];
            clientRecipe.Created = createdStr != null ? DateUtil.FromString(createdStr) : DateTime.Now;

            // async download an updated photo
            bool photoDownloaded = true;
            // Both photo and photo_url must be set on the server for a photo to be kept; if either
            // is missing and the recipe has a photo locally, it is cleared.
            if ((string)serverRecipe["photo"] != null && (string)serverRecipe["photo_url"] != null)
            {
                // The photo is downloaded when its hash differs or its file is missing.
                // DownloadPhoto logs and swallows its own errors, so Photo and PhotoHash are
                // recorded either way; on a failure the recipe hash is not, so the next pull
                // fetches the recipe and tries the photo again.
                if (clientRecipe.PhotoHash != (string)serverRecipe["photo_hash"] || clientRecipe.PhotoPath == null)
                {
                    // Only the file name part of the server's photo value is used, so the file
                    // always lands directly in the database directory.
                    var photoFilename = Path.GetFileName((string)serverRecipe["photo"]);
                    photoDownloaded = await DownloadPhoto((string)serverRecipe["photo_url"], photoFilename);

                    clientRecipe.Photo = (string)serverRecipe["photo"];
                    clientRecipe.PhotoHash = (string)serverRecipe["photo_hash"];
                }
            }
            else if (clientRecipe.Photo != null)
            {
                clientRecipe.SetPhoto(null);
            }

            // The recipe's categories are rebuilt from scratch; server uids that match no local
            // category are dropped.
            var categories = (JArray)serverRecipe["categories"];
            var serverCategories = categories.ToObject<List<string>>();

            clientRecipe.Categories.Clear();
            if (serverCategories.Count > 0)
            {
                // Matches local categories by uid in one query, which is why categories are synced
                // before recipes.
                List<RecipeCategory> categoryList = await PaprikaContext.MainContext.RecipeCategories.Where(c => serverCategories.Contains(c.Uid)).ToListAsync(_cts.Token);
                foreach (RecipeCategory c in categoryList)
                {
                    clientRecipe.Categories.Add(c);
                }
            }
            // When the photo download failed, the old hash stays, so the hash comparison in
            // SyncRecipesAsync triggers a new download on the next pull.
            if (photoDownloaded)
            {
                clientRecipe.HashValue = (string)serverRecipe["hash"];
            }
            // Set last, so the recipe counts as in step with the server and is not pushed back in
            // the client side pass.
            clientRecipe.Status = "unmodified";
        }

        /// <summary>
        /// Returns false when the photo could not be downloaded or written.
        /// </summary>
        private async Task<bool> DownloadPhoto(string imageUrl, string filename)
        {
            // Any existing file with the same name is overwritten by FileMode.Create.
            var photoPath = Path.Combine(SystemUtil.DatabaseDirectory(), filename);
            try
            {
                byte[] imageData;
                using (var httpClient = new HttpClient())
                {
                    // A response larger than this makes GetByteArrayAsync throw, which the catch
                    // turns into a false result.
                    httpClient.MaxResponseContentBufferSize = 16777216; // 16 MB
                    httpClient.DefaultRequestHeaders.Add("User-Agent", SystemUtil.UserAgent());
                    // The whole image is read into memory before the file is opened, so a failed
                    // download leaves any existing file untouched.
                    imageData = await httpClient.GetByteArrayAsync(imageUrl);
                }

                // Opened for asynchronous writes with a 4096-byte buffer and no sharing while the
                // image is written.
                using (var fileStream = new FileStream(photoPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                {
                    await fileStream.WriteAsync(imageData, 0, imageData.Length);
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("HttpClient Sync Exception: Photo could not be downloaded. " + e.Message);
                return false;
            }
        }

        private async Task SyncMealsAsync()
        {
            await SyncEntityAsync(
                "meals",
                PaprikaContext.MainContext.Meals,
                getObjectsTask: token => PaprikaApiClient.SharedClient.GetMealsAsync(token),
                updateTask: (meals, token) => PaprikaApiClient.SharedClient.UpdateMealsAsync(meals, token),
                updateItem: (Meal meal, JObject serverItem) =>
                {
                    string name = (string)serverItem["name"];
                    int orderFlag = (int)serverItem["order_flag"];
                    // The server integer is cast straight to MealType without a range check.
                    var type = (MealType)(int)serverItem["type"];

                    if (meal.Name != name) { meal.Name = name; }
                    if (meal.OrderFlag != orderFlag) { meal.OrderFlag = orderFlag; }
                    if (meal.Type != type) { meal.Type = type; }

                    // A missing date sets the meal to today, assigned even when it already holds
                    // that value.
                    var dateStr = (string)serverItem["date"];
                    if (dateStr != null)
                    {
                        var date = DateUtil.FromString(dateStr);
                        if (meal.Date != date) { meal.Date = date; }
                    }
                    else
                    {
                        meal.Date = DateTime.Today;
                    }
                },
                updateRelationships: async (Meal meal, JObject serverItem, CancellationToken token) =>
                {
                    var context = PaprikaContext.MainContext;

                    string recipeUid = (string)serverItem["recipe_uid"];
                    if (recipeUid != null)
                    {
                        if (meal.Recipe == null || meal.Recipe.Uid != recipeUid)
                        {
                            // Recipes were synced earlier in the run, so a recipe_uid from the
                            // server is normally found; an unknown uid sets Recipe to null.
                            Recipe recipe = await context.Recipes.FirstOrDefaultAsync(c => c.Uid == recipeUid, token);
                            meal.Recipe = recipe;
                        }
                    }
                    else if (meal.Recipe != null)
                    {
                        meal.Recipe = null;
                    }
                });
        }

        private async Task SyncPantryItemsAsync()
        {
            await SyncEntityAsync(
                "pantry",
                PaprikaContext.MainContext.PantryItems,
                getObjectsTask: token => PaprikaApiClient.SharedClient.GetPantryAsync(token),
                updateTask: (pantryItems, token) => PaprikaApiClient.SharedClient.UpdatePantryAsync(pantryItems, token),
                updateItem: (PantryItem pantryItem, JObject serverItem) =>
                {
                    string aisle = (string)serverItem["aisle"];
                    string ingredient = (string)serverItem["ingredient"];

                    if (pantryItem.Aisle != aisle) { pantryItem.Aisle = aisle; }
                    if (pantryItem.Ingredient != ingredient) { pantryItem.Ingredient = ingredient; }
                },
                updateRelationships: null);
        }

        private async Task SyncMenusAsync()
        {
            await SyncEntityAsync(
                "menus",
                PaprikaContext.MainContext.Menus,
                getObjectsTask: token => PaprikaApiClient.SharedClient.GetMenusAsync(token),
                updateTask: (menus, token) => PaprikaApiClient.SharedClient.UpdateMenusAsync(menus, token),
                updateItem: (Menu menu, JObject serverItem) =>
                {
                    string name = (string)serverItem["name"];
                    int orderFlag = (int)serverItem["order_flag"];
                    string notes = (string)serverItem["notes"];

                    if (menu.Name != name) { menu.Name = name; }
                    if (menu.Notes != notes) { menu.Notes = notes; }
                    if (menu.OrderFlag != orderFlag) { menu.OrderFlag = orderFlag; }
                },
                updateRelationships: null);
        }

        private async Task SyncMenuItemsAsync()
        {
            await SyncEntityAsync(
                "menuitems",
                PaprikaContext.MainContext.MenuItems,
                getObjectsTask: token => PaprikaApiClient.SharedClient.GetMenuItemsAsync(token),
                updateTask: (menuItems, token) => PaprikaApiClient.SharedClient.UpdateMenuItemsAsync(menuItems, token),
                updateItem: (MenuItem menuItem, JObject serverItem) =>
                {
                    string name = (string)serverItem["name"];
                    int orderFlag = (int)serverItem["order_flag"];

                    if (menuItem.Name != name) { menuItem.Name = name; }
                    if (menuItem.OrderFlag != orderFlag) { menuItem.OrderFlag = orderFlag; }
                },
                updateRelationships: async (MenuItem menuItem, JObject serverItem, CancellationToken token) =>
                {
                    var context = PaprikaContext.MainContext;

                    string recipeUid = (string)serverItem["recipe_uid"];
                    string menuUid = (string)serverItem["menu_uid"];
                    // Recipe and menu links are resolved independently; a null uid clears that
                    // link, and an unknown uid also leaves it null.
                    if (recipeUid != null)
                    {
                        if (menuItem.Recipe == null || menuItem.Recipe.Uid != recipeUid)
                        {
                            Recipe recipe = await context.Recipes.FirstOrDefaultAsync(c => c.Uid == recipeUid, token);
                            menuItem.Recipe = recipe;
                        }
                    }
                    else if (menuItem.Recipe != null)
                    {
                        menuItem.Recipe = null;
                    }

                    if (menuUid != null)
                    {
                        if (menuItem.Menu == null || menuItem.Menu.Uid != menuUid)
                        {
                            Menu menu = await context.Menus.FirstOrDefaultAsync(m => m.Uid == menuUid, token);
                            menuItem.Menu = menu;
                        }
                    }
                    else if (menuItem.Menu != null)
                    {
                        menuItem.Menu = null;
                    }
                });
        }

        /// <summary>
        /// Shared pull and push logic for every entity type except recipes. The caller supplies the
        /// server entry name, the local set, a fetch and an upload call, a field copier and an
        /// optional link resolver. Fields are copied in one pass and links in a second, so a link
        /// can point to any item of the same set regardless of server order.
        /// </summary>
        private async Task SyncEntityAsync<T>(
            string entityName,
            DbSet<T> entitySet,
            Func<CancellationToken, Task<JArray>> getObjectsTask,
            Func<IEnumerable<OrderedDictionary>, CancellationToken, Task> updateTask,
            Action<T, JObject> updateItem,
            Func<T, JObject, CancellationToken, Task> updateRelationships = null) where T : class, ISyncItemBase
        {
            var context = PaprikaContext.MainContext;

            // A missing or null server revision is read as 0 by the comparison below.
            int? serverRevision = (int?)_serverSyncStatus[entityName];
            SyncStatus clientStatus = _clientSyncStatus.GetValueOrDefault(entityName);
            if (_isFullSync || clientStatus == null || clientStatus.Revision != serverRevision.GetValueOrDefault())
            {
                Console.WriteLine(String.Format("Running {0} server side sync...", entityName));

                JArray serverObjects = await getObjectsTask(_cts.Token);
                // All local rows of this type are loaded into one list that both passes and the
                // deletion check search by uid.
                var clientObjects = await entitySet.ToListAsync(_cts.Token);

                foreach (JObject serverItem in serverObjects)
                {
                    string serverUid = (string)serverItem["uid"];
                    T clientCachedItem = clientObjects
                        .Where(o => o.Uid == serverUid)
                        .FirstOrDefault();

                    // A server item unknown locally gets a new entity that starts as "unmodified"
                    // with the server uid, so the field copy below always applies to it.
                    if (clientCachedItem == null)
                    {
                        clientCachedItem = entitySet.Create();
                        clientCachedItem.Status = "unmodified";
                        clientCachedItem.Uid = serverUid;
                        // Added to the list so the second pass can find it; without this, First()
                        // there would throw for new items.
                        clientObjects.Add(clientCachedItem);
                    }

                    // Items with pending local edits keep their local fields; the push phase below
                    // sends them instead.
                    if (clientCachedItem.Status == "unmodified")
                    {
                        updateItem(clientCachedItem, serverItem);
                        if (!entitySet.Local.Contains(clientCachedItem))
                        {
                            entitySet.Add(clientCachedItem);
                        }
                    }
                    // Saved after every item, which also gives new rows their keys before links
                    // are resolved in the second pass.
                    await context.SaveChangesAsync(_cts.Token);
                }

                if (updateRelationships != null)
                {
                    foreach (JObject serverItem in serverObjects)
                    {
                        string serverUid = (string)serverItem["uid"];
                        // First() cannot fail here, because the first pass put an entity with
                        // every server uid into clientObjects.
                        T clientCachedItem = clientObjects
                            .Where(o => o.Uid == serverUid)
                            .First();
                        // Links of items with pending local edits are left as they are, like
                        // their fields above.
                        if (clientCachedItem.Status == "unmodified")
                        {
                            await updateRelationships(clientCachedItem, serverItem, _cts.Token);
                        }
                        await context.SaveChangesAsync(_cts.Token);
                    }
                }

                // Check for items that were deleted on the server.
                // Only unmodified items are candidates for deletion. Items created above are on
                // the server, so they survive this check.
                foreach (var unmodClientCachedItem in clientObjects.Where(o => o.Status == "unmodified"))
                {
                    // They don't exist on the server anymore - remove them on the client
                    if (!serverObjects.Any(s => (string)s["uid"] == unmodClientCachedItem.Uid))
                    {
                        // Items created above carry server uids, so only rows loaded from the
                        // database can reach this call.
                        unmodClientCachedItem.DeleteObjectFromSync();
                        await context.SaveChangesAsync(_cts.Token);
                    }
                }
                // One notice per entity type after the pull, sent even when nothing changed.
                MessengerUtil.SendEntityUpdated(Messenger.Default, entityName, ChangeSource.Sync, null);

                if (clientStatus == null)
                {
                    clientStatus = new SyncStatus() { Name = entityName };
                    context.SyncStatuses.Add(clientStatus);
                }
                // Written only after the whole pull is saved, so a failure part-way leaves the old
                // revision and the next run pulls again.
                clientStatus.Revision = serverRevision.GetValueOrDefault();
                context.SaveChanges();
            }

            Console.WriteLine(String.Format("Running {0} client side sync...", entityName));
            // Runs on every sync, full or partial, and picks up any row whose Status is not
            // "unmodified".
            var clientModifiedObjects = await entitySet.Where(o => o.Status != "unmodified").ToListAsync(_cts.Token);
            if (clientModifiedObjects.Count > 0)
            {
                _clientHasChangesToPush = true;

                // Every modified or deleted row is converted and sent in a single upload call.
                IEnumerable<OrderedDictionary> dictionaries = clientModifiedObjects.Select(c => c.ToDictionary());

                // If the upload throws, no status is changed, so the same rows are sent again on
                // the next run.
                await updateTask(dictionaries, _cts.Token);

                // Set the 'unmodified' status or remove the deleted objects
                foreach (var modifiedObj in clientModifiedObjects)
                {
                    // Only "modified" and "deleted" are handled; a row with any other status is
                    // left as it is and is picked up again next time.
                    if (modifiedObj.Status == "modified")
                    {
                        modifiedObj.Status = "unmodified";
                    }
                    else if (modifiedObj.Status == "deleted")
                    {
                        modifiedObj.DeleteObjectFromSync();
                    }
                    await context.SaveChangesAsync(_cts.Token);
                }

                if (clientStatus == null)
                {
                    clientStatus = new SyncStatus() { Name = entityName };
                    context.SyncStatuses.Add(clientStatus);
                }
                // Advanced by the number of pushed rows, e.g. revision 7 with 2 pushed items
                // becomes 9.
                clientStatus.Revision += clientModifiedObjects.Count;
                context.SaveChanges();
            }
        }
    }
}
