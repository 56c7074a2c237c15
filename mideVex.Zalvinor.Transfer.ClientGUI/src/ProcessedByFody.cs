/// <summary>
/// Holds Fody and PropertyChanged weaver version strings as constants only.
/// </summary>
internal class ProcessedByFody
{
    internal const string FodyVersion = "2.0.0";
    internal const string PropertyChanged = "1.53.0";
}
