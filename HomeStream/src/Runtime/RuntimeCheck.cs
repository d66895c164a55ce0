using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace HomeStream.Runtime;

/// <summary>
/// The dependency check: are the program files there, is the .NET host there, and are the
/// frameworks that the programs' runtimeconfig.json files ask for installed (same major, not older)?
/// </summary>
public static class RuntimeCheck
{
    /// <summary>The files that must stand beside the settings program.</summary>
    private static readonly string[] ProgramFiles =
    [
        "homestream-server.dll", "homestream-server.runtimeconfig.json", "homestream-server.deps.json",
        "homestream-settings.dll", "homestream-settings.runtimeconfig.json", "homestream-settings.deps.json",
        "HomeStream.dll",
    ];

    /// <summary>The .NET host's file name.</summary>
    private static readonly string Exe = OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet";

    public static RuntimeReport Check(string folder)
    {
        var report = new RuntimeReport { Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() };
        foreach (var file in ProgramFiles.Where(f => !File.Exists(Path.Combine(folder, f))))
            report.MissingFiles.Add(file);

        // framework name + version → the programs that ask for it
        var wanted = new List<(string Program, string Name, string Version)>();
        foreach (var program in new[] { "homestream-server", "homestream-settings" })
        {
            var file = Path.Combine(folder, program + ".runtimeconfig.json");
            if (!File.Exists(file)) continue;
            try
            {
                var options = JsonNode.Parse(File.ReadAllText(file))?["runtimeOptions"];
                // A self-contained program lists "includedFrameworks" and needs no installed runtime.
                var frameworks = options?["frameworks"]?.AsArray().ToList() ?? [options?["framework"]];
                foreach (var fw in frameworks.OfType<JsonNode>())
                    wanted.Add((program, (string?)fw["name"] ?? "", (string?)fw["version"] ?? ""));
            }
            catch (System.Text.Json.JsonException ex) { report.Problems.Add($"{Path.GetFileName(file)} cannot be read: {ex.Message}"); }
        }
        report.NeedsInstalledRuntime = wanted.Count > 0;
        if (!report.NeedsInstalledRuntime) return report;

        var roots = Roots().DistinctBy(r => r.Root).ToList();
        // DOTNET_ROOT is used even without a host in it, as the .NET host itself does.
        var (root, source) = roots.FirstOrDefault(r => r.Source == "DOTNET_ROOT" || File.Exists(Path.Combine(r.Root, Exe)));
        (report.DotnetRoot, report.DotnetRootSource) = (root, source ?? "not found");
        report.HostFound = root is not null && File.Exists(Path.Combine(root, Exe));

        foreach (var group in wanted.GroupBy(w => (w.Name, w.Version)))
        {
            if (!TryParseVersion(group.Key.Version, out var need, out _)) continue;
            bool Suits(string version) => TryParseVersion(version, out var have, out _) && have.Major == need.Major && have >= need;
            var installed = root is null ? [] : Installed(root, group.Key.Name);
            if (installed.Any(Suits)) continue;
            var missing = new MissingFramework { Name = group.Key.Name, Version = group.Key.Version };
            missing.NeededBy.AddRange(group.Select(w => w.Program).Distinct());
            missing.InstalledVersions.AddRange(installed.Order());
            missing.FoundElsewhere = roots.Where(r => r.Root != root)
                .SelectMany(r => Installed(r.Root, group.Key.Name).Where(Suits).Select(v => $"{v} in {r.Root}"))
                .FirstOrDefault();
            report.MissingFrameworks.Add(missing);
        }
        return report;
    }

    /// <summary>The versions of a shared framework in one .NET folder.</summary>
    private static List<string> Installed(string root, string framework)
    {
        var dir = Path.Combine(root, "shared", framework);
        return Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(d => Path.GetFileName(d)).ToList() : [];
    }

    /// <summary>Where .NET may be, in the host's order: DOTNET_ROOT, the usual install folders, the dotnet found on PATH.</summary>
    private static IEnumerable<(string Root, string Source)> Roots()
    {
        if (Environment.GetEnvironmentVariable("DOTNET_ROOT") is { Length: > 0 } fromEnvironment) yield return (fromEnvironment, "DOTNET_ROOT");
        string[] usual = OperatingSystem.IsWindows()
            ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet")]
            : ["/usr/share/dotnet", "/usr/lib/dotnet", "/usr/local/share/dotnet", "/opt/dotnet", "/usr/local/dotnet"];
        foreach (var dir in usual) yield return (dir, "install folder");
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = new FileInfo(Path.Combine(dir, Exe));
            if (!candidate.Exists) continue;
            // On Linux PATH usually holds a link into the real install folder.
            var target = candidate.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? candidate.FullName;
            yield return (Path.GetDirectoryName(target)!, "PATH");
        }
    }

    /// <summary>Reads "9.0.5" or "10.0.0-preview.3": the numeric version, and the pre-release label after '-'.</summary>
    public static bool TryParseVersion(string? text, out Version version, out string? label)
    {
        var parts = (text ?? "").Split('-', 2);
        label = parts.Length > 1 ? parts[1] : null;
        if (Version.TryParse(parts[0], out var parsed)) { version = parsed; return true; }
        version = new Version(0, 0);
        return false;
    }

    /// <summary>The name Microsoft's download pages use for a shared framework.</summary>
    public static string FriendlyName(string frameworkName) => frameworkName switch
    {
        "Microsoft.NETCore.App" => ".NET Runtime",
        "Microsoft.AspNetCore.App" => "ASP.NET Core Runtime",
        "Microsoft.WindowsDesktop.App" => ".NET Desktop Runtime",
        _ => frameworkName,
    };
}
