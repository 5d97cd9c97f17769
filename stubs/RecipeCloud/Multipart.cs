// Stand-in for the recipe cloud service: reads the multipart/form-data bodies that the program's
// API client posts (plain fields and file parts).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RecipeCloud
{
    /// <summary>
    /// Splits a multipart/form-data body into its parts by name.
    /// </summary>
    internal static class Multipart
    {
        internal class Part
        {
            public string FileName;
            public byte[] Data;
        }

        /// <summary>
        /// An empty set for a request that is not multipart (a GET, or the bodiless notify POST).
        /// </summary>
        public static Dictionary<string, Part> Read(HttpListenerRequest request)
        {
            var parts = new Dictionary<string, Part>();
            var boundary = Regex.Match(request.ContentType ?? "", "multipart/form-data;.*boundary=\"?([^\";]+)\"?");
            if (!boundary.Success) return parts;
            byte[] body;
            using (var memory = new MemoryStream())
            {
                // A line break in front lets the first boundary be found like the others.
                memory.Write(new byte[] { 13, 10 }, 0, 2);
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            var marker = Encoding.ASCII.GetBytes("\r\n--" + boundary.Groups[1].Value);
            var headersEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = IndexOf(body, marker, 0);
            while (start >= 0)
            {
                int headersStart = start + marker.Length + 2;
                int next = IndexOf(body, marker, headersStart);
                int dataStart = IndexOf(body, headersEnd, headersStart) + headersEnd.Length;
                if (next < 0 || dataStart < headersEnd.Length || dataStart > next) break;
                var headers = Encoding.UTF8.GetString(body, headersStart, dataStart - headersStart);
                var name = Regex.Match(headers, "\\bname=\"?([^\";\r\n]+)");
                var fileName = Regex.Match(headers, "\\bfilename=\"?([^\";\r\n]+)");
                var data = new byte[next - dataStart];
                Array.Copy(body, dataStart, data, 0, data.Length);
                parts[name.Groups[1].Value] = new Part { FileName = fileName.Success ? fileName.Groups[1].Value : null, Data = data };
                start = next;
            }
            return parts;
        }

        /// <summary>
        /// The index of pattern in data from start on; -1 when absent.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
