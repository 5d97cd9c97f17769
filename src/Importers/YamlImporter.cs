/*
 * Imports recipes from a YAML file holding either one recipe mapping or a list of them, copies
 * each known key onto a new Recipe, and saves it through the base importer. Any other top-level
 * shape imports nothing and returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using YamlDotNet.Serialization;
using Paprika.Utils;
using System.Windows.Media.Imaging;
using System.ComponentModel.DataAnnotations;

namespace Paprika.Importers
{
	class YamlImporter : RecipeImporter
	{
		public override int ParseFile(string filename)
		{
			int numberImported = 0;
			object ymlObject;
			using (var input = File.OpenText(filename))
			{
				var deserializer = new Deserializer();
				ymlObject = deserializer.Deserialize(input);
			}
			// A single mapping counts as one recipe and leaves TotalRecipes unset. A list sets
			// TotalRecipes first so progress can follow NumberOfRecipesProcessed. Each list item
			// must be a mapping, or the cast throws.
			if (ymlObject is Dictionary<object,object>)
			{
				ProcessRecipe((Dictionary<object, object>)ymlObject);
				numberImported++;
			}
			else if (ymlObject is List<object>)
			{
				this.TotalRecipes = ((List<object>)ymlObject).Count;
				foreach(object o in (List<object>)ymlObject)
				{
					ProcessRecipe((Dictionary<object, object>)o);
					numberImported++;
					NumberOfRecipesProcessed = numberImported;
				}
			}
			return numberImported;
		}

		private void ProcessRecipe(Dictionary<object, object> data)
		{
			// Both checks run before anything is created for this recipe.
			CheckForCancellation();
			CheckRecipeLimit();
			Paprika.Data.Recipe recipe = context.Recipes.Create();
			recipe.Initialize();
			// Missing keys give null. The string casts rely on the untyped deserializer returning
			// scalar values as strings.
			recipe.Name = (string)data.GetValueOrDefault("name");
			recipe.CookTime = (string)data.GetValueOrDefault("cook_time");
			recipe.PrepTime = (string)data.GetValueOrDefault("prep_time");
			recipe.Difficulty = (string)data.GetValueOrDefault("difficulty");
			recipe.Ingredients = (string)data.GetValueOrDefault("ingredients");
			recipe.Directions = (string)data.GetValueOrDefault("directions");
			recipe.Notes = (string)data.GetValueOrDefault("notes");
			recipe.Source = (string)data.GetValueOrDefault("source");
			recipe.Servings = (string)data.GetValueOrDefault("servings");
			recipe.SourceUrl = (string)data.GetValueOrDefault("source_url");
			recipe.ImageUrl = (string)data.GetValueOrDefault("image_url");
			recipe.NutritionalInfo = (string)data.GetValueOrDefault("nutritional_info");
			recipe.Created = DateTime.Now;
			string ratingString = (string)data.GetValueOrDefault("rating");
			int rating;
			// A value such as "4" sets Rating to 4; "four" or a missing key leaves the value from
			// Initialize in place.
			if (ratingString != null && Int32.TryParse(ratingString, out rating))
			{
				recipe.Rating = rating;
			}
			string favoriteString = (string)data.GetValueOrDefault("on_favorites");
			bool favorite;
			// Only "true" or "false" in any letter case parse; "yes" leaves OnFavorites unchanged.
			if (favoriteString != null && Boolean.TryParse(favoriteString, out favorite))
			{
				recipe.OnFavorites = favorite;
			}
			string photoString = (string)data.GetValueOrDefault("photo");
			if (photoString != null)
			{
				try
				{
					// The photo is expected as base64 image bytes; bad base64 or image data is
					// skipped without setting a photo.
					byte[] imageData = Convert.FromBase64String(photoString);
					BitmapSource photo = BitmapUtil.CreateFromBytes(imageData);
					recipe.SetPhoto(this.SavePhoto(photo));
				}
				catch {
					// Since photo is optional, ignore bitmap creation errors, just don't 
					// set the photo.
				}
			}
			context.Recipes.Add(recipe);
			
			// Categories may be one string or a list; each list item is cast to String.
			object categories = data.GetValueOrDefault("categories");
			if (categories != null)
			{
				if (categories is String)
				{
					this.AddCategoryToRecipe((String)categories, recipe);
				}
				else if (categories is List<object>)
				{
					foreach(String c in (List<object>)categories)
					{
						this.AddCategoryToRecipe(c, recipe);
					}
				}
			}

			// Saved last, after the categories are attached.
			this.SaveRecipe(recipe);
		}
	}
}
