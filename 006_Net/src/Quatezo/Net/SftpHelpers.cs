using System.Collections;
using System.Collections.Generic;
using Quatezo.IO;

namespace Quatezo.Net
{
    /// <summary>
    /// Wildcard matching of names (<c>*</c> and <c>?</c>).
    /// </summary>
    internal static class StringHelper
    {
        internal static bool IsMatch(string pattern, string text, bool ignoreCase)
        {
            return FileSystemPath.MaskToRegex(pattern, !ignoreCase).IsMatch(text);
        }
    }

    /// <summary>
    /// Adapts a non-generic enumerator to a typed one.
    /// </summary>
    internal static class EnumeratorHelper
    {
        internal static IEnumerator<T> ToEnumerator<T>(IEnumerator enumerator)
        {
            while (enumerator.MoveNext())
                yield return (T)enumerator.Current;
        }
    }
}
