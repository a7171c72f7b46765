using System;
using UnityEngine;

namespace VoxelGame.World
{
    /// <summary>
    /// The chosen view distance in chunks, remembered across launches and applied to the camera's fog
    /// and far clip plane.
    /// </summary>
    public static class ViewDistanceSetting
    {
        public const string PrefsKey = "VoxelGame.ViewDistance";
        public const int Default = 8;
        public const int Min = 4;
        public const int Max = 14;

        /// <summary>The fog start as a share of the fog end.</summary>
        private const float FogStartShare = 0.58f;

        public static event Action<int> Changed;

        /// <summary>The player's chosen view distance in chunks, read from the stored settings and clamped to the range.</summary>
        public static int Value
        {
            // The stored value is clamped on reading as well, so an out-of-range stored setting
            // still yields 4 to 14.
            get => Mathf.Clamp(PlayerPrefs.GetInt(PrefsKey, Default), Min, Max);
            set
            {
                int clamped = Mathf.Clamp(value, Min, Max);
                // This is read before the write, so the event fires only when the clamped distance
                // changes. Setting 20 twice fires at most once.
                int previous = Value;
                PlayerPrefs.SetInt(PrefsKey, clamped);
                if (clamped != previous) Changed?.Invoke(clamped);
            }
        }

        /// <summary>A view distance in chunks, in blocks.</summary>
        public static int Blocks(int chunks) => chunks * 16;

        /// <summary>The fog reaches its full density here: one block shy of the fully drawn edge.</summary>
        public static float FogEnd(int chunks) => Blocks(chunks) - 1f;

        /// <summary>A fixed share of the fog end, rounded to the block.</summary>
        public static float FogStart(int chunks) => Mathf.Round(FogStartShare * FogEnd(chunks));

        /// <summary>Two chunks of margin past the view distance.</summary>
        public static float FarClip(int chunks) => Blocks(chunks) + 32f;

        /// <summary>Sets the scene's fog and the camera's far clip plane for the view distance.</summary>
        public static void ApplyView(int chunks, Camera camera)
        {
            // For 8 chunks, the fog runs from 74 to 127 blocks (0.58 × 127 = 73.66, rounded) and
            // the far clip is at 160. The Changed event is not raised here.
            RenderSettings.fogStartDistance = FogStart(chunks);
            RenderSettings.fogEndDistance = FogEnd(chunks);
            if (camera != null) camera.farClipPlane = FarClip(chunks);
        }
    }
}
