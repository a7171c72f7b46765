using System;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Protocol;

/// <summary>Client -> server on connect.</summary>
public sealed class HelloMessage
{
    public HelloMessage(int protocolVersion, string playerName)
    {
        ProtocolVersion = protocolVersion;
        // A null name becomes the empty string, so PlayerName is never null.
        PlayerName = playerName ?? string.Empty;
    }

    public int ProtocolVersion { get; }
    public string PlayerName { get; }
}

/// <summary>Server -> client accepting the connection: identity, the world's generation
/// parameters (so the client can generate terrain identically) and the authoritative rules and
/// movement settings.</summary>
public sealed class WelcomeMessage
{
    public WelcomeMessage(int playerId, long tick, TerrainSettings terrain, GameMode mode, GameRules rules, PlayerMovementSettings movement)
    {
        PlayerId = playerId;
        Tick = tick;
        // Terrain, rules and movement are required; a null throws at construction rather than
        // producing a partly filled welcome.
        Terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        Mode = mode;
        Rules = rules ?? throw new ArgumentNullException(nameof(rules));
        Movement = movement ?? throw new ArgumentNullException(nameof(movement));
    }

    public int PlayerId { get; }
    public long Tick { get; }
    public TerrainSettings Terrain { get; }
    public GameMode Mode { get; }
    public GameRules Rules { get; }
    public PlayerMovementSettings Movement { get; }
}

/// <summary>Server -> client refusing the connection. <paramref name="reason"/> is an English fallback;
/// <paramref name="text"/> is the structured, localized notice the client resolves against its
/// translations (omit it for an untranslatable explanation, which falls back to <paramref name="reason"/>).</summary>
public sealed class RejectedMessage
{
    public RejectedMessage(string reason, LocalText? text = null)
    {
        Reason = reason ?? string.Empty;
        // This must follow the Reason assignment. The fallback wraps the already-normalized
        // Reason, so neither Reason nor Text is ever null.
        Text = text ?? LocalText.Literal(Reason);
    }

    public string Reason { get; }

    public LocalText Text { get; }
}
