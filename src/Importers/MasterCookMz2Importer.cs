/*
 * Imports MasterCook MZ2 zip archives. Every entry whose name ends in "mx2" goes through the
 * inherited XML parsing, and images are read from entries of the same archive. The archive field
 * is open only inside ParseFile, so ParseImage depends on being called from the parsing that
 * ParseFile starts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Media.Imaging;
using Paprika.Utils;

namespace Paprika.Importers
{
    class MasterCookMz2Importer : MasterCookImporter
    {
        /// <summary>
        /// Set by the using block in ParseFile so the image hook can reach the open archive.
        /// </summary>
        private ZipArchive archive;

        public override int ParseFile(string filename)
        {
            int recipeCount = 0;

            using (archive = ZipFile.OpenRead(filename))
            {
                foreach (var entry in archive.Entries)
                {
                    if (entry.Name.EndsWith("mx2"))
                    {
                        using (Stream fileStream = entry.Open())
                        {
                            recipeCount += ParseDocument(fileStream);
                        }
                    }
                }
            }

            return recipeCount;
        }

        protected override BitmapSource ParseImage(string filename)
        {
            // A missing or blank img name gives no photo instead of an error.
            if (string.IsNullOrEmpty(filename) || archive.GetEntry(filename) == null) { return null; }

            using (Stream imageStream = archive.GetEntry(filename).Open())
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Zip entry streams read forward only, so the bytes are buffered into a memory
                // stream and rewound before decoding.
                imageStream.CopyTo(memoryStream);
                memoryStream.Position = 0;
                return BitmapUtil.CreateFromStream(memoryStream);
            }
        }
    }
}
