using UnityEngine;

namespace VoxelGame.Audio;

/// <summary>
/// The player's master sound level. It scales the audio listener, so every sound in the game
/// follows it, and it is kept in the player preferences.
/// </summary>
public static class SoundVolume
{
    /// <summary>
    /// The preference this level persists under. It is written on every change and read back
    /// whenever the level is applied.
    /// </summary>
    public const string PrefsKey = "VoxelGame.Volume";

    /// <summary>
    /// The level a player starts with before choosing one.
    /// </summary>
    public const float Default = 0.8f;

    public static float Value
    {
        // Clamping on read keeps an out-of-range stored value from reaching the listener.
        get => Mathf.Clamp01(PlayerPrefs.GetFloat(PrefsKey, Default));
        set
        {
            PlayerPrefs.SetFloat(PrefsKey, Mathf.Clamp01(value));
            Apply();
        }
    }

    /// <summary>
    /// Applies the level from the stored preference, so it matches the last value set or the
    /// default.
    /// </summary>
    public static void Apply()
    {
        AudioListener.volume = Value;
    }
}
