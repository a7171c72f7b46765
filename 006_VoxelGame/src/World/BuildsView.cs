using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Looks;

namespace VoxelGame.World
{
	/// <summary>
	/// Draws the builds of the world, block by block. A build is `Looks.PartModel` — a
	/// standing piece plus one piece for each moving group — or it is the stand-in below,
	/// painted from the block's own look with its port marks.
	///
	/// Which shape a block makes and which way it is turned is `BuildCells`' answer.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class BuildsView : MonoBehaviour
	{
		const int Tile = 64;
		const int Tiles = 7;

		/// <summary>The stand-in's sheet: side, top, bottom, then the four port marks —
		/// its own, its lid's, cyan and blue — painted with `BuildModel.PortMark`.</summary>
		const int SideTile = 0, TopTile = 1, BottomTile = 2;
		const int PutsInTile = 3, TakesOutTile = 4, ShaftTile = 5, WaterTile = 6;

		/// <summary>How often the light under the builds is read again.</summary>
		const float LightSeconds = 0.25f;

		readonly Dictionary<BlockPos, Build> _builds = new Dictionary<BlockPos, Build>();
		/// <summary>
		/// Per chunk and section, the builds the last drawing showed, so a redraw can drop the ones
		/// gone and an unload can drop them all.
		/// </summary>
		readonly Dictionary<ChunkPos, Dictionary<int, List<BlockPos>>> _bySection =
			new Dictionary<ChunkPos, Dictionary<int, List<BlockPos>>>();
		readonly Dictionary<BlockId, Material> _materials = new Dictionary<BlockId, Material>();
		readonly List<Texture2D> _textures = new List<Texture2D>();
		readonly HashSet<BlockPos> _drawnNow = new HashSet<BlockPos>();
		readonly Dictionary<Vector3Int, byte> _frontLight = new Dictionary<Vector3Int, byte>();
		readonly HashSet<Vector3Int> _shut = new HashSet<Vector3Int>();

		VoxelWorld _world;
		MachineActivityView _activity;
		MechanicalPartsView _parts;
		float _lightAt;

		public static BuildsView Attach(VoxelWorld world)
		{
			var view = world.GetComponent<BuildsView>();
			if (view == null)
				view = world.gameObject.AddComponent<BuildsView>();
			view.World = world;
			MachineActivityView.Attach(world);
			return view;
		}

		public VoxelWorld World
		{
			get => _world;
			set
			{
				// Setting the same world again must not subscribe twice.
				if (_world == value)
					return;
				if (_world != null)
				{
					_world.ModelCellsDrawn -= OnSectionDrawn;
					_world.ChunkUnloaded -= OnChunkUnloaded;
				}
				_world = value;
				if (_world != null)
				{
					_world.ModelCellsDrawn += OnSectionDrawn;
					_world.ChunkUnloaded += OnChunkUnloaded;
				}
			}
		}

		public int BuildCount => _builds.Count;

		/// <summary>
		/// The renderer of the first piece of the build standing at `main`.
		/// </summary>
		public bool TryGetBuild(BlockPos main, out MeshRenderer model)
		{
			var found = _builds.TryGetValue(main, out var build);
			model = found ? build.Renderer : null;
			return found;
		}

		/// <summary>True when the block has a rolling group of this id; `runs` tells whether it
		/// is moving. False for a block without such a group.</summary>
		public bool TryGetRunning(BlockPos main, int group, out bool runs)
		{
			runs = false;
			var found = _builds.TryGetValue(main, out var build);
			if (!found)
				return false;
			foreach (var piece in build.Pieces)
				if (piece.Group.HasValue && piece.Group.Value.Id == group && piece.Group.Value.Motion == PartMotion.Flow)
				{
					runs = piece.Moving;
					return true;
				}
			return false;
		}

		public bool TryGetGroup(BlockPos main, int group, out Transform piece)
		{
			piece = null;
			var found = _builds.TryGetValue(main, out var build);
			if (!found)
				return false;
			// Should several pieces share the id, the last one is given.
			foreach (var candidate in build.Pieces)
				if (candidate.Group.HasValue && candidate.Group.Value.Id == group)
					piece = candidate.Transform;
			return piece != null;
		}

		void OnSectionDrawn(ChunkPos chunk, int section, ChunkMeshBuilder.ModelCells models)
		{
			var cells = models.Builds;
			if (!_bySection.TryGetValue(chunk, out var bySection))
			{
				bySection = new Dictionary<int, List<BlockPos>>();
				_bySection.Add(chunk, bySection);
			}
			if (!bySection.TryGetValue(section, out var last))
			{
				last = new List<BlockPos>();
				bySection.Add(section, last);
			}

			var origin = VoxelMath.ChunkOrigin(chunk);
			_drawnNow.Clear();
			foreach (var cell in cells)
			{
				var main = new BlockPos(origin.X + cell.x, cell.y, origin.Z + cell.z);
				// A cell is a clue, not a certainty: only a cell that resolves to itself is a build.
				if (Show(main))
					_drawnNow.Add(main);
			}

			// Builds this section showed before but not now are gone from the world.
			foreach (var cell in last)
				if (!_drawnNow.Contains(cell))
					Remove(cell);
			last.Clear();
			last.AddRange(_drawnNow);
		}

		void OnChunkUnloaded(ChunkPos chunk)
		{
			if (!_bySection.TryGetValue(chunk, out var bySection))
				return;
			foreach (var cells in bySection.Values)
				foreach (var cell in cells)
					Remove(cell);
			_bySection.Remove(chunk);
		}

		/// <summary>
		/// Shows the build `main` resolves to — which, for a lid, is its group's main, so
		/// its two cells lead to it once and there aren't two of them.
		/// </summary>
		bool Show(BlockPos main)
		{
			var view = (IBlockView)_world;
			var resolved = default(BlockPos);
			var shape = default(BuildShape);
			var turn = 0;
			// A lid cell resolves to its group's main; any cell that doesn't resolve to itself
			// loses what it showed.
			if (!BuildCells.TryResolve(view, main, out resolved, out shape, out turn) || resolved != main)
			{
				Remove(main);
				return false;
			}

			var block = view.GetBlock(main);
			// Same block, same turn: the build stands as is; anything else is rebuilt from
			// scratch.
			if (_builds.TryGetValue(main, out var existing) && existing.Block == block && existing.Turn == turn)
				return true;
			Remove(main);

			var go = new GameObject($"Build {block} {main}");
			go.transform.SetParent(transform, false);
			go.transform.position = new Vector3(main.X, main.Y, main.Z);

			var build = new Build { Root = go, Block = block, Turn = turn };
			if (_world.Looks.TryGetPartModel(block, out var parts))
			{
				// The standing piece takes every quad outside a moving group; each group
				// gets a piece of its own, hung at its pivot.
				var standing = AddPiece(build, "Standing", Vector3.zero, parts.Material);
				PartModelBuilder.Fill(standing.Mesh, parts.Sheet, shape, turn, -1, 0f, 1000f,
					Vector3.zero, standing.Fronts);
				foreach (var group in parts.Model.Groups)
				{
					var pivot = PartModelBuilder.PivotOf(group, shape, turn);
					var piece = AddPiece(build, $"Group {group.Id}", pivot, parts.Material);
					var flow = group.Motion == PartMotion.Flow ? new List<Vector3>() : null;
					var cool = group.Motion == PartMotion.Glow && PartModelBuilder.HasColdLook(parts.Model, group.Id)
						? new List<Vector2>()
						: null;
					PartModelBuilder.Fill(piece.Mesh, parts.Sheet, shape, turn, group.Id, 0f, 1000f, pivot,
						piece.Fronts, flow, cool);
					if (cool != null)
					{
						// Idle shows the cold pixels and a lit piece the hot ones.
						piece.HotUvs = piece.Mesh.uv;
						piece.ColdUvs = cool.ToArray();
						piece.Mesh.uv = piece.ColdUvs;
					}
					if (flow != null)
						piece.Mesh.SetUVs(1, RunsOf(flow, group.Amount));
					piece.Group = group;
					piece.Axis = PartModelBuilder.Turn(group.Axis, turn).normalized;
					piece.Length = parts.Model.LengthOf(group.Id, AxisOf(group.Axis));
					// Other motions start as moving, so their first idle update goes through the
					// reset in `Move` and sets them at rest.
					piece.Moving = group.Motion != PartMotion.Glow && group.Motion != PartMotion.Flow;
					piece.Seen = group.IsSeen(false);
					piece.Renderer.enabled = piece.Seen;
				}

				// A group that follows another hangs from it, keeping where it was built.
				foreach (var piece in build.Pieces)
					if (piece.Group.HasValue && piece.Group.Value.Follows >= 0)
						foreach (var parent in build.Pieces)
							if (parent.Group.HasValue && parent.Group.Value.Id == piece.Group.Value.Follows)
							{
								// Kept in world space, so `Rest` is read again in the parent's
								// space, which `Place` moves it from.
								piece.Transform.SetParent(parent.Transform, true);
								piece.Rest = piece.Transform.localPosition;
							}
			}
			else
			{
				var standIn = AddPiece(build, "Stand-in", Vector3.zero, MaterialOf(block));
				BuildModel.Fill(standIn.Mesh, shape, turn, 0f, BuildModel.HeightOf(shape), SideTile, TopTile, BottomTile,
					Tiles, false, standIn.Fronts, PutsInTile, TakesOutTile, ShaftTile, WaterTile);
			}
			// All zero to start, and every colour written has alpha 255, so the first pass always
			// writes every face.
			foreach (var piece in build.Pieces)
				// Filled in by `Light`, which writes the mesh only when a colour changes.
				piece.Colors = new Color32[piece.Fronts.Count];
			build.Renderer = build.Pieces[0].Renderer;
			Light(main, build);
			_builds.Add(main, build);
			return true;
		}

		/// <summary>One piece of a build: its transform is the joint, its mesh the
		/// quads of one moving group (or, without one, the standing block).</summary>
		static Piece AddPiece(Build build, string name, Vector3 at, Material material)
		{
			var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
			go.transform.SetParent(build.Root.transform, false);
			go.transform.localPosition = at;
			var piece = new Piece
			{
				Transform = go.transform,
				Rest = at,
				Mesh = new Mesh { name = $"Build {build.Block} {name}" }
			};
			go.GetComponent<MeshFilter>().sharedMesh = piece.Mesh;
			piece.Renderer = go.GetComponent<MeshRenderer>();
			piece.Renderer.sharedMaterial = material;
			piece.Renderer.shadowCastingMode = ShadowCastingMode.On;
			build.Pieces.Add(piece);
			return piece;
		}

		void Update()
		{
			if (_world == null || _builds.Count == 0)
				return;
			if (_activity == null)
				_activity = _world.GetComponent<MachineActivityView>();
			if (_parts == null)
				_parts = _world.GetComponent<MechanicalPartsView>();
			var dt = Time.deltaTime;
			foreach (var pair in _builds)
				foreach (var piece in pair.Value.Pieces)
					if (piece.Group.HasValue)
						Move(pair.Key, pair.Value, piece, dt);
		}

		/// <summary>Moves one group about its joint while its bit of the block's activity is
		/// set. A group with a level follows that level instead; a heated group swaps its
		/// colours and pixels; a rolling group hands its motion to the shader.</summary>
		void Move(BlockPos main, Build build, Piece piece, float dt)
		{
			var group = piece.Group.Value;

			// A group with a level eases towards the level the block's state gives.
			if (group.Level != GroupLevel.None)
			{
				var target = LevelOf(main, group.Level);
				// The first time, the level is placed at once rather than eased up from zero. At
				// 1.5 a second, a full change from 0 to 1 takes about two thirds of a second.
				var next = piece.Placed
					? Mathf.MoveTowards(piece.Level, target, LevelPerSecond * dt)
					: target;
				if (next == piece.Level && piece.Placed)
					return;
				piece.Level = next;
				piece.Placed = true;
				Place(piece, group, next);
				return;
			}

			// A group turned by its shaft runs on the shaft's known turning rather than on
			// an activity bit.
			var perShaft = group.PerShaftTurn && group.Bit == MachineActivity.None;
			var turningRate = perShaft && _parts != null ? _parts.KnownTurningOf(main) : 0;
			var active = perShaft
				? turningRate > 0
				: _activity != null && (_activity.ActivityAt(main) & group.Bit) != 0;

			// Showing or not is a catch-up, not an edge.
			var seen = group.IsSeen(active);
			if (piece.Seen != seen)
			{
				piece.Seen = !piece.Seen;
				piece.Renderer.enabled = piece.Seen;
			}

			// A heated piece's look is its colours and pixels, not its position.
			if (group.Motion == PartMotion.Glow)
			{
				if (active != piece.Moving)
				{
					piece.Moving = active;
					// A heated piece's block light depends on `Moving`, so its colours are read
					// again.
					Light(main, build);
					if (piece.ColdUvs != null)
						piece.Mesh.uv = active ? piece.HotUvs : piece.ColdUvs;
				}
				return;
			}

			// A runner is moved by the shader; nothing moves here but its flag.
			if (group.Motion == PartMotion.Flow)
			{
				if (active != piece.Moving)
				{
					piece.Moving = active;
					piece.Renderer.SetShaderUserValue(active ? 512u : 0u);
				}
				return;
			}

			if (active)
			{
				var speed = group.StrokesPerSecond;
				if (group.PerShaftTurn)
				{
					// Turning is out of 1000: at 500 a group runs at 0.3 of its stroke rate;
					// without a parts view it runs at 0.6.
					var turning = perShaft ? turningRate : _parts != null ? _parts.TurningOf(main) : 1000;
					speed *= turning / 1000f * 0.6f;
				}
				// Phase stays in [0, 1); one unit is one stroke or one full turn.
				piece.Phase = Mathf.Repeat(piece.Phase + speed * dt, 1f);
			}
			else
			{
				if (!piece.Moving)
					return;
				// A shaft-turned group keeps its phase so it resumes where it stopped.
				if (!perShaft)
					piece.Phase = 0f;
			}

			piece.Moving = active;
			if (group.Motion == PartMotion.Turn)
				// A shaft-turned spindle keeps where it got to while nothing turns it.
				piece.Transform.localRotation = Quaternion.AngleAxis((active || perShaft) ? piece.Phase * 360f : 0f, piece.Axis);
			else
				Place(piece, group, active ? group.Reach(piece.Phase) : 0f);
		}

		/// <summary>Puts a group where `reach` says along its motion: turned, stretched
		/// along its axis, or slid along it.</summary>
		static void Place(Piece piece, MovingGroup group, float reach)
		{
			switch (group.Motion)
			{
				case PartMotion.Swing:
				case PartMotion.Rock:
					piece.Transform.localRotation = Quaternion.AngleAxis(group.Amount * reach, piece.Axis);
					break;
				case PartMotion.Stretch:
					// A group of no length isn't stretched. Amount 8 at reach 0.5 over length 16
					// gives 1.25 along the axis.
					var stretch = piece.Length > 0 ? group.Amount * reach / piece.Length : 0f;
					piece.Transform.localScale = Vector3.one
						+ new Vector3(Mathf.Abs(piece.Axis.x), Mathf.Abs(piece.Axis.y),
							Mathf.Abs(piece.Axis.z)) * stretch;
					break;
				default:
					// Amount is in 64ths of a block: 32 at full reach slides half a block.
					piece.Transform.localPosition = piece.Rest + piece.Axis * (group.Amount * reach / 64f);
					break;
			}
		}

		/// <summary>Where a group's level reads from: `GroupLevel.Speed` is the known turning of
		/// the block, `GroupLevel.Lacking` how full its well is.</summary>
		float LevelOf(BlockPos main, GroupLevel level)
		{
			switch (level)
			{
				case GroupLevel.Speed:
					// 1000 is taken as full turning; anything above still reads 1.
					return _parts == null ? 0f : Mathf.Clamp01(_parts.KnownTurningOf(main) / 1000f);
				case GroupLevel.Lacking:
					// With 2 of 8 units, the level is 1 − 2/8 = 0.75.
					return 1f - BlockShapes.WellUnits(_world.GetState(main)) / 8f;
			}
			return 0f;
		}

		// The widest component of a direction — which one of the three axes it runs along.
		static int AxisOf(Vector3 axis)
		{
			var x = Mathf.Abs(axis.x);
			var y = Mathf.Abs(axis.y);
			var z = Mathf.Abs(axis.z);
			// Ties go to the earlier axis: (1, 1, 0) counts as x.
			return x >= y && x >= z ? 0 : y >= z ? 1 : 2;
		}

		/// <summary>One run per vertex of the flow: its place and the speed over its length.</summary>
		static List<Vector4> RunsOf(List<Vector3> flow, float speed)
		{
			var runs = new List<Vector4>(flow.Count);
			// Speed over length: a speed of 4 over a run of 2 gives 2.
			foreach (var f in flow)
				// No length means no run of its own: the vertex stays at rest.
				runs.Add(f.z > 0f ? new Vector4(f.x, f.y, speed / f.z, 0f) : Vector4.zero);
			return runs;
		}

		/// <summary>
		/// Reads the light under every build again, every `LightSeconds`.
		/// </summary>
		void LateUpdate()
		{
			// Unscaled time, so light still refreshes when game time is slowed or stopped.
			if (_world == null || _builds.Count == 0 || Time.unscaledTime < _lightAt)
				return;
			_lightAt = Time.unscaledTime + LightSeconds;
			foreach (var pair in _builds)
				Light(pair.Key, pair.Value);
		}

		/// <summary>
		/// Reads the light in front of every face of the build. A front whose block lets no
		/// light through is shut and takes the brightest light of the open ones instead.
		/// </summary>
		void Light(BlockPos main, Build build)
		{
			_frontLight.Clear();
			_shut.Clear();
			byte light = 0;
			foreach (var piece in build.Pieces)
				// Each face is four vertices with the same front.
				for (var at = 0; at < piece.Fronts.Count; at += 4)
				{
					var front = piece.Fronts[at];
					if (_frontLight.ContainsKey(front))
						continue;
					var cell = new Vector3Int(main.X + front.x, main.Y + front.y, main.Z + front.z);
					var value = _world.GetLight(cell);
					_frontLight.Add(front, value);
					// A filter of 15 or more shuts a front. Sky and block light are each the
					// brightest of the open fronts, and may come from different ones.
					if (_world.Blocks.LightFilterOf(_world.GetBlock(cell), _world.GetState(CoreConversions.ToBlockPos(cell))) >= 15)
						_shut.Add(front);
					else
						light = ChunkLighting.Pack(
							Mathf.Max(ChunkLighting.Sky(value), ChunkLighting.Sky(light)),
							Mathf.Max(ChunkLighting.Block(value), ChunkLighting.Block(light)));
				}
			foreach (var piece in build.Pieces)
				Light(piece, light);
		}

		void Light(Piece piece, byte brightest)
		{
			var heated = piece.Moving && piece.Group.HasValue && piece.Group.Value.Motion == PartMotion.Glow;
			var spinning = piece.Group.HasValue && piece.Group.Value.Motion == PartMotion.Turn;
			var changed = false;
			for (var at = 0; at < piece.Fronts.Count; at += 4)
			{
				var front = piece.Fronts[at];
				// A spinning piece's faces don't keep facing their fronts, so all of them take the
				// brightest.
				var value = spinning || _shut.Contains(front) ? brightest : _frontLight[front];
				// A heated piece shows full block light, however dark its surroundings.
				var heat = heated ? 15 : ChunkLighting.Block(value);
				// Times 17 spreads 0..15 over 0..255: 15 gives 255.
				var color = new Color32(
					(byte)(ChunkLighting.Sky(value) * 17), (byte)(heat * 17), 255, 255);
				// The four corners are always written together, so the first stands for the face.
				if (!piece.Colors[at].Equals(color))
				{
					for (var corner = 0; corner < 4; corner++)
						piece.Colors[at + corner] = color;
					changed = true;
				}
			}
			if (changed)
				piece.Mesh.colors32 = piece.Colors;
		}

		Material MaterialOf(BlockId block)
		{
			if (_materials.TryGetValue(block, out var material))
				return material;

			var sheet = new Texture2D(Tile * Tiles, Tile, TextureFormat.RGBA32, false)
			{
				name = $"Build Sheet {block}",
				filterMode = FilterMode.Point,
				wrapMode = TextureWrapMode.Clamp
			};
			var pixels = new Color32[sheet.width * sheet.height];
			if (_world.Appearance != null && _world.Appearance.TryGetVisual(block, out var visual))
				for (var y = 0; y < Tile; y++)
					for (var x = 0; x < Tile; x++)
					{
						// The sheet is seven tiles wide, so a row is 448 pixels.
						var row = y * Tile * Tiles;
						var face = Opaque(BlockTexturePainter.Pixel(visual, BlockTile.Side, x, y, 0));
						pixels[row + x] = face;
						pixels[row + Tile + x] = Opaque(BlockTexturePainter.Pixel(visual, BlockTile.Top, x, y, 0));
						pixels[row + 2 * Tile + x] = Opaque(BlockTexturePainter.Pixel(visual, BlockTile.Bottom, x, y, 0));
						// The port marks are painted over the side face.
						pixels[row + 3 * Tile + x] = BuildModel.PortMark(face, x, y, Tile, false, null);
						pixels[row + 4 * Tile + x] = BuildModel.PortMark(face, x, y, Tile, true, null);
						pixels[row + 5 * Tile + x] = BuildModel.PortMark(face, x, y, Tile, false, BuildModel.PortCyan);
						pixels[row + 6 * Tile + x] = BuildModel.PortMark(face, x, y, Tile, false, BuildModel.PortBlue);
					}
			sheet.SetPixels32(pixels);
			// No mipmaps, and the pixels are dropped from memory once uploaded.
			sheet.Apply(false, true);
			_textures.Add(sheet);

			material = new Material(_world.Looks.ModelMaterial) { name = $"Build {block}", mainTexture = sheet };
			_materials.Add(block, material);
			return material;
		}

		/// <summary>The same pixel, fully opaque.</summary>
		static Color32 Opaque(Color32 pixel) => new Color32(pixel.r, pixel.g, pixel.b, 255);

		void Remove(BlockPos main)
		{
			if (!_builds.TryGetValue(main, out var build))
				return;
			DestroyBuild(build);
			_builds.Remove(main);
		}

		static void DestroyBuild(Build build)
		{
			// Meshes made here aren't destroyed with their object, so each goes by hand.
			foreach (var piece in build.Pieces)
				Object.Destroy(piece.Mesh);
			Object.Destroy(build.Root);
		}

		void OnDestroy()
		{
			// Unsubscribes from the world's events before the builds go.
			World = null;
			foreach (var build in _builds.Values)
				DestroyBuild(build);
			_builds.Clear();
			foreach (var material in _materials.Values)
				Object.Destroy(material);
			_materials.Clear();
			foreach (var texture in _textures)
				Object.Destroy(texture);
			_textures.Clear();
		}

		sealed class Build
		{
			public GameObject Root;
			public MeshRenderer Renderer;
			public BlockId Block;
			public int Turn;
			public readonly List<Piece> Pieces = new List<Piece>();
		}

		sealed class Piece
		{
			public Transform Transform;
			public MeshRenderer Renderer;
			public Mesh Mesh;
			public Color32[] Colors;
			public readonly List<Vector3Int> Fronts = new List<Vector3Int>();
			public MovingGroup? Group;
			public Vector3 Rest;
			public Vector3 Axis;
			public float Length;
			public float Phase;
			public float Level;
			public bool Placed;
			public bool Moving;
			public bool Seen = true;
			public Vector2[] HotUvs;
			public Vector2[] ColdUvs;
		}

		public const float LevelPerSecond = 1.5f;
	}
}
