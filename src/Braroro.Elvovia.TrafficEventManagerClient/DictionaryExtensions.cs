/*
 * Provides a lookup that returns the mapped value, or falls back to the key itself when no entry
 * exists.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrKey<TKey, TValue>(this IDictionary<TKey, TValue> dic, TValue key) where TValue : TKey
        {
            // The TValue : TKey constraint lets one argument serve as both lookup key and
            // fallback. With {"A":"B"}, "A" gives "B" and "C" gives "C"; a null dictionary or key
            // returns the key unchanged.
            return dic != null && key != null && dic.TryGetValue(key, out var value) ? value : key;
        }
    }
}
