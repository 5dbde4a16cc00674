/// <summary>
/// Holds two version strings as compile-time constants for other code.
/// </summary>
internal class BuildVersions
{
    internal const string FodyVersion = "6.3.0.0";
    internal const string Costura = "4.1.0.0";
}
