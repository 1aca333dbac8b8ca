/*
 * Extension helpers that test, extend and walk sequences and set dictionary entries, each a thin
 * wrapper over LINQ or the dictionary indexer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quadabex.Library
{
    public static class EnumerableEx
    {
        /// <summary>
        /// Any stops at the first item, so a lazy sequence is read no further than that; a null
        /// source throws.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> source) => !source.Any();

        /// <summary>
        /// The sequence with item appended.
        /// </summary>
        public static IEnumerable<T> AddEx<T>(this IEnumerable<T> source, T item) => source.Append(item);

        public static void Iter<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }

        public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            // The indexer adds a missing key or replaces an existing key's value, so a repeated
            // key keeps its last value.
            dictionary[key] = value;
        }
    }
}
