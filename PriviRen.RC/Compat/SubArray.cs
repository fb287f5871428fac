// Compat: the compiler turns an array range (array[a..b]) into RuntimeHelpers.GetSubArray, which
// .NET Framework's RuntimeHelpers lacks. This declares it where the compiler looks for it; a
// type of that name in this assembly hides the framework's from the compiler, so it also hands
// on OffsetToStringData, the one other member the compiler asks it for (fixed on a string).
namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers
{
    private static readonly int s_offsetToStringData = (int)typeof(object).Assembly
        .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!
        .GetProperty("OffsetToStringData")!.GetValue(null)!;

    /// <summary>The framework's offset, in bytes, of a string's first character.</summary>
    public static int OffsetToStringData => s_offsetToStringData;

    /// <summary>A copy of the part of <paramref name="array"/> that <paramref name="range"/> names.</summary>
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        (int offset, int length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
