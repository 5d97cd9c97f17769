using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Paprika.Ingredients;
using Xunit;

namespace Paprika.Tests
{
    /// <summary>
    /// The grocery list's shared parser and its UnitConverter read every key of parser.json and
    /// conversions.json, and look the converted units up in the units table of ingredients.db.
    /// WPF resources do not load under Mono, so the files are read from the repository. The
    /// parser's token scanner hands back the tokens it skips.
    /// </summary>
    public class IngredientDataTests
    {
        [Fact]
        public void DataFilesHoldEveryKeyAndEveryConvertedUnitIsAUnitsRow()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "src", "Resources", "Ingredients")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            dir = Path.Combine(dir, "src", "Resources", "Ingredients");

            var parser = JObject.Parse(File.ReadAllText(Path.Combine(dir, "parser.json")));
            foreach (var key in new[] { "adjectives", "colors", "conjunctions", "fractions", "numerics", "phrases", "preparations", "prepositions", "punctuation", "ranges", "terminators", "sizes", "units" })
            {
                Assert.True(parser[key] is JArray, key);
            }
            foreach (var unit in parser["units"])
            {
                Assert.All(unit is JObject ? unit["variations"] : new JArray(unit), pair => Assert.Equal(2, ((JArray)pair).Count));
            }

            // Rows of units as name -> canonical, from the script ingredients.db is built from.
            var units = Regex.Matches(File.ReadAllText(Path.Combine(dir, "ingredients.sql")), @"INSERT INTO units \(canonical, name, pluralized\) VALUES \('([^']*)', '([^']*)', '([^']*)'\);")
                .Cast<Match>().ToDictionary(m => m.Groups[2].Value, m => m.Groups[1].Value);
            var conversions = JObject.Parse(File.ReadAllText(Path.Combine(dir, "conversions.json")));
            var names = conversions["convertible"].SelectMany(group => group).ToList();
            foreach (var threshold in conversions["thresholds"])
            {
                Assert.Equal(JTokenType.Integer, threshold["quantity"].Type);
                names.Add(threshold["unit"]);
                names.Add(threshold["convert_to"]);
            }
            foreach (var conversion in conversions["conversions"])
            {
                names.Add(conversion["unit"]);
                foreach (var ratio in (JArray)conversion["ratios"])
                {
                    Assert.Equal(JTokenType.Integer, ratio["value"].Type);
                    Assert.Contains((string)ratio["operation"], new[] { "*", "/" });
                    names.Add(ratio["to_unit"]);
                }
            }

            // Each name is a canonical value and the name of a row: FetchUnit finds convert_to.
            Assert.All(names, name => Assert.Equal((string)name, units.TryGetValue((string)name, out string canonical) ? canonical : null));
        }

        [Fact]
        public void ScannerSkipReturnsTheSkippedTokens()
        {
            var scanner = new TokenScanner(new[] { "1", "/", "2", "cups" }.Select(v => new IngredientToken { value = v }).ToList());

            Assert.Equal(new[] { "1", "/" }, scanner.Skip(2).Select(t => t.value));
            Assert.Equal("2", scanner.ValueAt(0));
        }
    }
}
