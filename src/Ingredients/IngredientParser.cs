/*
 * Turns free-text ingredient lines into typed tokens and uses them in three ways: to guess a store
 * aisle and a canonical ingredient name, to merge two lines for the same ingredient into one line
 * with a summed quantity, and to print fractions. Word lists come from a bundled JSON resource
 * when the parser is built, and the ingredient and unit tables are loaded into the local cache of
 * an IngredientContext, which every later lookup reads in memory. TokenizeString splits text by
 * character class, and GenerateToken then classifies each piece against the word lists. GetAisle
 * and ExtractIngredientInformation walk those tokens with a TokenScanner.
 * ConsolidateGroceryListItems feeds pairs of names to ConsolidateItems, then marks each resulting
 * group with a separate pantry query.
 */
using Fractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Paprika.Data;
using Paprika.Properties;
using Paprika.Utils;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
namespace Paprika.Ingredients
{
    /// <summary>
    /// The constructor is private, so instances come only from SharedParser. Building one reads the
    /// JSON resource and loads two whole tables, so it is not cheap.
    /// </summary>
    public class IngredientParser
    {
        /// <summary>
        /// Single-character fraction glyphs. TokenizeString gives a character in this list its own
        /// Fraction class, and ExtractIngredientInformation uses the list to tell glyphs apart from
        /// digit strings.
        /// </summary>
        private List<string> fractions;
        /// <summary>
        /// Characters tokenized as punctuation. Each one becomes a separate token even when several
        /// are adjacent.
        /// </summary>
        private List<string> punctuation;
        /// <summary>
        /// Checked for both punctuation and letter tokens, so a symbol in this list also becomes a
        /// Conjunction token.
        /// </summary>
        private List<string> conjunctions;
        /// <summary>
        /// Together with adjectives, phrases and terminators, this list feeds multiWordEntries, so
        /// its entries may contain spaces.
        /// </summary>
        private List<string> preparations;
        private List<string> adjectives;
        private List<string> sizes;
        /// <summary>
        /// Words that join two quantities into a range, alongside a hyphen between two numbers.
        /// </summary>
        private List<string> ranges;
        /// <summary>
        /// Words tokenized as Numeric. ConvertNumeric only gives values for the words in its own
        /// hard-coded lists, so other entries here yield no quantity.
        /// </summary>
        private List<string> numerics;
        private List<string> colors;
        private List<string> prepositions;
        /// <summary>
        /// In GetAisle, a phrase match ends the scan and becomes the first candidate ingredient
        /// name.
        /// </summary>
        private List<string> phrases;
        /// <summary>
        /// Words that end scanning, but only once some ingredient word has already been collected.
        /// </summary>
        private List<string> terminators;
        /// <summary>
        /// In the tables from here to single, the position in the list gives the value that
        /// ConvertNumeric returns.
        /// </summary>
        private List<string> digits;
        private List<string> doubleDigits;
        private List<string> half;
        private List<string> quarter;
        private List<string> single;
        /// <summary>
        /// Maps the first word of each multi-word entry to the remaining words of every entry
        /// starting with it. For example, an entry "x y z" is stored under "x" as ["y", "z"].
        /// </summary>
        private Dictionary<string, List<List<string>>> multiWordEntries;
        /// <summary>
        /// Flat list of unit spellings, singular and plural, built from the "units" section of the
        /// resource.
        /// </summary>
        private List<string> units;
        private List<string> aisles;
        private UnitConverter _converter;
        /// <summary>
        /// Lives as long as the parser. Lookups read only its Local collections, which hold what
        /// the constructor loaded.
        /// </summary>
        private IngredientContext _ingredientContext;

        /// <summary>
        /// Each thread gets its own field, starting out null, so every thread builds and keeps a
        /// separate parser on its first access.
        /// </summary>
        [ThreadStatic]
        private static IngredientParser _sharedParser;

        /// <summary>
        /// Returns the list itself, so a caller that changes it changes it for every later user of
        /// this instance.
        /// </summary>
        public List<string> Aisles
        {
            get
            {
                return aisles;
            }
        }

        /// <summary>
        /// Creates the parser lazily. No locking is needed because the backing field is per thread.
        /// </summary>
        public static IngredientParser SharedParser
        {
            get
            {
                if (_sharedParser == null)
                {
                    _sharedParser = new IngredientParser();
                }

                return _sharedParser;
            }
        }

        /// <summary>
        /// Loads the ingredient and unit tables, then fills every word list from parser.json. The
        /// resource must contain each key read below.
        /// </summary>
        private IngredientParser()
        {
            _converter = new UnitConverter();
            _ingredientContext = new IngredientContext();
            // Load pulls the whole table into the context's Local collection. FetchIngredients and
            // FetchUnit query only that collection, so lookups need no further database round
            // trips.
            _ingredientContext.Ingredients.Load();
            _ingredientContext.Units.Load();

            // Load lists from the bundled resource
            using (StreamReader inputReader = new StreamReader(Application.GetResourceStream(new Uri("pack://application:,,,/Paprika;component/Resources/Ingredients/parser.json")).Stream))
            {
                using (JsonReader reader = new JsonTextReader(inputReader))
                {
                    JObject parser = JObject.Load(reader);
                    adjectives = parser["adjectives"].ToObject<List<string>>();
                    colors = parser["colors"].ToObject<List<string>>();
                    conjunctions = parser["conjunctions"].ToObject<List<string>>();
                    fractions = parser["fractions"].ToObject<List<string>>();
                    numerics = parser["numerics"].ToObject<List<string>>();
                    phrases = parser["phrases"].ToObject<List<string>>();
                    preparations = parser["preparations"].ToObject<List<string>>();
                    prepositions = parser["prepositions"].ToObject<List<string>>();
                    punctuation = parser["punctuation"].ToObject<List<string>>();
                    ranges = parser["ranges"].ToObject<List<string>>();
                    terminators = parser["terminators"].ToObject<List<string>>();
                    sizes = parser["sizes"].ToObject<List<string>>();

                    // Only adjectives, phrases, preparations and terminators are indexed.
                    // Single-word entries are skipped because a plain list lookup already finds
                    // them.
                    multiWordEntries = new Dictionary<string, List<List<string>>>();
                    List<List<string>> multiWordLists = new List<List<string>>();
                    multiWordLists.Add(adjectives);
                    multiWordLists.Add(phrases);
                    multiWordLists.Add(preparations);
                    multiWordLists.Add(terminators);
                    foreach (var words in multiWordLists)
                    {
                        foreach (var phrase in words)
                        {
                            string[] parts = phrase.Split(' ');
                            if (parts.Length > 1)
                            {
                                string firstWord = parts[0];
                                // A null result means no entry yet starts with this word, so a new
                                // bucket is created for it.
                                List<List<string>> list = DictionaryUtil.GetValueOrDefault(multiWordEntries, firstWord);
                                if (list == null)
                                {
                                    list = new List<List<string>>();
                                    multiWordEntries[firstWord] = list;
                                }

                                List<string> additionalWords = new List<string>();
                                for (int i = 1; i < parts.Length; i++)
                                {
                                    additionalWords.Add(parts[i]);
                                }

                                list.Add(additionalWords);
                            }
                        }
                    }

                    // A unit entry is either an object whose "variations" holds [name, plural]
                    // pairs, or a single [name, plural] array. The plural is added only when it
                    // differs from the name, so a pair like ["x", "x"] adds one entry.
                    units = new List<string>();
                    foreach (JToken unitEntry in parser["units"].ToObject<List<JToken>>())
                    {
                        if (unitEntry is JObject)
                        {
                            var variations = unitEntry["variations"].ToObject<List<List<string>>>();
                            foreach (var variation in variations)
                            {
                                string name = variation[0];
                                string pluralized = variation[1];
                                units.Add(name);
                                if (!name.Equals(pluralized))
                                {
                                    units.Add(pluralized);
                                }
                            }
                        }
                        else if (unitEntry is JArray)
                        {
                            string name = (string)((JArray)unitEntry)[0];
                            string pluralized = (string)((JArray)unitEntry)[1];
                            units.Add(name);
                            if (!name.Equals(pluralized))
                            {
                                units.Add(pluralized);
                            }
                        }
                    }

                    // For example, "three" sits at index 2 of digits and gives 3, and "twelve"
                    // sits at index 1 of doubleDigits and gives 1 + 1 + 10 = 12.
                    digits = new List<string> { "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };
                    doubleDigits = new List<string> { "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
                    half = new List<string> { "half", "halves", "one-half" };
                    quarter = new List<string> { "quarter", "one-quarter", "quarters" };
                    single = new List<string> { "a", "an", "single" };

                    // Fixed aisle names. GetAisle returns either one of its hard-coded hints,
                    // "Miscellaneous", or the Aisle stored on an ingredient record.
                    aisles = new List<string> {
                        "Baby Products",
                        "Bakery",
                        "Baking Goods",
                        "Breads and Cereals",
                        "Beverages",
                        "Beer, Wine and Spirits",
                        "Canned and Jar Goods",
                        "Cleaning Supplies",
                        "Dairy",
                        "Deli",
                        "Frozen Foods",
                        "Health and Beauty",
                        "Home and Garden",
                        "International Cuisine",
                        "Meat",
                        "Miscellaneous",
                        "Oils and Dressings",
                        "Pasta, Rice and Beans",
                        "Pet Products",
                        "Produce",
                        "Sauces and Condiments",
                        "Spices and Seasonings",
                        "Seafood",
                        "Snacks",
                    };
                }
            }
        }

        /// <summary>
        /// Matches the exact Name or Pluralized of cached records with ordinal string equality.
        /// Tokens are lowercased, so only records stored in lower case match them. A null or empty
        /// name gives an empty list.
        /// </summary>
        private List<Ingredient> FetchIngredients(string name)
        {
            List<Ingredient> ingredients = new List<Ingredient>();
            if (String.IsNullOrEmpty(name))
            {
                return ingredients;
            }

            return _ingredientContext.Ingredients.Local
                .Where(i => i.Name == name || i.Pluralized == name).ToList();
        }

        /// <summary>
        /// Returns the first cached unit whose Name or Pluralized equals the text, or null for no
        /// match or for null or empty input.
        /// </summary>
        private Unit FetchUnit(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return null;
            }

            return _ingredientContext.Units.Local.Where(u => u.Name == name || u.Pluralized == name).FirstOrDefault();
        }

        /// <summary>
        /// Opens a short-lived PaprikaContext for each call and lowercases the argument before
        /// comparing. Returns the first match or null.
        /// </summary>
        private PantryItem FindPantryItemByIngredient(string ingredient)
        {
            using (PaprikaContext context = new PaprikaContext())
            {
                return context.PantryItems.Where(i => i.Ingredient == ingredient.ToLower()).FirstOrDefault();
            }
        }

        /// <summary>
        /// Walks the characters, gives each one a CharType, and flushes the collected text as a
        /// token whenever the class changes. Spaces only separate tokens. For example, "1-2 cups"
        /// becomes "1", "-", "2" and "cups", while "12cups" also splits into "12" and "cups". A
        /// hyphen after letters stays inside the word, so "one-half" remains one token that the
        /// half list can match.
        /// </summary>
        private List<IngredientToken> TokenizeString(string name)
        {
            List<IngredientToken> allTokens = new List<IngredientToken>();
            StringBuilder currentToken = new StringBuilder();
            CharType currentType = CharType.None;
            CharType nextType = CharType.None;
            for (int i = 0; i < name.Length; i++)
            {
                char currentChar = name[i];
                string currentCharString = currentChar.ToString();
                if (Char.IsDigit(currentChar))
                {
                    nextType = CharType.Digit;
                }
                else if (fractions.Contains(currentCharString))
                {
                    nextType = CharType.Fraction;
                }
                else if (Char.IsLetter(currentChar))
                {
                    nextType = CharType.Letter;
                }
                else if (Char.IsWhiteSpace(currentChar))
                {
                    nextType = CharType.Space;
                }
                else if (punctuation.Contains(currentCharString))
                {
                    nextType = CharType.Punctuation;
                    // The general flush below fires only when the class changes, so this branch is
                    // what splits adjacent punctuation such as "((" into two tokens.
                    if (currentType != CharType.None && currentType == CharType.Punctuation)
                    {
                        allTokens.Add(GenerateToken(currentToken.ToString(), nextType));
                        currentToken = new StringBuilder();
                    }
                }
                else if (currentChar.Equals('-') || currentChar.Equals('–'))
                {
                    nextType = CharType.Hyphen;
                }
                else
                {
                    nextType = CharType.Unknown;
                }

                if (nextType == CharType.Hyphen)
                {
                    // A hyphen ends a pending number at once, so the number and the hyphen become
                    // separate tokens. After any other class, the hyphen is simply appended to the
                    // current text.
                    if (currentType == CharType.Digit || currentType == CharType.Fraction)
                    {
                        allTokens.Add(GenerateToken(currentToken.ToString(), currentType));
                        currentToken = new StringBuilder();
                    }
                }
                else
                {
                    // There is nothing pending to flush at the start or after a space, and hyphen
                    // text is handled by the check just below.
                    if (currentType == CharType.None || currentType == CharType.Space || currentType == CharType.Hyphen)
                    {
                        // Nothing to flush here
                    }
                    else if (currentType != nextType)
                    {
                        allTokens.Add(GenerateToken(currentToken.ToString(), currentType));
                        currentToken = new StringBuilder();
                    }

                    // Post-process hyphens
                    if (currentToken.ToString().Equals("-") || currentToken.ToString().Equals("–"))
                    {
                        allTokens.Add(GenerateToken(currentToken.ToString(), currentType));
                        currentToken = new StringBuilder();
                    }
                }

                // Spaces never enter token text, so whitespace only marks boundaries.
                if (nextType != CharType.Space)
                {
                    currentToken.Append(currentChar);
                }

                currentType = nextType;
            }

            // Append last token
            allTokens.Add(GenerateToken(currentToken.ToString(), currentType));
            // The final flush above always adds one more token. It is empty when the text is empty
            // or ends in a space, and GenerateToken leaves its type at the default for Space or
            // None.
            return allTokens;
        }

        /// <summary>
        /// Returns an aisle and, through ingredient, the ingredient name. Parenthesized text,
        /// prepositions and descriptive words are skipped. Runs of Ingredient tokens form candidate
        /// names, split at conjunctions, and a phrase or terminator ends the scan. A hint taken
        /// from specific unit, adjective or ingredient words can override the record's aisle.
        /// Candidates are then looked up in order against the ingredient cache.
        /// </summary>
        public string GetAisle(string name, out string ingredient)
        {
            bool inParentheses = false;
            List<string> matches = new List<string>();
            List<String> buffer = new List<string>();

            TokenScanner scanner = new TokenScanner(TokenizeString(name));
            while (scanner.HasTokens())
            {
                IngredientToken token = scanner.Next();
                TokenType type = token.type;
                string value = token.value;

                // Nesting is not counted: the first ")" ends skipping. The ")" token itself then
                // falls through, but as plain punctuation it changes nothing.
                if (type == TokenType.Punctuation)
                {
                    if (value.Equals("("))
                    {
                        inParentheses = true;
                    }

                    if (value.Equals(")"))
                    {
                        inParentheses = false;
                    }
                }

                if (inParentheses)
                {
                    continue;
                }

                // When MatchSuffix accepts the remaining words of an entry, Skip consumes them and
                // value becomes the whole phrase, so the list checks below see the joined text.
                // The token keeps the type of its first word.
                var multiWords = DictionaryUtil.GetValueOrDefault(multiWordEntries, value);
                if (multiWords != null)
                {
                    foreach (var multiWord in multiWords)
                    {
                        if (scanner.MatchSuffix(multiWord))
                        {
                            scanner.Skip(multiWord.Count);
                            value = string.Format("{0} {1}", value, string.Join(" ", multiWord));
                        }
                    }
                }


                // The phrase is added before any buffered words, which are appended after the
                // loop, so the lookup below tries it first.
                if (phrases.Contains(value))
                {
                    matches.Add(value);
                    break;
                }

                // A preposition is dropped without closing the buffer, so ingredient words on both
                // sides of it join into one candidate.
                if (type == TokenType.Preposition)
                {
                    continue;
                }

                // A terminator before anything has been collected does not stop the scan. It falls
                // through and is handled by its token type.
                if (terminators.Contains(value) && (buffer.Count > 0 || matches.Count > 0))
                {
                    break;
                }

                // Descriptive words are dropped whatever their token type, including multi-word
                // values merged above.
                if (adjectives.Contains(value) || preparations.Contains(value) || sizes.Contains(value))
                {
                    continue;
                }

                // Only Ingredient tokens build names. Numbers, units, colors and other punctuation
                // pass through without effect.
                if (type == TokenType.Ingredient)
                {
                    buffer.Add(value);
                }
                else if (type == TokenType.Conjunction)
                {
                    // A conjunction closes the current run as one candidate. With an empty buffer
                    // it adds nothing, so repeated conjunctions create no blank entries.
                    if (buffer.Count > 0)
                    {
                        matches.Add(string.Join(" ", buffer));
                        buffer.Clear();
                    }
                }
            }

            if (buffer.Count > 0)
            {
                matches.Add(string.Join(" ", buffer));
            }

            string aisle = null;

            // Takes the first hint found among the tokens the scanner has handed out: a can unit,
            // a sprig unit, the adjective "frozen", or the ingredient words "pasta" and "deli".
            foreach (var token in scanner.usedTokens)
            {
                if (token.type == TokenType.Unit)
                {
                    if (token.value.Equals("can") || token.value.Equals("cans"))
                    {
                        aisle = "Canned and Jar Goods";
                    } else if (token.value.Equals("sprig"))
                    {
                        aisle = "Produce";
                    }
                } else if (token.type == TokenType.Adjective)
                {
                    if (token.value.Equals("frozen"))
                    {
                        aisle = "Frozen Foods";
                    }
                } else if (token.type == TokenType.Ingredient)
                {
                    if (token.value.Equals("pasta"))
                    {
                        aisle = "Pasta, Rice and Beans";
                    } else if (token.value.Equals("deli"))
                    {
                        aisle = "Deli";
                    }
                }

                if (aisle != null)
                {
                    break;
                }
            }

            // Each candidate is looked up in order, and the first one with any record wins. If
            // none match, results ends up as an empty list.
            string ret = null;
            List<Ingredient> results = new List<Ingredient>();
            foreach (var item in matches)
            {
                results = FetchIngredients(item);
                if (results.Count > 0)
                {
                    break;
                }
            }

            // With no record, the name is the first raw candidate, or null when there is none. The
            // aisle becomes "Miscellaneous" even if a hint matched above.
            if (results.Count == 0)
            {
                if (matches.Count > 0)
                {
                    ret = matches[0];
                }

                aisle = "Miscellaneous";
            }
            else
            {
                // The record's Name is used even when the match came through Pluralized. A hint
                // aisle takes priority over the record's own aisle.
                Ingredient item = results[0];
                ret = item.Name;
                if (aisle == null)
                {
                    aisle = item.Aisle;
                }
            }

            ingredient = ret;
            return aisle;
        }

        /// <summary>
        /// Lowercases the text and picks a TokenType from its character class. Letter words are
        /// checked against the lists in a fixed order: units, preparations, adjectives, sizes,
        /// prepositions, conjunctions, ranges, numerics, colors. A word in two lists takes the
        /// earlier type. Digits and fraction glyphs both become Number. Unknown, Space and None
        /// leave the type at its default.
        /// </summary>
        private IngredientToken GenerateToken(string word, CharType type)
        {
            string lowercased = word.ToLower();
            IngredientToken currentToken = new IngredientToken();
            currentToken.value = lowercased;
            if (type == CharType.Digit || type == CharType.Fraction)
            {
                currentToken.type = TokenType.Number;
            }
            else if (type == CharType.Punctuation)
            {
                // "." becomes Period, which is what the decimal patterns look for. "/" and the
                // fraction slash "⁄" become Divider for written fractions.
                if (lowercased.Equals("."))
                {
                    currentToken.type = TokenType.Period;
                }
                else if (lowercased.Equals("/") || lowercased.Equals("⁄"))
                {
                    currentToken.type = TokenType.Divider;
                }
                else if (conjunctions.Contains(lowercased))
                {
                    currentToken.type = TokenType.Conjunction;
                }
                else
                {
                    currentToken.type = TokenType.Punctuation;
                }
            }
            else if (type == CharType.Hyphen)
            {
                currentToken.type = TokenType.Hyphen;
            }
            else if (type == CharType.Letter)
            {
                // A letter word found in no list becomes Ingredient, which is what the scanning
                // methods collect as name words.
                if (units.Contains(lowercased))
                {
                    currentToken.type = TokenType.Unit;
                }
                else if (preparations.Contains(lowercased))
                {
                    currentToken.type = TokenType.Preparation;
                }
                else if (adjectives.Contains(lowercased))
                {
                    currentToken.type = TokenType.Adjective;
                }
                else if (sizes.Contains(lowercased))
                {
                    currentToken.type = TokenType.Size;
                }
                else if (prepositions.Contains(lowercased))
                {
                    currentToken.type = TokenType.Preposition;
                }
                else if (conjunctions.Contains(lowercased))
                {
                    currentToken.type = TokenType.Conjunction;
                }
                else if (ranges.Contains(lowercased))
                {
                    currentToken.type = TokenType.Range;
                }
                else if (numerics.Contains(lowercased))
                {
                    currentToken.type = TokenType.Numeric;
                }
                else if (colors.Contains(lowercased))
                {
                    currentToken.type = TokenType.Color;
                }
                else
                {
                    currentToken.type = TokenType.Ingredient;
                }
            }

            return currentToken;
        }

        /// <summary>
        /// Returns six fields: quantity, range word, upper range quantity, color, unit and size,
        /// each null when absent. Offsets below are relative to the token just returned by Next: 0
        /// is the token after it and -2 the one before it. For example, "1-2 cups" yields quantity
        /// 1, range "-", quantityRange 2 and unit "cups", provided "cups" is a listed unit.
        /// </summary>
        private Dictionary<string, object> ExtractIngredientInformation(string name)
        {
            bool inParentheses = false;
            bool inRange = false;
            Fraction? quantity = null;
            string range = null;
            Fraction? quantityRange = null;
            string color = null;
            string unit = null;
            string size = null;

            List<String> possibleMatches = new List<string>();
            List<String> buffer = new List<string>();

            TokenScanner scanner = new TokenScanner(TokenizeString(name));
            while (scanner.HasTokens())
            {
                IngredientToken token = scanner.Next();
                TokenType type = token.type;
                string value = token.value;
                Fraction? tokenValue = null;

                if (type == TokenType.Punctuation)
                {
                    if (value.Equals("("))
                    {
                        inParentheses = true;
                    }

                    if (value.Equals(")"))
                    {
                        inParentheses = false;
                    }
                }

                if (inParentheses)
                {
                    continue;
                }

                var multiWords = DictionaryUtil.GetValueOrDefault(multiWordEntries, value);
                if (multiWords != null)
                {
                    foreach (var multiWord in multiWords)
                    {
                        if (scanner.MatchSuffix(multiWord))
                        {
                            scanner.Skip(multiWord.Count);
                            value = string.Format("{0} {1}", value, string.Join(" ", multiWord));
                        }
                    }
                }

                // Once an ingredient word has been seen, a terminator ends the scan and the rest
                // of the line is ignored.
                if (terminators.Contains(value) && possibleMatches.Count > 0)
                {
                    break;
                }

                // Preparation words carry no quantity, unit, size or color, so they are skipped.
                if (buffer.Contains(value) || preparations.Contains(value))
                {
                    continue;
                }
                else if (sizes.Contains(value))
                {
                    size = value;
                }
                else if (type == TokenType.Number && scanner.TypeAt(0) != TokenType.Number && scanner.TypeAt(0) != TokenType.Period && scanner.TypeAt(0) != TokenType.Divider)
                {
                    if (fractions.Contains(value))
                    {
                        tokenValue = ConvertFraction(value);
                    }
                    else
                    {
                        // Can this number be parsed as a number?
                        int result;
                        bool success = int.TryParse(value, out result);
                        if (success)
                        {
                            tokenValue = new Fraction(result);
                        }
                        else
                        {
                            // Default to zero
                            tokenValue = new Fraction(0);
                        }
                    }
                }
                else if (type == TokenType.Number && scanner.TypeAt(0) == TokenType.Divider && scanner.TypeAt(1) == TokenType.Number)
                {
                    // Numerator and denominator
                    int numerator = int.Parse(value);
                    int denominator = int.Parse(scanner.ValueAt(1));
                    // For "3/4", the value is 3, offset 1 holds 4, and Skip(2) consumes the
                    // divider and the denominator.
                    tokenValue = new Fraction(numerator, denominator);
                    scanner.Skip(2);
                }
                else if (type == TokenType.Number && scanner.TypeAt(0) == TokenType.Number && scanner.TypeAt(1) == TokenType.Divider && scanner.TypeAt(2) == TokenType.Number)
                {
                    // Mixed number
                    int whole = int.Parse(value);
                    int numerator = int.Parse(scanner.ValueAt(0));
                    int denominator = int.Parse(scanner.ValueAt(2));
                    // For "1 1/2", whole is 1, numerator 1 and denominator 2, giving (1 × 2 + 1) /
                    // 2 = 3/2. Skip(3) consumes the remaining three tokens.
                    tokenValue = new Fraction((whole * denominator) + numerator, denominator);
                    scanner.Skip(3);
                }
                else if (type == TokenType.Period && scanner.TypeAt(0) == TokenType.Number)
                {
                    // The invariant culture keeps "." as the decimal separator whatever the user's
                    // locale. For example, ".5" parses to 0.5.
                    decimal converted = decimal.Parse(string.Format(".{0}", scanner.ValueAt(0)), CultureInfo.InvariantCulture);
                    tokenValue = new Fraction(converted);
                    scanner.Skip(1);
                }
                else if (type == TokenType.Number && scanner.TypeAt(0) == TokenType.Period && scanner.TypeAt(1) == TokenType.Number)
                {
                    // Rebuilds a decimal from three tokens. For example, "1", ".", "5" becomes
                    // 1.5, and Skip(2) consumes the period and the fraction digits.
                    decimal converted = decimal.Parse(string.Format("{0}.{1}", value, scanner.ValueAt(1)), CultureInfo.InvariantCulture);
                    tokenValue = new Fraction(converted);
                    scanner.Skip(2);
                }
                else if (type == TokenType.Number && scanner.TypeAt(0) == TokenType.Number && scanner.TypeAt(1) == TokenType.Period
                    && scanner.TypeAt(2) == TokenType.Number && scanner.TypeAt(3) == TokenType.Hyphen && scanner.TypeAt(4) == TokenType.Unit
                    && scanner.TypeAt(5) == TokenType.Unit)
                {
                    // This is apparently a valid format (e.g. like '2 0.5-pound steaks')
                    int converted = int.Parse(value);
                    tokenValue = new Fraction(converted);
                    // Only the leading count is kept as the quantity. Skip(5) passes over the
                    // per-item size tokens, so the final unit token is read next as the unit.
                    scanner.Skip(5);
                }
                else if (type == TokenType.Number && scanner.TypeAt(0) == TokenType.Number && scanner.TypeAt(1) == TokenType.Hyphen
                    && scanner.TypeAt(2) == TokenType.Unit && scanner.TypeAt(3) == TokenType.Unit)
                {
                    // (e.g. like '2 2-pound steaks')
                    int converted = int.Parse(value);
                    tokenValue = new Fraction(converted);
                    // Keeps the leading count. Skip(3) leaves the last unit token to be read next.
                    scanner.Skip(3);
                }
                else if (type == TokenType.Number && scanner.TypeAt(0) == TokenType.Number && scanner.TypeAt(1) == TokenType.Unit
                    && scanner.TypeAt(2) == TokenType.Period && scanner.TypeAt(3) == TokenType.Unit)
                {
                    // (e.g. like '2 6 oz. steaks')
                    int converted = int.Parse(value);
                    tokenValue = new Fraction(converted);
                    // Keeps the leading count. Skip(3) passes over the size number, its unit and
                    // the period, so the token after them is read next as the unit.
                    scanner.Skip(3);
                }
                else if (type == TokenType.Number && scanner.TypeAt(0) == TokenType.Number && !fractions.Contains(value) && fractions.Contains(scanner.ValueAt(0)))
                {
                    // Whole number and fraction glyph (e.g. like '1½' or '1 ½')
                    tokenValue = new Fraction(int.Parse(value)).Add(ConvertFraction(scanner.ValueAt(0)).Value);
                    // For "1½", the tokenizer already separates the digit from the glyph, so this
                    // gives 1 + 1/2 = 3/2 and consumes the glyph.
                    scanner.Skip(1);
                }
                else if (type == TokenType.Color && colors.Contains(value))
                {
                    color = value;
                }
                else if (type == TokenType.Unit)
                {
                    // If the line holds several unit tokens, the last one wins.
                    unit = value;
                }
                else if ((type == TokenType.Range && ranges.Contains(value)) ||
                         (type == TokenType.Hyphen && scanner.TypeAt(-2) == TokenType.Number && scanner.TypeAt(0) == TokenType.Number))
                {
                    // If we're already in a quantity, this might be a range
                    if (quantity.HasValue && !quantityRange.HasValue)
                    {
                        inRange = true;
                        range = value;
                    }
                }
                else if (type == TokenType.Numeric && !quantity.HasValue && !quantityRange.HasValue)
                {
                    // A number word sets a value only before any quantity exists. Words
                    // ConvertNumeric does not know return null, so nothing is recorded.
                    tokenValue = ConvertNumeric(value);
                }
                else if (type == TokenType.Ingredient)
                {
                    // These words are only used to decide whether a terminator may end the scan.
                    possibleMatches.Add(value);
                }

                if (tokenValue.HasValue)
                {
                    // While the range flag is up, each new value replaces quantityRange. Otherwise
                    // a later standalone number replaces the earlier quantity.
                    if (inRange && quantity.HasValue)
                    {
                        quantityRange = tokenValue;
                    }
                    else
                    {
                        quantity = tokenValue;
                    }
                }
            }

            // The Fraction? values are boxed, so an absent quantity is stored as null.
            return new Dictionary<string, object> { { "quantity", quantity }, { "range", range }, { "quantityRange", quantityRange }, { "color", color }, { "unit", unit }, { "size", size } };
        }

        /// <summary>
        /// Tries to merge two texts for the same ingredient. It returns false when they cannot be
        /// merged: mismatched color or size, only one line having a unit or a quantity, units that
        /// are not convertible, or an exception thrown during extraction. On success,
        /// consolidatedName holds the merged text, written in the current line's unit, size and
        /// color.
        /// </summary>
        public bool ConsolidateItems(string currentName, string newName, string ingredient, out string consolidatedName)
        {
            consolidatedName = null;

            Dictionary<string, object> extractedCurrent;
            Dictionary<string, object> extractedNew;
            try
            {
                extractedCurrent = ExtractIngredientInformation(currentName);
                extractedNew = ExtractIngredientInformation(newName);
            }
            catch
            {
                return false;
            }

            string colorCurrent = (string)extractedCurrent["color"];
            string unitCurrent = (string)extractedCurrent["unit"];
            string rangeCurrent = (string)extractedCurrent["range"];
            // Using "as Fraction?" turns a stored null into an empty nullable instead of throwing.
            Fraction? quantityCurrent = extractedCurrent["quantity"] as Fraction?;
            Fraction? quantityRangeCurrent = extractedCurrent["quantityRange"] as Fraction?;
            string sizeCurrent = (string)extractedCurrent["size"];

            string colorNew = (string)extractedNew["color"];
            string unitNew = (string)extractedNew["unit"];
            string rangeNew = (string)extractedNew["range"];
            Fraction? quantityNew = extractedNew["quantity"] as Fraction?;
            Fraction? quantityRangeNew = extractedNew["quantityRange"] as Fraction?;
            string sizeNew = (string)extractedNew["size"];

            // If something has a color, only consolidate if they are the same
            if (colorCurrent != null || colorNew != null)
            {
                if (colorCurrent == null || colorNew == null || !colorCurrent.Equals(colorNew))
                {
                    return false;
                }
            }

            // Same for size
            if (sizeCurrent != null || sizeNew != null)
            {
                if (sizeCurrent == null || sizeNew == null || !sizeCurrent.Equals(sizeNew))
                {
                    return false;
                }
            }

            // If units are different, convert the new unit to the old unit, assuming the units are convertible
            if (unitCurrent != null && unitNew != null)
            {
                if (!unitCurrent.Equals(unitNew))
                {
                    Unit foundCurrent = FetchUnit(unitCurrent);
                    Unit foundNew = FetchUnit(unitNew);

                    if (foundCurrent == null || foundNew == null)
                    {
                        // One of the units can't be found?
                        return false;
                    }

                    if (!foundCurrent.Canonical.Equals(foundNew.Canonical))
                    {
                        // Not equivalent, but maybe convertible?
                        if (!_converter.UnitsAreConvertible(foundCurrent.Canonical, foundNew.Canonical))
                        {
                            // Can't convert these units
                            return false;
                        }

                        // Should the new quantity be converted to the old unit?
                        if (quantityCurrent.HasValue && quantityNew.HasValue)
                        {
                            string convertedUnit;
                            quantityNew = _converter.ConvertUnit(quantityNew.Value, foundNew.Canonical, foundCurrent.Canonical, out convertedUnit);
                            if (quantityRangeNew.HasValue)
                            {
                                quantityRangeNew = _converter.ConvertUnit(quantityRangeNew.Value, foundNew.Canonical, foundCurrent.Canonical, out convertedUnit);
                            }
                        }
                    }
                }
            }
            else if (unitCurrent != null || unitNew != null)
            {
                return false;
            }

            // Merge quantities if they're already there
            Fraction? quantity = null;
            if (quantityCurrent.HasValue || quantityNew.HasValue)
            {
                if (quantityCurrent.HasValue && quantityNew.HasValue)
                {
                    quantity = quantityCurrent.Value.Add(quantityNew.Value);
                }
                else if (!quantityCurrent.HasValue && !quantityNew.HasValue)
                {
                    quantity = null;
                }
                else
                {
                    return false;
                }
            }

            // Both lines must carry a range word and an upper value. Lower and upper values are
            // summed separately, and the current line's range word is kept because it is assigned
            // last. For example, "1-2 cups" plus "2-3 cups" gives "3 - 5 cups". If only one line
            // has a range, the output shows just the summed lower quantities.
            string range = null;
            Fraction? quantityRange = null;
            if (rangeCurrent != null && rangeNew != null)
            {
                if (!quantityRangeCurrent.HasValue || !quantityRangeNew.HasValue)
                {
                    return false;
                }

                quantityRange = quantityRangeCurrent.Value.Add(quantityRangeNew.Value);
                if (rangeNew != null)
                {
                    range = rangeNew;
                }

                if (rangeCurrent != null)
                {
                    range = rangeCurrent;
                }
            }

            // Print unit
            string foundUnit = null;
            // The unit is taken from the current line. Scaling is tried only for a quantity above
            // 1 with no range. The unit is pluralized only above 1, so 3/4 stays "cup" and exactly
            // 1 stays singular.
            Unit existingUnit = FetchUnit(unitCurrent);
            if (existingUnit != null)
            {
                if ((quantity.HasValue && quantity.Value.ToDouble() > 1) || !quantity.HasValue)
                {
                    // Try to scale the unit up (like 16 ounces -> 1 pound)
                    if (quantity.HasValue && !quantityRange.HasValue)
                    {
                        string scaledUnit;
                        quantity = _converter.ScaleUnit(quantity.Value, existingUnit.Canonical, out scaledUnit);
                        if (!scaledUnit.Equals(existingUnit.Canonical))
                        {
                            // Scaling can change the unit name, so the record is fetched again to
                            // print the right singular or plural form.
                            existingUnit = FetchUnit(scaledUnit);
                        }
                    }
                }

                foundUnit = (quantity.HasValue && quantity.Value.ToDouble() > 1) ? existingUnit.Pluralized : existingUnit.Name;
            }

            // Print the output
            StringBuilder output = new StringBuilder();
            if (quantity.HasValue)
            {
                // The pieces are written in this order: quantity, range, unit, size, color,
                // ingredient. Each is preceded by a space, and the text is trimmed at the end.
                output.Append(PrintFraction(quantity));
            }

            if (range != null && quantityRange.HasValue)
            {
                output.Append(" ");
                output.Append(range);
                output.Append(" ");
                output.Append(PrintFraction(quantityRange));
            }

            if (foundUnit != null)
            {
                output.Append(" ");
                output.Append(foundUnit);
            }

            if (sizeCurrent != null)
            {
                output.Append(" ");
                output.Append(sizeCurrent);
            }

            if (colorCurrent != null)
            {
                output.Append(" ");
                output.Append(colorCurrent);
            }

            // Uses the record's plural name when the quantity is above 1 and a plural exists, and
            // its Name otherwise. With no record, the ingredient text is used as passed in.
            List<Ingredient> existingIngredient = FetchIngredients(ingredient);
            if (existingIngredient.Count > 0)
            {
                Ingredient found = existingIngredient[0];
                if (quantity.HasValue)
                {
                    if (quantity.Value.ToDouble() > 1 && found.Pluralized != null)
                    {
                        output.Append(" ");
                        output.Append(found.Pluralized);
                    }
                    else
                    {
                        output.Append(" ");
                        output.Append(found.Name);
                    }
                }
                else
                {
                    output.Append(" ");
                    output.Append(found.Name);
                }
            }
            else
            {
                output.Append(" ");
                output.Append(ingredient);
            }

            string result = output.ToString().Trim();

            if (!quantity.HasValue)
            {
                // Looks better this way
                result = StringUtil.Capitalize(result);
            }

            consolidatedName = result;
            return true;
        }

        /// <summary>
        /// Reduces the fraction first. A denominator of 8 or less prints as a mixed number.
        /// Otherwise the value is rounded to two decimals, and it prints as a mixed number only if
        /// rounding brings the denominator to 8 or less. For example, 1/9 rounds to 0.11, whose
        /// denominator stays above 8, so it prints as a two-decimal string in the current culture's
        /// format.
        /// </summary>
        public static string PrintFraction(Fraction? input)
        {
            if (!input.HasValue)
            {
                return "";
            }

            Fraction fraction = input.Value.Reduce();
            if (fraction.Denominator > 8)
            {
                string basic = string.Format("{0:0.00}", fraction.ToDecimal());
                // If there were more decimal places, but after rounding
                // the denominator is more reasonable
                Fraction rounded = new Fraction(Math.Round(fraction.ToDecimal(), 2));
                if (rounded.Denominator > 8)
                {
                    return basic;
                }
                else
                {
                    return MixedNumber(rounded);
                }
            }

            return MixedNumber(fraction);
        }

        /// <summary>
        /// Does not reduce its input. A denominator above 10 prints as two decimals. With no whole
        /// part it prints numerator/denominator. Otherwise the remainder follows the whole part, so
        /// 7/4 shows a remainder of 3/4, and 4/2 has remainder 0 and prints only the whole part.
        /// </summary>
        public static string MixedNumber(Fraction? input)
        {
            if (!input.HasValue)
            {
                return "";
            }

            Fraction fraction = input.Value;

            int whole = fraction.ToInt32();
            int numerator = (int)fraction.Numerator;
            int denominator = (int)fraction.Denominator;

            if (denominator > 10)
            {
                return string.Format("{0:0.00}", fraction.ToDouble());
            }

            if (whole == 0)
            {
                return string.Format("{0}/{1}", numerator, denominator);
            }
            else
            {
                int reduced = numerator % denominator;
                if (reduced == 0)
                {
                    return string.Format("{0}", whole);
                }
                else
                {
                    return string.Format("{0} {1}/{2}", whole, reduced, denominator);
                }
            }
        }

        /// <summary>
        /// Maps number words to values through the tables built in the constructor, and returns
        /// null for any other word. The spaced forms "a dozen" and "two dozen" match only when the
        /// caller passes the joined phrase.
        /// </summary>
        private Fraction? ConvertNumeric(string value)
        {
            Fraction? fraction = null;
            value = value.ToLower();
            if (digits.Contains(value))
            {
                int result = digits.IndexOf(value) + 1;
                fraction = new Fraction(result);
            }
            else if (doubleDigits.Contains(value))
            {
                int result = doubleDigits.IndexOf(value) + 1 + 10;
                fraction = new Fraction(result);
            }
            else if (half.Contains(value))
            {
                fraction = new Fraction(1, 2);
            }
            else if (quarter.Contains(value))
            {
                fraction = new Fraction(1, 4);
            }
            else if (single.Contains(value))
            {
                fraction = new Fraction(1);
            }
            else if (value.Equals("dozen") || value.Equals("a dozen"))
            {
                fraction = new Fraction(12);
            }
            else if (value.Equals("two dozen"))
            {
                fraction = new Fraction(24);
            }

            return fraction;
        }

        /// <summary>
        /// Handles six glyphs. Any other input returns null, and at the lone-number step in
        /// ExtractIngredientInformation that records no quantity.
        /// </summary>
        public Fraction? ConvertFraction(string value)
        {
            Fraction? fraction = null;
            if (value.Equals("½"))
            {
                fraction = new Fraction(1, 2);
            }
            else if (value.Equals("¼"))
            {
                fraction = new Fraction(1, 4);
            }
            else if (value.Equals("¾"))
            {
                fraction = new Fraction(3, 4);
            }
            else if (value.Equals("⅓"))
            {
                fraction = new Fraction(1, 3);
            }
            else if (value.Equals("⅔"))
            {
                fraction = new Fraction(2, 3);
            }
            else if (value.Equals("⅛"))
            {
                fraction = new Fraction(1, 8);
            }
            return fraction;
        }

        /// <summary>
        /// Groups items greedily. Each item is compared with the existing groups in creation order,
        /// and the first group with an equal, non-null Ingredient whose name ConsolidateItems can
        /// merge absorbs it. The group's name becomes the merged text, so later comparisons use
        /// that text. When the setting is off, or for items with no Ingredient, each item starts
        /// its own group, and a new group takes its aisle and recipe from that first item.
        /// </summary>
        public List<ConsolidatedItem> ConsolidateGroceryListItems(List<GroceryListItem> items)
        {
            bool doConsolidation = Settings.Default.GroceryListConsolidation;
            List<ConsolidatedItem> consolidatedItems = new List<ConsolidatedItem>();
            foreach (var item in items)
            {
                bool needsNew = true;
                if (doConsolidation)
                {
                    foreach (var group in consolidatedItems)
                    {
                        string consolidatedName;
                        if (item.Ingredient != null && group.Ingredient != null && group.Ingredient.Equals(item.Ingredient) && ConsolidateItems(group.Name, item.Name, item.Ingredient, out consolidatedName))
                        {
                            group.Name = consolidatedName;
                            group.Items.Add(item);
                            needsNew = false;
                            break;
                        }
                    }
                }

                if (needsNew)
                {
                    ConsolidatedItem cg = new ConsolidatedItem();
                    cg.Name = item.Name;
                    cg.Aisle = item.Aisle;
                    cg.Ingredient = item.Ingredient;
                    cg.RecipeName = item.RecipeName;
                    cg.Items.Add(item);
                    consolidatedItems.Add(cg);
                }
            }

            CheckPantryForItems(consolidatedItems);
            return consolidatedItems;
        }

        /// <summary>
        /// Runs one pantry query per group that has an ingredient. Groups without one are marked as
        /// not in the pantry.
        /// </summary>
        private void CheckPantryForItems(List<ConsolidatedItem> consolidatedItems)
        {
            foreach (ConsolidatedItem item in consolidatedItems)
            {
                if (item.Ingredient != null)
                {
                    PantryItem foundItem = FindPantryItemByIngredient(item.Ingredient);
                    item.InPantry = (foundItem != null);
                }
                else
                {
                    item.InPantry = false;
                }
            }
        }
    }
}
