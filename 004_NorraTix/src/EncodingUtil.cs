/*
 * Classifies encodings. ContainsBinaryBytes returns false for single-byte encodings, for the
 * shared Encoding.UTF8 and Encoding.UTF7 instances, and for Shift_JIS or Big5 matched by web name.
 * It returns true for any other encoding, such as UTF-16.
 */
using System.Globalization;
using System.Text;

namespace NorraTix {
    internal sealed class EncodingUtil {
        private EncodingUtil() {
        }

        public static bool ContainsBinaryBytes(Encoding encoding) {
            if (IsEncodingSingleByte(encoding)) {
                return false;
            }
            if (encoding == Encoding.UTF8 || encoding == Encoding.UTF7) {
                return false;
            }
            // Web names are compared case-insensitively, so SHIFT_JIS matches as well.
            if (string.Compare("shift_jis", encoding.WebName, true, CultureInfo.InvariantCulture) == 0
                || string.Compare("big5", encoding.WebName, true, CultureInfo.InvariantCulture) == 0) {
                return false;
            }
            return true;
        }

        public static bool IsEncodingSingleByte(Encoding encoding) {
            return encoding.IsSingleByte;
        }
    }
}
