using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelGame.UI
{
	/// <summary>
	/// The placed-marker glyphs, pixel art drawn at run time so the screen ships without an asset bundle - a white
	/// shape inside a dark outline, so the marker's colour is what reads at a glance.
	/// </summary>
	public sealed class MapPictures : IDisposable
	{
		/// <summary>
		/// Shape coordinates run from -15.5 to 15.5 across this grid, so an outline two texels wide
		/// fits only around shapes that stay inside about ±13.5.
		/// </summary>
		private const int IconSize = 32;

		/// <summary>
		/// Built once per name and cached. Names are matched case-sensitively, and any not listed
		/// in ShapeOf get the plain disc.
		/// </summary>
		public Sprite Get(string name)
		{
			if (_sprites.TryGetValue(name, out var have))
				return have;
			var texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false)
			{
				name = "Map " + name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
				hideFlags = HideFlags.DontSave,
			};
			// Left at default, a pixel is fully transparent, so only the shape and its outline
			// show.
			var pixels = new Color32[IconSize * IconSize];
			var shape = ShapeOf(name);
			for (int v = 0; v < IconSize; v++)
				for (int u = 0; u < IconSize; u++)
				{
					// -16..16, Y up, so every shape is drawn about its own centre.
					float cx = u + 0.5f - IconSize / 2f, cy = v + 0.5f - IconSize / 2f;
					if (shape(cx, cy))
						pixels[u + v * IconSize] = new Color32(255, 255, 255, 255);
					else if (shape(cx - 2f, cy) || shape(cx + 2f, cy) || shape(cx, cy - 2f) || shape(cx, cy + 2f)
						|| shape(cx - 1.4f, cy - 1.4f) || shape(cx + 1.4f, cy + 1.4f)
						|| shape(cx - 1.4f, cy + 1.4f) || shape(cx + 1.4f, cy - 1.4f))
						pixels[u + v * IconSize] = new Color32(10, 12, 16, 230);
				}
			texture.SetPixels32(pixels);
			// No mip chain, and the CPU copy is dropped, so these pixels cannot be read back
			// afterwards.
			texture.Apply(false, true);
			// Kept apart from the sprite so Dispose can destroy the texture as well.
			_textures.Add(texture);

			var sprite = Sprite.Create(texture, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
			sprite.name = texture.name;
			_sprites[name] = sprite;
			return sprite;
		}

		public static Color ColorOf(int index)
		{
			// Out-of-range indices clamp to the first or last colour. Colours are packed 0xRRGGBB
			// with alpha ignored: 0xFF8000 gives (255, 128, 0, 255).
			uint c = World.ExploredMap.MarkerColors[Mathf.Clamp(index, 0, World.ExploredMap.MarkerColors.Length - 1)];
			return new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
		}

		public void Dispose()
		{
			foreach (var sprite in _sprites.Values)
				UnityEngine.Object.Destroy(sprite);
			_sprites.Clear();
			foreach (var texture in _textures)
				UnityEngine.Object.Destroy(texture);
			_textures.Clear();
		}

		private static Func<float, float, bool> ShapeOf(string name)
		{
			switch (name)
			{
				case "arrow":
					// An arrow-head pointing up, notched at its base.
					return (u, v) => v <= 12f && v >= -10f && Mathf.Abs(u) <= (12f - v) * 0.45f
						&& !(v < -3f && Mathf.Abs(u) < (-3f - v) * 0.9f);
				case "spawn":
					// A dot in a ring - somewhere to come back to.
					return (u, v) => { float r = Mathf.Sqrt(u * u + v * v); return r <= 3.5f || r >= 7f && r <= 10f; };
				case "death":
					// A cross: somewhere you lost what you were carrying.
					return (u, v) => Mathf.Abs(u) <= 9f && Mathf.Abs(v) <= 9f && (Mathf.Abs(u - v) <= 3f || Mathf.Abs(u + v) <= 3f);
				case "player":
					return (u, v) => u * u + v * v <= 36f;
				case "Coal":
					// A diamond.
					return (u, v) => Mathf.Abs(u) + Mathf.Abs(v) <= 10f;
				case "Iron":
					// An ingot, wider at its foot.
					return (u, v) => v >= -6f && v <= 6f && Mathf.Abs(u) <= 11f - (v + 6f) * 0.45f;
				case "Copper":
					// A triangle pointing up.
					return (u, v) => v >= -8f && v <= 9f && Mathf.Abs(u) <= (9f - v) * 0.6f;
				case "Clay":
					// A bar.
					return (u, v) => Mathf.Abs(u) <= 10f && Mathf.Abs(v) <= 5f;
				case "Mine":
					// A tunnel mouth.
					return (u, v) => {
						bool frame = Mathf.Abs(u) <= 10f && v <= 4f && v >= -9f
							|| v > 4f && u * u + (v - 4f) * (v - 4f) <= 100f;
						bool wheel = Mathf.Abs(u) <= 5f && v <= 4f && v >= -9f
							|| v > 4f && u * u + (v - 4f) * (v - 4f) <= 25f;
						return frame && !wheel;
					};
				case "House":
					// A gable on a plinth.
					return (u, v) => Mathf.Abs(u) <= 8f && v <= 1f && v >= -9f
						|| v > 1f && v <= 10f && Mathf.Abs(u) <= (10f - v) * 1.2f;
				case "Water":
					// A drop.
					return (u, v) => u * u + (v + 3f) * (v + 3f) <= 49f
						|| v >= -3f && v <= 10f && Mathf.Abs(u) <= (10f - v) * 0.55f;
				default:
					return (u, v) => u * u + v * v <= 64f;
			}
		}

		private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
		private readonly List<Texture2D> _textures = new List<Texture2D>();
	}
}
