namespace Melvevik.Core;

/// <summary>Connection settings that <see cref="SlowLinkHttpTransport"/> reads.</summary>
internal sealed class MelvevikSettings
{
    /// <summary>The relay's ws:// or wss:// address; the transport derives its /files base from it.</summary>
    public string SyncUrl { get; set; } = "";

    /// <summary>Bearer token sent with every request.</summary>
    public string SyncToken { get; set; } = "";

    /// <summary>This client's name, sent as X-Melvevik-Source.</summary>
    public string SyncName { get; set; } = "";
}
