namespace HomeStream.Runtime;

/// <summary>
/// Describes a required framework; NeededBy and InstalledVersions start empty and are filled by the
/// caller.
/// </summary>
public sealed class MissingFramework
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public List<string> NeededBy { get; } = [];
    public List<string> InstalledVersions { get; } = [];
    /// <summary>
    /// Null when the framework was not found at any other location.
    /// </summary>
    public string? FoundElsewhere { get; set; }

    /// <summary>The major part of <see cref="Version"/> (e.g. 9 for "9.0.5"), 0 if it cannot be read.</summary>
    public int Major => RuntimeCheck.TryParseVersion(Version, out var v, out _) ? v.Major : 0;

    /// <summary>Major.minor as a string, the two-part form Microsoft uses for .NET (e.g. "9.0").</summary>
    public string MajorMinor => RuntimeCheck.TryParseVersion(Version, out var v, out _) ? $"{v.Major}.{v.Minor}" : Version;

    /// <summary>The friendly framework name plus the major.minor version.</summary>
    public string FriendlyName => $"{RuntimeCheck.FriendlyName(Name)} {MajorMinor}";
}
