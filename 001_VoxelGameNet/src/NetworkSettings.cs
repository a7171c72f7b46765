namespace VoxelGame.Net;

/// <summary>Shared client/server endpoint settings.</summary>
public static class NetworkSettings
{
    /// <summary>
    /// With DisconnectTimeoutMs at 5000, the client makes ten connect attempts spaced 500 ms apart.
    /// </summary>
    public const int DefaultPort = 7777;
    /// <summary>LiteNetLib key: a datagram with any other key is silently dropped.</summary>
    public const string ConnectionKey = "VoxelGame";
    /// <summary>
    /// Silence on the link for longer than this is treated as a lost
    /// connection; the connect attempt uses the same budget for its responses.
    /// </summary>
    public const int DisconnectTimeoutMs = 5000;
}
