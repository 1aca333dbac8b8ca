using System;
using System.Collections.Generic;
using System.Linq;

namespace Quadabex.Library
{
    public static class StringEx
    {
        /// <summary>
        /// The parts between separators, trimmed; empty parts are dropped.
        /// </summary>
        public static IEnumerable<string> SplitAndTrim(this string value, string separator)
        {
            return (value ?? string.Empty).Split(separator).Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        public static bool IsEmpty(this string value) => string.IsNullOrWhiteSpace(value);

        public static bool HasValue(this string value) => !IsEmpty(value);

        public static bool EqualsIgnoreCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        public static string SurroundWith(this string value, string surround) => surround + value + surround;

        /// <summary>
        /// 0 when the text is empty or not a whole number.
        /// </summary>
        public static int ToInteger(this string value) => int.TryParse(value, out var number) ? number : 0;
    }
}
