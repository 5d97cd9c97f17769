using System.IO;
using System.Runtime.Serialization;
using Paprika.Importers;
using Xunit;

namespace Paprika.Tests
{
    /// <summary>
    /// Importing recipe files: the importers read the file and let it go.
    /// </summary>
    public class ImportExportTests
    {
        [Fact]
        public void YamlImportClosesTheFile()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".yml");
            File.WriteAllText(path, "[]\n");
            // Under Mono, Entity Framework cannot build the importer's context (see DatabaseTests),
            // and an empty list never reaches it, so the importer is made without its constructor.
            var importer = (YamlImporter)FormatterServices.GetUninitializedObject(typeof(YamlImporter));

            Assert.Equal(0, importer.ParseFile(path));

            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            File.Delete(path);
        }
    }
}
