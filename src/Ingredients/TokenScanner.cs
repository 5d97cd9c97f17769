/*
 * Walks a list of ingredient tokens from the front, moving each consumed token into a history
 * list. Callers can peek ahead by index and look back at what was already consumed. The list
 * passed in is stored and mutated in place, not copied.
 */
using System;
using System.Collections.Generic;

namespace Paprika.Ingredients
{
    public class TokenScanner
    {
        public List<IngredientToken> tokens;
        public List<IngredientToken> usedTokens;

        public TokenScanner(List<IngredientToken> tokens)
        {
            this.tokens = tokens;
            usedTokens = new List<IngredientToken>();
        }

        public bool HasTokens()
        {
            return tokens.Count > 0;
        }

        /// <summary>
        /// Returns null once the pending list is exhausted.
        /// </summary>
        public IngredientToken Next()
        {
            if (tokens.Count > 0)
            {
                var item = tokens[0];
                tokens.RemoveAt(0);
                usedTokens.Add(item);
                return item;
            }
            return null;
        }

        /// <summary>
        /// Non-negative indexes peek at pending tokens, and negative ones count back through
        /// consumed tokens, so -1 is the most recently consumed. An index out of range gives
        /// TokenType.None.
        /// </summary>
        public TokenType TypeAt(int index)
        {
            if (index >= 0)
            {
                if (tokens.Count < index + 1)
                {
                    return TokenType.None;
                }
                return tokens[index].type;
            }
            // negative indexes look back into the token history
            if (usedTokens.Count < Math.Abs(index))
            {
                return TokenType.None;
            }
            return usedTokens[usedTokens.Count + index].type;
        }

        /// <summary>
        /// Looks only at pending tokens and returns null past the end.
        /// </summary>
        public string ValueAt(int index)
        {
            if (tokens.Count < index + 1)
            {
                return null;
            }
            return tokens[index].value;
        }

        /// <summary>
        /// The count must not exceed the number of pending tokens, since nothing checks the bounds.
        /// </summary>
        public List<IngredientToken> Skip(int count)
        {
            List<IngredientToken> skippedTokens = new List<IngredientToken>();
            while (count > 0)
            {
                var item = tokens[0];
                tokens.RemoveAt(0);
                usedTokens.Add(item);
                skippedTokens.Add(item);
                count--;
            }
            return skippedTokens;
        }

        /// <summary>
        /// True when the next suffix.Count pending token values equal the given strings in order,
        /// compared exactly; nothing is consumed.
        /// </summary>
        public bool MatchSuffix(List<string> suffix)
        {
            if (tokens.Count < suffix.Count)
            {
                return false;
            }

            bool match = true;
            for (int index = 0; index < suffix.Count; index++)
            {
                var value = suffix[index];
                var tokenValue = tokens[index];

                if (!value.Equals(tokenValue.value))
                {
                    match = false;
                    break;
                }
            }

            return match;
        }
    }
}
