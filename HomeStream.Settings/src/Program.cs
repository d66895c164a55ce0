/*
 * homestream-settings (console program).
 *
 * The same features as the settings window, for terminals and scripts.
 */

using System.Linq;
using System.Text;
using HomeStream.Config;
using HomeStream.Media;
using HomeStream.Qr;
using HomeStream.Security;
using HomeStream.Service;
using HomeStream.Settings;

/// <summary>
/// Runs the settings tool from the command line. Main opens a ConfigStore, wraps it in
/// SettingsActions, takes the first argument as a lower-cased command (defaulting to "ui") and
/// sends it through one switch; each branch reads or changes settings through actions, store,
/// ServiceManager or WebUi and prints the result. Argument parsing consumes the shared rest list:
/// TakeOption and TakeFlag remove what they match, so positional values read afterwards with
/// FirstOrDefault are whatever is left. Exit codes are 0 on success, 1 when a step throws
/// InvalidOperationException or UnauthorizedAccessException or a check fails, and 2 when a command
/// or sub-command is not recognised and the usage text goes to standard error.
/// </summary>
public class Program
{
    private static async Task<int> Main(string[] args)
    {
        // UTF-8 output is needed for the non-ASCII characters in the messages, such as —, ▶, → and
        // ….
        Console.OutputEncoding = Encoding.UTF8;

        ConfigStore store;
        // The store is opened before the main try block, so an access failure here gets its own
        // message and exit code 1; any other exception from the constructor is not caught by Main.
        try { store = new ConfigStore(null); }
        catch (UnauthorizedAccessException) {
            Console.Error.WriteLine(OperatingSystem.IsWindows()
                ? "Run HomeStream Settings as administrator (the settings are in %ProgramData%\\HomeStream)."
                : "The settings folder cannot be opened.");
            return 1;
        }
        var actions = new SettingsActions(store);
        // Mutable copy of the arguments: the command and every option that is read are removed
        // from it as parsing goes on.
        var rest = new List<string>(args);

        try
        {
            // Only the command is lower-cased; sub-commands and option names are later compared
            // case-sensitively, so "LIBRARY list" works but "library LIST" does not.
            var command = rest.Count == 0 ? "ui" : rest[0].ToLowerInvariant();
            if (rest.Count > 0) rest.RemoveAt(0);

            switch (command)
            {
                case "ui":
                    // TakeFlag removes "--no-browser" and returns true when it was present, which
                    // turns opening the browser off; any other arguments are ignored.
                    await WebUi.RunAsync(actions, openBrowser: !TakeFlag("--no-browser", rest));
                    return 0;

                case "help" or "-h" or "--help" or "/?":
                    Console.WriteLine(Usage);
                    return 0;

                case "status":
                {
                    // The status file may be missing, so status can be null; its library and
                    // playback details are printed only when the service also reports it is
                    // running.
                    var state = actions.ServiceStatus();
                    var config = store.LoadConfig();
                    var status = ConfigStore.Read<ServerStatus>(store.StatusFile);
                    var devices = store.LoadDevices();
                    Console.WriteLine($"Server:    {(state.Running ? "running" : "stopped")} — {state.Detail}");
                    if (state.Running && status is not null)
                    {
                        Console.WriteLine($"Web player: {string.Join("  ", status.Urls)}");
                        Console.WriteLine($"Library:   {status.Videos} video(s), {status.Tracks} audio file(s), " +
                                          $"{status.NotPlayable} not playable; scanned {status.LastScan?.ToLocalTime():g}");
                        foreach (var playing in status.Playing)
                            Console.WriteLine($"  ▶ {playing.Device}: {playing.Title} ({playing.Via})");
                        if (status.Problem is not null) Console.WriteLine($"Problem:   {status.Problem}");
                    }
                    Console.WriteLine($"Sign-in:   password {(config.HasUser ? "set" : "NOT SET")}, two-step " +
                                      $"{(config.TwoFactorReady ? "on" : "NOT SET UP")}, device approval " +
                                      $"{(config.RequireDeviceApproval ? "on" : "off")}");
                    Console.WriteLine($"Network:   {(config.LocalNetworkOnly ? "local network only" : "private networks (LAN/VPN)")}" +
                                      $"{(config.ExtraNetworks.Count > 0 ? " + " + string.Join(", ", config.ExtraNetworks) : "")}");
                    // Each disabled way of playing becomes null and is filtered out, so with all
                    // three off the line shows only the label.
                    Console.WriteLine($"Plays via: {string.Join(", ", new[] { config.WebPlayer ? "web player" : null, config.AppLinks ? "VLC/app links" : null, config.Dlna ? "DLNA" : null }.Where(x => x != null))}");
                    // Only Approved and Pending devices are counted; devices in any other status
                    // appear in neither number.
                    Console.WriteLine($"Folders:   {config.Libraries.Count}   Devices: {devices.Devices.Count(d => d.Status == DeviceStatus.Approved)} approved, " +
                                      $"{devices.Devices.Count(d => d.Status == DeviceStatus.Pending)} waiting");
                    Console.WriteLine($"Settings:  {store.Directory}");
                    var deps = SettingsActions.CheckDependencies();
                    Console.WriteLine(deps.Ok
                        ? "Programs:  all files and .NET runtimes are present."
                        : $"PROBLEM:   {deps.Describe().Replace("\n", "\n           ")}");
                    // Each waiting device gets a ready-to-run approve command, using its approval
                    // code when it has one and its id otherwise, since "device approve" accepts
                    // either.
                    foreach (var waiting in devices.Devices.Where(d => d.Status == DeviceStatus.Pending))
                        Console.WriteLine($"Waiting:   {waiting.Name} ({waiting.Ip}) code {waiting.ApprovalCode ?? "-"} → homestream-settings device approve {waiting.ApprovalCode ?? waiting.Id}");
                    return 0;
                }

                case "urls":
                    foreach (var url in actions.PlayerUrls()) Console.WriteLine(url);
                    // PlayerUrls is called again here; only the first address is turned into a QR
                    // code, and none is printed when there are no addresses.
                    var first = actions.PlayerUrls().FirstOrDefault();
                    if (first is not null) Console.WriteLine(QrCode.EncodeText(first, QrEcc.Low).ToTerminal(2));
                    return 0;

                case "check-dependencies" or "--check-dependencies":
                {
                    var deps = SettingsActions.CheckDependencies();
                    Console.WriteLine(deps.Ok
                        ? "All program files and .NET runtimes that HomeStream needs are present."
                        : deps.Describe());
                    if (deps.DotnetRoot is not null)
                        Console.WriteLine($".NET ({deps.Architecture}): {deps.DotnetRoot} ({deps.DotnetRootSource})");
                    // The exit code reflects the check, so scripts can test it; the runtime line
                    // is printed only when a .NET root was found.
                    return deps.Ok ? 0 : 1;
                }

                case "install":
                    // The install, uninstall, start, stop and restart branches print the message
                    // ServiceManager returns and exit 0 whenever no exception is thrown.
                    Console.WriteLine(ServiceManager.Install(store));
                    return 0;

                case "uninstall":
                    Console.WriteLine(ServiceManager.Uninstall(store));
                    return 0;

                case "start":
                    Console.WriteLine(ServiceManager.Start(store));
                    return 0;

                case "stop":
                    Console.WriteLine(ServiceManager.Stop(store));
                    return 0;

                case "restart":
                    Console.WriteLine(ServiceManager.Restart(store));
                    return 0;

                case "password":
                {
                    string password;
                    if (TakeFlag("--generate", rest))
                    {
                        // The generated password is printed once and is not shown again by this
                        // command.
                        password = PasswordHasher.Generate(20);
                        Console.WriteLine($"Generated password: {password}");
                        Console.WriteLine("Store it in your password manager.");
                    }
                    else
                    {
                        password = ReadSecret("New password (at least 12 characters): ");
                        var repeat = ReadSecret("Repeat the password: ");
                        // A mismatch throws, which the outer handler turns into the message and
                        // exit code 1; nothing is saved.
                        if (repeat != password) throw new InvalidOperationException("The passwords do not match.");
                    }
                    actions.SetPassword(password);
                    Console.WriteLine("Password saved. Every device was signed out and must sign in with the new password.");
                    return 0;
                }

                case "2fa":
                {
                    var what = rest.FirstOrDefault();
                    // The word after "2fa" picks the action; anything other than "disable" or
                    // "setup", including no word, breaks out to the usage text with exit code 2.
                    if (what == "disable")
                    {
                        actions.DisableTotp();
                        // The configuration is reloaded after disabling so the warning is shown
                        // only while two-step sign-in is still required.
                        Console.WriteLine("Two-step sign-in is off." + (store.LoadConfig().RequireTwoFactor
                            ? " Nobody can sign in until it is set up again (or 'config set requireTwoFactor false')."
                            : ""));
                        return 0;
                    }
                    if (what != "setup") break;

                    // A new secret is made on every setup run; this code passes it on only through
                    // EnableTotp, after a code is given.
                    var secret = Totp.NewSecret();
                    Console.WriteLine(QrCode.EncodeText(SettingsActions.TotpUri(secret), QrEcc.Low).ToTerminal(2));
                    Console.WriteLine("Scan this with your authenticator app (Google/Microsoft Authenticator, 1Password, Bitwarden, Aegis, …),");
                    Console.WriteLine($"or type this key: {Base32.Grouped(secret)}");
                    // Three tries: EnableTotp reports a wrong code with InvalidOperationException,
                    // whose message is printed before the next prompt; after the third failure the
                    // command exits with 1 and the secret is not kept.
                    for (var attempt = 0; attempt < 3; attempt++)
                    {
                        Console.Write("Code shown in the app: ");
                        // End of input gives null, which becomes an empty code and uses up one
                        // attempt.
                        var code = Console.ReadLine() ?? "";
                        try
                        {
                            actions.EnableTotp(secret, code);
                            Console.WriteLine("Two-step sign-in is on. Every device was signed out.");
                            return 0;
                        }
                        catch (InvalidOperationException ex) { Console.WriteLine(ex.Message); }
                    }
                    return 1;
                }

                case "library":
                {
                    // The sub-command defaults to "list" and is removed, so the options and
                    // positional value below are read from what follows it.
                    var sub = rest.Count > 0 ? rest[0] : "list";
                    if (rest.Count > 0) rest.RemoveAt(0);
                    switch (sub)
                    {
                        case "list":
                            foreach (var library in store.LoadConfig().Libraries)
                                Console.WriteLine($"{library.Id}  {library.Name,-24} {library.Kind,-7} {(library.Enabled ? "" : "(off) ")}{library.Path}");
                            return 0;

                        case "add":
                        {
                            var name = TakeOption("--name", rest);
                            // The kind is parsed ignoring case and falls back to Mixed when
                            // missing or unknown: "--kind Music" gives Music, "--kind films" gives
                            // Mixed.
                            var kind = Enum.TryParse<LibraryKind>(TakeOption("--kind", rest) ?? "mixed", true, out var parsed) ? parsed : LibraryKind.Mixed;
                            // Options are taken out first, so the folder is the first word left:
                            // "library add --name Films D:\Films" leaves ["D:\Films"] after
                            // "--name Films" is removed.
                            var path = rest.FirstOrDefault() ?? throw new InvalidOperationException("Enter a folder.");
                            var added = actions.AddLibrary(path, name, kind);
                            Console.WriteLine($"Shared '{added.Name}' ({added.Path}). Check it with: homestream-settings library check \"{added.Name}\"");
                            return 0;
                        }

                        case "remove":
                        {
                            var library = actions.FindLibrary(rest.FirstOrDefault() ?? "");
                            actions.RemoveLibrary(library.Id);
                            Console.WriteLine($"No longer shared: {library.Name}. (The files are not touched.)");
                            return 0;
                        }

                        case "check":
                        {
                            var all = TakeFlag("--all", rest);
                            var library = actions.FindLibrary(rest.FirstOrDefault() ?? "");
                            Console.WriteLine($"Checking {library.Path} …");
                            // 100000 is passed to Check as a number limit for the scan.
                            var report = actions.Check(library, 100000);
                            if (report.Problem is not null) Console.WriteLine($"Problem: {report.Problem}");
                            var summary = report.Summary;
                            Console.WriteLine($"{report.Total} file(s) in {report.Seconds:0.0} s: {summary.Browser} play in the web player, " +
                                              $"{summary.SomeBrowsers} in some browsers, {summary.AppsOnly} only in VLC/DLNA, {summary.NotSupported} not supported.");
                            // The files that need attention are the interesting ones; a long library otherwise hides them.
                            foreach (var file in report.Files.Where(f => all || f.Status != MediaTypes.Describe(Playability.Browser)))
                                Console.WriteLine($"  [{file.Status}] {file.Path}{(file.Reason is null ? "" : " — " + file.Reason)}");
                            return 0;
                        }
                    }
                    break;
                }

                case "device":
                {
                    // Here the sub-command is not removed, so its argument is rest[1]; a missing
                    // argument becomes an empty string passed to the action.
                    var sub = rest.Count > 0 ? rest[0] : "list";
                    var arg = rest.Count > 1 ? rest[1] : "";
                    switch (sub)
                    {
                        case "list":
                            // Ordering by Status sorts by the enum's underlying values, grouping
                            // devices of the same status together.
                            foreach (var device in store.LoadDevices().Devices.OrderBy(d => d.Status))
                                Console.WriteLine($"{device.Id}  {device.Status,-8} {device.Kind,-7} {device.Name,-30} {device.Ip,-15} {(device.ApprovalCode is null ? "" : "code " + device.ApprovalCode)}  last seen {device.LastSeen?.ToLocalTime().ToString("g") ?? "never"}");
                            return 0;

                        case "approve":
                        {
                            var device = actions.ApproveDevice(arg);
                            Console.WriteLine($"Approved '{device.Name}'.");
                            return 0;
                        }

                        case "block":
                        {
                            var device = actions.BlockDevice(arg);
                            Console.WriteLine($"Blocked '{device.Name}'.");
                            return 0;
                        }

                        case "remove":
                        {
                            var device = actions.RemoveDevice(arg);
                            Console.WriteLine($"Removed '{device.Name}'.");
                            return 0;
                        }

                        case "signout-all":
                            actions.SignOutEverywhere();
                            Console.WriteLine("Every browser was signed out.");
                            return 0;
                    }
                    break;
                }

                case "viewer":
                {
                    // Only "viewer qr" is supported; "qr" stays in the list, and the options are
                    // found wherever they appear after it.
                    if ((rest.FirstOrDefault() ?? "") != "qr") break;
                    var host = TakeOption("--host", rest);
                    var showJson = TakeFlag("--show-json", rest);

                    // host is null when "--host" is not given.
                    var pairing = actions.CreateViewerQr(host);
                    Console.WriteLine(pairing.Qr.ToTerminal(2));
                    Console.WriteLine($"In the HomeStream Player app: Servers → Add → Scan QR code. Valid once, until {pairing.Pairing.Expires.ToLocalTime():t}.");
                    Console.WriteLine($"Addresses in the code: {string.Join(", ", pairing.Hosts)} (port {store.LoadConfig().Port}).");
                    // The JSON payload is printed only on request, since it holds the one-time
                    // pairing secret.
                    if (showJson) Console.WriteLine(pairing.Json);
                    Console.WriteLine("The QR code contains a one-time secret: do not photograph or share it.");
                    return 0;
                }

                case "certificate":
                {
                    // Sub-commands default to "show"; an unknown one breaks out to the usage text.
                    var sub = rest.FirstOrDefault() ?? "show";
                    switch (sub)
                    {
                        case "show":
                            Console.WriteLine("SHA-256 fingerprint of the HTTPS certificate:\n" + actions.CertificateFingerprint());
                            return 0;
                        case "regenerate":
                            Console.WriteLine("New certificate: " + actions.RegenerateCertificate() + "\nRestart the server to use it.");
                            return 0;
                        case "export-ca":
                        {
                            var file = rest.Count > 1 ? rest[1] : "homestream-ca.crt";
                            // The CA file goes to the given path or to "homestream-ca.crt" in the
                            // current directory; File.WriteAllText replaces an existing file.
                            File.WriteAllText(file, actions.CaPem());
                            Console.WriteLine($"Saved {file}. Install it on your devices as a trusted certificate to remove the browser warning.");
                            return 0;
                        }
                    }
                    break;
                }

                case "config":
                {
                    if (rest.Count == 0 || rest[0] == "show")
                    {
                        var config = store.LoadConfig();
                        foreach (var key in SettingsActions.SettingKeys)
                        {
                            // Each setting key is turned into its property name by upper-casing
                            // the first letter, e.g. "requireTwoFactor" → RequireTwoFactor; a key
                            // with no matching property prints an empty value.
                            var value = typeof(ServerConfig).GetProperty(char.ToUpperInvariant(key[0]) + key[1..])?.GetValue(config);
                            // Collections are joined with commas; strings are excluded explicitly
                            // because a string is itself an enumerable of characters.
                            Console.WriteLine($"{key,-24} {(value is System.Collections.IEnumerable s and not string ? string.Join(", ", s.Cast<object>()) : value)}");
                        }
                        Console.WriteLine($"{"(settings folder)",-24} {store.Directory}");
                        return 0;
                    }
                    if (rest[0] == "set" && rest.Count >= 3)
                    {
                        // Everything after the key is joined with single spaces, so "config set x
                        // a b" stores "a b"; with fewer than three words the branch falls through
                        // to the usage text.
                        actions.Set(rest[1], string.Join(' ', rest.Skip(2)));
                        Console.WriteLine("Saved. The running server picks this up within a few seconds.");
                        return 0;
                    }
                    break;
                }

                case "log":
                    // A missing or non-numeric "--lines" value gives 50, because TakeOption
                    // returns null and int.TryParse fails on it.
                    var lines = int.TryParse(TakeOption("--lines", rest), out var count) ? count : 50;
                    Console.WriteLine(actions.LogTail(lines));
                    return 0;
            }

            // Reached through every break above, i.e. an unknown command or sub-command.
            Console.Error.WriteLine(Usage);
            return 2;
        }
        catch (InvalidOperationException ex) { Console.Error.WriteLine(ex.Message); return 1; }
        catch (UnauthorizedAccessException ex) { Console.Error.WriteLine($"Access denied: {ex.Message}{(OperatingSystem.IsWindows() ? " Run as administrator." : "")}"); return 1; }
    }

    /// <summary>
    /// Raw string literal: the indentation of the closing quotes is removed from every line; it is
    /// printed to standard output for help and to standard error for unknown commands.
    /// </summary>
    private const string Usage = """
        HomeStream Settings

          homestream-settings                       Open the settings window (in your browser, on this computer only)
          homestream-settings ui [--no-browser]     Same; --no-browser only prints the address

          status                                    Server, service, libraries and devices at a glance
          urls                                      Addresses to open the web player on your other devices
          check-dependencies                        Check the program files and .NET runtimes the apps need
          install | uninstall                       Install or remove the background service
          start | stop | restart                    Control the server

          password [--generate]                     Set the sign-in password (signs out every device)
          2fa setup | 2fa disable                   Two-step sign-in with an authenticator app

          library list
          library add <folder> [--name <name>] [--kind movies|music|mixed]
          library remove <name or id>
          library check <name or id> [--all]        Which files can (not) be played, and why

          device list                               Browsers and TVs, with their approval code
          device approve <code or id>               Allow a device that is waiting for approval
          device block | remove <id>
          device signout-all                        Sign out every browser

          viewer qr [--host <address>] [--show-json]
                                                    One-time QR code to pair the HomeStream Player app
          certificate show | regenerate | export-ca <file>
          config show
          config set <key> <value>                  Keys: see 'config show'
          log [--lines <n>]                         Show the end of the server log
        """;

    /// <summary>Reads a line; when the input is an interactive console the text is hidden.</summary>
    internal static string ReadSecret(string prompt)
    {
        Console.Write(prompt);
        // Redirected input, such as a pipe from a script, is read as a plain line, because
        // Console.ReadKey throws when input is redirected.
        if (Console.IsInputRedirected) return Console.ReadLine() ?? "";

        var sb = new StringBuilder();
        while (true)
        {
            // intercept: true keeps the typed key from being echoed.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) break;
            // Backspace drops the last character and does nothing on an empty buffer.
            if (key.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            // Control keys such as Tab or Escape, and keys with no character such as the arrows,
            // are ignored.
            if (!char.IsControl(key.KeyChar)) sb.Append(key.KeyChar);
        }
        // Ends the prompt line, since the Enter key was not echoed.
        Console.WriteLine();
        return sb.ToString();
    }

    /// <summary>
    /// Returns the word after the first occurrence of name and removes both; the value is taken
    /// as-is even if it starts with "--". Example: ["D:\x","--lines","20"] returns "20" and leaves
    /// ["D:\x"]. When name is absent or the last word, it returns null and leaves the list
    /// unchanged.
    /// </summary>
    private static string? TakeOption(string name, List<string> args)
    {
        var at = args.IndexOf(name);
        if (at < 0 || at + 1 >= args.Count) return null;
        var value = args[at + 1];
        args.RemoveAt(at + 1);
        args.RemoveAt(at);
        return value;
    }

    /// <summary>
    /// List.Remove deletes only the first exact, case-sensitive match and reports whether one was
    /// found, so the flag is consumed as it is tested.
    /// </summary>
    private static bool TakeFlag(string name, List<string> args) => args.Remove(name);
}
