/*
 * Wraps fixed strings. The private constructor limits instances to the two shared parenthesis
 * values, and ToString returns the wrapped text.
 */
namespace NorraTix.Net.Mail {
	internal class CustomString {
		private readonly string _value;

		public static readonly CustomString Lb = new CustomString ("(");
		public static readonly CustomString Rb = new CustomString (")");

		private CustomString(string value) {
			_value = value;
		}

		public override string ToString () {
			return _value;
		}
	}
}
