using System.Collections;
using System.Collections.Generic;

namespace Quatezo.Net
{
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
