// Stand-in for DryIoc's ImTools.ArrayTools (package not served here): the index of the first array
// item that matches a predicate.
namespace ImTools
{
    public static class ArrayTools
    {
        /// <summary>The index of the first item for which <paramref name="predicate"/> is true, or -1.</summary>
        public static int IndexOf<T>(this T[] source, Func<T, bool> predicate)
        {
            for (int i = 0; i < source.Length; i++)
            {
                if (predicate(source[i]))
                    return i;
            }
            return -1;
        }
    }
}
