/*
 * String helpers: gzip compression of UTF-8 text, per-user encryption with Windows DPAPI, turning
 * source URLs into site names, parsing free-text durations, serving counts and difficulty levels,
 * SHA-256 hashing, and control-character and whitespace cleanup. Compress and Decompress are
 * inverses, and so are Encrypt and Decrypt. The other methods each work only on their own input.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;

namespace Paprika.Utils
{
    public static class StringUtil
    {
        private static Regex SourceRegex = new Regex(@"^(?:http|https)?://(?:www\.)?([\w_\.\-]+).*");

        public static byte[] Compress(string str)
        {
            using (MemoryStream input = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            {
                using (var output = new MemoryStream())
                {
                    // Disposing the gzip stream writes out the remaining compressed data and
                    // footer, so output is read only after this block. ToArray still works after
                    // the MemoryStream has been closed.
                    using (var zipStream = new GZipStream(output, CompressionMode.Compress))
                    {
                        input.CopyTo(zipStream);
                    }
                    
                    return output.ToArray();
                }
            }
        }

        public static string Decompress(Stream input)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // With the default constructor the GZipStream owns input and closes it when
                // disposed, so the caller's stream is closed after this call.
                using (var zipStream = new GZipStream(input, CompressionMode.Decompress))
                {
                    zipStream.CopyTo(output);
                }

                return Encoding.UTF8.GetString(output.ToArray());
            }
        }

        public static string Decompress(byte[] bytes)
        {
            using (MemoryStream memStream = new MemoryStream(bytes))
            {
                return Decompress(memStream);
            }
        }


        public static string GetSource(string sourceUrl)
        {
            if (string.IsNullOrWhiteSpace(sourceUrl))
                return sourceUrl;

            Match match = SourceRegex.Match(sourceUrl);

            if (match.Success)
                return StringUtil.Capitalize(match.Groups[1].Value);
            else
                return null;
        }

        /// <summary>
        /// Uppercases only the first character, using the current culture, and leaves the rest as
        /// it is.
        /// </summary>
        public static string Capitalize(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            return input.First().ToString().ToUpper() + input.Substring(1);
        }

        /// <summary>
        /// Extra entropy mixed into the DPAPI protection. Decrypt must pass the same bytes, or
        /// unprotecting fails.
        /// </summary>
        private static byte[] entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        /// <summary>
        /// Protects the UTF-8 bytes with DPAPI, scoped to the current Windows user, and
        /// Base64-encodes the result. Blank input is returned as it is, without encryption.
        /// </summary>
        public static string Encrypt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Returns null when the text is not valid Base64 or cannot be unprotected, for example
        /// data encrypted under a different Windows user.
        /// </summary>
        public static string Decrypt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            try
            {
                byte[] valueData = Convert.FromBase64String(value);
                byte[] data = ProtectedData.Unprotect(valueData, entropy, DataProtectionScope.CurrentUser);
                
                return Encoding.UTF8.GetString(data);
            }
            catch 
            {
                return null;
            }
        }

        /// <summary>
        /// Unit words for MinutesFromTimeString. Array Contains matches exactly and is
        /// case-sensitive, so "Hours" or "Min" is not recognised.
        /// </summary>
        private static string[] HourWords = { "h", "hr", "hrs", "hour", "hours" };

        private static string[] MinuteWords = { "m", "min", "mins", "minute", "minutes" };

        /// <summary>
        /// Builds text such as "1 hr 30 min", "1 hr" or "2 hrs 5 min". A part that is zero is left
        /// out, and when both are zero the result is "0 min".
        /// </summary>
        public static string TimeString(int hours, int minutes)
        {
            if (hours == 0 && minutes == 0)
                return "0 min";

            string hourWord = (hours == 1) ? "hr" : "hrs";
            string minuteWord = "min";

            StringBuilder builder = new StringBuilder();

            string hourString = (hours > 0) ? string.Format("{0} {1}", hours, hourWord) : null;
            string minuteString = (minutes > 0) ? string.Format("{0} {1}", minutes, minuteWord) : null;

            if (hourString != null)
                builder.Append(hourString);

            if (minuteString != null)
                builder.Append((hourString != null) ? string.Format(" {0}", minuteString) : minuteString);

            return builder.ToString();
        }

        /// <summary>
        /// Reads free text into minutes word by word. A number followed by an hour word adds
        /// number×60; a number followed by a minute word adds the number and ends the scan. For
        /// example, "1h30m" becomes "1 h 30 m", giving 60 + 30 = 90. A number with no unit word
        /// after it is ignored, so "45" returns 0.
        /// </summary>
        public static double MinutesFromTimeString(string timeStr)
        {
            if (string.IsNullOrWhiteSpace(timeStr))
                return 0;

            timeStr = Regex.Replace(timeStr, @"(?<=\d)(?=[a-zA-Z])|(?<=[a-zA-Z])(?=\d)", " "); //Ensures numbers are separated from letters

            // A point between two digits is a decimal point and stays in its number.
            string[] words = Regex.Split(timeStr, @"[ ,]|(?<!\d)\.|\.(?!\d)").Where(w => w.Length > 0).ToArray();

            if (words.Count() > 0)
            {
                double totalMinutes = 0;
                double tempValue = 0;
                string tempType = null;

                foreach (string word in words)
                {
                    if (HourWords.Contains(word))
                    {
                        // The value is reset after use, so an hour word only counts when it
                        // directly follows a number.
                        if (tempType == "value" && tempValue > 0)
                            totalMinutes += tempValue * 60;

                        tempType = "hours";
                        tempValue = 0;
                    }
                    else if (MinuteWords.Contains(word))
                    {
                        if (tempType == "value" && tempValue > 0)
                            totalMinutes += tempValue;

                        // Scanning stops at the first minute word, so "30 min 1 hr" gives 30.
                        break;                        
                    }
                    else if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out tempValue))
                    {
                        tempType = "value";
                    }
                    else
                    {
                        // Any other word separates a number from a later unit, so "2 big hours"
                        // adds nothing.
                        tempType = null;
                    }                    
                }

                return totalMinutes;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Matches leading digits and points, so "4-6 servings" gives 4 and "2.5 people" gives 2.5.
        /// Text that does not start with a digit or point gives 0.
        /// </summary>
        private static Regex ServingsRegex = new Regex(@"^[\d\.]+");

        public static double ServingsFromString(string servingsStr)
        {
            if (string.IsNullOrWhiteSpace(servingsStr))
                return 0;

            Match match = ServingsRegex.Match(servingsStr.Trim());

            if (match.Success)
                return double.Parse(match.Groups[0].Value);
            else
                return 0;
        }

        /// <summary>
        /// Maps easy, medium and hard to 1, 2 and 3, ignoring case and surrounding spaces; anything
        /// else, including blank input, gives 0.
        /// </summary>
        public static uint DifficultyUintFromString(string difficultyStr)
        {
            if (string.IsNullOrWhiteSpace(difficultyStr))
                return 0;

            switch (difficultyStr.Trim().ToLower())
            {
                case "easy": return 1;
                case "medium": return 2;
                case "hard": return 3;
                default: return 0;
            }
        }

        public static string SHA256(string data)
        {
            SHA256Managed sha = new SHA256Managed();

            byte[] plainTextBytes = Encoding.UTF8.GetBytes(data);
            byte[] hashBytes = sha.ComputeHash(plainTextBytes);

            // BitConverter gives text like "AB-CD-…", so the dashes are removed and the case
            // lowered, leaving 64 lowercase hex characters.
            return BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLower();
        }

        /// <summary>
        /// Adds a comparison mode to Contains, so "Salt".Contains("SAL",
        /// StringComparison.OrdinalIgnoreCase) is true. A null or empty source gives false.
        /// </summary>
        public static bool Contains(this String source, String cont, StringComparison compare)
        {
            if (string.IsNullOrEmpty(source))
                return false;

            return source.IndexOf(cont, compare) >= 0;
        }

        public static string CleanControlChars(this string source)
        {
            if (string.IsNullOrEmpty(source))
                return source;

            // Character-class subtraction removes every Unicode control character except tab,
            // newline and carriage return.
            var regex = new Regex(@"[\p{Cc}-[\t\n\r]]");
            return regex.Replace(source, "");
        }

        public static string TrimAndCollapse(this string source)
        {
            if (string.IsNullOrEmpty(source))
                return source;

            // Each run of whitespace, including tabs and newlines, becomes one space before the
            // ends are trimmed, so "  a\n\n b " gives "a b".
            var regex = new Regex(@"\s+");
            return regex.Replace(source, " ").Trim();
        }

        public static string CleanAndCollapse(this string source)
        {
            return source.CleanControlChars().TrimAndCollapse();
        }
    }
}
