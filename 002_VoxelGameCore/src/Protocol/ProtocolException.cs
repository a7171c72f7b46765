using System;

namespace VoxelGame.Core.Protocol;

/// <summary>Raised when a received packet is malformed or truncated.</summary>
public sealed class ProtocolException : Exception
{
    /// <summary>
    /// Decode failures from bad lengths, values or leftovers surface as this type.
    /// </summary>
    public ProtocolException(string message)
        : base(message)
    {
    }
}
