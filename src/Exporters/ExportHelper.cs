/*
 * Builds default names for exported files and folders, collects the recipes for a category tree
 * entry, and passes recipes to the email or file export dialogs. ExportCategoryToFile loads the
 * recipes inside a database context and hands them to ExportRecipesToFile, which asks for a
 * destination (a folder for HTML, a .paprikarecipes file otherwise) before opening
 * RecipeExporterDialog. ExportRecipesAndEmail packs the recipes into an in-memory .paprikarecipes
 * attachment and builds a subject and HTML body for EmailDialog. HtmlOptions holds rendering
 * settings, with print, email and export presets that each start from a fresh print preset.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Paprika.Data;
using Paprika.Popups;
using Paprika.Utils;
using Paprika.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Paprika.Exporters
{
	class ExportHelper
	{
		/// <summary>
		/// Picks a name by priority: the single recipe's trimmed, sanitized name, then the category
		/// name, then a timestamp with dots in the time part, since colons are not allowed in
		/// Windows file names. An empty or blank category name still counts as given and yields
		/// "Untitled Category"; only a null one falls through to the timestamp.
		/// </summary>
		public static string GetDefaultFileName(IEnumerable<Recipe> recipes, string categoryName = null)
		{
			string defaultFileName;

			if (recipes.Count() == 1)
			{
				defaultFileName = String.IsNullOrWhiteSpace(recipes.First().Name) ? "Untitled Recipe" : FileUtil.Sanitize(recipes.First().Name.Trim());
			}
			else if (categoryName != null)
			{
				defaultFileName = String.IsNullOrWhiteSpace(categoryName) ? "Untitled Category" : FileUtil.Sanitize(categoryName.Trim());
			}
			else
			{
				defaultFileName = String.Format("Export {0}", DateTime.Now.ToString("yyyy-MM-dd H.mm.ss"));
			}
			return defaultFileName;
		}

		/// <summary>
		/// Follows the same rules as GetDefaultFileName and returns the same name;
		/// ExportRecipesToFile uses it for the subfolder it creates for HTML exports.
		/// </summary>
		public static string GetDefaultDirectory(IEnumerable<Recipe> recipes, string categoryName = null)
		{
			string directoryName;

			if (recipes.Count() == 1)
			{
				directoryName = String.IsNullOrWhiteSpace(recipes.First().Name) ? "Untitled Recipe" : FileUtil.Sanitize(recipes.First().Name.Trim());
			}
			else if (categoryName != null)
			{
				directoryName = String.IsNullOrWhiteSpace(categoryName) ? "Untitled Category" : FileUtil.Sanitize(categoryName.Trim());
			}
			else
			{
				directoryName = String.Format("Export {0}", DateTime.Now.ToString("yyyy-MM-dd H.mm.ss"));
			}
			return directoryName;
		}

		/// <summary>
		/// One recipe gets its name in the subject and a full HTML rendering with the email preset.
		/// Several get the category name or a count as subject, and a body that repeats the
		/// attachment summary; for 3 recipes and no category the subject is "3 recipes for you" and
		/// the summary "3 recipes attached".
		/// </summary>
		public static void ExportRecipesAndEmail(IEnumerable<Recipe> recipes, string categoryName = null)
		{
			string fileName = GetDefaultFileName(recipes, categoryName);
			string attachmentDisplayName = String.Format("{0} attached", (recipes.Count() == 1) ? "1 recipe" : recipes.Count() + " recipes");

			string subject, html;
			if (recipes.Count() == 1)
			{
				Recipe recipe = recipes.First();
				// A null name gives the subject "Recipe: ", because concatenating a null string
				// adds nothing.
				subject = "Recipe: " + recipe.Name?.Trim();
				HtmlExporter exporter = new HtmlExporter(HtmlOptions.EmailDefaults, null);
				html = exporter.HtmlForRecipe(recipe);
			}
			else
			{
				subject = String.IsNullOrWhiteSpace(categoryName) ? recipes.Count() + " recipes for you" : categoryName.Trim();
				html = string.Format("<html><body><p>{0}</p></body></html>", attachmentDisplayName);
			}

			// The extension is added only after the subject and summary are built, so it appears
			// just in the attachment name.
			fileName += ".paprikarecipes";
			PaprikarecipesExporter attachmentExporter = new PaprikarecipesExporter();
			var attachment = attachmentExporter.ExportRecipesToMemoryStream(recipes);

			// Show does not block, so this method returns while the email dialog, which now holds
			// the attachment stream, is still open.
			new EmailDialog
			{
				Subject = subject,
				Html = html,
				Attachment = attachment,
				AttachmentName = fileName,
				AttachmentDisplayName = attachmentDisplayName,
				Owner = App.CurrentApp.MainWindow
			}.Show();
		}

		/// <summary>
		/// A null entry does nothing. Entries without a Category are matched by name: "Favorites"
		/// and "Uncategorized" filter recipes, and any other name exports every recipe. A real
		/// category exports recipes in it or in any of its descendants.
		/// </summary>
		public static void ExportCategoryToFile(CategoryTreeItemViewModel categoryViewModel, ExportType exportType)
		{
			if (categoryViewModel == null)
			{
				return;
			}
			string categoryName = null;
			IEnumerable<Recipe> recipes = null;
			using (PaprikaContext ctx = new PaprikaContext())
			{
				if (categoryViewModel.Category == null)
				{
					categoryName = categoryViewModel.Name;
					if (categoryName == "Favorites")
					{
						recipes = ctx.Recipes.Where(r => r.OnFavorites == true).ToList();
					}
					else if (categoryName == "Uncategorized")
					{
						recipes = ctx.Recipes.Where(r => r.Categories.Count == 0).ToList();
					}
					else
					{
						recipes = ctx.Recipes.Select(r => r).ToList();
					}
				}
				else
				{
					categoryName = categoryViewModel.Name ?? "Untitled Category";
					var children = categoryViewModel.Category.Descendants();
					// The category itself is added so recipes filed directly under it match, not
					// only those in subcategories.
					children.Add(categoryViewModel.Category);
					var catIds = children.Select(c => c.Id);
					recipes = ctx.Recipes
						.Where(r => r.Categories.Any(rc => catIds.Contains(rc.Id)))
						.ToList();
				}
				// Called inside the using block, so the context is still open while the dialogs
				// and the export work with the loaded recipes.
				ExportRecipesToFile(recipes, exportType, categoryName);
			}
		}

		/// <summary>
		/// Null recipes return without any dialog; an empty sequence still goes on, named by
		/// timestamp because its count is not 1.
		/// </summary>
		public static void ExportRecipesToFile(IEnumerable<Recipe> recipes, ExportType exportType, string categoryName = null)
		{
			if (recipes == null)
			{
				return;
			}

			string defaultFileName = ExportHelper.GetDefaultFileName(recipes, categoryName);

			bool dialogResult = false;
			string finalFilename = null;
			if (exportType == ExportType.HTML)
			{
				CommonOpenFileDialog dialog = new CommonOpenFileDialog();
				dialog.IsFolderPicker = true;
				dialog.AddToMostRecentlyUsedList = true;
				dialog.EnsurePathExists = false; // Don't check for file/path existance, because we are saving not opening.
				dialog.EnsureFileExists = false;
				dialog.EnsureValidNames = false;
				dialogResult = (dialog.ShowDialog() == CommonFileDialogResult.Ok);

				if (dialogResult)
				{
					string dirName = dialog.FileName;
					// If the chosen folder exists, the export goes into a new subfolder inside it;
					// a typed path that does not exist becomes the export folder itself.
					if (Directory.Exists(dirName))
					{
						dirName = Path.Combine(dirName, ExportHelper.GetDefaultDirectory(recipes, categoryName));
					}
					try
					{
						Directory.CreateDirectory(dirName);
					}
					catch (Exception ex)
					{
						// On failure the exception text is shown and the export is abandoned.
						MessageBox.Show(ex.ToString(), "Directory could not be created.");
						return;
					}
					finalFilename = dirName;
				}
			}
			else
			{
				Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
				dialog.FileName = defaultFileName;
				dialog.DefaultExt = ".paprikarecipes";
				dialog.Filter = "Paprika Recipe Format | *.paprikarecipes";
				// ShowDialog returns a nullable bool, and a null result counts as a cancel.
				dialogResult = dialog.ShowDialog().GetValueOrDefault();

				if (dialogResult)
				{
					finalFilename = dialog.FileName;
				}
			}


			if (dialogResult && finalFilename != null)
			{
				new RecipeExporterDialog
				{
					FileName = finalFilename,
					ExportType = exportType,
					Recipes = recipes,
					Owner = App.CurrentApp.MainWindow
				}.ShowDialog();
			}
		}
	}

	public class HtmlOptions
	{
		public enum Destination
		{
			Print,
			Export,
			Email
		}

		public enum PageSizeOption
		{
			Full_TwoColumn,
			Full_OneColumn,
			ThreeByFive_Index,
			FourBySix_Index
		}

		public bool Signature { get; set; }
		public bool IncludeImage { get; set; }
		public int FontSize { get; set; }
		public PageSizeOption PageSize { get; set; }
		public Destination ExportDestination { get; set; }


		/// <summary>
		/// Each getter returns a new instance, so EmailDefaults and ExportDefaults can change the
		/// print preset they start from without affecting other callers. Font size is read from
		/// settings at each call.
		/// </summary>
		public static HtmlOptions PrintDefaults
		{
			get
			{
				return new HtmlOptions
				{
					ExportDestination = Destination.Print,
					PageSize = PageSizeOption.Full_TwoColumn,
					IncludeImage = true,
					Signature = false,
					FontSize = Paprika.Misc.SettingsManager.CurrentFontSize()
				};
			}
		}

		public static HtmlOptions EmailDefaults
		{
			get
			{
				HtmlOptions options = PrintDefaults;
				options.Signature = true;
				options.ExportDestination = Destination.Email;
				options.PageSize = PageSizeOption.Full_OneColumn;
				return options;
			}
		}

		public static HtmlOptions ExportDefaults
		{
			get
			{
				HtmlOptions options = PrintDefaults;
				options.ExportDestination = Destination.Export;
				return options;
			}
		}

	}
}
