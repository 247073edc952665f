using System.Collections;
using System.Collections.Generic;

namespace NorraTix.Collections {
    /// <summary>
    /// Adapts a non-generic enumerator to a typed one.
    /// </summary>
    internal static class EnumHelper {
        public static IEnumerator<T> ToEnumerator<T>(IEnumerator enumerator) {
            while (enumerator.MoveNext()) {
                yield return (T)enumerator.Current;
            }
        }
    }
}
