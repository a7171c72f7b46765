/*
 * Turns the game's event stream and the world's block replacements into sounds. OnGameEvent either
 * plays a sound at once or records per-player state: positions, held items, mining targets, foot
 * trackers and pending tree falls. Update then plays mining hits on a timer and any tree-fall
 * sounds that are due, and LateUpdate ends the player's frame. Every sound goes through one
 * SoundPlayer built in Awake over a SoundBank. A spatial sound plays at a world position; a flat
 * one plays at the listener. Break and place sounds come from the world's BlockReplaced event,
 * which is subscribed only while the component is active and enabled.
 */
using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Networking;
using VoxelGame.World;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace VoxelGame.Audio
{
    /// <summary>The sounds of a game, heard from the event stream.</summary>
    [DisallowMultipleComponent]
    public sealed class GameSounds : GameConnectionListener
    {
        [SerializeField, Tooltip("The world view: the blocks broken, placed, mined and walked on.")]
        private VoxelWorld? _world;
        /// <summary>
        /// Like the next three settings, this is read only in Awake, so changing it at run time
        /// does not reach the SoundPlayer.
        /// </summary>
        [SerializeField, Min(4), Tooltip("Sounds that can play at once.")]
        private int _voices = 24;
        [SerializeField, Min(4), Tooltip("Blocks from the listener beyond which a sound is not heard (and not played).")]
        private float _maxDistance = 32f;
        [SerializeField, Range(0f, 90f), Tooltip("Degrees a 3D sound spreads between the ears: 0 puts a blow a little to the right wholly into the right ear, which nobody hears that way.")]
        private float _spread = 70f;
        [SerializeField, Tooltip("Optional. The audio mixer output of each sound group, in SoundGroup's order (Effects); empty, every sound plays straight to the listener.")]
        private AudioMixerGroup[] _groups = Array.Empty<AudioMixerGroup>();

        /// <summary>
        /// Height above a player's reported position at which swing and death sounds are placed.
        /// </summary>
        private const float HandHeight = 1.2f;
        /// <summary>
        /// Foot trackers keyed by player id; one is created on a player's first state report and
        /// dropped when the player leaves.
        /// </summary>
        private readonly Dictionary<int, PlayerSoundTracker> _feet = new();
        /// <summary>
        /// The last reported position of each player, used to place swings; a player who swings
        /// before any state report is silent.
        /// </summary>
        private readonly Dictionary<int, Vector3> _where = new();
        /// <summary>
        /// Held item per player, read by StrikesByHand to pick a hand or tool hit.
        /// </summary>
        private readonly Dictionary<int, ItemId> _held = new();
        /// <summary>
        /// Each miner's target block and the time of its next hit sound.
        /// </summary>
        private readonly Dictionary<int, MiningSound> _mining = new();
        /// <summary>
        /// A scratch copy of the miners, so Update can remove entries from _mining while walking
        /// them.
        /// </summary>
        private readonly List<int> _miners = new();
        /// <summary>
        /// Tree-fall sounds waiting to play: the Time.time at which each is due and its contact
        /// point.
        /// </summary>
        private readonly List<(float At, Vector3 Where)> _falling = new();
        /// <summary>
        /// The local player's slots from the previous inventory report; ToolWoreOut compares the
        /// new slots against them.
        /// </summary>
        private ItemStack[] _lastSlots = Array.Empty<ItemStack>();
        /// <summary>
        /// The chest the local player has open, or null.
        /// </summary>
        private BlockPos? _openChest;
        private SoundBank? _bank;
        private SoundPlayer? _player;
        private AudioListener? _listener;

        /// <summary>What was heard: the kind, the material, and where it was heard.</summary>
        public event Action<SoundKind, SoundMaterial, Vector3>? Played;

        /// <summary>How many sounds have been played.</summary>
        public int PlayedCount => _player?.PlayedCount ?? 0;

        /// <summary>Whether the recordings are loaded.</summary>
        public bool AreRecordingsLoaded => _bank != null && _bank.AreRecordingsLoaded;

        /// <summary>Loads the recordings now if they are not; otherwise does nothing.</summary>
        public void LoadRecordings()
        {
            // This does nothing before Awake, since the bank does not exist yet.
            if (_bank != null) _bank.LoadRecordings();
        }

        /// <summary>Blocks from the listener beyond which a sound is not heard.</summary>
        public float MaxDistance => _maxDistance;

        /// <summary>The world view: the blocks broken, placed, mined and walked on.</summary>
        public VoxelWorld? World
        {
            get => _world;
            set
            {
                // The subscription moves only while active and enabled; otherwise OnEnable adds it
                // later. This keeps the handler from being attached twice.
                if (_world == value) return;
                if (_world != null && isActiveAndEnabled) _world.BlockReplaced -= OnBlockReplaced;
                _world = value;
                if (_world != null && isActiveAndEnabled) _world.BlockReplaced += OnBlockReplaced;
            }
        }

        private void Awake()
        {
            SoundVolume.Apply();
            _bank = new SoundBank();
            // ListenerPosition is passed as a method, so the player can ask where the listener is
            // each time it needs to.
            _player = new SoundPlayer(transform, _bank, _voices, _maxDistance, _spread, ListenerPosition)
            {
                Groups = _groups,
            };
            _player.Played += (key, where) => Played?.Invoke(key.Kind, key.Material, where);
        }

        private void OnEnable()
        {
            if (_world != null) _world.BlockReplaced += OnBlockReplaced;
        }

        private void OnDisable()
        {
            if (_world != null) _world.BlockReplaced -= OnBlockReplaced;
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            switch (gameEvent)
            {
                // A mining event with a block starts or retargets mining. An existing entry keeps
                // its NextHit, so a switch of block does not restart the rhythm; a new entry's
                // first hit comes 0.1225 s later.
                case MiningEvent { Block: { } block } mining:
                    _mining[mining.PlayerId] = new MiningSound
                    {
                        Block = block,
                        NextHit = _mining.TryGetValue(mining.PlayerId, out var current) ? current.NextHit : Time.time + 0.1225f,
                    };
                    break;

                // A mining event with no block fails the pattern above and lands here, which stops
                // that player's mining sounds.
                case MiningEvent finished:
                    _mining.Remove(finished.PlayerId);
                    break;

                case PlayerStateEvent state:
                    OnPlayerState(state);
                    break;

                case PlayerJoinedEvent joined:
                    _held[joined.PlayerId] = joined.HeldItem;
                    break;

                case HeldItemEvent held:
                    _held[held.PlayerId] = held.Item;
                    break;

                // A leaving player's state is dropped everywhere except the pending falls, which
                // are not kept per player.
                case PlayerLeftEvent left:
                    _feet.Remove(left.PlayerId);
                    _where.Remove(left.PlayerId);
                    _mining.Remove(left.PlayerId);
                    _held.Remove(left.PlayerId);
                    break;

                // A pickup sound plays only for the local player, as a flat sound, in three cases:
                // an item it collected is removed or updated, or an item it threw is spawned.
                case ItemRemovedEvent { CollectorPlayerId: var collector } when IsLocal(collector):
                    PlayFlat(SoundKind.Pickup);
                    break;

                case ItemUpdatedEvent { CollectorPlayerId: var collector } when IsLocal(collector):
                    PlayFlat(SoundKind.Pickup);
                    break;

                case ItemSpawnedEvent { ThrowerPlayerId: var thrower } when IsLocal(thrower):
                    PlayFlat(SoundKind.Pickup);
                    break;

                case PlayerSwungEvent { PlayerId: var swung }:
                    if (_where.TryGetValue(swung, out var swungWhere)) Play(SoundKey.Of(SoundKind.Swing), swungWhere + Vector3.up * HandHeight, spatial: true);
                    break;

                // The order of these two cases matters. The local player's death is matched first
                // and played flat; every other death falls through to a spatial sound at the
                // reported position.
                case PlayerDiedEvent { PlayerId: var dead } when IsLocal(dead):
                    PlayFlat(SoundKind.Death);
                    break;

                case PlayerDiedEvent { Position: var died }:
                    Play(SoundKey.Of(SoundKind.Death), died.ToUnity() + Vector3.up * HandHeight, spatial: true);
                    break;

                case InventoryEvent { PlayerId: var owner, Slots: var slots, SelectedSlot: var selected } when IsLocal(owner):
                    // This must run before RememberSlots, which overwrites the previous slots the
                    // check compares against.
                    if (ToolWoreOut(slots)) PlayFlat(SoundKind.ToolBreak);
                    RememberSlots(slots);
                    // A selected slot out of range, such as -1, leaves the held item as it was.
                    if (selected >= 0 && selected < slots.Count) _held[owner] = slots[selected].Item;
                    break;

                case ContainerEvent { PlayerId: var opener } container when IsLocal(opener):
                    OnContainer(container);
                    break;

                case TreeFellEvent falling:
                    // The sound is scheduled so that its recorded crash lines up with the fall's
                    // impact.
                    _falling.Add((Time.time + SecondsToFallSound(falling.Fall), falling.Fall.Contact.ToUnity()));
                    break;
            }
        }

        private void OnContainer(ContainerEvent container)
        {
            // Only a chest at a position counts as open. Any other container, or none, gives null,
            // so moving to another container closes the chest.
            var open = container.Position is { } position && container.Block == BlockId.Chest ? position : (BlockPos?)null;
            // Repeated reports of the same state are silent.
            if (open == _openChest) return;
            // The close sound plays only if the block is still a chest, so a chest broken while
            // open closes silently.
            if (_openChest is { } closing && _world != null && _world.GetBlock(closing.ToVector3Int()) == BlockId.Chest) Play(SoundKey.Of(SoundKind.ChestClose), CentreOf(closing), spatial: true);
            if (open is { } opening) Play(SoundKey.Of(SoundKind.ChestOpen), CentreOf(opening), spatial: true);
            _openChest = open;
        }

        /// <summary>
        /// Id 0 is never treated as local, matching OnBlockReplaced, where 0 means no player.
        /// </summary>
        private bool IsLocal(int playerId) => playerId != 0 && Connection != null && playerId == Connection.LocalPlayerId;

        private void Update()
        {
            // Falls are heard even with no world or no miners.
            if (_falling.Count > 0) HearFalls();
            if (_mining.Count == 0 || _world == null) return;

            _miners.Clear();
            _miners.AddRange(_mining.Keys);
            var now = Time.time;
            foreach (var player in _miners)
            {
                var mining = _mining[player];
                var block = _world.GetBlock(mining.Block.ToVector3Int());
                if (block == BlockId.Air) { _mining.Remove(player); continue; } // broken by someone else
                // A miner whose target is still solid waits here until its scheduled time.
                if (now < mining.NextHit) continue;

                PlayHit(player, block, mining.Block);
                // The next hit is timed from the scheduled one, which keeps a steady 0.35 s
                // rhythm. The Max stops a backlog: with NextHit 1.0 and now 2.0, it becomes 2.0,
                // not 1.35, so a hitch does not replay missed hits on every following frame.
                mining.NextHit = Mathf.Max(mining.NextHit + 0.35f, now);
                // MiningSound is a struct, so the changed copy has to be written back.
                _mining[player] = mining;
            }
        }

        /// <summary>Seconds from a fall's first frames to its crash, for the sound to play at the crash rather than the first frame.</summary>
        public static float SecondsToFallSound(TreeFall fall) => Mathf.Max(0f, fall.ImpactTicks * 0.02f - SoundCues.Of(SoundKey.Of(SoundKind.TreeFall)).RecordedMoment);

        private void HearFalls()
        {
            var now = Time.time;
            // Walking backwards lets RemoveAt take due entries without skipping the next one.
            for (var i = _falling.Count - 1; i >= 0; i--)
            {
                if (_falling[i].At > now) continue;
                Play(SoundKey.Of(SoundKind.TreeFall), _falling[i].Where, spatial: true);
                _falling.RemoveAt(i);
            }
        }

        /// <summary>
        /// LateUpdate follows every Update in the frame, so the player's frame ends after this
        /// component's Update has played its sounds.
        /// </summary>
        private void LateUpdate() => _player?.EndFrame();

        private void OnBlockReplaced(BlockPos position, BlockId before, BlockId after, int playerId)
        {
            if (playerId == 0) return; // not a player's doing
            // A break is heard with the block that was there and a place with the block that is
            // there now; air replaced by air is silent.
            if (after == BlockId.Air)
            {
                if (before != BlockId.Air) PlayBlock(SoundKind.Break, before, position);
                return;
            }
            PlayBlock(SoundKind.Place, after, position);
        }

        private void OnPlayerState(PlayerStateEvent state)
        {
            var position = state.State.Position.ToUnity();
            _where[state.PlayerId] = position;

            if (!_feet.TryGetValue(state.PlayerId, out var tracker))
            {
                // The hard-land speed is fixed when the tracker is created, from the current rules
                // and gravity. For example, gravity 20 and 3 safe blocks gives sqrt(2·20·3) ≈
                // 10.95.
                tracker = new PlayerSoundTracker(PlayerSoundTracker.FallSpeedOf(Connection.RulesOrDefault().SafeFallBlocks, Connection.MovementOrDefault().Gravity));
                _feet.Add(state.PlayerId, tracker);
            }
            var footfall = tracker.Advance(state.State);
            // The tracker advances even with no world, so strides keep counting.
            if (footfall == Footfall.None || _world == null) return;

            // The block under the foot.
            var under = new Vector3Int(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y - 0.05f), Mathf.FloorToInt(position.z));
            // The probe sits 0.05 below the feet, so a player at y 5.0 floors 4.95 to block 4, the
            // block stood on.
            var block = _world.GetBlock(under);
            // A landing also plays the step of the block below, unless that block is air.
            if (block != BlockId.Air) Play(SoundKey.Of(SoundKind.Step, SoundMaterials.Of(_world.Blocks, block)), position, spatial: true);

            if (footfall == Footfall.Land) Play(SoundKey.Of(SoundKind.Land), position, spatial: true);
            else if (footfall == Footfall.HardLand) Play(SoundKey.Of(SoundKind.HardLand), position, spatial: true);
        }

        // The protocol reports wear rather than breakage, so a tool worn out is a tool the next report did not bring back
        // or brought back fresh: either way the slot no longer holds that tool with that wear.
        private bool ToolWoreOut(IReadOnlyList<ItemStack> slots)
        {
            var items = Connection.ContentOrDefault().Items;
            // Only slots present in both reports are compared.
            var count = Mathf.Min(slots.Count, _lastSlots.Length);
            for (var i = 0; i < count; i++)
            {
                var before = _lastSlots[i];
                if (before.IsEmpty || slots[i].Item == before.Item) continue;
                var tool = items.ToolOf(before.Item);
                // Only a tool one use from its durability counts. With durability 60, wear 59
                // qualifies (59 + 1 ≥ 60) and wear 58 does not.
                if (tool == null || before.Wear + 1 < tool.Durability) continue;

                var replaced = false;
                // Finding the same tool with the same wear in any slot means it was moved, not
                // worn out.
                for (var j = 0; j < slots.Count && !replaced; j++) replaced = slots[j].Item == before.Item && slots[j].Wear == before.Wear;
                if (!replaced) return true;
            }
            return false;
        }

        private void RememberSlots(IReadOnlyList<ItemStack> slots)
        {
            // The array is reallocated only when the slot count changes; otherwise it is
            // overwritten in place.
            if (_lastSlots.Length != slots.Count) _lastSlots = new ItemStack[slots.Count];
            for (var i = 0; i < slots.Count; i++) _lastSlots[i] = slots[i];
        }

        private void PlayBlock(SoundKind kind, BlockId block, BlockPos position) => Play(SoundKey.Of(kind, MaterialOf(block)), CentreOf(position), spatial: true);

        /// <summary>
        /// The hit key carries whether the hit is by hand, so hand and tool hits are looked up as
        /// separate sounds.
        /// </summary>
        private void PlayHit(int player, BlockId block, BlockPos position) => Play(SoundKey.Hit(MaterialOf(block), StrikesByHand(player)), CentreOf(position), spatial: true);

        /// <summary>Whether the player is hitting with their hand rather than a tool.</summary>
        public bool StrikesByHand(int player) =>
            !_held.TryGetValue(player, out var held) || held == ItemId.None || Connection == null ||
            Connection.ContentOrDefault().Items.ToolOf(held) is not { } tool || tool.Kind == ToolKind.None;

        /// <summary>
        /// Without a world, materials come from the default catalog.
        /// </summary>
        private SoundMaterial MaterialOf(BlockId block) => SoundMaterials.Of(_world != null ? _world.Blocks : BlockCatalog.Default, block);

        /// <summary>
        /// Sounds from a block play from its centre rather than its corner.
        /// </summary>
        private static Vector3 CentreOf(BlockPos position) => new(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f);

        private void PlayFlat(SoundKind kind) => Play(SoundKey.Of(kind), ListenerPosition(), spatial: false);

        /// <summary>
        /// Every sound is silent before Awake, since the player does not exist yet.
        /// </summary>
        private void Play(SoundKey key, Vector3 position, bool spatial) => _player?.Play(key, position, spatial);

        private Vector3 ListenerPosition()
        {
            // The listener is searched for again on each call while none is found. Until one is
            // found, sounds are placed at this object's position.
            if (_listener == null) _listener = FindAnyObjectByType<AudioListener>();
            return _listener != null ? _listener.transform.position : transform.position;
        }

        /// <summary>
        /// A value type, which is why Update writes each changed entry back into _mining.
        /// </summary>
        private struct MiningSound
        {
            public BlockPos Block;
            public float NextHit;
        }
    }
}
