/// <summary>
/// Holds one static string-to-int dictionary, Map, which starts as null.
/// </summary>
internal class StringSwitchCache
{
    internal static System.Collections.Generic.Dictionary<string, int> Map;
}
