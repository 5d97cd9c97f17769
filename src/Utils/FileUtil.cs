/*
 * Hashes a file's contents with SHA-256 as lowercase hex without separators. It also makes unique
 * photo names from a GUID plus ".jpg" and cleans names for use on the file system.
 */
using System;
using System.IO;

namespace Paprika.Utils
{
    class FileUtil
    {
        public static string SHA256(string filename)
        {
            using (var stream = new BufferedStream(File.OpenRead(filename), 100000))
            {
                var sha = new System.Security.Cryptography.SHA256Managed();
                var checksum = sha.ComputeHash(stream);
                return BitConverter.ToString(checksum).Replace("-", string.Empty).ToLower();
            }
        }

        public static string NewFilenameForPhoto()
        {
            return Guid.NewGuid().ToString() + ".jpg";
        }

        /// <summary>
        /// Each run of invalid file name characters becomes one underscore, so "a:/b" gives "a_b",
        /// and the result is cut to 200 characters.
        /// </summary>
        public static string Sanitize(string filename)
        {
            string regexSearch = new string(Path.GetInvalidFileNameChars());
            var r = new System.Text.RegularExpressions.Regex(String.Format("[{0}]+", System.Text.RegularExpressions.Regex.Escape(regexSearch)));
            var name = r.Replace(filename, "_");
            if (name.Length > 200) name = name.Substring(0, 200);
            return name;
        }
    }
}
