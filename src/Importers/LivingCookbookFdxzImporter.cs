/*
 * Imports recipes from an fdxz zip archive: the base Living Cookbook importer parses the archive's
 * Data.xml, and images not embedded in the XML are read from the archive's Images folder.
 */
using System;
using System.Collections.Generic;
using Paprika.Data;
using System.IO.Compression;
using Paprika.Utils;
using System.IO;
using System.Xml;
using System.Windows.Media.Imaging;

namespace Paprika.Importers
{
	class LivingCookbookFdxzImporter : LivingCookbookImporter
	{
		private ZipArchive archive;

		public override int ParseFile(string filename)
		{
			// The archive stays in a field so ParseImage, called during ParseDocument, can read
			// entries; it is disposed in the finally block, so image lookups work only while
			// ParseFile runs.
			this.archive = ZipFile.OpenRead(filename);
			int numRecipes = 0;

			try
			{
				using (Stream input = archive.GetEntry("Data.xml").Open())
				{
					numRecipes = ParseDocument(input);
				}
			}
			finally
			{
				archive.Dispose();
			}

			return numRecipes;
		}

		protected override BitmapSource ParseImage(XmlReader reader)
		{
			BitmapSource bitmap = base.ParseImage(reader);
			if (bitmap == null)
			{
				// Not in XML, look in fdxz
				String filename = reader.GetAttribute("FileName");
				if (filename != null && archive.GetEntry("Images/" + filename) != null)
				{
					using (Stream imgStream = archive.GetEntry("Images/" + filename).Open())
					{
						// The zip entry stream is copied into a rewound MemoryStream so the bitmap
						// decoder gets a seekable stream that starts at zero.
						using (MemoryStream buffer = new MemoryStream())
						{
							imgStream.CopyTo(buffer);
							buffer.Position = 0;
							return BitmapUtil.CreateFromStream(buffer);
						}
					}
				}
			}
			return bitmap;
		}
	}
}
