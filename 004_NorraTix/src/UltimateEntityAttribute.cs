using System;

/// <summary>
/// Marker put on enum members and methods; nothing reads it.
/// </summary>
[AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
internal sealed class UltimateEntityAttribute : Attribute {
}
