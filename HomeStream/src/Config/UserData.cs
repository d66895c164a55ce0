namespace HomeStream.Config;

/// <summary>What the viewer keeps between visits, shared by every device: userdata.json.</summary>
public sealed class UserData
{
    /// <summary>Item and folder ids, newest first.</summary>
    public List<string> Favourites { get; set; } = [];
    /// <summary>Resume positions by item id.</summary>
    public Dictionary<string, PlayState> Progress { get; set; } = [];
    /// <summary>Newest first.</summary>
    public List<RecentItem> Recent { get; set; } = [];
    public List<Playlist> Playlists { get; set; } = [];
}

public sealed class PlayState
{
    public double Position { get; set; }
    public double Duration { get; set; }
    public DateTimeOffset Updated { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Played into the last twentieth, where the credits run.</summary>
    public bool Finished => Duration > 0 && Position >= Duration * 0.95;
}

public sealed class RecentItem
{
    public string Id { get; set; } = "";
}

public sealed class Playlist
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Items { get; set; } = [];
    public DateTimeOffset Updated { get; set; } = DateTimeOffset.UtcNow;
}
