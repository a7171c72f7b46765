using UnityEngine;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;
using VoxelGame.World;
using CoreBlocks = VoxelGame.Core.World.Blocks;

namespace VoxelGame.Player
{
    /// <summary>
    /// Block interaction, server-authoritative: the client raycasts to target a face and sends an intent.
    /// It predicts nothing; the server, which stands on the same rule, accepts or rejects, and the change
    /// arrives in the snapshot like anyone else's.
    /// </summary>
    [RequireComponent(typeof(PlayerMotor))]
    [RequireComponent(typeof(PlayerInventory))]
    [DisallowMultipleComponent]
    public sealed class BlockInteractor : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private PlayerInputReader _input;
        [SerializeField, Tooltip("Aim ray origin and direction. Usually the main camera; falls back to Camera.main.")]
        private Transform _aimTransform;
        [SerializeField, Tooltip("Optional outline drawn around the targeted block.")]
        private BlockHighlight _highlight;

        [Header("Interaction")]
        [SerializeField, Tooltip("Ignore clicks while the cursor is free, including the click that captures it again.")]
        private bool _requireCursorLock = true;

        private PlayerMotor _motor;
        private PlayerInventory _inventory;
        private bool _cursorWasLocked;

        private bool _mining;
        private BlockPos _miningBlock;
        private float _miningSeconds;

        // One press casts one action, and a held button repeats at its own pace.
        private System.Func<bool, bool> _placeFromButton;
        private System.Func<bool, bool> _breakFromButton;
        private HeldRepeat _placing;
        private HeldRepeat _breaking;

        // An edit already sent whose answer may still be on its way: the button must not resend it every
        // repeat while this one is pending, least of all while it is rejected for being out of reach.
        // Expires, so a client that touched the cell from elsewhere is not locked out of it forever.
        public const float AwaitAnswerSeconds = 1f;
        /// <summary>
        /// One slot per button: a new edit replaces the previous one, so only the last cell sent is
        /// held back.
        /// </summary>
        private AwaitedEdit _awaitedPlace;
        private AwaitedEdit _awaitedBreak;

        /// <summary>An edit sent and not yet answered, one per button.</summary>
        private readonly struct AwaitedEdit
        {
            private readonly BlockPos _cell;
            private readonly float _sentAt;
            private readonly bool _sent;

            public AwaitedEdit(BlockPos cell, float sentAt)
            {
                _cell = cell;
                _sentAt = sentAt;
                _sent = true;
            }

            /// <summary>
            /// A default value has _sent false and never awaits. Example: sent at 10.0 s for the
            /// same cell, it is awaiting at 10.6 s and free again from 11.0 s.
            /// </summary>
            public bool IsAwaiting(BlockPos cell, float now)
                => _sent && cell == _cell && now - _sentAt < AwaitAnswerSeconds;
        }

        public VoxelWorld World { get; set; }
        /// <summary>How interactions reach the world; needed to mine a block.</summary>
        public IGameConnection Connection { get; set; }
        public Transform AimTransform { get => _aimTransform; set => _aimTransform = value; }
        public bool RequireCursorLock { get => _requireCursorLock; set => _requireCursorLock = value; }

        /// <summary>Reach, in metres. A server invariant, not a tuning knob: the intent is dropped past it.</summary>
        public float Reach => GameConnections.RulesOrDefault(Connection).Reach;

        public BlockId SelectedBlock => InteractionRules.PlacedBlockOf(
            GameConnections.ContentOrDefault(Connection).Items, _inventory.Inventory.SelectedStack.Item);

        public bool HasTarget { get; private set; }
        public VoxelRaycastHit Target { get; private set; }
        public bool IsMining => _mining;

        /// <summary>Abilities of the local body. Breaking and mining read them.</summary>
        private ModeAbilities Abilities => GameConnections.LocalAbilities(Connection);

        /// <summary>The water cell under the ray, when the player holds a scoop and the ray struck it.</summary>
        public bool TargetIsWaterToScoop =>
            HasTarget && HoldsScoop && World != null
            && World.GetBlock(Target.Block.ToVector3Int()) is CoreBlocks.Seawater or CoreBlocks.FreshWater;

        public bool HoldsScoop => _inventory != null && InteractionRules.Scoops(_inventory.Inventory.SelectedStack.Item);

        /// <summary>Scoop at the target water cell: one intent, and the moment it lands.</summary>
        public bool RequestScoop()
        {
            if (!TargetIsWaterToScoop || Connection == null || !Connection.IsConnected)
            {
                return false;
            }
            Connection.Send(new ScoopWaterCommand(Target.Block));
            Swung?.Invoke();
            return true;
        }

        /// <summary>Raised on every swing sent to the server.</summary>
        public event System.Action Swung;

        /// <summary>Breaking, immediate: one intent, and the server decides. False when nothing is in reach of the cursor.</summary>
        public bool RequestBreak()
        {
            // Without InstantBreak, breaking goes only through StartMining, never through this
            // intent.
            if (!HasTarget || Connection == null || !Connection.IsConnected || !Abilities.InstantBreak)
            {
                return false;
            }
            Connection.Send(new BreakBlockCommand(Target.Block));
            Swung?.Invoke();
            return true;
        }

        /// <summary>Placing, immediate: one intent at the free cell against the targeted face. False when there is nothing to place, the aim has no face, or the cell would contain the player.</summary>
        public bool RequestPlace()
        {
            // A zero normal means the hit has no face, so there is no free cell to build in.
            if (!HasTarget || Connection == null || !Connection.IsConnected || Target.Normal == BlockPos.Zero)
            {
                return false;
            }
            // A torch struck with a lit one: the held torch reaches the fire with nothing to place, so the
            // selected block takes no part in the check or the build.
            if (TargetRelightsTorch || (World != null && World.GetBlock(Target.Block.ToVector3Int()) == CoreBlocks.Torch))
            {
                return SendPlace();
            }
            var selected = SelectedBlock;
            if (selected == CoreBlocks.Air)
            {
                return false;
            }
            if (World != null)
            {
                // The target must accept this block as something built: dirt stays dirt under a torch.
                var target = World.GetBlock(Target.Block.ToVector3Int());
                if (!InteractionRules.IsBuiltAgainst(World.Blocks, target)
                    || !InteractionRules.TryPlacedState(World.Blocks, selected, target, Target.Normal, 0f, out _))
                {
                    return false;
                }
                // The free cell must take the block: water and passable blocks may be placed into, not only air.
                if (!InteractionRules.MayPlaceInto(
                    World.Blocks,
                    selected,
                    World.GetBlock((Target.Block + Target.Normal).ToVector3Int())))
                {
                    return false;
                }
            }
            // With no world to ask, every block is treated as collidable, so the overlap check
            // always runs.
            if (World == null || World.Blocks.Collides(selected))
            {
                // A collidable block inside the motor would trap it. Water and anything else passable is exempt.
                if (InteractionRules.BlockOverlapsPlayer(
                    Target.Block + Target.Normal, _motor.State.Position, _motor.Settings))
                {
                    return false;
                }
            }
            return SendPlace();
        }

        /// <summary>Sends the place intent: build rules already checked, or deliberately skipped, by the caller.</summary>
        private bool SendPlace()
        {
            // Which way the playing model faces, sent with the cell so the server stores it on the block.
            // A body without the motor (tools, tests) keeps its own yaw.
            float yaw = _motor != null ? _motor.ViewYawDegrees : transform.eulerAngles.y;
            Connection.Send(new PlaceBlockCommand(Target.Block, Target.Normal, yaw));
            Swung?.Invoke();
            return true;
        }

        /// <summary>Whether the selected item lights the targeted unlit torch.</summary>
        public bool TargetRelightsTorch => HasTarget
            && World != null
            && InteractionRules.RelightsTorch(
                World.GetBlock(Target.Block.ToVector3Int()), _inventory.Inventory.SelectedStack.Item);

        /// <summary>Whether the aimed cell is a tank the selected fuel item can still fill, so a place with the right item means "top me up".</summary>
        public bool TargetFillsTank => HasTarget
            && World != null
            && _inventory != null
            && InteractionRules.FillsTank(
                World.Blocks,
                World.GetBlock(Target.Block.ToVector3Int()),
                _inventory.Inventory.SelectedStack.Item);

        /// <summary>Whether the aimed cell is a marked site and the selected item is still wanted there.</summary>
        public bool TargetDeliversToSite => HasTarget
            && World != null
            && _inventory != null
            && World.GetBlock(Target.Block.ToVector3Int()) == CoreBlocks.PendingBlock
            && InteractionRules.IsSiteMaterial(GameConnections.ContentOrDefault(Connection).Recipes, _inventory.Inventory.SelectedStack.Item);

        /// <summary>Whether the aimed cell is a container; its panel takes the take/put click instead of placing.</summary>
        public bool TargetIsContainer => HasTarget
            && World != null
            && GameConnections.ContentOrDefault(Connection).Blocks.ContainerSlotsOf(World.GetBlock(Target.Block.ToVector3Int())) > 0;

        /// <summary>Asks for the aimed chest's contents. Presentation acts on what arrives.</summary>
        public bool RequestOpen()
        {
            if (!TargetIsContainer || _inventory == null)
            {
                return false;
            }
            return _inventory.RequestOpenContainer(Target.Block);
        }

        private void Awake()
        {
            _motor = GetComponent<PlayerMotor>();
            _inventory = GetComponent<PlayerInventory>();
            if (_input == null)
            {
                _input = GetComponent<PlayerInputReader>();
            }
            if (_aimTransform == null && Camera.main != null)
            {
                _aimTransform = Camera.main.transform;
            }
            // One method group each, cached once: a method group converted per call allocates a delegate on the Update path.
            _placeFromButton = PlaceFromButton;
            _breakFromButton = BreakFromButton;
        }

        private void Update()
        {
            // All three requests are consumed every frame, even when ignored below, so a click
            // made while the cursor is free is dropped, not replayed later.
            bool breakPressed = _input != null && _input.ConsumeBreakRequest();
            bool placePressed = _input != null && _input.ConsumePlaceRequest();
            bool pickPressed = _input != null && _input.ConsumePickRequest();

            // The click that captures the cursor is consumed by the OS and never reaches the input callbacks:
            // polling the buttons directly turns it into a break at forward reach. So a break now requires the
            // cursor locked both this frame and the previous one — one frame ungated, which is not visible.
            bool cursorLocked = Cursor.lockState == CursorLockMode.Locked;
            // A locked cursor counts only after a second consecutive locked frame, which drops the
            // capturing click.
            bool gameActive = !_requireCursorLock || (cursorLocked && _cursorWasLocked);
            // Stored after use, so the next frame compares against this frame's lock state.
            _cursorWasLocked = cursorLocked;

            // The target is refreshed before serving, mining and repeats, so all of them act on
            // this frame's aim.
            RefreshTarget();

            // Mining: the server needs a held button (`StartMining`); instant breaking is a single click.
            bool instantBreak = Abilities.InstantBreak;

            bool serveHeld = gameActive && _input != null && _input.IsServeHeld;
            bool leftHeld = _input != null && _input.IsBreakHeld;
            bool rightHeld = _input != null && _input.IsPlaceHeld;
            // Serve runs before mining so that mineHeld reads this frame's sweep state. Presses
            // need the serve button held; a sweep keeps running on its own button alone.
            UpdateServe(ref _breakServe, serveHeld & breakPressed, gameActive & leftHeld, ServeAction.Take);
            UpdateServe(ref _placeServe, serveHeld & placePressed, gameActive & rightHeld, ServeAction.Put);
            bool serving = serveHeld || _breakServe.Active || _placeServe.Active;

            // Mining is the left button only when instant break is off and no serve is running.
            bool mineHeld = gameActive && !instantBreak && leftHeld && !serveHeld && !_breakServe.Active;
            UpdateMining(mineHeld);

            // Reached after serving and mining have already run for this frame; only the repeats
            // and pick are gated here.
            if (!gameActive || serving)
            {
                // Nothing is sent while the cursor is free or a container is being served, so no repeat runs
                // either — and none is owed the instant it ends.
                _placing.Stop();
                _breaking.Stop();
                // Pick still works while serving, but never while the cursor is free.
                if (gameActive && pickPressed)
                {
                    RequestPick();
                }
                return;
            }

            float delta = Time.deltaTime;

            // Break: punch-to-break is a held button repeating at its own interval; instant breaking is clicks.
            _breaking.Update(instantBreak && breakPressed, instantBreak && leftHeld, BreakRepeatSeconds, delta, _breakFromButton);

            _placing.Update(placePressed, rightHeld, PlaceRepeatSeconds, delta, _placeFromButton);

            if (pickPressed)
            {
                RequestPick();
            }
        }

        /// <summary>Clone-pick (creative): the aimed block moves into the selected hotbar slot. False with nothing targeted.</summary>
        public bool RequestPick()
        {
            if (!HasTarget || World == null || _inventory == null)
            {
                return false;
            }
            return _inventory.RequestPick(World.GetBlock(Target.Block.ToVector3Int()));
        }

        // Seconds between repeats while a button is held. Punch-to-break is deliberately slower than placing.
        public const float PlaceRepeatSeconds = 0.2f;
        public const float BreakRepeatSeconds = 0.25f;

        /// <summary>
        /// One held button: pressing acts at once and arms the repeat; an attempt that did nothing waits a
        /// full interval before retrying, and releasing disarms it. Used for both buttons,
        /// so a held mouse does exactly what each tap does, forever.
        /// </summary>
        private struct HeldRepeat
        {
            private bool _active;
            private float _heldSeconds;

            /// <summary>act returns whether it did anything: what it did nothing about is retried after an interval, not every frame.</summary>
            public void Update(bool pressed, bool held, float interval, float deltaTime, System.Func<bool, bool> act)
            {
                if (pressed)
                {
                    _active = true;
                    // A success restarts the count from zero, so the next act waits a full
                    // interval. A failure leaves the count at the interval, so the next held frame
                    // acts again. Example: with a 0.2 s interval at 60 fps, a success repeats
                    // after about 12 frames and a failure retries on the next frame.
                    _heldSeconds = act(false) ? 0f : interval;
                    return;
                }
                // Only a press arms the repeat. A button still held after Stop stays idle until it
                // is pressed again.
                if (!held)
                {
                    _active = false;
                }
                if (!_active)
                {
                    return;
                }
                _heldSeconds += deltaTime;
                if (_heldSeconds >= interval)
                {
                    _heldSeconds = act(true) ? 0f : interval;
                }
            }

            public void Stop()
            {
                _active = false;
            }
        }

        /// <summary>One break, however it is asked for. A repeat stops at a block already awaited: a miss or a hit leaves nothing to retry.</summary>
        private bool BreakFromButton(bool repeat)
        {
            if (!HasTarget)
            {
                return false;
            }
            var cell = Target.Block;
            // Only repeats are held back; a fresh press always resends to the same cell.
            if (repeat && _awaitedBreak.IsAwaiting(cell, Time.time))
            {
                return false;
            }
            if (!RequestBreak())
            {
                return false;
            }
            // Recorded only when the intent was actually sent.
            _awaitedBreak = new AwaitedEdit(cell, Time.time);
            return true;
        }

        /// <summary>One place, however it is asked for. A repeat stops at a cell already awaited, as the break above does.</summary>
        private bool PlaceFromButton(bool repeat)
        {
            if (!HasTarget)
            {
                return false;
            }
            // Order matters: tank, site, container and scoop each take the right button before
            // plain placement is tried.
            if (TargetFillsTank)
            {
                // Never repeated, so a sweep does not pour the held can dry over whatever tank passes under it.
                return !repeat && SendPlace();
            }
            if (TargetDeliversToSite)
            {
                // One round trip each; a sweep would overshoot what you hold before it arrives.
                return !repeat && SendPlace();
            }
            if (TargetIsContainer)
            {
                return !repeat && RequestOpen();
            }
            if (HoldsScoop)
            {
                // A scoop is awaited on the water cell itself, while a place is awaited on the
                // free cell in front of the face.
                if (repeat && _awaitedPlace.IsAwaiting(Target.Block, Time.time))
                {
                    return false;
                }
                if (!RequestScoop())
                {
                    return false;
                }
                _awaitedPlace = new AwaitedEdit(Target.Block, Time.time);
                return true;
            }

            var cell = Target.Block + Target.Normal;
            if (repeat && _awaitedPlace.IsAwaiting(cell, Time.time))
            {
                return false;
            }
            if (!RequestPlace())
            {
                return false;
            }
            _awaitedPlace = new AwaitedEdit(cell, Time.time);
            return true;
        }

        private struct ServeSweep
        {
            public bool Active;
            public bool HasServed;
            public BlockPos Served;
        }

        private ServeSweep _placeServe;
        private ServeSweep _breakServe;

        /// <summary>
        /// A click with the serve button held takes from or puts into the aimed container: while a serve sweep is live,
        /// neither button breaks or places. The sweep ends when its button is released.
        /// </summary>
        private void UpdateServe(ref ServeSweep sweep, bool pressed, bool held, ServeAction action)
        {
            if (pressed)
            {
                // A new press clears HasServed, so clicking the cell just served serves it again.
                sweep = new ServeSweep { Active = true };
            }
            else if (!held)
            {
                sweep.Active = false;
            }
            // Only the last served cell is remembered. Sweeping A, then B, then back to A serves A
            // twice.
            if (!sweep.Active || !TargetIsContainer || (sweep.HasServed && sweep.Served == Target.Block))
            {
                return;
            }
            // Once per cell, however long the button is held.
            if (_inventory.RequestServe(Target.Block, action))
            {
                // A refused serve is not recorded, so it is asked again every frame while the
                // button stays held on that cell.
                sweep.HasServed = true;
                sweep.Served = Target.Block;
            }
        }

        private void OnDisable()
        {
            StopMining();
            _placing.Stop();
            _breaking.Stop();
            // Cleared so that re-enabling never resumes a sweep.
            _placeServe = default;
            _breakServe = default;
            HasTarget = false;
            if (_highlight != null)
            {
                _highlight.Hide();
            }
        }

        /// <summary>Seconds of holding left break mapped to mining progress; kept in step with InteractionRules.MiningTicks.</summary>
        private void UpdateMining(bool held)
        {
            // Called every frame the button is not mining. StopMining sends nothing unless mining
            // was on.
            if (!held || !HasTarget || Connection == null || !Connection.IsConnected)
            {
                StopMining();
                return;
            }

            // A new target restarts both the server's mining and the local timer. The first frame
            // counts no time.
            if (!_mining || _miningBlock != Target.Block)
            {
                Connection.Send(new StartMiningCommand(Target.Block));
                _mining = true;
                _miningBlock = Target.Block;
                _miningSeconds = 0f;
            }
            else
            {
                _miningSeconds += Time.deltaTime;
            }

            // HasTarget was set this frame only with a non-null, initialized World, so World is
            // not null-checked here.
            var catalog = World.GetBlock(Target.Block.ToVector3Int());
            var stack = _inventory.Inventory.SelectedStack;
            // Felling takes the whole tree, and the bar must say so: the crack grows over
            // every log, not only the one under the ray.
            int total;
            if (World.TryGetTree(Target.Block, out _, out int size))
            {
                total = InteractionRules.FellingTicks(GameConnections.ContentOrDefault(Connection), stack, size);
            }
            else
            {
                total = InteractionRules.MiningTicks(GameConnections.ContentOrDefault(Connection), catalog, stack);
            }
            // The bar stays empty where nothing will break, so a frozen tree reads as refused, not stuck.
            if (!InteractionRules.MayBreak(World.Blocks, Abilities, catalog))
            {
                MiningProgress = 0f;
            }
            else
            {
                // Each tick is counted as 0.02 s. Example: 50 ticks take 1 s, so 0.5 s held shows
                // 0.5. A total of zero or less shows a full bar.
                MiningProgress = total > 0 ? Mathf.Clamp01(_miningSeconds / (total * 0.02f)) : 1f;
            }
            if (_highlight != null)
            {
                _highlight.SetProgress(MiningProgress);
            }
        }

        /// <summary>Progress toward breaking the targeted block, 0-1. Drives the highlight and a UI bar.</summary>
        public float MiningProgress { get; private set; }

        private void StopMining()
        {
            if (_mining && Connection != null && Connection.IsConnected)
            {
                Connection.Send(new StopMiningCommand());
            }
            _mining = false;
            _miningSeconds = 0f;
            MiningProgress = 0f;
            if (_highlight != null)
            {
                _highlight.SetProgress(0f);
            }
        }

        private void RefreshTarget()
        {
            VoxelRaycastHit hit = default;
            HasTarget = World != null
                        && World.IsInitialized
                        && _aimTransform != null
                        && FindTarget(out hit);
            // On a miss, Target is reset to the default hit, not left at the last one.
            Target = hit;

            if (_highlight == null)
            {
                return;
            }
            if (HasTarget)
            {
                _highlight.Show(Target.Block.ToVector3Int());
            }
            else
            {
                _highlight.Hide();
            }
        }

        private bool FindTarget(out VoxelRaycastHit hit)
        {
            Vector3 aimDirection = _aimTransform.forward;
            Vector3 playerEye = PlayerMovement.GetEyePosition(transform.position.ToNumerics(), _motor.Settings).ToUnity();
            Vector3 origin = _aimTransform.position;
            // Moves the ray origin forward to the point on the aim line nearest the eye, so a
            // camera behind the body never targets blocks between itself and the player. Example:
            // with a camera 4 m behind the eye, the dot product is 4 and the origin moves 4 m
            // forward. Max(0) leaves a camera ahead of the eye where it is.
            origin += aimDirection * Mathf.Max(0f, Vector3.Dot(playerEye - origin, aimDirection));
            // Any hit within Reach of the eye lies within this distance of the origin (triangle
            // inequality). Example: eye 0.5 m off the aim line and reach 5 gives a 5.5 m cast; the
            // check below trims the excess.
            float maxDistance = Vector3.Distance(origin, playerEye) + Reach;

            bool found = VoxelRaycast.Raycast(
                origin.ToNumerics(),
                aimDirection.ToNumerics(),
                maxDistance,
                HoldsScoop ? World.Queries.WaterRays : World.Queries.Rays,
                out hit);
            if (!found)
            {
                return false;
            }

            // Reach is from the player, measured along the aim line the way the server measures it.
            Vector3 hitPoint = origin + aimDirection * hit.Distance;
            // Measured from the eye to the hit point, not from the shifted origin.
            return Vector3.Distance(playerEye, hitPoint) <= Reach;
        }
    }
}
