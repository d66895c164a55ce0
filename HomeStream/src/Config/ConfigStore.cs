using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HomeStream.Config;

/// <summary>
/// The settings folder that the server and the settings program share: settings, devices, the
/// viewer's data, keys and the status file. Both programs write the same files, so every write
/// goes to a temporary file that is then renamed into place, and a reader never sees half a file.
/// </summary>
public sealed class ConfigStore
{
    /// <summary>camelCase names and enums as text, so the files can be read and edited by hand.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>One lock for every read-change-write in this process.</summary>
    private static readonly object Lock = new();

    public string Directory { get; }
    public string ConfigFile => Path.Combine(Directory, "config.json");
    public string DevicesFile => Path.Combine(Directory, "devices.json");
    public string UserDataFile => Path.Combine(Directory, "userdata.json");
    public string StatusFile => Path.Combine(Directory, "status.json");
    public string LogFile => Path.Combine(Directory, "homestream.log");
    public string LinkKeyFile => Path.Combine(Directory, "link.key");
    public string DlnaUuidFile => Path.Combine(Directory, "dlna-uuid.txt");

    /// <param name="directory">null for the shared default folder; HOMESTREAM_DATA, when set, replaces that default.</param>
    public ConfigStore(string? directory)
    {
        Directory = directory
                    ?? (Environment.GetEnvironmentVariable("HOMESTREAM_DATA") is { Length: > 0 } fromEnvironment ? fromEnvironment
                        : OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HomeStream")
                        : OperatingSystem.IsMacOS() ? "/Library/Application Support/HomeStream"
                        : "/var/lib/homestream");
        System.IO.Directory.CreateDirectory(Directory);
    }

    /// <summary>The file's last write time in UTC; a fixed early date when it does not exist.</summary>
    public DateTime LastWrite(string file) => File.GetLastWriteTimeUtc(file);

    /// <summary>The settings; a first call on a fresh folder saves the defaults.</summary>
    public ServerConfig LoadConfig()
    {
        lock (Lock)
        {
            if (Read<ServerConfig>(ConfigFile) is { } config) return config;
            config = new ServerConfig();
            Write(ConfigFile, config);
            return config;
        }
    }

    public DeviceList LoadDevices() => Read<DeviceList>(DevicesFile) ?? new DeviceList();

    public DeviceList UpdateDevices(Action<DeviceList> change) => Update(DevicesFile, change);

    public UserData LoadUserData() => Read<UserData>(UserDataFile) ?? new UserData();

    /// <summary>An exception thrown by the change leaves the file as it was.</summary>
    public UserData UpdateUserData(Action<UserData> change) => Update(UserDataFile, change);

    private static T Update<T>(string file, Action<T> change) where T : class, new()
    {
        lock (Lock)
        {
            var value = Read<T>(file) ?? new T();
            change(value);
            Write(file, value);
            return value;
        }
    }

    /// <summary>32 random bytes kept in the file, made on first use.</summary>
    public byte[] LoadOrCreateKey(string file)
    {
        lock (Lock)
        {
            if (File.Exists(file) && File.ReadAllBytes(file) is { Length: >= 32 } key) return key;
            key = RandomNumberGenerator.GetBytes(32);
            WriteBytes(file, key);
            return key;
        }
    }

    public static void Write<T>(string file, T value) => WriteBytes(file, JsonSerializer.SerializeToUtf8Bytes(value, Json));

    public static void WriteText(string file, string text) => WriteBytes(file, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>null when the file does not exist.</summary>
    public static T? Read<T>(string file) where T : class
    {
        if (!File.Exists(file)) return null;
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return JsonSerializer.Deserialize<T>(stream, Json);
    }

    public static void WriteBytes(string file, byte[] bytes)
    {
        // A unique temporary name, so two processes writing at once never share one.
        var temp = $"{file}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, file, overwrite: true);
    }
}
