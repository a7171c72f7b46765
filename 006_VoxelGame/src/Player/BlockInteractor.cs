using UnityEngine;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.World;

namespace VoxelGame.Player
{
    /// <summary>
    /// Finds the block under the player's crosshair and asks the server to break, place or pick it.
    /// It never edits the world itself: a committed edit comes back through the voxel world.
    /// </summary>
    [RequireComponent(typeof(PlayerMotor), typeof(PlayerInventory))]
    [DisallowMultipleComponent]
    public sealed class BlockInteractor : MonoBehaviour
    {
        /// <summary>How long a press stays owned by its answer before repeating.</summary>
        public const float AwaitAnswerSeconds = 1f;

        /// <summary>How often a button held down places again.</summary>
        public const float PlaceRepeatSeconds = 0.2f;

        /// <summary>How often a held fist digs, apart from starting a new mine.</summary>
        public const float BreakRepeatSeconds = 0.25f;
        [Header("References")]
        [SerializeField] private PlayerInputReader _input;
        private PlayerMotor _motor;
        private PlayerInventory _inventory;

        [SerializeField, Tooltip("Aim ray origin and direction. Usually the main camera; falls back to Camera.main.")]
        private Transform _aimTransform;

        [SerializeField, Tooltip("Optional outline drawn around the targeted block.")]
        private BlockHighlight _highlight;

        [Header("Interaction")]
        [SerializeField, Tooltip("Ignore clicks while the cursor is free, including the click that captures it again.")]
        private bool _requireCursorLock = true;

        private bool _cursorWasLocked;
        private bool _mining;
        private BlockPos _miningBlock;
        private float _miningSeconds;

        /// <summary>The voxel world to query and edit.</summary>
        public VoxelWorld World { get; set; }

        /// <summary>The link commands travel over.</summary>
        public IGameConnection Connection { get; set; }

        /// <summary>Transform whose position and forward direction form the aim ray.</summary>
        public Transform AimTransform
        {
            get => _aimTransform;
            set => _aimTransform = value;
        }

        /// <summary>
        /// When set, clicks are ignored while the cursor is not captured.
        /// </summary>
        public bool RequireCursorLock
        {
            get => _requireCursorLock;
            set => _requireCursorLock = value;
        }

        /// <summary>How far the player reaches, from the game's rules: <see cref="GameConnections.RulesOrDefault"/>.</summary>
        public float Reach => GameConnections.RulesOrDefault(Connection).Reach;

        /// <summary>Block the selected slot would place, or 0 when nothing placeable is selected.</summary>
        public BlockId SelectedBlock =>
            InteractionRules.PlacedBlockOf(GameConnections.ContentOrDefault(Connection).Items, _inventory.Inventory.SelectedStack.Item);

        /// <summary>True while the selected slot holds a scoop.</summary>
        public bool HoldsScoop => _inventory != null
            && InteractionRules.Scoops(_inventory.Inventory.SelectedStack.Item);

        /// <summary>
        /// True while the target is water a scoop can take: a water block, or a well
        /// the targeted cell belongs to.
        /// </summary>
        public bool TargetIsWaterToScoop =>
            HasTarget && HoldsScoop
            && World != null
            && (World.GetBlock(Target.Block.ToVector3Int()) == BlockId.Water
                || VoxelGame.Core.World.BuildCells.BlockOf(World, Target.Block) == BlockId.Well);

        /// <summary>Sends a scoop of the targeted water; returns whether one was sent.</summary>
        public bool RequestScoop()
        {
            // The scoop target is a cell, so it never needs a placement cell.
            if (!TargetIsWaterToScoop || Connection == null || !Connection.IsConnected) return false;
            Connection.Send(new ScoopWaterCommand(Target.Block));
            Swung?.Invoke();
            return true;
        }

        /// <summary>True while the raycast found a block within reach.</summary>
        public bool HasTarget { get; private set; }

        /// <summary>Last raycast result; only meaningful when <see cref="HasTarget"/> is true.</summary>
        public VoxelRaycastHit Target { get; private set; }

        /// <summary>True while a mine is in progress.</summary>
        public bool IsMining => _mining;

        /// <summary>Raised whenever the player acts on a block (so the body can show an arm swing).</summary>
        public event System.Action Swung;

        /// <summary>Sends an arm swing to the server; returns false while disconnected.</summary>
        public bool RequestSwing()
        {
            if (Connection == null || !Connection.IsConnected) return false;
            Connection.Send(new SwingCommand());
            Swung?.Invoke();
            return true;
        }

        /// <summary>Local progress of the current mine: 1 = it should break now. Mining is countdown-driven, so this is a loose indicator.</summary>
        public float MiningProgress { get; private set; }

        // Who stops what stays the server's call: this only picks the verb.
        private ModeAbilities Abilities => GameConnections.LocalAbilities(Connection);

        /// <summary>Asks the server to remove the targeted block; returns false when there is no target or no connection.</summary>
        public bool RequestBreak()
        {
            // Without instant breaking this always declines, and breaking goes through the held
            // mine instead.
            if (!HasTarget || Connection == null || !Connection.IsConnected || !Abilities.InstantBreak) return false;
            Connection.Send(new BreakBlockCommand(Target.Block));
            Swung?.Invoke();
            return true;
        }

        /// <summary>Asks the server to place the selected block against the targeted face.</summary>
        public bool RequestPlace()
        {
            // A hit with a zero normal has no face to place against.
            if (!HasTarget || Connection == null || !Connection.IsConnected || Target.Normal == BlockPos.Zero) return false;

            // Relighting a torch or using the targeted block needs no room to place.
            if (TargetRelightsTorch || (World != null && InteractionRules.UsesBlock(World.GetBlock(Target.Block.ToVector3Int()), World.GetState(Target.Block), Abilities)))
                return SendPlace();

            // Nothing placeable is selected: there is nothing to place.
            if (SelectedBlock == BlockId.Air) return false;

            // Predicted here only to spare a pointless round trip: the placement cell, the
            // orientation from the server's own picking, and whether the result would fit.
            BlockId against = BlockId.Air;
            // With no world the cell is simply the neighbour across the face, `against` stays Air
            // and the face normal is the hit's own.
            BlockPos faceNormal = Target.Normal;
            BlockPos cell = World != null
                ? InteractionRules.PlacementCell(World, Target.Block, Target.Normal, out against, out faceNormal)
                : Target.Block + Target.Normal;

            if (World != null)
            {
                // This is the targeted block itself, not the cell the new block would go into.
                BlockId landing = World.GetBlock(Target.Block.ToVector3Int());

                // The landing block must take attachments, and the block must have a state for this face.
                if (!InteractionRules.IsBuiltAgainst(World.Blocks, landing)
                    || !InteractionRules.TryPlacedState(World.Blocks, SelectedBlock, against, faceNormal, 0, out _)) return false;

                // What may be placed into is decided in one place.
                if (!InteractionRules.MayPlaceInto(World.Blocks, SelectedBlock, World.GetBlock(cell.ToVector3Int()))) return false;
            }

            // Only a block that collides must keep clear of the player.
            if (World == null || World.Blocks.Collides(SelectedBlock))
            {
                // The check uses the predicted cell, so when no world is loaded it uses the plain
                // neighbour.
                if (InteractionRules.BlockOverlapsPlayer(cell, _motor.State.Position, _motor.Settings)) return false;
            }

            return SendPlace();
        }

        /// <summary>
        /// This must match the cell RequestPlace predicts, or the awaited-edit check and the
        /// request would look at different cells.
        /// </summary>
        private BlockPos PlacementCell() =>
            World != null
                ? InteractionRules.PlacementCell(World, Target.Block, Target.Normal, out _, out _)
                : Target.Block + Target.Normal;

        private bool SendPlace()
        {
            // Only the hit block, its face and the yaw are sent; the server works out the cell and
            // the orientation itself.
            if (Connection == null || !Connection.IsConnected) return false;
            Connection.Send(new PlaceBlockCommand(
                Target.Block,
                Target.Normal,
                _motor != null ? _motor.ViewYawDegrees : transform.eulerAngles.y));
            Swung?.Invoke();
            return true;
        }

        /// <summary>True while a place would relight the targeted torch with the held item.</summary>
        public bool TargetRelightsTorch =>
            HasTarget && World != null
            && InteractionRules.RelightsTorch(World.GetBlock(Target.Block.ToVector3Int()), _inventory.Inventory.SelectedStack.Item);

        /// <summary>True while a place fills a tank with the fluid its cell holds.</summary>
        public bool TargetFillsTank =>
            HasTarget && World != null && _inventory != null
            && InteractionRules.FillsTank(World, Target.Block, _inventory.Inventory.SelectedStack.Item, out _);

        /// <summary>
        /// The targeted block, resolved to the building its cell belongs to; Air with no target.
        /// </summary>
        public BlockId TargetBlock
        {
            get
            {
                if (!HasTarget || World == null) return BlockId.Air;
                return VoxelGame.Core.World.BuildCells.BlockOf(World, Target.Block);
            }
        }

        /// <summary>True while a mine is in progress on a whole building rather than a loose block.</summary>
        public bool IsMiningABuild => _mining && World != null && World.Blocks.BuildShapeOf(TargetBlock) != null;

        /// <summary>True while the place would deliver the held blocks into a building site's recipe.</summary>
        public bool TargetDeliversToSite =>
            HasTarget && World != null && _inventory != null
            && World.GetBlock(Target.Block.ToVector3Int()) == BlockId.ConstructionSite
            && InteractionRules.IsSiteMaterial(GameConnections.ContentOrDefault(Connection).Recipes, _inventory.Inventory.SelectedStack.Item);

        /// <summary>True while the target block has a container face (storage, a tank, ...).</summary>
        public bool TargetIsContainer =>
            HasTarget && World != null && GameConnections.ContentOrDefault(Connection).Blocks.ContainerSlotsOf(TargetBlock) > 0;

        /// <summary>Right-click while a container is targeted: ask the server to open it for this player.</summary>
        public bool RequestOpen() =>
            TargetIsContainer && _inventory != null && _inventory.RequestOpenContainer(Target.Block);

        private void Awake()
        {
            _motor = GetComponent<PlayerMotor>();
            _inventory = GetComponent<PlayerInventory>();
            if (_input == null) _input = GetComponent<PlayerInputReader>();
            if (_aimTransform == null && Camera.main != null) _aimTransform = Camera.main.transform;
            // The delegates are cached once, so the per-frame HeldRepeat.Update calls do not
            // allocate new ones.
            _placeFromButton = PlaceFromButton;
            _breakFromButton = BreakFromButton;
        }

        private System.Func<bool, bool> _placeFromButton;
        private System.Func<bool, bool> _breakFromButton;
        private readonly struct AwaitedEdit
        {
            private readonly BlockPos _cell;
            private readonly float _sentAt;
            private readonly bool _sent;

            /// <summary>
            /// A default AwaitedEdit has _sent false and so never counts as awaiting.
            /// </summary>
            public AwaitedEdit(BlockPos cell, float sentAt) { _cell = cell; _sentAt = sentAt; _sent = true; }

            // The server answers a handful of frames later, and one that does not come back must not
            // block editing forever: after a second the cell is asked about again.
            public bool IsAwaiting(BlockPos cell, float now) => _sent && cell == _cell && now - _sentAt < AwaitAnswerSeconds;
        }

        private AwaitedEdit _awaitedPlace;
        private AwaitedEdit _awaitedBreak;

        private HeldRepeat _placing;
        private HeldRepeat _breaking;

        // A mouse button held across a stack of containers serves every one it crosses, once each.
        private ServeSweep _placeServe;
        private ServeSweep _breakServe;

        private struct HeldRepeat
        {
            private bool _active;
            private float _heldSeconds;

            /// <summary>
            /// Starts when the button goes down and goes again after the interval while it stays
            /// down and the target keeps answering. A target that declined ends the repeat at once.
            /// </summary>
            public void Update(bool pressed, bool held, float interval, float deltaTime, System.Func<bool, bool> act)
            {
                if (pressed)
                {
                    _active = true;
                    // A declined act leaves the timer at the interval, so the next held frame
                    // tries again at once. A sent one waits a full interval, e.g. 0.2 s for
                    // places.
                    _heldSeconds = act(false) ? 0f : interval;
                    // The press frame returns here, so its deltaTime is never added to the timer.
                    return;
                }
                else if (!held)
                {
                    _active = false;
                }

                if (!_active) return;

                _heldSeconds += deltaTime;
                if (_heldSeconds >= interval) _heldSeconds = act(true) ? 0f : interval;
            }

            public void Stop() => _active = false;
        }

        private struct ServeSweep
        {
            public bool Active;
            public bool HasServed;
            public BlockPos Served;
        }

        private void Update()
        {
            // Presses are read at the top of every frame, before any early return, so one made
            // while clicks cannot act is used up, not kept for later.
            bool breakPressed = _input != null && _input.ConsumeBreakRequest();
            bool placePressed = _input != null && _input.ConsumePlaceRequest();
            bool pickPressed = _input != null && _input.ConsumePickRequest();
            bool cursorLocked = Cursor.lockState == CursorLockMode.Locked;
            // _cursorWasLocked still holds last frame's state, so the frame the cursor becomes
            // locked cannot act. This is what swallows the capturing click.
            bool canInteract = !_requireCursorLock || (cursorLocked && _cursorWasLocked);
            _cursorWasLocked = cursorLocked;

            // The serve, mining and repeat steps below all read the target refreshed here.
            RefreshTarget();

            bool instantBreak = Abilities.InstantBreak;
            bool serving = canInteract && _input != null && _input.IsServeHeld;

            bool breakHeld = _input != null && _input.IsBreakHeld;
            bool placeHeld = _input != null && _input.IsPlaceHeld;

            // Each new press starts a sweep on its button; the sweep lasts while that button stays down.
            UpdateServe(ref _breakServe, serving && breakPressed, canInteract && breakHeld, ServeAction.TakeProducts);
            UpdateServe(ref _placeServe, serving && placePressed, canInteract && placeHeld, ServeAction.PutHeld);
            // Holding the serve button, or either button still sweeping, keeps the plain repeats
            // stopped even after serve is released.
            bool serveOwned = serving || _breakServe.Active || _placeServe.Active;

            // Holding the button keeps digging: the server breaks the instant the progress runs out.
            UpdateMining(canInteract && !instantBreak && breakHeld && !serving && !_breakServe.Active);

            // Mining has already been updated above, so it runs even on frames that return here.
            if (!canInteract || serveOwned)
            {
                // Nothing repeats while clicks cannot act or a serve owns the buttons; a pick still goes through.
                _placing.Stop();
                _breaking.Stop();
                if (canInteract && pickPressed) RequestPick();
                return;
            }

            // A press with nothing targeted still swings.
            if (breakPressed && !HasTarget)
                RequestSwing();

            float deltaTime = Time.deltaTime;

            // Only instant breaking repeats on a timer; otherwise the held button mines.
            _breaking.Update(instantBreak && breakPressed, instantBreak && breakHeld, BreakRepeatSeconds, deltaTime, _breakFromButton);
            // Placing repeats whatever the break ability is.
            _placing.Update(placePressed, placeHeld, PlaceRepeatSeconds, deltaTime, _placeFromButton);

            if (pickPressed) RequestPick();
        }

        /// <summary>Middle-click: ask the server to put the targeted block into the selected hotbar slot (server decides).</summary>
        public bool RequestPick()
        {
            return HasTarget && World != null && _inventory != null
                && _inventory.RequestPick(World.GetBlock(Target.Block.ToVector3Int()));
        }

        private bool BreakFromButton(bool repeat)
        {
            if (!HasTarget) return false;

            var cell = Target.Block;
            // Only repeats wait for an answer; a fresh press always sends again.
            if (repeat && _awaitedBreak.IsAwaiting(cell, Time.time)) return false;
            if (!RequestBreak()) return false;

            // The edit is recorded only once a command has actually gone out.
            _awaitedBreak = new AwaitedEdit(cell, Time.time);
            return true;
        }

        private bool PlaceFromButton(bool repeat)
        {
            if (!HasTarget) return false;

            // Filling a tank and delivering to a site take one press each, or they repeat themselves.
            if (TargetFillsTank) return !repeat && SendPlace();
            // A repeat returns false here, which keeps HeldRepeat retrying each frame without
            // sending anything.
            if (TargetDeliversToSite) return !repeat && SendPlace();

            // A chest answers a held press by opening, once: a repeat would reopen it the instant it closed.
            if (TargetIsContainer) return !repeat && RequestOpen();

            // A scoop takes water instead of leaving a block, and only while there is
            // something there to take.
            if (HoldsScoop)
            {
                if (repeat && _awaitedPlace.IsAwaiting(Target.Block, Time.time)) return false;
                if (!RequestScoop()) return false;
                _awaitedPlace = new AwaitedEdit(Target.Block, Time.time);
                return true;
            }

            // The cell is taken before the request, so it is the same cell RequestPlace predicts
            // this frame.
            var cell = PlacementCell();
            if (repeat && _awaitedPlace.IsAwaiting(cell, Time.time)) return false;
            if (!RequestPlace()) return false;

            _awaitedPlace = new AwaitedEdit(cell, Time.time);
            return true;
        }

        /// <summary>
        /// Sweeps a held mouse button over the container faces, serving each at most once until the
        /// button comes up. A block that is not a container raises nothing and banks nothing.
        /// </summary>
        private void UpdateServe(ref ServeSweep sweep, bool pressed, bool held, ServeAction action)
        {
            // A new press clears HasServed, so the block served by the previous sweep can be
            // served again.
            if (pressed) sweep = new ServeSweep { Active = true };
            else if (!held) sweep.Active = false;

            // A non-container target leaves Served as it was, so sliding off and back onto the
            // same container does not serve it twice, while reaching another container does.
            if (!sweep.Active || !TargetIsContainer || (sweep.HasServed && sweep.Served == Target.Block)) return;
            if (_inventory.RequestServe(Target.Block, action)) { sweep.HasServed = true; sweep.Served = Target.Block; }
        }

        private void OnDisable()
        {
            // StopMining sends a stop only when a mine was under way and the link is up.
            StopMining();
            _placing.Stop();
            _breaking.Stop();
            _placeServe = default;
            _breakServe = default;
            HasTarget = false;
            if (_highlight != null) _highlight.Hide();
        }

        // ---- Mining ----

        /// <summary>Keeps a mine going while the button is held; releasing or losing the target stops it.</summary>
        private void UpdateMining(bool held)
        {
            if (!held || !HasTarget || Connection == null || !Connection.IsConnected)
            {
                StopMining();
                return;
            }

            // Start over for each new block: releasing and pressing again mines again, and so does
            // turning from one block to the next under the cursor.
            if (!_mining || _miningBlock != Target.Block)
            {
                // The server is told about every new block, and _miningSeconds restarts from zero
                // with it.
                Connection.Send(new StartMiningCommand(Target.Block));
                _mining = true;
                _miningBlock = Target.Block;
                _miningSeconds = 0f;
            }
            else
            {
                _miningSeconds += Time.deltaTime;
            }

            // Indicator only: the server decides the moment from its own hardness.
            var block = TargetBlock;
            var heldStack = _inventory.Inventory.SelectedStack;
            // Trees take their time from the held stack and the tree's stack; other blocks take it
            // from the block and the held item.
            int ticks = World.TryGetTree(Target.Block, out var shape, out int targetStack)
                ? InteractionRules.FellingTicks(
                    GameConnections.ContentOrDefault(Connection), heldStack, targetStack)
                : InteractionRules.MiningTicks(
                    GameConnections.ContentOrDefault(Connection), block, heldStack);
            // Ticks are turned into seconds at 0.02 s each: 40 ticks make 0.8 s, so 0.4 s of
            // digging shows 0.5. A block that may not be broken shows 0, and zero or negative
            // ticks show full progress.
            if (!InteractionRules.MayBreak(World.Blocks, Abilities, block)) MiningProgress = 0f;
            else MiningProgress = ticks > 0 ? Mathf.Clamp01(_miningSeconds / (ticks * 0.02f)) : 1f;
            if (_highlight != null) _highlight.SetProgress(MiningProgress);
        }

        private void StopMining()
        {
            // The local state is reset even when no stop could be sent.
            if (_mining && Connection != null && Connection.IsConnected)
                Connection.Send(new StopMiningCommand());
            _mining = false;
            _miningSeconds = 0f;
            MiningProgress = 0f;
            if (_highlight != null) _highlight.SetProgress(0f);
        }

        // ---- Target lookup ----

        private void RefreshTarget()
        { VoxelRaycastHit result = default;
            // Without a target, Target is reset to the default hit rather than keeping the last
            // one.
            HasTarget = World != null && World.IsInitialized
                && _aimTransform != null && FindTarget(out result);
            Target = result;

            if (_highlight == null) return;

            if (HasTarget) _highlight.Show(Target.Block.ToVector3Int());
            else _highlight.Hide();
        }

        private bool FindTarget(out VoxelRaycastHit hit)
        {
            Vector3 origin = _aimTransform.position;
            Vector3 direction = _aimTransform.forward;
            // The eye comes from the motor's settings and body position, not from the aim
            // transform.
            Vector3 eye = PlayerMovement.GetEyePosition(transform.position.ToNumerics(), _motor.Settings).ToUnity();

            // The ray begins where it crosses the player's head, so a lowered camera cannot
            // reach backwards and hit a block the player is standing on.
            float along = Mathf.Max(0f, Vector3.Dot(eye - origin, direction));
            Vector3 start = origin + direction * along;

            // Adding the start-to-eye distance lets the ray run a full reach past the eye.
            // Example: a start 0.3 from the eye with reach 5 casts 5.3, and the check below still
            // drops hits farther than 5 from the eye.
            float length = Vector3.Distance(start, eye) + Reach;
            // A held scoop casts against the water grid, so the ray can stop on water.
            IShapeGrid grid = HoldsScoop ? World.Queries.WaterRays : World.Queries.Rays;
            if (!VoxelRaycast.Raycast(start.ToNumerics(), direction.ToNumerics(), length, grid, out hit)) return false;

            Vector3 hitPoint = start + direction * hit.Distance;
            return Vector3.Distance(eye, hitPoint) <= Reach;
        }
    }
}
