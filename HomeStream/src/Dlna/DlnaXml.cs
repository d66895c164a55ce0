/*
 * Builds the UPnP/DLNA XML text that a media server sends and reads. It covers the device
 * description, the two service descriptions (SCPDs), SOAP request parsing with SOAP response and
 * fault envelopes, and DIDL-Lite fragments for folders and media items. Everything is produced by
 * string interpolation rather than an XML writer, so every piece of free text goes through Esc
 * before it is embedded. A DIDL-Lite document is assembled by concatenating DidlStart, any number
 * of Container and Item fragments, and DidlEnd.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using HomeStream.Media;

namespace HomeStream.Dlna;

/// <summary>UPnP/DLNA XML: the device description, the service descriptions, SOAP
/// handling and DIDL-Lite (the library lives inside Browse responses).</summary>
public static class DlnaXml
{
    /// <summary>Without DLNA.ORG_FLAGS, certain renderers (Panasonic/Denon/Harm)
    /// flatly refuse to play resources.</summary>
    public const string ContentFlags =
        "DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000";

    /// <summary>
    /// Closes the element opened by DidlStart; any fragment concatenated between the two inherits
    /// its dc, upnp and dlna namespace prefixes.
    /// </summary>
    public const string DidlEnd = "</DIDL-Lite>";

    /// <summary>
    /// Only friendlyName is escaped; uuid is placed verbatim after the "uuid:" prefix in UDN. The
    /// SCPDURL, controlURL and eventSubURL paths listed here are the ones a control point will
    /// request for each service.
    /// </summary>
    public static string DeviceDescription(string uuid, string friendlyName) => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <root xmlns="urn:schemas-upnp-org:device-1-0" xmlns:dlna="urn:schemas-dlna-org:device-1-0">
          <specVersion><major>1</major><minor>0</minor></specVersion>
          <device>
            <deviceType>urn:schemas-upnp-org:device:MediaServer:1</deviceType>
            <friendlyName>{Esc(friendlyName)}</friendlyName>
            <manufacturer>HomeStream</manufacturer>
            <modelName>HomeStream Media Server</modelName>
            <modelNumber>1.0</modelNumber>
            <modelDescription>Private media server</modelDescription>
            <UDN>uuid:{uuid}</UDN>
            <dlna:X_DLNADOC>DMS-1.50</dlna:X_DLNADOC>
            <serviceList>
              <service>
                <serviceType>urn:schemas-upnp-org:service:ContentDirectory:1</serviceType>
                <serviceId>urn:upnp-org:serviceId:ContentDirectory</serviceId>
                <SCPDURL>/dlna/cd.xml</SCPDURL>
                <controlURL>/dlna/control/cd</controlURL>
                <eventSubURL>/dlna/event/cd</eventSubURL>
              </service>
              <service>
                <serviceType>urn:schemas-upnp-org:service:ConnectionManager:1</serviceType>
                <serviceId>urn:upnp-org:serviceId:ConnectionManager</serviceId>
                <SCPDURL>/dlna/cm.xml</SCPDURL>
                <controlURL>/dlna/control/cm</controlURL>
                <eventSubURL>/dlna/event/cm</eventSubURL>
              </service>
            </serviceList>
          </device>
        </root>
        """;

    /// <summary>
    /// Scpd leaves a &lt;!--STATE--&gt; placeholder, which this property replaces with the
    /// service's state table. Each argument's relatedStateVariable must name one of those
    /// variables. The string is rebuilt on every access.
    /// </summary>
    public static string ContentDirectoryScpd => Scpd(
        Action("Browse",
            In("ObjectID", "A_ARG_TYPE_ObjectID"), In("BrowseFlag", "A_ARG_TYPE_BrowseFlag"),
            In("Filter", "A_ARG_TYPE_Filter"), In("StartingIndex", "A_ARG_TYPE_Index"),
            In("RequestedCount", "A_ARG_TYPE_Count"), In("SortCriteria", "A_ARG_TYPE_SortCriteria"),
            Out("Result", "A_ARG_TYPE_Result"), Out("NumberReturned", "A_ARG_TYPE_Count"),
            Out("TotalMatches", "A_ARG_TYPE_Count"), Out("UpdateID", "A_ARG_TYPE_UpdateID")),
        Action("GetSearchCapabilities", Out("SearchCaps", "SearchCapabilities")),
        Action("GetSortCapabilities", Out("SortCaps", "SortCapabilities")),
        Action("GetSystemUpdateID", Out("Id", "SystemUpdateID")))
        .Replace("<!--STATE-->", """
            <stateVariable sendEvents="no"><name>A_ARG_TYPE_ObjectID</name><dataType>string</dataType></stateVariable>
            <stateVariable sendEvents="no"><name>A_ARG_TYPE_BrowseFlag</name><dataType>string</dataType><allowedValueList><allowedValue>BrowseMetadata</allowedValue><allowedValue>BrowseDirectChildren</allowedValue></allowedValueList></stateVariable>
            <stateVariable sendEvents="no"><name>A_ARG_TYPE_Filter</name><dataType>string</dataType></stateVariable>
            <stateVariable sendEvents="no"><name>A_ARG_TYPE_Index</name><dataType>ui4</dataType></stateVariable>
            <stateVariable sendEvents="no"><name>A_ARG_TYPE_Count</name><dataType>ui4</dataType></stateVariable>
            <stateVariable sendEvents="no"><name>A_ARG_TYPE_SortCriteria</name><dataType>string</dataType></stateVariable>
            <stateVariable sendEvents="no"><name>A_ARG_TYPE_Result</name><dataType>string</dataType></stateVariable>
            <stateVariable sendEvents="no"><name>A_ARG_TYPE_UpdateID</name><dataType>ui4</dataType></stateVariable>
            <stateVariable sendEvents="no"><name>SearchCapabilities</name><dataType>string</dataType></stateVariable>
            <stateVariable sendEvents="no"><name>SortCapabilities</name><dataType>string</dataType></stateVariable>
            <stateVariable sendEvents="yes"><name>SystemUpdateID</name><dataType>ui4</dataType></stateVariable>
            """);

    /// <summary>
    /// Same placeholder scheme as ContentDirectoryScpd, with three evented state variables and two
    /// output-only actions.
    /// </summary>
    public static string ConnectionManagerScpd => Scpd(
        Action("GetProtocolInfo", Out("Source", "SourceProtocolInfo"), Out("Sink", "SinkProtocolInfo")),
        Action("GetCurrentConnectionIDs", Out("ConnectionIDs", "CurrentConnectionIDs")))
        .Replace("<!--STATE-->", """
            <stateVariable sendEvents="yes"><name>SourceProtocolInfo</name><dataType>string</dataType></stateVariable>
            <stateVariable sendEvents="yes"><name>SinkProtocolInfo</name><dataType>string</dataType></stateVariable>
            <stateVariable sendEvents="yes"><name>CurrentConnectionIDs</name><dataType>string</dataType></stateVariable>
            """);

    /// <summary>
    /// The comment marker inside serviceStateTable is a substitution point, not a real comment;
    /// callers must Replace it, or the table stays empty apart from that comment.
    /// </summary>
    private static string Scpd(params string[] actions) => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <scpd xmlns="urn:schemas-upnp-org:service-1-0">
          <specVersion><major>1</major><minor>0</minor></specVersion>
          <actionList>{string.Concat(actions)}</actionList>
          <serviceStateTable><!--STATE--></serviceStateTable>
        </scpd>
        """;
    /// <summary>
    /// Concatenates the already-rendered argument elements in the order given, which becomes the
    /// argument order in the SCPD.
    /// </summary>
    private static string Action(string name, params string[] args) =>
        $"<action><name>{name}</name><argumentList>{string.Concat(args)}</argumentList></action>";
    private static string In(string name, string v) =>
        $"<argument><name>{name}</name><direction>in</direction><relatedStateVariable>{v}</relatedStateVariable></argument>";
    private static string Out(string name, string v) =>
        $"<argument><name>{name}</name><direction>out</direction><relatedStateVariable>{v}</relatedStateVariable></argument>";

    /// <summary>
    /// Action is the local name of the first element inside Body, such as "Browse"; Args maps each
    /// child element's local name to its text.
    /// </summary>
    public sealed record SoapRequest(string Action, Dictionary<string, string> Args);

    /// <summary>Parses a SOAP body; null if it isn't SOAP.</summary>
    public static SoapRequest? ParseSoap(string body)
    {
        // Returns null for malformed XML, for an oversized body, for a root with no Body child,
        // and for an empty Body.
        try
        {
            // DTD/XXE are forbidden; address resolution — off.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                MaxCharactersInDocument = 1 << 20,
            };
            // A body longer than 1,048,576 characters makes the reader throw XmlException, which
            // the catch turns into null.
            using var reader = XmlReader.Create(new StringReader(body), settings);
            var envelope = XDocument.Load(reader, LoadOptions.None);
            // Matching on LocalName accepts any envelope prefix or namespace, for example s:Body
            // or SOAP-ENV:Body.
            var bodyEl = envelope.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
            var req = bodyEl?.Elements().FirstOrDefault();
            if (req == null) return null;
            // e.Value concatenates all descendant text, so an argument carrying nested markup
            // arrives as flattened text.
            var args = req.Elements().ToDictionary(
                e => e.Name.LocalName, e => e.Value);
            return new SoapRequest(req.Name.LocalName, args);
        }
        catch (XmlException) { return null; }
    }

    public static string SoapResponse(string service, string action,
        params (string Name, string Value)[] values)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("""
            <?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" s:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body>
            """);
        // For service "ContentDirectory" and action "Browse" this yields <u:BrowseResponse
        // xmlns:u="urn:schemas-upnp-org:service:ContentDirectory:1">.
        sb.Append($"<u:{action}Response xmlns:u=\"urn:schemas-upnp-org:service:{service}:1\">");
        // Values are escaped, so a DIDL-Lite Result is sent as entity-encoded text inside its
        // element; element names are inserted as given.
        foreach (var (name, value) in values) sb.Append($"<{name}>{Esc(value)}</{name}>");
        sb.Append($"</u:{action}Response></s:Body></s:Envelope>");
        return sb.ToString();
    }

    /// <summary>
    /// Always reports faultcode s:Client; the UPnP error code and the escaped description travel in
    /// the UPnPError detail.
    /// </summary>
    public static string SoapFault(int code, string description) => $"""
        <?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" s:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body><s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns="urn:schemas-upnp-org:control-1-0"><errorCode>{code}</errorCode><errorDescription>{Esc(description)}</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>
        """;

    // --- DIDL-Lite ---

    public static string DidlStart =>
        """<DIDL-Lite xmlns="urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/" xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:upnp="urn:schemas-upnp-org:metadata-1-0/upnp/" xmlns:dlna="urn:schemas-dlna-org:metadata-1-0/">""";

    /// <summary>
    /// childCount is written exactly as passed, and every folder is marked restricted and not
    /// searchable.
    /// </summary>
    public static string Container(string id, string parentId, string title, int childCount) =>
        $"<container id=\"{Esc(id)}\" parentID=\"{Esc(parentId)}\" restricted=\"1\" searchable=\"0\" childCount=\"{childCount}\"><dc:title>{Esc(title)}</dc:title><upnp:class>object.container.storageFolder</upnp:class></container>";

    public static string Item(MediaItem item, string parentId, string baseUrl, bool hasArt)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"<item id=\"{Esc(item.Id)}\" parentID=\"{Esc(parentId)}\" restricted=\"1\">");
        sb.Append($"<dc:title>{Esc(item.Title)}</dc:title>");
        // Only MediaKind.Audio gets the music-track class and tags; every other kind is described
        // as a movie.
        if (item.Kind == MediaKind.Audio)
        {
            sb.Append("<upnp:class>object.item.audioItem.musicTrack</upnp:class>");
            // The artist is written twice, as upnp:artist and as dc:creator, and is left out
            // entirely when null.
            if (item.Artist != null)
                sb.Append($"<upnp:artist>{Esc(item.Artist)}</upnp:artist><dc:creator>{Esc(item.Artist)}</dc:creator>");
            if (item.Album != null) sb.Append($"<upnp:album>{Esc(item.Album)}</upnp:album>");
            if (item.Track != null) sb.Append($"<upnp:originalTrackNumber>{item.Track}</upnp:originalTrackNumber>");
        }
        else
        {
            sb.Append("<upnp:class>object.item.videoItem.movie</upnp:class>");
        }
        // Only a year is known, so it is padded to January 1st; Year 2004 gives
        // <dc:date>2004-01-01</dc:date>.
        if (item.Year is { } year) sb.Append($"<dc:date>{year}-01-01</dc:date>");
        if (hasArt) sb.Append(
            $"<upnp:albumArtURI dlna:profileID=\"JPEG_TN\">{Esc(baseUrl)}/dlna/art/{item.Id}.jpg</upnp:albumArtURI>");

        // The res attributes are collected separately and start with a space, so <res{res}>
        // renders as <res protocolInfo="..." size="...">. protocolInfo combines the item's MIME
        // type with ContentFlags.
        var res = new System.Text.StringBuilder(
            $" protocolInfo=\"http-get:*:{item.Mime}:{ContentFlags}\" size=\"{item.Size}\"");
        // A null, zero or negative duration leaves the attribute out.
        if (item.Duration is > 0) res.Append($" duration=\"{Duration(item.Duration.Value)}\"");
        // Height is written alongside Width without its own check; Width 1920 and Height 1080 give
        // resolution="1920x1080".
        if (item.Width > 0) res.Append($" resolution=\"{item.Width}x{item.Height}\"");
        sb.Append($"<res{res}>{Esc(baseUrl)}/dlna/media/{item.Id}{Esc(item.Extension)}</res>");
        sb.Append("</item>");
        return sb.ToString();
    }

    private static string Duration(double seconds)
    {
        // 3725.5 seconds gives 1 hour, 2 minutes, 5 seconds and 500 ms, formatted as
        // "1:02:05.500".
        var t = TimeSpan.FromSeconds(seconds);
        // TotalHours is truncated rather than wrapped at 24, so 90000 seconds shows as
        // "25:00:00.000". The invariant culture keeps the separators and digits fixed.
        return string.Create(CultureInfo.InvariantCulture,
            $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds:000}");
    }

    /// <summary>GetProtocolInfo(Source) — MIMEs we serve, so a renderer decides on its own.</summary>
    public static string SourceProtocols => string.Join(',',
        new[]
        {
            "video/mp4", "video/x-matroska", "video/webm", "video/x-msvideo", "video/mpeg",
            "video/mp2t", "video/quicktime", "video/x-ms-wmv",
            "audio/mpeg", "audio/mp4", "audio/flac", "audio/wav", "audio/ogg", "audio/x-ms-wma",
            "audio/aac",
        }.Select(m => $"http-get:*:{m}:*"));

    /// <summary>
    /// SecurityElement.Escape replaces &amp;, &lt;, &gt;, " and ' with entities and returns null
    /// for null input; the ?? turns null into an empty string, so every call yields text usable in
    /// both attributes and elements.
    /// </summary>
    public static string Esc(string? s) => System.Security.SecurityElement.Escape(s) ?? "";
}
