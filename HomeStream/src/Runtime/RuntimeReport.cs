using System.Collections.Generic;
using System.Linq;

namespace HomeStream.Runtime;

// Runtime preflight. Answers three questions, separately:
//   1. Are the program files there?              (program missing)
//   2. Is the runtime there?                     (host missing)
//   3. Is the *right* runtime there?             (version missing)
// … and for whatever is not fine, where to get it.

public sealed class RuntimeReport
{
	public string Architecture { get; set; } = "";
	public bool NeedsInstalledRuntime { get; set; }
	public string? DotnetRoot { get; set; }
	public string DotnetRootSource { get; set; } = "";
	public bool HostFound { get; set; }

	public List<MissingFramework> MissingFrameworks { get; } = new();
	public List<string> MissingFiles { get; } = new();
	public List<string> Problems { get; } = new();

	/// <summary>
	/// A report that does not need an installed runtime never counts as runtime-missing, even
	/// without a host or frameworks.
	/// </summary>
	public bool RuntimeMissing => NeedsInstalledRuntime && (!HostFound || MissingFrameworks.Count > 0);
	public bool Ok => !RuntimeMissing && MissingFiles.Count == 0 && Problems.Count == 0;

	/// <summary>Where an installer should send the player.</summary>
	public string? DownloadUrl
	{
		get
		{
			// Ask for the highest major that is missing; 10 when none is known.
			int major = MissingFrameworks.Select(m => m.Major).Where(m => m > 0).DefaultIfEmpty(10).Max();
			return $"https://dotnet.microsoft.com/download/dotnet/{major}.0";
		}
	}

	public string Describe()
	{
		var sb = new System.Text.StringBuilder();

		foreach (var f in MissingFiles)
			sb.AppendLine("Missing program file: " + f);
		foreach (var p in Problems)
			sb.AppendLine(p);

		if (NeedsInstalledRuntime && !HostFound)
			sb.AppendLine($"The .NET runtime ({Architecture}) is not installed" + (DotnetRoot != null ? $" (looked in {DotnetRoot}, from {DotnetRootSource})." : "."));

		foreach (var m in MissingFrameworks)
		{
			sb.Append($"Missing: {m.FriendlyName} ({Architecture}) — needed by {string.Join(" and ", m.NeededBy)}.");
			if (m.InstalledVersions.Count > 0)
				sb.Append($" Installed: {string.Join(", ", m.InstalledVersions)} (not suitable).");
			if (m.FoundElsewhere is { } other)
				sb.Append($" Found {other}, but the app does not use that one.");
			sb.AppendLine();
		}

		// Missing files or other problems alone add no download line.
		if (RuntimeMissing)
			sb.AppendLine("Download: " + DownloadUrl);

		// TrimEnd drops the final newline, so a report with nothing to say gives an empty string.
		return sb.ToString().TrimEnd();
	}
}
