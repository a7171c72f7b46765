using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Looks;
using VoxelGame.Networking;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using PowerGrid = VoxelGame.Core.World.PowerGrid;
using MechanicalModels = VoxelGame.Looks.MechanicalModels;

namespace VoxelGame.World
{
	/// <summary>
	/// The turning made visible: every moving part the world may draw --
	/// declared by its look, found in the chunk sections as it is meshed, and
	/// taken away when the section is built again or the chunk lets go.
	///
	/// Drawn separately, so none of it costs a remesh, and given a GameObject of
	/// its own. A shaft spins about its own axis; a gear frame's
	/// crown wheel spins with the network, a pinion at twice the speed.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class MechanicalPartsView : GameConnectionListener
	{
		/// <summary>
		/// A coupling knot stands on every block whose coordinate along the shaft's axis is a
		/// multiple of this.
		/// </summary>
		public const int CouplingEvery = 4;
		/// <summary>
		/// Relighting runs on unscaled time, so parts keep being relit and taps keep being
		/// re-measured while time is paused and the spin stands still.
		/// </summary>
		private const float LightSeconds = 0.25f;

		private VoxelWorld _world;
		private sealed class Part
		{
			public Transform Root;
			public MovingPartLook Look;
			public byte State;
			public int Variant;
			public float TurnsPerSecond;
			public float Angle;
			public int Turning;
			public int Light;
			public float LeverAngle;
			public Quaternion Facing = Quaternion.identity;
			public float StreamBottom = float.NaN;
			public readonly List<Transform> Pieces = new();
			public readonly List<Quaternion> Facings = new();
			public readonly List<MeshRenderer> Renderers = new();
		}

		private readonly Dictionary<BlockPos, Part> _parts = new();
		private readonly Dictionary<ChunkPos, Dictionary<int, List<BlockPos>>> _bySection = new();
		private readonly Dictionary<BlockPos, int> _turningByAnchor = new();
		private readonly Dictionary<BlockPos, int> _turningOf = new();
		private readonly HashSet<BlockPos> _visited = new();
		private readonly List<BlockPos> _conductors = new();
		private readonly List<BlockPos> _machines = new();
		private readonly HashSet<BlockPos> _drawnNow = new();
		private readonly HashSet<BlockPos> _pipesVisited = new();
		private readonly List<BlockPos> _pipes = new();
		private readonly List<BlockPos> _pumps = new();
		private readonly List<BlockPos> _taps = new();
		private readonly List<BlockPos> _tanks = new();
		private bool _turningDirty;
		private float _lightAt;

		public static MechanicalPartsView Attach(VoxelWorld world)
		{
			// A world holds at most one of these; a second Attach reuses it and re-points it.
			var view = world.GetComponent<MechanicalPartsView>();
			if (view == null) view = world.gameObject.AddComponent<MechanicalPartsView>();
			view.World = world;
			view.Activity = MachineActivityView.Attach(world);
			return view;
		}

		public MachineActivityView Activity { get; set; }

		bool IsDriven(BlockPos machine)
		{
			return Activity != null && Activity.Has(machine, MachineActivity.Driven);
		}

		static readonly BlockPos[] GearSideSteps =
		{
			new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1)
		};
		static readonly int[] GearSideBits = { 1, 2, 16, 32 };

		public VoxelWorld World
		{
			get => _world;
			set
			{
				// Setting the same world again would otherwise hook its events twice.
				if (_world == value) return;
				if (_world != null)
				{
					// Unhooked before the new world is hooked, so a world swap never leaves both
					// feeding sections in.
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

		/// <summary>How many moving parts are shown now.</summary>
		public int PartCount => _parts.Count;

		/// <summary>Where the part at a block is, and the turning it spins with.</summary>
		public bool TryGetPart(BlockPos block, out Transform part, out int turning)
		{
			bool has = _parts.TryGetValue(block, out var one);
			part = has ? one.Root : null;
			turning = has ? one.Turning : 0;
			return has;
		}

		/// <summary>The part's separately-drawn pieces, in build order.</summary>
		public IReadOnlyList<Transform> PiecesOf(BlockPos block)
		{
			return _parts.TryGetValue(block, out var part) ? part.Pieces : System.Array.Empty<Transform>();
		}

		protected override void OnGameEvent(IGameEvent gameEvent)
		{
			if (gameEvent is MechanicalTurningEvent turning)
			{
				// A complete report replaces every anchor; a partial one only overwrites the
				// anchors it lists.
				if (turning.Complete) _turningByAnchor.Clear();
				foreach (var one in turning.Networks) _turningByAnchor[one.Anchor] = one.Turning;
				// Turnings are handed out again on the next Update, not here.
				_turningDirty = true;
			}
		}

		void OnSectionDrawn(ChunkPos chunk, int section, ChunkMeshBuilder.ModelCells models)
		{
			var movingParts = models.MovingParts;
			// A chunk or section that never had parts and draws none gets no entry at all.
			if (!_bySection.TryGetValue(chunk, out var bySection))
			{
				if (movingParts.Count == 0) return;
				bySection = new Dictionary<int, List<BlockPos>>();
				_bySection.Add(chunk, bySection);
			}
			if (!bySection.TryGetValue(section, out var blocks))
			{
				if (movingParts.Count == 0) return;
				blocks = new List<BlockPos>();
				bySection.Add(section, blocks);
			}
			var origin = VoxelMath.ChunkOrigin(chunk);
			_drawnNow.Clear();
			foreach (var local in movingParts)
			{
				// The chunk origin offsets only X and Z; the local y is used as the world height.
				var block = new BlockPos(origin.X + local.x, local.y, origin.Z + local.z);
				_drawnNow.Add(block);
				Show(block);
			}
			// A section rebuilt after its part went away takes it away here.
			foreach (var old in blocks)
				if (!_drawnNow.Contains(old)) Remove(old);
			blocks.Clear();
			blocks.AddRange(_drawnNow);
			// A freshly shown part has a turning of zero until the next flood gives it one.
			_turningDirty = true;
		}

		void OnChunkUnloaded(ChunkPos chunk)
		{
			if (!_bySection.TryGetValue(chunk, out var bySection)) return;
			foreach (var blocks in bySection.Values)
				foreach (var block in blocks) Remove(block);
			_bySection.Remove(chunk);
		}

		BlockId BlockAt(BlockPos block)
		{
			return _world.GetBlock(block);
		}

		/// <summary>
		/// The shape a shaft is drawn with: bit 1 where a coupling knot stands on
		/// the segment grid, bits 2 and 4 where the shaft ends toward either side
		/// of its axis.
		/// </summary>
		int ShaftVariant(BlockPos block, BlockPos axis)
		{
			int along = axis.X != 0 ? block.X : axis.Y != 0 ? block.Y : block.Z;
			// The double modulo keeps negative coordinates on the same grid: -5 gives 3, no knot;
			// -4 gives 0, a knot.
			bool coupling = ((along % CouplingEvery) + CouplingEvery) % CouplingEvery == 0;
			bool neckward = !PowerGrid.IsPart(_world.Blocks, BlockAt(block - axis));
			bool farward = !PowerGrid.IsPart(_world.Blocks, BlockAt(block + axis));
			return (coupling ? 1 : 0) | (neckward ? 2 : 0) | (farward ? 4 : 0);
		}

		/// <summary>Which of the crown wheel's four pinions are meshed, as its bits.</summary>
		int GearSides(BlockPos block)
		{
			int sides = 0;
			for (int at = 0; at < GearSideSteps.Length; at++)
			{
				var step = GearSideSteps[at];
				var there = block + step;
				var other = BlockAt(there);
				// A side counts as meshed when the neighbour takes power on the face toward this
				// block, or is a conductor that passes power through that face.
				if (PowerGrid.TakesPowerAt(_world, there, new BlockPos(-step.X, -step.Y, -step.Z), out _)
					|| (PowerGrid.IsConductor(_world.Blocks, other)
						&& PowerGrid.Passes(_world.Blocks, other, _world.GetState(there), new BlockPos(-step.X, -step.Y, -step.Z))))
				{
					sides |= GearSideBits[at];
				}
			}
			return sides;
		}

		/// <summary>
		/// What a tap is built like: which way it faces, and which sides its
		/// inlets stand on -- the directions of the connectable pipes next to it,
		/// toward its back, its sides, and up or down; never the spout end.
		/// Together the shape key, so a pipe laid or taken away rebuilds the tap.
		/// </summary>
		int TapVariant(BlockPos block, byte state)
		{
			int facing = BlockShapes.TapFacingIndex(state);
			var front = BlockShapes.TapFacing(state);
			int inlets = 0;
			for (int at = 0; at < BlockPos.AllSides.Length; at++)
			{
				var side = BlockPos.AllSides[at];
				if (side == front) continue;
				if (PipeGrid.IsPipe(BlockAt(block + side))) inlets |= 1 << at;
			}
			// The facing index fills the low three bits (ShowTap reads variant & 7); inlet bits
			// start at bit 3, one per index in BlockPos.AllSides.
			return facing | (inlets << 3);
		}

		void Show(BlockPos block)
		{
			var block_ = BlockAt(block);
			if (!MovingPartLooks.TryGet(block_, out var look))
			{
				Remove(block); // a block the world declares no parts for
				return;
			}
			byte state = _world.GetState(block);
			var axis = BlockShapes.ShaftAxis(state);
			int variant = look.Model == MovingModel.Shaft ? ShaftVariant(block, axis)
				: look.Model == MovingModel.AngleGear ? GearSides(block)
				: look.Model == MovingModel.Tap ? TapVariant(block, state) : 0;
			if (_parts.TryGetValue(block, out var ready))
			{
				// The part is kept when its look and shape key are unchanged. A driven part (the
				// tap) only takes the new state, because Update swings its lever and the light
				// pass re-measures its jet. Any other state change rebuilds it.
				if (ReferenceEquals(ready.Look, look) && ready.Variant == variant)
				{
					if (ready.State == state || look.Drive == PartDrive.Lever)
					{
						ready.State = state;
						return;
					}
				}
				Remove(block);
			}
			var looks = _world.Looks;
			var root = new GameObject($"{block_} {block}").transform;
			root.SetParent(transform, false);
			root.position = new Vector3(block.X + 0.5f, block.Y + 0.5f, block.Z + 0.5f);
			// Light starts at -1 so the first ApplyLight always differs from the sampled light and
			// sets the material.
			var part = new Part { Root = root, Look = look, State = state, Variant = variant, Light = -1,
				TurnsPerSecond = look.TurnsPerSecond };
			if (look.TurnsOnItsAxis)
			{
				// The whole part rides its axis, so it is turned to face it first
				// and the spin adds about that same direction.
				part.Facing = FacingOf(axis);
				root.rotation = part.Facing;
			}
			switch (look.Model)
			{
				case MovingModel.Shaft:
					// One mesh in the block: the neck it spins in, and the rim and
					// hub only where a coupling knot stands on the segment grid.
					AddPiece(part, root, looks.GetShaftMesh(
						(variant & 1) != 0, (variant & 2) != 0, (variant & 4) != 0), Vector3.zero, false);
					// The shaft's mesh sits on the root itself, so the root is its one piece.
					part.Pieces.Add(root);
					break;
				case MovingModel.AngleGear:
					// The frame stands still on its block; the crown wheel and
					// every pinion that meshes with it ride it.
					AddPiece(part, root, looks.GetGearFrameMesh(variant), Vector3.zero, true);
					AddPiece(part, root, looks.GetCrownWheelMesh(), Vector3.zero, true);
					// Facings runs parallel to Pieces: 0 is the frame, 1 the crown wheel, and
					// pinions start at 2, which Update relies on.
					part.Facings.Add(Quaternion.identity);
					part.Facings.Add(Quaternion.identity);
					// Each meshed pinion is turned to face its side.
					foreach (var side in GearSideBits)
					{
						if ((variant & side) == 0) continue;
						AddPiece(part, root, looks.GetPinionMesh(), Vector3.zero, true);
						var facing = MechanicalModels.PinionFacing(side);
						part.Pieces[part.Pieces.Count - 1].localRotation = facing;
						part.Facings.Add(facing);
					}
					break;
				case MovingModel.Tap:
					// The body, the lever and the jet in their own light slots:
					// each keeps its own translucency and fall treatment.
					ShowTap(part, root, looks, state, variant);
					break;
				default:
					// Any earlier part was already removed, so the block ends up with none.
					Object.Destroy(root.gameObject); // an unrecognized model declares nothing
					return;
			}
			_parts.Add(block, part);
			ApplyLight(block, part);
		}

		/// <summary>
		/// Builds a tap: the body turned to its spout's facing, the lever set to
		/// its open or shut angle, the jet hidden until the water is known, and an
		/// inlet on every side a pipe joins.
		/// </summary>
		static void ShowTap(Part part, Transform root, BlockLooks looks, byte state, int variant)
		{
			// Piece order is fixed: 0 is the body, 1 the lever, 2 the jet, then inlets. Update and
			// UpdateTapStream index by it.
			var facing = BlockShapes.TapFacings[variant & 7];
			// A tap spouting down keeps an unturned body and uses the downward body and jet
			// meshes.
			bool down = facing.Y < 0;
			part.Facing = down ? Quaternion.identity : MechanicalModels.TapFacing(CoreConversions.ToVector3Int(facing));
			part.LeverAngle = MechanicalModels.TapLeverTurn(BlockShapes.TapIsOpen(state));
			part.StreamBottom = float.NaN; // measured at the next light pass

			// Each piece turns about the cell's middle, where the root stands.
			AddPiece(part, root, looks.GetTapBodyMesh(down), Vector3.zero, true);
			part.Pieces[0].localRotation = part.Facing;

			// The lever stands at the angle for the tap's open or shut state.
			AddPiece(part, root, looks.GetTapLeverMesh(), Vector3.zero, true);
			part.Pieces[1].localRotation = part.Facing * Quaternion.AngleAxis(part.LeverAngle, Vector3.up);

			// The jet below the spout, hidden until the water under it is known.
			AddPiece(part, root, looks.GetTapStreamMesh(down, down ? -1.5f : -0.5f), Vector3.zero, true);
			part.Pieces[2].localRotation = part.Facing;
			part.Pieces[2].gameObject.SetActive(false);

			// An inlet on each side a pipe joins.
			for (int side = 0; side < BlockPos.AllSides.Length; side++)
			{
				// Shift binds tighter than &, so this reads bit `side` of the inlet bits.
				if ((variant >> 3 & (1 << side)) == 0) continue;
				AddPiece(part, root, looks.GetTapInletMesh(), Vector3.zero, true);
				part.Pieces[part.Pieces.Count - 1].localRotation =
					MechanicalModels.TapInletFacing(CoreConversions.ToVector3Int(BlockPos.AllSides[side]));
			}
		}

		/// <summary>
		/// Where the jet ends, in block units below the tap's middle -- or NaN
		/// when none is drawn: the tap shut, no driven pump on its pipes, or a
		/// full water cell or a solid block in front of the spout.
		/// </summary>
		float TapStreamBottom(BlockPos tap, byte state)
		{
			// Only an open tap on a driven network pours.
			if (!BlockShapes.TapIsOpen(state) || !TapNetworkLifts(tap, state)) return float.NaN;
			var facing = BlockShapes.TapFacing(state);
			var inFront = tap + facing;
			// For example, a sideways tap with air in front gives -0.5 over a solid block, and
			// -1.5 over air.
			float offset = facing.Y < 0 ? -1.5f : -0.5f;
			var there = BlockAt(inFront);
			if (there == BlockId.Water)
			{
				// Spouting into water: the jet ends at its surface, or is not
				// drawn when the cell is full.
				byte tapState = _world.GetState(inFront);
				// Eight or more units of water in front count as a full cell, and no jet is drawn.
				bool queued = BlockShapes.WaterUnits(tapState) >= 8;
				return queued ? float.NaN : offset + ChunkMeshBuilder.WaterSurface(tapState);
			}
			if (there != BlockId.Air) return float.NaN; // spouting into a solid block
			var under = inFront + BlockPos.Down;
			var floor = BlockAt(under);
			if (floor == BlockId.Water)
			{
				// Falling onto water one cell down: the jet ends at its surface.
				return offset - 1 + ChunkMeshBuilder.WaterSurface(_world.GetState(under));
			}
			if (floor != BlockId.Air)
			{
				// Falling onto a solid block: the jet ends at its top.
				return offset;
			}
			// Nothing below: the jet hangs one more cell down.
			return offset - 1;
		}

		/// <summary>Whether any pipe network joining the tap, away from its spout, has a driven pump.</summary>
		bool TapNetworkLifts(BlockPos tap, byte state)
		{
			var front = BlockShapes.TapFacing(state);
			_pipesVisited.Clear();
			foreach (var side in BlockPos.AllSides)
			{
				var pipe = tap + side;
				// _pipesVisited is shared across sides, so a network joining the tap on two sides
				// is gathered only once.
				if (side == front || _pipesVisited.Contains(pipe)
					|| !PipeGrid.IsPipe(BlockAt(pipe)))
				{
					continue;
				}
				_pipes.Clear();
				_pumps.Clear();
				_taps.Clear();
				_tanks.Clear();
				PipeGrid.Gather(_world, pipe, _pipesVisited,
					_pipes, _pumps, _taps, _tanks);
				foreach (var anchor in _pumps)
					if (IsDriven(anchor))
						return true;
			}
			return false;
		}

		/// <summary>
		/// Shows, hides or resizes the jet when where it ends has changed.
		/// </summary>
		void UpdateTapStream(BlockPos tap, Part part)
		{
			var bottom = TapStreamBottom(tap, part.State);
			var stream = part.Pieces[2];
			if (float.IsNaN(bottom))
			{
				if (stream.gameObject.activeSelf) stream.gameObject.SetActive(false);
				part.StreamBottom = float.NaN;
				return;
			}
			// A hidden jet leaves StreamBottom at NaN, which equals nothing, so showing it again
			// always refetches the mesh.
			if (bottom != part.StreamBottom)
			{
				part.StreamBottom = bottom;
				bool down = BlockShapes.TapFacing(part.State).Y < 0;
				stream.GetComponent<MeshFilter>().sharedMesh = _world.Looks.GetTapStreamMesh(down, bottom);
			}
			if (!stream.gameObject.activeSelf) stream.gameObject.SetActive(true);
		}

		/// <summary>
		/// One of the part's pieces: a child mesh drawn at its place in the
		/// part's block. A part is several of these, and each is one piece to the
		/// renderer too.
		/// </summary>
		static void AddPiece(Part part, Transform root, Mesh mesh, Vector3 at, bool alsoPiece)
		{
			// A shaft's one mesh fills the block, so it needs no child.
			var go = alsoPiece ? new GameObject(mesh != null ? mesh.name : "Piece") : root.gameObject;
			if (alsoPiece)
			{
				go.transform.SetParent(root, false);
				go.transform.localPosition = at;
				part.Pieces.Add(go.transform);
			}
			var filter = go.AddComponent<MeshFilter>();
			filter.sharedMesh = mesh;
			var renderer = go.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = null; // decided with the light, in ApplyLight
			// Every renderer is recorded, the root's included, so ApplyLight reaches them all.
			part.Renderers.Add(renderer);
		}

		void Remove(BlockPos block)
		{
			if (!_parts.TryGetValue(block, out var gone)) return;
			_parts.Remove(block);
			// The root may already be destroyed along with the scene, hence the Unity null check.
			if (gone.Root != null) Object.Destroy(gone.Root.gameObject);
		}

		static Quaternion FacingOf(BlockPos axis)
		{
			// The spin turns about local X, so this turns X onto the shaft axis: onto Y for a
			// vertical shaft, onto +Z for a Z shaft.
			if (axis.Y != 0) return Quaternion.Euler(0f, 0f, 90f);
			return axis.Z != 0 ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity;
		}

		void Update()
		{
			if (_world == null) return;
			// Flooding comes before spinning, so parts shown this frame already turn at their
			// network's speed.
			if (_turningDirty) FindTurning();
			if (_parts.Count == 0) return;
			float dt = Time.deltaTime;
			foreach (var pair in _parts)
			{
				var part = pair.Value;
				if (part.Look.Drive == PartDrive.Lever)
				{
					// Swung between open and closed, as the animation reads.
					float angle = MechanicalModels.TapLeverTurn(BlockShapes.TapIsOpen(part.State));
					if (part.LeverAngle != angle)
					{
						// The lever swings at 600 degrees a second until it reaches its target
						// angle.
						part.LeverAngle = Mathf.MoveTowards(part.LeverAngle, angle, 600f * dt);
						part.Pieces[1].localRotation = part.Facing * Quaternion.AngleAxis(part.LeverAngle, Vector3.up);
					}
					continue;
				}
				// A part off every network keeps its last angle and stands still.
				if (part.Turning == 0) continue;
				if (part.Look.Model == MovingModel.AngleGear)
				{
					// The crown wheel half a pinion's swing; the pinions at full,
					// about their own axes.
					part.Angle = Mathf.Repeat(part.Angle + part.Turning / 1000f * part.TurnsPerSecond * 360f * dt, 720f);
					part.Pieces[1].localRotation = Quaternion.AngleAxis(part.Angle * 0.5f, Vector3.up);
					for (int side = 2; side < part.Pieces.Count; side++)
						part.Pieces[side].localRotation = part.Facings[side] * Quaternion.AngleAxis(part.Angle, Vector3.right);
					continue;
				}
				part.Angle = Mathf.Repeat(part.Angle + part.Turning / 1000f * part.TurnsPerSecond * 360f * dt, 360f);
				// The spin adds about the part's own facing.
				part.Root.rotation = part.Facing * Quaternion.AngleAxis(part.Angle, Vector3.right);
			}
			// Relight, and re-measure the taps' jets, a few times a second.
			if (Time.unscaledTime >= _lightAt)
			{
				_lightAt = Time.unscaledTime + LightSeconds;
				foreach (var pair in _parts)
				{
					ApplyLight(pair.Key, pair.Value);
					if (pair.Value.Look.Drive == PartDrive.Lever) UpdateTapStream(pair.Key, pair.Value);
				}
			}
		}

		/// <summary>
		/// The turning a part takes from its network: the network's, or 1000
		/// when the part sits apart from one.
		/// </summary>
		public int TurningOf(BlockPos machine)
		{
			return MachineTurning(machine);
		}

		/// <summary>
		/// The turning found beside a part, or zero when none is.
		/// </summary>
		public int KnownTurningOf(BlockPos machine)
		{
			// TurningBeside gives -1 for none; that is shown as zero here.
			return Mathf.Max(0, TurningBeside(machine));
		}

		/// <summary>
		/// The turning found beside a part, or the standard 1000 when none is.
		/// </summary>
		int MachineTurning(BlockPos machine)
		{
			int turning = TurningBeside(machine);
			if (turning >= 0) return turning;
			// A part with no network beside it is treated as turning at the standard rate.
			return 1000;
		}

		int TurningBeside(BlockPos machine)
		{
			// A multi-block part takes the fastest turning at its root or any of
			// its power ports; a single block, the fastest beside it.
			int found = -1;
			if (BuildCells.TryResolve(
				_world, machine, out var root, out var shape, out int variant))
			{
				if (_turningOf.TryGetValue(root, out int turning))
					found = turning;
				var ports = shape.Ports(variant);
				for (int at = 0; at < ports.Count; at++)
				{
					var port = ports[at];
					if (port.Kind != PortKind.Shaft) continue;
					// The port's cell plus its face is the neighbouring block outside the port,
					// where the network's conductor would stand.
					if (_turningOf.TryGetValue(root + port.Cell + port.Face, out int lane)
						&& lane > found)
						found = lane;
				}
				return found;
			}
			// A single block reads only its six neighbours, never its own cell.
			foreach (var side in BlockPos.AllSides)
				if (_turningOf.TryGetValue(machine + side, out int turning) && turning > found) found = turning;
			return found;
		}

		void FindTurning()
		{
			_turningDirty = false;
			_turningOf.Clear();
			_visited.Clear();
			// Flood each reported network from its anchor and give its
			// conductors the anchor's turning.
			foreach (var anchored in _turningByAnchor)
			{
				// Anchors already reached by an earlier flood, or no longer standing on a
				// conductor, are skipped. A network with two anchors takes the turning of
				// whichever is flooded first.
				if (_visited.Contains(anchored.Key)
					|| !PowerGrid.IsConductor(_world.Blocks, BlockAt(anchored.Key))) continue;
				_conductors.Clear();
				_machines.Clear();
				PowerGrid.Gather(_world, anchored.Key, _visited, _conductors, _machines);
				foreach (var part in _conductors)
					_turningOf[part] = anchored.Value;
			}
			foreach (var pair in _parts)
				pair.Value.Turning = _turningOf.TryGetValue(pair.Key, out int turning) ? turning : 0;
		}

		/// <summary>
		/// Relights the part's renderers when the light at its block has changed:
		/// each wears the item material and carries the light as its shader user
		/// value.
		/// </summary>
		void ApplyLight(BlockPos block, Part part)
		{
			// Light is sampled at the block's middle, so every piece of a part shares one value.
			int light = _world.GetLightAt(new Vector3(block.X + 0.5f, block.Y + 0.5f, block.Z + 0.5f));
			if (light == part.Light) return;
			part.Light = light;
			uint relight = EntityLighting.UserValueOf((byte)light);
			var material = _world.Looks.ItemMaterial;
			foreach (var renderer in part.Renderers)
			{
				if (renderer == null) continue;
				// The material is first set here; AddPiece leaves it empty.
				if (renderer.sharedMaterial != material) renderer.sharedMaterial = material;
				renderer.SetShaderUserValue(relight);
			}
		}

		protected override void OnDestroy()
		{
			// Clearing World unhooks the world's events before the component goes.
			World = null;
			base.OnDestroy();
		}
	}
}
