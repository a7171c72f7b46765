using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VoxelGame.UI
{
	/// <summary>
	/// The explored ground underneath the map, one texture per tile. Tiles are painted a few at a time, those around
	/// the centre first, and only again when their contents or the contour setting change.
	/// </summary>
	public sealed class MapTileLayer : IDisposable
	{
		// What the underlayer wears at midnight.
		public static readonly Color NightTint = new Color(0.07f, 0.08f, 0.13f);

		public Color Tint { get; private set; } = Color.white;

		public MapTileLayer(RectTransform content)
		{
			_content = content ?? throw new ArgumentNullException(nameof(content));
		}

		/// <summary>Tiles with a view on the map - for the screen's counters.</summary>
		public int TilesShown => _tiles.Count;
		/// <summary>Tiles painted since the layer was made - for the screen's counters.</summary>
		public int TilesPainted { get; private set; }

		/// <summary>
		/// Paints the tiles under the view that are out of date, the ones around the centre tile first, at most
		/// <see cref="PaintBudget"/> of them per call.
		/// </summary>
		public void Update(World.ExploredMap map, Vector2 center, float zoom, Vector2 viewSize, Color32[] colors,
			bool contours)
		{
			// Half the view in world units: an 800×600 view at zoom 2 spans 200×150 either side of
			// the centre.
			var half = viewSize / (2f * zoom);
			// Floor and ceiling so that tiles only partly on screen are included.
			int tx0 = World.ExploredMap.TileOf(Mathf.FloorToInt(center.x - half.x));
			int tx1 = World.ExploredMap.TileOf(Mathf.CeilToInt(center.x + half.x));
			int tz0 = World.ExploredMap.TileOf(Mathf.FloorToInt(center.y - half.y));
			int tz1 = World.ExploredMap.TileOf(Mathf.CeilToInt(center.y + half.y));
			int cx = World.ExploredMap.TileOf(Mathf.FloorToInt(center.x));
			int cz = World.ExploredMap.TileOf(Mathf.FloorToInt(center.y));

			int painted = 0;
			// Around the centre first: what is nearest wants to be crisp before what is merely on screen does.
			for (int pass = 0; pass < 2 && painted < PaintBudget; pass++)
				for (int tz = tz0; tz <= tz1; tz++)
					for (int tx = tx0; tx <= tx1; tx++)
					{
						// The 3×3 block around the centre tile. Pass 0 takes only these and pass 1
						// only the rest, so each tile is visited once.
						bool near = Mathf.Abs(tx - cx) <= 1 && Mathf.Abs(tz - cz) <= 1;
						if ((pass == 0) != near)
							continue;
						var tile = map.TileAt(tx, tz);
						if (tile == null)
							continue;
						// Made even after the budget is spent, so TilesShown counts every existing
						// tile in view. Its image stays hidden until painted.
						var view = ViewOf(tile);
						// A tile is painted again only when its contents or the contour setting have changed.
						if (painted >= PaintBudget || (view.Version == tile.Version && view.Contours == contours))
							continue;
						// One buffer serves every tile and is overwritten by each paint.
						MapPainter.Paint(map, tile, colors, contours, _pixels);
						view.Texture.SetPixels32(_pixels);
						// Mipmaps are rebuilt too, since the texture has a mip chain for when the
						// map is shrunk.
						view.Texture.Apply(true);
						view.Version = tile.Version;
						view.Contours = contours;
						view.Image.enabled = true;
						TilesPainted++;
						painted++;
					}
		}

		/// <summary>Dims the tiles from white by day towards <see cref="NightTint"/> at night.</summary>
		public void SetDaylight(float daylight)
		{
			var tint = Color.Lerp(NightTint, Color.white, daylight);
			if (tint == Tint)
				return;
			Tint = tint;
			foreach (var view in _tiles.Values)
				view.Image.color = tint;
		}

		/// <summary>Magnified, a tile shows its texels crisp; shrunk, it is blurred.</summary>
		public void SetZoom(float zoom)
		{
			// At zoom 1 or more, a texel covers at least one screen pixel.
			_filter = zoom >= 1f ? FilterMode.Point : FilterMode.Bilinear;
			foreach (var view in _tiles.Values)
				view.Texture.filterMode = _filter;
		}

		public void Dispose()
		{
			foreach (var view in _tiles.Values)
				UnityEngine.Object.Destroy(view.Texture);
			_tiles.Clear();
		}

		private TileView ViewOf(World.MapTile tile)
		{
			// X goes in the high 32 bits and Z as uint in the low, so a negative Z does not
			// sign-extend over X: (1, -1) gives 0x1_FFFFFFFF.
			long key = ((long)tile.X << 32) | (uint)tile.Z;
			if (_tiles.TryGetValue(key, out var have))
				return have;

			var texture = new Texture2D(World.ExploredMap.TileSize, World.ExploredMap.TileSize, TextureFormat.RGBA32, true)
			{
				name = $"Map Tile {tile.X} {tile.Z}", wrapMode = TextureWrapMode.Clamp, filterMode = _filter,
				hideFlags = HideFlags.DontSave,
			};
			var go = new GameObject(texture.name, typeof(RectTransform), typeof(RawImage));
			var image = go.GetComponent<RawImage>();
			image.rectTransform.SetParent(_content, false);
			image.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
			image.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
			// Pivot at the bottom-left, anchored to the content's centre, so tile (X, Z) starts
			// X·Size, Z·Size from that centre.
			image.rectTransform.pivot = Vector2.zero;
			image.rectTransform.anchoredPosition = new Vector2(tile.X, tile.Z) * World.ExploredMap.TileSize;
			image.rectTransform.sizeDelta = new Vector2(World.ExploredMap.TileSize, World.ExploredMap.TileSize);
			image.texture = texture;
			image.color = Tint;
			image.raycastTarget = false;
			image.enabled = false; // blank until its first paint, not a flat block of the draw colour underneath
			// Version -1 marks the view as never painted when Update compares it with the tile.
			var view = new TileView { Texture = texture, Image = image, Version = -1 };
			_tiles[key] = view;
			return view;
		}

		// Two tiles per frame is the budget that keeps a long climb from hitching: ~130k texels.
		private const int PaintBudget = 2;

		private sealed class TileView
		{
			public Texture2D Texture;
			public RawImage Image;
			public int Version;
			public bool Contours;
		}

		private readonly RectTransform _content;
		private readonly Color32[] _pixels = new Color32[World.ExploredMap.TileSize * World.ExploredMap.TileSize];
		private readonly Dictionary<long, TileView> _tiles = new Dictionary<long, TileView>();
		/// <summary>
		/// Point until SetZoom is first called, as that is the enum's default.
		/// </summary>
		private FilterMode _filter;
	}
}
