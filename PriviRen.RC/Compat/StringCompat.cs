// Compat: string members of newer .NET that .NET Framework 4.8 lacks and Polyfill does not fill.
using System.Text;

namespace PriviRen.RC.Compat;

internal static class StringCompat
{
    extension(string s)
    {
        /// <summary>Every occurrence of <paramref name="oldValue"/>, found under <paramref name="comparisonType"/>,
        /// replaced by <paramref name="newValue"/> (null: removed).</summary>
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            if (oldValue is null) throw new ArgumentNullException(nameof(oldValue));
            if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
            int at = s.IndexOf(oldValue, comparisonType);
            if (at < 0) return s;
            var sb = new StringBuilder(s.Length);
            int from = 0;
            for (; at >= 0; at = s.IndexOf(oldValue, from, comparisonType))
            {
                sb.Append(s, from, at - from).Append(newValue);
                from = at + oldValue.Length;
            }
            return sb.Append(s, from, s.Length - from).ToString();
        }
    }
}
