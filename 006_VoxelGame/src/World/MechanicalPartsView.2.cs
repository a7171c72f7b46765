using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using VoxelGame.Networking;

namespace VoxelGame.World;

/// <summary>
/// Shows the moving parts in the world, each by the model its look names. Shafts, wheels and gears
/// turn with the network that drives them, whose turning the server broadcasts. Machine parts move
/// while the server reports the machine as working. Taps show their lever and their stream.
/// Created in Attach.
/// </summary>
[DisallowMultipleComponent]
public sealed class MechanicalPartsView : GameConnectionListener
{
    private sealed class Part
    {
        public Transform Root;
        public MovingPartLook Look;
        public byte State;
        public int Variant;
        public float TurnsPerSecond;
        // Degrees for turned parts, a fraction of a cycle for machine parts
        public float Angle;
        // The turning of the network that drives this part, or 0
        public int Turning;
        // Whether a machine part is out of its rest
        public bool Moving;
        public int Light;
        public float Spread;
        public int SpreadStep;
        public MeshRenderer Glow;
        // The rotation that lays the part along its axis
        public Quaternion Facing = Quaternion.identity;
        // The moving pieces, their rest positions, their facings, and all the renderers
        public readonly List<Transform> Pieces = new List<Transform>();
        public readonly List<Vector3> Rests = new List<Vector3>();
        public readonly List<Quaternion> Facings = new List<Quaternion>();
        public readonly List<MeshRenderer> Renderers = new List<MeshRenderer>();
        public float LeverAngle;
        public float StreamBottom = float.NaN;
    }

    private readonly Dictionary<BlockPos, Part> _parts = new();
    // Its parts by chunk section, so redrawing one section can take away the parts the edit removed
    private readonly Dictionary<ChunkPos, Dictionary<int, List<BlockPos>>> _bySection = new();
    // The turning of each network, by its anchor block
    private readonly Dictionary<BlockPos, int> _turningByAnchor = new();
    // The turning of each conductor, worked out from the anchors
    private readonly Dictionary<BlockPos, int> _turningOf = new();
    // The machines the server last reported as working
    private readonly HashSet<BlockPos> _working = new();
    // Scratch for the rebuild, on the main thread with everything else here
    private readonly HashSet<BlockPos> _visited = new();
    private readonly List<BlockPos> _conductors = new();
    private readonly List<BlockPos> _machines = new();
    private readonly HashSet<BlockPos> _drawnNow = new();
    // Scratch for finding a tap's pipe network
    private readonly HashSet<BlockPos> _pipesVisited = new();
    private readonly List<BlockPos> _pipes = new();
    private readonly List<BlockPos> _pumps = new();
    private readonly List<BlockPos> _taps = new();
    private readonly List<BlockPos> _tanks = new();
    private VoxelWorld? _world;
    private bool _turningDirty;
    private float _lightAt;
    const float LightSeconds = 0.25f;

    // How many turns a saw blade makes in one cycle of its machine
    public const float BladeGearing = 6f;

    // How many blocks apart a shaft's couplings are
    public const int CouplingEvery = 4;

    // How fast a governor's flyweights spread or settle, in full spreads a second
    public const float GovernorSpreadPerSecond = 1.5f;

    /// <summary>Attaches the view to the world, or gives back the one already there.</summary>
    public static MechanicalPartsView Attach(VoxelWorld world)
    {
        var view = world.GetComponent<MechanicalPartsView>();
        if (view == null)
        {
            view = world.gameObject.AddComponent<MechanicalPartsView>();
        }
        view.World = world;
        return view;
    }

    public VoxelWorld? World
    {
        get => _world;
        set
        {
            if (_world == value)
            {
                return;
            }
            if (_world != null)
            {
                // The old world's events are unsubscribed first, so a view moved to another world
                // no longer hears the old one.
                _world.TurningPartsDrawn -= OnSectionDrawn;
                _world.ChunkUnloaded -= OnChunkUnloaded;
            }
            _world = value;
            if (_world != null)
            {
                _world.TurningPartsDrawn += OnSectionDrawn;
                _world.ChunkUnloaded += OnChunkUnloaded;
            }
        }
    }

    public int PartCount => _parts.Count;

    /// <summary>The part set on a block, for tests, with what drives it.</summary>
    public bool TryGetPart(BlockPos block, out Transform? part, out int turning)
    {
        var found = _parts.TryGetValue(block, out var value);
        part = found ? value!.Root : null;
        turning = found ? value!.Turning : 0;
        return found;
    }

    /// <summary>
    /// The moving pieces of the part shown on a block, for tests. Empty when no part is shown there.
    /// </summary>
    public IReadOnlyList<Transform> PiecesOf(BlockPos block)
        => _parts.TryGetValue(block, out var part) ? part!.Pieces : System.Array.Empty<Transform>();

    /// <summary>Whether a machine is working, for tests.</summary>
    public bool IsWorking(BlockPos block) => _working.Contains(block);

    protected override void OnGameEvent(IGameEvent gameEvent)
    {
        // A complete update replaces every network's turning, while a partial one only overwrites
        // the anchors it lists.
        if (gameEvent is MechanicalTurningEvent turning)
        {
            if (turning.Complete)
            {
                _turningByAnchor.Clear();
            }
            foreach (var network in turning.Networks)
            {
                _turningByAnchor[network.Anchor] = network.Turning;
            }
            _turningDirty = true;
        }
        else if (gameEvent is MachinesWorkingEvent working)
        {
            // Each report is the full set of working machines, so the old set is cleared before it
            // is filled again.
            _working.Clear();
            foreach (var block in working.Working)
            {
                _working.Add(block);
            }
        }
    }

    /// <summary>
    /// Called after a chunk section's mesh is rebuilt, with the local positions of the moving parts
    /// it now holds; parts listed last time but not now are taken away.
    /// </summary>
    private void OnSectionDrawn(ChunkPos chunk, int section, List<Vector3Int> parts)
    {
        // With no record for this chunk or section and nothing drawn, there is nothing to remove,
        // so no empty entries are made.
        if (!_bySection.TryGetValue(chunk, out var chunkParts))
        {
            if (parts.Count == 0)
            {
                return;
            }
            chunkParts = new Dictionary<int, List<BlockPos>>();
            _bySection.Add(chunk, chunkParts);
        }
        if (!chunkParts.TryGetValue(section, out var old))
        {
            if (parts.Count == 0)
            {
                return;
            }
            old = new List<BlockPos>();
            chunkParts.Add(section, old);
        }

        var origin = VoxelMath.ChunkOrigin(chunk);
        _drawnNow.Clear();
        foreach (var local in parts)
        {
            // Only x and z are local to the chunk; y is used as it comes.
            var block = new BlockPos(origin.X + local.x, local.y, origin.Z + local.z);
            _drawnNow.Add(block);
            Show(block);
        }
        foreach (var block in old)
        {
            if (!_drawnNow.Contains(block))
            {
                Remove(block);
            }
        }
        // The section's list becomes exactly the parts drawn this time, ready for the next redraw
        // to compare against.
        old.Clear();
        old.AddRange(_drawnNow);
        // New or removed conductors can join or split networks, so the turning is worked out again
        // on the next frame.
        _turningDirty = true;
    }

    private void OnChunkUnloaded(ChunkPos chunk)
    {
        if (!_bySection.TryGetValue(chunk, out var chunkParts))
        {
            return;
        }
        foreach (var parts in chunkParts.Values)
        {
            foreach (var block in parts)
            {
                Remove(block);
            }
        }
        _bySection.Remove(chunk);
    }

    private BlockId BlockAt(BlockPos block) => ((IBlockView)_world!).GetBlock(block);

    // A shaft's model: a coupling every few blocks along its axis, plus a cap at each end that does
    // not meet another part
    private int ShaftVariant(BlockPos block, BlockPos axis)
    {
        // The block's coordinate along the shaft's axis decides where couplings fall.
        var offset = axis.X != 0 ? block.X : axis.Y != 0 ? block.Y : block.Z;
        // The double modulo keeps negative coordinates in range: -3 % 4 is -3, plus 4 is 1, so no
        // coupling; -4 gives 0, so a coupling.
        var center = ((offset % CouplingEvery) + CouplingEvery) % CouplingEvery == 0;
        var above = !PowerGrid.IsPart(_world!.Blocks, BlockAt(block - axis));
        var below = !PowerGrid.IsPart(_world!.Blocks, BlockAt(block + axis));
        // Bit 1 is a coupling, bit 2 an open end toward -axis, bit 4 an open end toward +axis;
        // GetShaftMesh reads the same bits.
        return (center ? 1 : 0) | (above ? 2 : 0) | (below ? 4 : 0);
    }

    // The four horizontal sides a gear can drive
    private static readonly int[] GearSideBits = { 1, 2, 16, 32 };
    private static readonly BlockPos[] GearSideSteps =
    {
        new( 1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1),
    };

    // The sides a gear drives: where a machine takes power, or a conductor passes power toward it
    private int GearSides(BlockPos block)
    {
        var sides = 0;
        for (var i = 0; i < GearSideSteps.Length; i++)
        {
            var step = GearSideSteps[i];
            var side = block + step;
            var id = BlockAt(side);
            // The conductor is asked whether it passes power on its side that faces back toward
            // this gear, hence the reversed step.
            if (PowerGrid.TakesPower(_world!.Blocks, id) || (PowerGrid.IsConductor(_world.Blocks, id) && PowerGrid.Passes(_world.Blocks, id, _world.GetState(side), new BlockPos(-step.X, -step.Y, -step.Z))))
            {
                // GearSideBits and GearSideSteps go together by index; the same bits pick the
                // pinions in Show and are handed to PinionFacing.
                sides |= GearSideBits[i];
            }
        }
        return sides;
    }

    // A tap's model: which way its mouth points, and above that a bit for each other side that
    // meets a pipe
    private int TapVariant(BlockPos block, byte state)
    {
        // The facing index takes the low three bits and the pipe sides sit above them; ShowTap
        // splits the variant the same way, with variant & 7 and bit 3 + i.
        var facing = BlockShapes.TapFacingIndex(state);
        var direction = BlockShapes.TapFacing(state);
        var sides = 0;
        for (var i = 0; i < BlockPos.AllSides.Length; i++)
        {
            var step = BlockPos.AllSides[i];
            // The mouth side is left out, so no inlet is drawn where the water comes out.
            if (step != direction && PipeGrid.IsPipe(BlockAt(block + step)))
            {
                sides |= 1 << i;
            }
        }
        return facing | (sides << 3);
    }

    private void Show(BlockPos block)
    {
        var id = BlockAt(block);
        if (!MovingPartLooks.TryGet(id, out var look))
        {
            Remove(block);
            return;
        }
        var state = _world!.GetState(block);
        var axis = BlockShapes.ShaftAxis(state);
        var variant = look.Model == MovingModel.Shaft ? ShaftVariant(block, axis)
            : look.Model == MovingModel.Gear ? GearSides(block)
            : look.Model == MovingModel.Tap ? TapVariant(block, state)
            : 0;
        // An existing part is kept when its look and model are unchanged. A tap keeps its objects
        // even when its state changes: the new state is stored, Update turns the lever toward it,
        // and the light pass updates the stream.
        if (_parts.TryGetValue(block, out var existing))
        {
            if (ReferenceEquals(existing.Look, look) && existing.Variant == variant)
            {
                if (existing.State == state || look.Drive == PartDrive.Turned)
                {
                    existing.State = state;
                    return;
                }
            }
            Remove(block);
        }

        var looks = _world.Looks;
        var root = new GameObject($"{id} {block}").transform;
        root.SetParent(transform, false);
        // The root sits at the block's centre, so the pieces are placed around 0.
        root.position = new Vector3(block.X + 0.5f, block.Y + 0.5f, block.Z + 0.5f);
        var part = new Part
        {
            Root = root,
            Look = look,
            State = state,
            Variant = variant,
            Light = -1,
            TurnsPerSecond = look.TurnsPerSecond,
        };
        // The model lies along x; Facing turns it onto the shaft's axis, and turning then spins it
        // about its own x.
        if (look.TurnsOnItsAxis)
        {
            part.Facing = FacingOf(axis);
            root.rotation = part.Facing;
        }

        // One piece on the root itself, or several pieces each in its own holder under the root
        switch (look.Model)
        {
            case MovingModel.Shaft:
                AddPiece(part, root, looks.GetShaftMesh((variant & 1) != 0, (variant & 2) != 0, (variant & 4) != 0), Vector3.zero, false);
                // The root itself is the turning piece
                part.Pieces.Add(root);
                break;
            case MovingModel.Wheel:
                AddPiece(part, root, looks.GetWheelMesh(), Vector3.zero, false);
                part.Pieces.Add(root);
                break;
            case MovingModel.Gear:
            {
                // The frame and the crown wheel, then a pinion on each side the gear drives,
                // turned to face that side
                AddPiece(part, root, looks.GetGearFrameMesh(variant), Vector3.zero, true);
                AddPiece(part, root, looks.GetCrownWheelMesh(), Vector3.zero, true);
                // The frame and crown wheel get identity entries, so Facings[i] lines up with
                // Pieces[i] for the pinions from index 2 on.
                part.Facings.Add(Quaternion.identity);
                part.Facings.Add(Quaternion.identity);
                foreach (var bit in GearSideBits)
                {
                    if ((variant & bit) != 0)
                    {
                        AddPiece(part, root, looks.GetPinionMesh(), Vector3.zero, true);
                        var facing = MechanicalModels.PinionFacing(bit);
                        part.Pieces[^1].localRotation = facing;
                        part.Facings.Add(facing);
                    }
                }
                break;
            }
            case MovingModel.Stamp:
                foreach (var stem in MechanicalModels.StampStems)
                {
                    AddPiece(part, root, looks.GetStampStemMesh(), new Vector3(stem, 0f, 0f), true);
                }
                break;
            case MovingModel.Saw:
                AddPiece(part, root, looks.GetSawBladeMesh(), new Vector3(0f, 0.3f, 0f), true);
                break;
            case MovingModel.Hammer:
                AddPiece(part, root, looks.GetHammerFrameMesh(), Vector3.zero, true);
                AddPiece(part, root, looks.GetHelveMesh(), MechanicalModels.Pivot, true);
                AddPiece(part, root, looks.GetTappetMesh(), Vector3.zero, true);
                break;
            case MovingModel.Governor:
                // The chimney, the stand, the flyweights at their place, and the fire glow, which
                // is hidden until the machine works
                AddPiece(part, root, looks.GetChimneyMesh(), Vector3.zero, true);
                AddPiece(part, root, looks.GetGovernorStandMesh(), Vector3.zero, true);
                AddPiece(part, root, looks.GetGovernorMesh(0), MechanicalModels.GovernorAt, true);
                AddPiece(part, root, looks.GetFireGlowMesh(), Vector3.zero, true);
                // The glow is the last renderer added; ApplyLight gives it full block light.
                part.Glow = part.Renderers[^1];
                // Pieces[2] is the flyweights and Pieces[3] the glow; AnimateEngine and
                // TryGetEngine rely on this order.
                part.Pieces[3].gameObject.SetActive(false);
                break;
            case MovingModel.Tap:
            {
                // The body, the lever on its own pin, and the stream from the spout, so that the
                // stream can come and go and the lever turn while the body stays
                ShowTap(part, root, looks, state, variant);
                break;
            }
            case MovingModel.Pump:
                // The guide, then the plunger that strokes in it
                AddPiece(part, root, looks.GetPumpGuideMesh(), Vector3.zero, true);
                AddPiece(part, root, looks.GetPumpPlungerMesh(), Vector3.zero, true);
                break;
            case MovingModel.Motion:
                // The barrel, the rod that strokes in it, and the stream, hidden until it pumps
                AddPiece(part, root, looks.GetPumpBarrelMesh(), Vector3.zero, true);
                AddPiece(part, root, looks.GetPumpRodMesh(), Vector3.zero, true);
                AddPiece(part, root, looks.GetPumpStreamMesh(), Vector3.zero, true);
                part.Pieces[2].gameObject.SetActive(false);
                break;
            default:
                // A model with no case here is not recorded, so it is never animated or lit.
                Destroy(root.gameObject);
                return;
        }

        // It is added only after all its pieces exist, so Update and ApplyLight never see a
        // half-built part.
        _parts.Add(block, part);
        ApplyLight(block, part);
    }

    // A tap's model is its body, its lever, its stream, and an inlet toward each side the variant
    // says meets a pipe; the stream stays hidden until water comes out
    private static void ShowTap(Part part, Transform root, BlockLooks looks, byte state, int variant)
    {
        var facingIndex = variant & 7;
        var direction = BlockShapes.TapFacings[facingIndex];
        // A tap whose mouth points down uses the vertical body and stream and no extra turn.
        var vertical = direction.Y < 0;
        part.Facing = vertical ? Quaternion.identity : MechanicalModels.TapFacing(CoreConversions.ToVector3Int(direction));
        part.LeverAngle = MechanicalModels.TapLeverTurn(BlockShapes.TapIsOpen(state));
        part.StreamBottom = float.NaN;
        AddPiece(part, root, looks.GetTapBodyMesh(vertical), Vector3.zero, true);
        part.Pieces[0].localRotation = part.Facing;
        AddPiece(part, root, looks.GetTapLeverMesh(), Vector3.zero, true);
        part.Pieces[1].localRotation = part.Facing * Quaternion.AngleAxis(part.LeverAngle, Vector3.up);
        // The stream starts at its default length for the mouth level and stays hidden;
        // UpdateTapStream gives it its real length.
        AddPiece(part, root, looks.GetTapStreamMesh(vertical, vertical ? -1.5f : -0.5f), Vector3.zero, true);
        part.Pieces[2].localRotation = part.Facing;
        part.Pieces[2].gameObject.SetActive(false);
        for (var i = 0; i < BlockPos.AllSides.Length; i++)
        {
            if ((variant & (1 << (3 + i))) != 0)
            {
                AddPiece(part, root, looks.GetTapInletMesh(), Vector3.zero, true);
                part.Pieces[^1].localRotation = MechanicalModels.TapInletFacing(CoreConversions.ToVector3Int(BlockPos.AllSides[i]));
            }
        }
    }

    // Where the stream ends below the tap: on the surface of flowing water in front of the mouth,
    // or through air down onto the next block; NaN while the tap is closed, while no working pump
    // feeds it, or when the mouth is blocked or full
    private float TapStreamBottom(BlockPos tap, byte state)
    {
        if (!BlockShapes.TapIsOpen(state) || !TapNetworkLifts(tap, state))
        {
            return float.NaN;
        }
        var face = BlockShapes.TapFacing(state);
        var mouth = tap + face;
        // The mouth is 1.5 below the tap's centre when it points down and 0.5 below when it points
        // sideways.
        var mouthLevel = face.Y < 0 ? -1.5f : -0.5f;
        var ahead = BlockAt(mouth);
        if (ahead == BlockId.WaterFlow)
        {
            var amount = _world!.GetState(mouth);
            // Water of 8 units fills the mouth, so no stream is shown.
            return BlockShapes.WaterUnits(amount) < 8
                ? mouthLevel + ChunkMeshBuilder.WaterSurface(amount)
                : float.NaN;
        }
        if (ahead != BlockId.Air)
        {
            return float.NaN;
        }
        // Through air, the block below decides how far the stream falls
        var below = mouth + BlockPos.Down;
        var id = BlockAt(below);
        if (id == BlockId.WaterFlow)
        {
            return mouthLevel - 1f + ChunkMeshBuilder.WaterSurface(_world!.GetState(below));
        }
        // For a side mouth with air ahead: air below gives -1.5, flowing water below adds its
        // surface to -1.5, and a solid block below gives -0.5.
        return id == BlockId.Air ? mouthLevel - 1f : mouthLevel;
    }

    private bool TapNetworkLifts(BlockPos tap, byte state)
    {
        var face = BlockShapes.TapFacing(state);
        // The visited set is shared across all sides, so when several sides meet the same pipe
        // network it is gathered only once.
        _pipesVisited.Clear();
        foreach (var side in BlockPos.AllSides)
        {
            var pipe = tap + side;
            if (side == face || _pipesVisited.Contains(pipe) || !PipeGrid.IsPipe(BlockAt(pipe)))
            {
                continue;
            }
            _pipes.Clear();
            _pumps.Clear();
            _taps.Clear();
            _tanks.Clear();
            PipeGrid.Gather(_world!, pipe, _pipesVisited, _pipes, _pumps, _taps, _tanks);
            foreach (var pump in _pumps)
            {
                // One working pump anywhere in any network the tap meets is enough.
                if (_working.Contains(pump))
                {
                    return true;
                }
            }
        }
        return false;
    }

    // The tap's stream, shown or hidden as water comes out, its mesh rebuilt only where its length
    // changes
    private void UpdateTapStream(BlockPos tap, Part part)
    {
        var bottom = TapStreamBottom(tap, part.State);
        var piece = part.Pieces[2];
        if (float.IsNaN(bottom))
        {
            if (piece.gameObject.activeSelf)
            {
                piece.gameObject.SetActive(false);
            }
            part.StreamBottom = float.NaN;
            return;
        }
        // NaN never equals anything, so after the stream was hidden its first new length always
        // rebuilds the mesh; after that the mesh is rebuilt only when the length changes.
        if (bottom != part.StreamBottom)
        {
            part.StreamBottom = bottom;
            var face = BlockShapes.TapFacing(part.State);
            piece.GetComponent<MeshFilter>().sharedMesh = _world!.Looks.GetTapStreamMesh(face.Y < 0, bottom);
        }
        if (!piece.gameObject.activeSelf)
        {
            piece.gameObject.SetActive(true);
        }
    }

    private static void AddPiece(Part part, Transform root, Mesh? mesh, Vector3 at, bool alsoPiece)
    {
        // Without alsoPiece the mesh goes on the root itself and no piece or rest is recorded, so
        // Pieces and Rests stay in step only for pieces added with alsoPiece.
        var holder = alsoPiece
            ? new GameObject(mesh != null ? mesh.name : "Piece")
            : root.gameObject;
        if (alsoPiece)
        {
            holder.transform.SetParent(root, false);
            holder.transform.localPosition = at;
            part.Pieces.Add(holder.transform);
            part.Rests.Add(at);
        }
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = holder.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = null; // Set when the light is applied
        part.Renderers.Add(renderer);
    }

    private void Remove(BlockPos block)
    {
        if (!_parts.TryGetValue(block, out var part))
        {
            return;
        }
        _parts.Remove(block);
        // This is Unity's null check, which is also true when the object was already destroyed, as
        // with a destroyed world.
        if (part.Root != null)
        {
            Destroy(part.Root.gameObject);
        }
    }

    // The rotation that lays the mesh along the axis a shaft runs along
    private static Quaternion FacingOf(BlockPos axis)
    {
        if (axis.Y != 0)
        {
            // Turns x onto y, for a vertical shaft.
            return Quaternion.Euler(0f, 0f, 90f);
        }
        // Turns x onto z; a shaft along x needs no turn.
        return axis.Z != 0 ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity;
    }

    private void Update()
    {
        if (_world == null || _parts.Count == 0)
        {
            return;
        }
        if (_turningDirty)
        {
            // Worked out here, once a frame at most, however many events or redraws marked it
            // stale.
            FindTurning();
        }
        var dt = Time.deltaTime;
        foreach (var pair in _parts)
        {
            var part = pair.Value;
            switch (part.Look.Drive)
            {
                case PartDrive.Drawn:
                    // Moves only while the server reports the machine as working
                    if (!_working.Contains(pair.Key))
                    {
                        // Back to rest once it stops
                        if (part.Moving)
                        {
                            Rest(part);
                        }
                    }
                    else
                    {
                        part.Moving = true;
                        // Angle counts cycles here and turning is in thousandths: turning 500 with
                        // TurnsPerSecond 2 gives 1 cycle a second.
                        part.Angle += (MachineTurning(pair.Key) / 1000f) * part.TurnsPerSecond * dt;
                        Animate(part);
                    }
                    break;
                case PartDrive.Engine:
                    AnimateEngine(pair.Key, part, dt);
                    break;
                case PartDrive.Turned:
                    var open = MechanicalModels.TapLeverTurn(BlockShapes.TapIsOpen(part.State));
                    if (part.LeverAngle != open)
                    {
                        // The lever turns at 600 degrees a second, so a 90 degree swing takes 0.15
                        // s.
                        part.LeverAngle = Mathf.MoveTowards(part.LeverAngle, open, 600f * dt);
                        part.Pieces[1].localRotation = part.Facing * Quaternion.AngleAxis(part.LeverAngle, Vector3.up);
                    }
                    break;
                default:
                    if (part.Turning != 0)
                    {
                        if (part.Look.Model == MovingModel.Gear)
                        {
                            // The angle runs over two turns, so the crown wheel at half of it comes
                            // round smoothly; the pinions turn at the full angle about their facings
                            part.Angle = Mathf.Repeat(part.Angle + (part.Turning / 1000f) * part.TurnsPerSecond * 360f * dt, 720f);
                            part.Pieces[1].localRotation = Quaternion.AngleAxis(part.Angle * 0.5f, Vector3.up);
                            for (var i = 2; i < part.Pieces.Count; i++)
                            {
                                part.Pieces[i].localRotation = part.Facings[i] * Quaternion.AngleAxis(part.Angle, Vector3.right);
                            }
                        }
                        else
                        {
                            part.Angle = Mathf.Repeat(part.Angle + (part.Turning / 1000f) * part.TurnsPerSecond * 360f * dt, 360f);
                            part.Root.rotation = part.Facing * Quaternion.AngleAxis(part.Angle, Vector3.right);
                        }
                    }
                    break;
            }
        }
        // Light and tap streams are checked four times a second rather than every frame. This uses
        // unscaled time, so it keeps going when the game's time scale is 0.
        if (Time.unscaledTime >= _lightAt)
        {
            _lightAt = Time.unscaledTime + LightSeconds;
            foreach (var pair in _parts)
            {
                ApplyLight(pair.Key, pair.Value);
                if (pair.Value.Look.Drive == PartDrive.Turned)
                {
                    UpdateTapStream(pair.Key, pair.Value);
                }
            }
        }
    }

    // A governor spins with the turning beside it, and its flyweights spread with that speed a step
    // at a time; its fire glows while the server reports it working
    private void AnimateEngine(BlockPos engine, Part part, float dt)
    {
        // No turning beside it, shown as -1, counts as 0: the flyweights settle and the spin
        // stops.
        var turning = Mathf.Max(0, TurningBeside(engine));
        var surface = turning / 1000f;
        if (turning > 0)
        {
            // At turning 1000 the flyweights spin at twice TurnsPerSecond turns a second.
            part.Angle = Mathf.Repeat(part.Angle + surface * part.TurnsPerSecond * 2f * 360f * dt, 360f);
            part.Pieces[2].localRotation = Quaternion.AngleAxis(part.Angle, Vector3.up);
        }
        // The spread follows the speed at 1.5 a second, so going from 0 to 1 takes about 0.67 s.
        part.Spread = Mathf.MoveTowards(part.Spread, Mathf.Clamp01(surface), GovernorSpreadPerSecond * dt);
        // The spread is rounded to one of nine meshes, 0 to 8: 0.44 gives 3.52, which rounds to 4.
        // The mesh is swapped only when the step changes.
        var step = Mathf.RoundToInt(part.Spread * 8f);
        if (step != part.SpreadStep)
        {
            part.SpreadStep = step;
            part.Pieces[2].GetComponent<MeshFilter>().sharedMesh = _world!.Looks.GetGovernorMesh(step);
        }
        var lighted = _working.Contains(engine);
        if (part.Pieces[3].gameObject.activeSelf != lighted)
        {
            part.Pieces[3].gameObject.SetActive(lighted);
        }
    }

    /// <summary>The governor's spread and whether its fire glows; for tests.</summary>
    public bool TryGetEngine(BlockPos engine, out float spread, out bool glows)
    {
        var found = _parts.TryGetValue(engine, out var part) && part.Look.Model == MovingModel.Governor;
        spread = found ? part!.Spread : 0f;
        glows = found && part!.Pieces[3].gameObject.activeSelf;
        return found;
    }

    private static void Animate(Part part)
    {
        // This keeps the cycle in [0, 1) so that it does not grow while the machine works.
        part.Angle = Mathf.Repeat(part.Angle, 1f);
        switch (part.Look.Model)
        {
            case MovingModel.Stamp:
                for (var i = 0; i < part.Pieces.Count; i++)
                {
                    // StampLift is given each stem's index, so the stems can lift at different
                    // points in the cycle.
                    part.Pieces[i].localPosition = part.Rests[i] + new Vector3(0f, MechanicalModels.StampLift(part.Angle, i), 0f);
                }
                break;
            case MovingModel.Hammer:
                // The helve rocks about its pivot and the tappet follows its top
                var swing = MechanicalModels.HammerLift(part.Angle);
                part.Pieces[1].localRotation = Quaternion.AngleAxis(swing, Vector3.forward);
                // The offset is taken from the tappet's top at swing 0, so the tappet sits at its
                // rest when the helve is level.
                part.Pieces[2].localPosition = part.Rests[2] + new Vector3(0f, MechanicalModels.TappetTop(swing) - MechanicalModels.TappetTop(0f), 0f);
                break;
            case MovingModel.Pump:
                part.Pieces[1].localPosition = part.Rests[1] + new Vector3(0f, MechanicalModels.PumpStroke(part.Angle), 0f);
                break;
            case MovingModel.Motion:
                part.Pieces[1].localPosition = part.Rests[1] + new Vector3(0f, MechanicalModels.PumpStroke(part.Angle), 0f);
                if (!part.Pieces[2].gameObject.activeSelf)
                {
                    // The stream shows while the rod strokes, and Rest hides it again.
                    part.Pieces[2].gameObject.SetActive(true);
                }
                break;
            default:
                // A blade turns several times in each cycle
                if (part.Pieces.Count > 0)
                {
                    // At BladeGearing 6, a cycle position of 0.25 gives 1.5 turns, which wraps to
                    // 0.5, or 180 degrees.
                    part.Pieces[0].localRotation = Quaternion.AngleAxis(Mathf.Repeat(part.Angle * BladeGearing, 1f) * 360f, Vector3.right);
                }
                break;
        }
    }

    // Once a machine stops, its pieces go back to rest; a helve lies level again and a stream is
    // hidden
    private static void Rest(Part part)
    {
        // Only Drawn parts come here; the stroke pieces go back to the positions they were built
        // at.
        part.Moving = false;
        for (var i = 0; i < part.Pieces.Count; i++)
        {
            part.Pieces[i].localPosition = part.Rests[i];
        }
        if (part.Look.Model == MovingModel.Hammer)
        {
            part.Pieces[1].localRotation = Quaternion.identity;
        }
        else if (part.Look.Model == MovingModel.Motion)
        {
            part.Pieces[2].gameObject.SetActive(false);
        }
    }

    // A working machine moves at the turning beside it, or at full speed where no known network
    // reaches it
    private int MachineTurning(BlockPos machine)
    {
        var turning = TurningBeside(machine);
        if (turning >= 0)
        {
            return turning;
        }
        // 1000 is the same speed a network turning at 1000 gives.
        return 1000;
    }

    // The fastest turning among the blocks beside a block, or -1 when none of them turns
    private int TurningBeside(BlockPos machine)
    {
        var turning = -1;
        foreach (var side in BlockPos.AllSides)
        {
            if (_turningOf.TryGetValue(machine + side, out var found) && found > turning)
            {
                turning = found;
            }
        }
        return turning;
    }

    private void FindTurning()
    {
        _turningDirty = false;
        _turningOf.Clear();
        _visited.Clear();
        foreach (var network in _turningByAnchor)
        {
            // A network already gathered from an earlier anchor is skipped, so when two anchors
            // lie in one group the first one's turning wins.
            if (_visited.Contains(network.Key))
            {
                continue;
            }
            var anchor = BlockAt(network.Key);
            // An anchor that is no longer a conductor here, unloaded or changed, gives no turning.
            if (!PowerGrid.IsConductor(_world!.Blocks, anchor))
            {
                continue;
            }
            _conductors.Clear();
            _machines.Clear();
            PowerGrid.Gather(_world, network.Key, _visited, _conductors, _machines);
            foreach (var conductor in _conductors)
            {
                _turningOf[conductor] = network.Value;
            }
        }
        foreach (var pair in _parts)
        {
            // Parts in no known network get 0 and stop where they are.
            pair.Value.Turning = _turningOf.TryGetValue(pair.Key, out var turning) ? turning : 0;
        }
    }

    private void ApplyLight(BlockPos block, Part part)
    {
        var light = _world!.GetLightAt(new Vector3(block.X + 0.5f, block.Y + 0.5f, block.Z + 0.5f));
        // The material and values change only when the light at the block's centre changes.
        if (light == part.Light)
        {
            return;
        }
        part.Light = light;
        var lit = EntityLighting.UserValueOf((byte)light);
        // The glow keeps the sky light but takes the full block light of 15, so the fire shows in
        // the dark.
        var glow = EntityLighting.UserValueOf(ChunkLighting.Pack(ChunkLighting.Sky((byte)light), 15));
        var material = _world.Looks.ItemMaterial;
        foreach (var renderer in part.Renderers)
        {
            if (renderer == null)
            {
                continue;
            }
            // AddPiece leaves the material empty, so the first light pass sets it.
            if (renderer.sharedMaterial != material)
            {
                renderer.sharedMaterial = material;
            }
            renderer.SetShaderUserValue(ReferenceEquals(renderer, part.Glow) ? glow : lit);
        }
    }

    protected override void OnDestroy()
    {
        // Clearing World unsubscribes from the world's events, so no redraw or unload reaches a
        // destroyed view.
        World = null;
        base.OnDestroy();
    }
}
