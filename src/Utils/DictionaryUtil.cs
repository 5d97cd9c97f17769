/*
 * Adds a dictionary lookup that returns default(TValue), such as null or 0, for an absent key
 * instead of throwing.
 */
using System.Collections.Generic;

namespace Paprika.Utils
{
    public static class DictionaryUtil
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            dictionary.TryGetValue(key, out value);
            return value;
        }
    }
}
