/*
 * Assert takes a condition and a numeric id; calling it has no effect.
 */
namespace NorraTix.Net.Mime
{
	internal static class MimeDiag
	{
        public static void Assert(bool condition, int id)
        {
        }
    }
}
