/*
 * Scales ingredient quantities and serving counts by a Fraction, and parses user-entered scale
 * factors. ScaleIngredients finds each line's leading quantity and optional range end with
 * ingredientRegex and passes each span to ScaleQuantity. ScaleQuantity turns the number text into
 * a Fraction, multiplies it and formats the result as a mixed number through IngredientParser.
 * ScaleServings does the same for whole-number servings, and FractionFromString turns text such as
 * "2 1/2", "1.5" or "50%" into the factor the other methods take. A null factor, or one equal to
 * 1, leaves input unchanged.
 */
using Fractions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace Paprika.Ingredients
{
    public class RecipeScaler
    {
        /// <summary>
        /// Captures, in order: leading digits or decimal (1), numerator and denominator after
        /// optional spaces or dashes (2, 3), a denominator directly after the leading number (4),
        /// or a fraction glyph (5). Every part is optional, so the match always succeeds, possibly
        /// with nothing captured.
        /// </summary>
        private static Regex quantityRegex = new Regex("^([\\d\\.]+)?(?:[\\s-–]*(\\d+)/(\\d+)|/(\\d+)|[\\s-–]*([½¼¾⅓⅔⅛]))?");
        /// <summary>
        /// Group 1 is the quantity at the start of a line, and group 2 is the optional upper end of
        /// a range joined by "to", "-" or "–", as in "1 to 2 cups".
        /// </summary>
        private static Regex ingredientRegex = new Regex("^((?:\\d+(?!\\.))?(?:[\\s-–]*\\d+/\\d+|[\\d\\.]+|[\\s-–]*[½¼¾⅓⅔⅛]))(?: *(?:to|-|–) *((?:\\d+(?!\\.))?(?:[\\s-–]*\\d+/\\d+|[\\d\\.]+|[\\s-–]*[½¼¾⅓⅔⅛]))?)?");
        /// <summary>
        /// Matches whole-number servings with an optional upper bound, such as "4-6".
        /// </summary>
        private static Regex servingsRegex = new Regex("^(\\d+)(?: *(?:to|-|–) *(\\d+)?)?");
        /// <summary>
        /// The pattern is unanchored, so it only rejects text containing no digit, dot, slash or
        /// whitespace; the parsing below does the real validation.
        /// </summary>
        private static Regex scaleRegex = new Regex("[\\d\\./\\s]+%?");

        /// <summary>
        /// Returns only the formatted scaled number, not any text after it, so callers pass just
        /// the quantity span. Text with no leading quantity is returned as given.
        /// </summary>
        public static string ScaleQuantity(string ingredient, Fraction? fraction)
        {
            if (ingredient == null || !fraction.HasValue || fraction.Value.IsEquivalentTo(Fraction.One))
            {
                return ingredient;
            }

            Match m = quantityRegex.Match(ingredient);
            var leadingString = m.Groups[1].Success ? m.Groups[1].Value : null;
            var numeratorString = m.Groups[2].Success ? m.Groups[2].Value : null;
            var denominatorString = m.Groups[3].Success ? m.Groups[3].Value : null;
            var slashDenominatorString = m.Groups[4].Success ? m.Groups[4].Value : null;
            var glyphString = m.Groups[5].Success ? m.Groups[5].Value : null;

            // No quantity?
            if (leadingString == null &&
                numeratorString == null &&
                denominatorString == null &&
                slashDenominatorString == null &&
                glyphString == null)
            {
                return ingredient;
            }

            Fraction? quantity = null;

            // Calculate the quantity
            if (leadingString != null)
            {
                // Examples: "3 1/2" gives 7/2 from groups 1–3, "1/2" gives 1/2 from groups 1 and
                // 4, "2½" gives 5/2 from groups 1 and 5, "1.25" goes through decimal parsing, and
                // "3" stays 3.
                if (numeratorString != null && denominatorString != null)
                {
                    var whole = int.Parse(leadingString);
                    var numerator = int.Parse(numeratorString);
                    var denominator = int.Parse(denominatorString);
                    quantity = new Fraction(whole * denominator + numerator, denominator); // 3 1/2 -> combine the ints
                }
                else if (slashDenominatorString != null)
                {
                    var numerator = int.Parse(leadingString);
                    var denominator = int.Parse(slashDenominatorString);
                    quantity = new Fraction(numerator, denominator); // 1/2
                }
                else if (glyphString != null)
                {
                    Fraction glyphFraction = IngredientParser.SharedParser.ConvertFraction(glyphString).Value;
                    var whole = int.Parse(leadingString);
                    var denominator = glyphFraction.Denominator;
                    var numerator = glyphFraction.Numerator;
                    quantity = new Fraction(whole * denominator + numerator, denominator); // 3+½
                }
                else if (leadingString.Contains(".")) // test for decimal string
                {
                    try
                    {
                        // Invariant culture makes the dot the decimal separator in every locale. A
                        // string such as "1.2.3" fails to parse, which leaves quantity null and
                        // returns the input unchanged.
                        var decimalValue = decimal.Parse(leadingString, CultureInfo.InvariantCulture);
                        quantity = new Fraction(decimalValue); // 1.25
                    }
                    catch
                    {
                        quantity = null;
                    }
                }
                else
                {
                    quantity = new Fraction(int.Parse(leadingString)); // just an integer           
                }
            }
            else if (numeratorString != null && denominatorString != null)
            {
                quantity = new Fraction(int.Parse(numeratorString), int.Parse(denominatorString)); // - 1/2
            }
            else if (glyphString != null)
            {
                quantity = IngredientParser.SharedParser.ConvertFraction(glyphString); // just a fraction
            }

            // If could not gain a quantity then bail
            if (!quantity.HasValue)
            {
                return ingredient;
            }

            // For example, "1 1/2" scaled by 2/3 is 3/2 × 2/3 = 1, which MixedNumber then formats.
            return IngredientParser.MixedNumber(quantity.Value.Multiply(fraction.Value));
        }

        /// <summary>
        /// Works line by line and rejoins the lines with "\n"; lines without a leading quantity
        /// pass through unchanged.
        /// </summary>
        public static string ScaleIngredients(string ingredients, Fraction? fraction)
        {
            if (ingredients == null || !fraction.HasValue || fraction.Value.IsEquivalentTo(Fraction.One))
            {
                return ingredients;
            }

            var scaledLines = new List<string>();
            foreach (string ingredientsLine in Paprika.Data.Recipe.SplitIngredients(ingredients, true))
            {
                // should only be one match
                Match m = ingredientRegex.Match(ingredientsLine);

                int index1 = m.Groups[1].Success ? m.Groups[1].Index : -1;
                int length1 = m.Groups[1].Success ? m.Groups[1].Length : -1;
                int index2 = m.Groups[2].Success ? m.Groups[2].Index : -1;
                int length2 = m.Groups[2].Success ? m.Groups[2].Length : -1;

                var builder = new StringBuilder(ingredientsLine);

                // The range end is replaced before the start quantity because it lies later in the
                // line. That keeps index1 pointing at the original text even when the replacement
                // changes length, so "1 - 2 cups" scaled by 2 becomes "2 - 4 cups".
                if (index2 >= 0 && length2 >= 0)
                {
                    var range = ingredientsLine.Substring(index2, length2);
                    var newRange = ScaleQuantity(range, fraction.Value);
                    builder.Replace(range, newRange, index2, length2);
                }

                if (index1 >= 0 && length1 > 0)
                {
                    var quantity = ingredientsLine.Substring(index1, length1);
                    var scaledQuantity = ScaleQuantity(quantity, fraction.Value);
                    builder.Replace(quantity, scaledQuantity, index1, length1);
                }

                scaledLines.Add(builder.ToString());
            }
            return string.Join("\n", scaledLines);
        }

        /// <summary>
        /// A value of "0" is left alone. Otherwise " (Scaled)" is appended whenever scaling runs,
        /// even if no number matched, so "Serves 4" becomes "Serves 4 (Scaled)".
        /// </summary>
        public static string ScaleServings(string servings, Fraction? fraction)
        {
            if (servings == null || !fraction.HasValue || fraction.Value.IsEquivalentTo(Fraction.One) ||
                servings.Trim().Equals("0"))
            {
                return servings;
            }

            Match m = servingsRegex.Match(servings);
            int index1 = m.Groups[1].Success ? m.Groups[1].Index : -1;
            int length1 = m.Groups[1].Success ? m.Groups[1].Length : -1;
            int index2 = m.Groups[2].Success ? m.Groups[2].Index : -1;
            int length2 = m.Groups[2].Success ? m.Groups[2].Length : -1;

            var builder = new StringBuilder(servings);
            // As in ScaleIngredients, the upper bound is replaced first to keep index1 valid;
            // "4-6" scaled by 1/2 gives "2-3 (Scaled)".
            if (index2 >= 0 && length2 >= 0)
            {
                var range = servings.Substring(index2, length2);
                Fraction from = new Fraction(int.Parse(range));
                Fraction to = from.Multiply(fraction.Value);
                builder.Replace(range, IngredientParser.MixedNumber(to), index2, length2);
            }

            if (index1 >= 0 && length1 >= 0)
            {
                var serving = servings.Substring(index1, length1);
                Fraction from = new Fraction(int.Parse(serving));
                Fraction to = from.Multiply(fraction.Value);
                builder.Replace(serving, IngredientParser.MixedNumber(to), index1, length1);
            }

            return string.Format("{0} ({1})", builder.ToString(), "Scaled");
        }

        /// <summary>
        /// Parses a user-typed scale factor: "2 1/2" gives 5/2, "3/4" gives 3/4, "50%" gives 1/2
        /// and "1.5" gives 3/2. Decimals and percentages are rounded to three places first. Empty,
        /// whitespace-only, zero-denominator or otherwise unparseable text yields null.
        /// </summary>
        public static Fraction? FractionFromString(string number)
        {
            if (string.IsNullOrEmpty(number))
            {
                return null;
            }

            number = number.Trim();
            if (number.Length == 0)
            {
                return null;
            }

            if (!scaleRegex.IsMatch(number))
            {
                return null;
            }

            if (number.Contains("/"))
            {
                var parts = Regex.Split(number, @"\s+");

                // Slash-containing text that splits on whitespace into more than two parts, such
                // as "1 1/2 3", falls through to the final null.
                if (parts.Length == 2) // 2 1/2
                {
                    var intParts = parts[1].Split('/');

                    if (intParts.Length != 2)
                    {
                        return null;
                    }

                    int whole, numerator, denominator;
                    if (!int.TryParse(parts[0], out whole) || !int.TryParse(intParts[0], out numerator) || !int.TryParse(intParts[1], out denominator) || denominator == 0)
                    {
                        return null;
                    }

                    return new Fraction(new BigInteger(whole * denominator + numerator), new BigInteger(denominator)); // 3 1/2 -> combine the ints     
                }
                else if (parts.Length == 1) // just 1/2 or 1/33, 3/1/3
                {
                    // "3/1/3" splits into three pieces and is rejected just below.
                    var intParts = parts[0].Split('/');

                    if (intParts.Length != 2)
                    {
                        return null;
                    }

                    int numerator, denominator;
                    if (!int.TryParse(intParts[0], out numerator) || !int.TryParse(intParts[1], out denominator) || denominator == 0)
                    {
                        return null;
                    }

                    return new Fraction(numerator, denominator);
                }
            }
            else
            {
                if (number.Contains("%")) // 50%
                {
                    decimal percent;
                    if (!decimal.TryParse(number.Replace("%", ""), out percent))
                    {
                        return null;
                    }

                    // "12.5%" gives 0.125, while "33.3333%" is rounded to 0.333.
                    return new Fraction(Math.Round(percent / 100, 3));
                }
                else
                {
                    try
                    {
                        var decimalValue = decimal.Parse(number);
                        return new Fraction(Math.Round(decimalValue, 3));
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            return null;
        }
    }
}
