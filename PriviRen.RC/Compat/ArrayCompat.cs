// Compat: Array members of newer .NET that .NET Framework 4.8 lacks and Polyfill does not fill.
namespace PriviRen.RC.Compat;

internal static class ArrayCompat
{
    extension(Array)
    {
        /// <summary>Sets every element of <paramref name="array"/> to <paramref name="value"/>.</summary>
        public static void Fill<T>(T[] array, T value)
        {
            if (array is null) throw new ArgumentNullException(nameof(array));
            array.AsSpan().Fill(value);
        }

        /// <summary>Sets <paramref name="count"/> elements from <paramref name="startIndex"/> to <paramref name="value"/>.</summary>
        public static void Fill<T>(T[] array, T value, int startIndex, int count)
        {
            if (array is null) throw new ArgumentNullException(nameof(array));
            if ((uint)startIndex > (uint)array.Length) throw new ArgumentOutOfRangeException(nameof(startIndex));
            if ((uint)count > (uint)(array.Length - startIndex)) throw new ArgumentOutOfRangeException(nameof(count));
            array.AsSpan(startIndex, count).Fill(value);
        }
    }
}
