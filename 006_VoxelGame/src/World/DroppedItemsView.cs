using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Looks;
using VoxelGame.Networking;

namespace VoxelGame.World
{
    /// <summary>
    /// Renders the world's dropped items as turning, bobbing block meshes. Fed by <see cref="ItemSpawnedEvent"/>,
    /// <see cref="ItemUpdatedEvent"/> (a moved or resized stack; a partly taken stack sends the taken part flying to the
    /// collecting player) and <see cref="ItemRemovedEvent"/> (picked up — the item flies into the collecting player — or
    /// merged into another stack, which it flies to). Meshed from the block contents when the world supplies a
    /// <see cref="BlockLooks"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DroppedItemsView : GameConnectionListener
    {
        [SerializeField]
        [Tooltip("Supplies the block meshes and material.")]
        private VoxelWorld _world;

        [SerializeField, Min(0.05f)]
        [Tooltip("Edge length of an item's block, in blocks.")]
        private float _itemSize = 0.25f;

        [SerializeField, Min(0f)]
        [Tooltip("Turning speed, in degrees per second.")]
        private float _spinSpeed = 90f;

        [SerializeField, Min(0f)]
        [Tooltip("How far the block bobs up and down, in blocks.")]
        private float _bobHeight = 0.08f;

        [SerializeField, Min(1f)]
        [Tooltip("How quickly a displayed item catches up with its server position (1/s).")]
        private float _followRate = 25f;

        [SerializeField, Min(0.01f)]
        [Tooltip("Seconds a picked-up item takes to fly into the player who took it.")]
        private float _collectDuration = 0.15f;

        [SerializeField]
        [Tooltip("Where on the collecting player (above the feet) a picked-up item flies to, in blocks.")]
        private float _collectHeight = 0.9f;

        private readonly Dictionary<int, ItemVisual> _items = new Dictionary<int, ItemVisual>();
        private readonly List<ItemVisual> _collecting = new List<ItemVisual>();

        /// <summary>The block meshes' source. May be assigned after binding; existing visuals are refreshed.</summary>
        public VoxelWorld World
        {
            get => _world;
            set
            {
                // Both lying and flying visuals retry their looks, so items spawned before the
                // world was set get meshed.
                _world = value;
                foreach (ItemVisual visual in _items.Values)
                {
                    TryAssignLooks(visual);
                }

                foreach (ItemVisual visual in _collecting)
                {
                    TryAssignLooks(visual);
                }
            }
        }

        /// <summary>Finds a collecting player's transform by id (0 = none given). Assigned by <see cref="NetworkManager"/>.</summary>
        public Func<int, Transform> PlayerLookup { get; set; }

        /// <summary>Seconds a picked-up item takes to fly in; clamped to at least 0.01.</summary>
        public float CollectDuration
        {
            get => _collectDuration;
            set => _collectDuration = Mathf.Max(0.01f, value);
        }

        /// <summary>The number of displayed lying dropped items.</summary>
        public int ItemCount => _items.Count;

        /// <summary>The number of dropped items currently flying into their collecting player.</summary>
        public int CollectingCount => _collecting.Count;

        /// <summary>Position of one item that is flying into its collecting player.</summary>
        public Vector3 GetCollectingPosition(int index) => _collecting[index].Root.position;

        /// <summary>The lying displayed position of a server dropped-item id.</summary>
        public bool TryGetItemPosition(int itemId, out Vector3 position)
        {
            bool ok = _items.TryGetValue(itemId, out ItemVisual visual);
            position = ok ? visual.Root.position : default;
            return ok;
        }

        /// <summary>The displayed item stack size for a server dropped-item id.</summary>
        public bool TryGetItemStack(int itemId, out ItemStack stack)
        {
            bool ok = _items.TryGetValue(itemId, out ItemVisual visual);
            stack = ok ? visual.Stack : default;
            return ok;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            foreach (ItemVisual visual in _items.Values)
            {
                // Children of this object may already be destroyed during teardown, so each root
                // is checked first.
                if (visual.Root != null)
                {
                    Destroy(visual.Root.gameObject);
                }
            }

            _items.Clear();

            foreach (ItemVisual visual in _collecting)
            {
                if (visual.Root != null)
                {
                    Destroy(visual.Root.gameObject);
                }
            }

            _collecting.Clear();
        }

        private void Update()
        {
            // The catch-up is independent of frame rate. At rate 25 and 1/60 s, each frame closes
            // 1 - e^-0.417 ≈ 34% of the gap.
            float follow = 1f - Mathf.Exp(-_followRate * Time.deltaTime);
            // The angle comes from Time.time, not accumulated per item, so all items turn at one
            // speed and differ only by phase.
            float spin = Time.time * _spinSpeed;
            foreach (ItemVisual visual in _items.Values)
            {
                visual.Root.position = Vector3.Lerp(visual.Root.position, visual.Target, follow);

                // The model bobs above its resting position and turns, each item at its own phase.
                float bob = (Mathf.Sin(Time.time * 2.5f + visual.Phase) + 1f) * 0.5f * _bobHeight;
                visual.Model.localPosition = new Vector3(0f, bob, 0f);
                // Phase is in radians and becomes degrees for the turn offset.
                visual.Model.localRotation = Quaternion.Euler(0f, spin + visual.Phase * Mathf.Rad2Deg, 0f);
                ApplyLight(visual);
            }

            UpdateCollecting();
        }

        /// <summary>
        /// Lights one dropped item at its position's light level — cached, so the renderer is only updated when the
        /// level changes (<see cref="EntityLighting.UserValueOf"/>).
        /// </summary>
        private void ApplyLight(ItemVisual visual)
        {
            if (_world == null)
            {
                return;
            }

            byte light = _world.GetLightAt(visual.Root.position + Vector3.up * 0.25f);
            // HasLight tells "never lit" from level 0, so the first level is always applied.
            if (visual.HasLight && visual.Light == light)
            {
                return;
            }

            visual.Light = light;
            visual.HasLight = true;
            visual.Renderer.SetShaderUserValue(EntityLighting.UserValueOf(light));
        }

        /// <summary>The light a displayed dropped item is at, by server id.</summary>
        public bool TryGetItemLight(int itemId, out byte light)
        {
            bool found = _items.TryGetValue(itemId, out ItemVisual visual) && visual.HasLight;
            light = found ? visual.Light : (byte)0;
            return found;
        }

        private void UpdateCollecting()
        {
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = _collecting.Count - 1; i >= 0; i--)
            {
                ItemVisual visual = _collecting[i];
                visual.CollectTime += Time.deltaTime;
                // _collectDuration is at least 0.01 from both the inspector and the setter, so the
                // division stays finite.
                float t = Mathf.Clamp01(visual.CollectTime / _collectDuration);
                // A destroyed collector compares equal to null, so the flight ends at once and the
                // piece disappears.
                if (t >= 1f || visual.Collector == null)
                {
                    Destroy(visual.Root.gameObject);
                    _collecting.RemoveAt(i);
                    continue;
                }

                Vector3 target = visual.Collector.position + Vector3.up * visual.CollectHeight;
                // The target is re-read each frame, so the piece follows a moving player. The t²
                // easing covers only a quarter of the way at half time.
                visual.Root.position = Vector3.LerpUnclamped(visual.CollectStart, target, t * t);
                // The piece shrinks linearly to half its starting scale on arrival.
                visual.Model.localScale = visual.CollectScale * (1f - 0.5f * t);
                ApplyLight(visual);
            }
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            switch (gameEvent)
            {
                case ItemSpawnedEvent spawned:
                    Spawn(spawned.ItemId, spawned.Stack, spawned.Position.ToUnity());
                    break;
                case ItemUpdatedEvent updated:
                    if (_items.TryGetValue(updated.ItemId, out ItemVisual visual))
                    {
                        visual.Target = updated.Position.ToUnity();
                        // Position-only updates leave the size alone.
                        if (!visual.Stack.Equals(updated.Stack))
                        {
                            // A partial take: the taken part flies to the collector.
                            int taken = visual.Stack.Count - updated.Stack.Count;
                            if (updated.CollectorPlayerId != 0 && taken > 0)
                            {
                                FlyTakenPart(visual, new ItemStack(visual.Stack.Item, taken, 0), updated.CollectorPlayerId);
                            }

                            // The new stack is taken over after the flying piece has been built
                            // from the old count.
                            visual.Stack = updated.Stack;
                            UpdateStackSize(visual);
                        }
                    }

                    break;
                case ItemRemovedEvent removed:
                    if (_items.TryGetValue(removed.ItemId, out ItemVisual item))
                    {
                        // Removed from the lying set first, so Update stops moving and bobbing it.
                        // The flight now owns the object, with its bob and turn frozen as they
                        // were.
                        _items.Remove(removed.ItemId);
                        // The merge target must still be lying on this client. Otherwise the item
                        // goes to the collector, or is destroyed.
                        if (removed.MergedIntoItemId != 0 && _items.TryGetValue(removed.MergedIntoItemId, out ItemVisual target))
                        {
                            // Merged: fly into the stack it joined.
                            StartFlying(item, target.Root, 0f);
                        }
                        else if (TryFindCollector(removed.CollectorPlayerId, out Transform collector))
                        {
                            StartFlying(item, collector, _collectHeight);
                        }
                        else
                        {
                            // With no destination known, the item vanishes at once.
                            Destroy(item.Root.gameObject);
                        }
                    }

                    break;
            }
        }

        /// <summary>Turns the handed-over part of a lying stack into its own flying piece.</summary>
        private void FlyTakenPart(ItemVisual lying, ItemStack taken, int collectorPlayerId)
        {
            // Without a collector on this client no piece flies. The lying stack only shrinks.
            if (!TryFindCollector(collectorPlayerId, out Transform collector))
            {
                return;
            }

            // The piece shares the lying phase and copies the model's pose, so it starts exactly
            // where the visible model is.
            ItemVisual flying = CreateVisual($"Collected {taken.Item}", taken, lying.Root.position, lying.Phase);
            flying.Model.localPosition = lying.Model.localPosition;
            flying.Model.localRotation = lying.Model.localRotation;
            StartFlying(flying, collector, _collectHeight);
        }

        /// <summary>The collecting player, if known on this client and its transform still exists.</summary>
        private bool TryFindCollector(int playerId, out Transform collector)
        {
            // Id 0 means none given. An unassigned lookup finds no one.
            collector = playerId != 0 && PlayerLookup != null ? PlayerLookup(playerId) : null;
            return collector != null;
        }

        private void StartFlying(ItemVisual visual, Transform target, float height)
        {
            visual.Collector = target;
            visual.CollectHeight = height;
            visual.CollectStart = visual.Root.position;
            visual.CollectScale = visual.Model.localScale;
            visual.CollectTime = 0f;
            _collecting.Add(visual);
        }

        private void Spawn(int itemId, ItemStack stack, Vector3 position)
        {
            // A repeated spawn is ignored and keeps the existing visual and stack.
            if (_items.ContainsKey(itemId))
            {
                return;
            }

            // De-synced turn/bob phases, derived from the id.
            ItemVisual visual = CreateVisual($"Item {itemId} ({stack.Item})", stack, position, (itemId * 2.39996f) % (2f * Mathf.PI));
            _items.Add(itemId, visual);
        }

        /// <summary>A displayed item: a model child of its root (bobbing, turning and size act on the model, not the
        /// root — the root's position is the item's exactly).</summary>
        private ItemVisual CreateVisual(string objectName, ItemStack stack, Vector3 position, float phase)
        {
            Transform root = new GameObject(objectName).transform;
            // The parent is set before the world position, so the root ends exactly at position.
            root.SetParent(transform, false);
            root.position = position;

            Transform model = new GameObject("Model").transform;
            model.SetParent(root, false);

            MeshRenderer renderer = model.gameObject.AddComponent<MeshRenderer>();
            ItemVisual visual = new ItemVisual
            {
                Root = root,
                Model = model,
                Filter = model.gameObject.AddComponent<MeshFilter>(),
                Renderer = renderer,
                Stack = stack,
                Target = position,
                Phase = phase,
            };

            // Size is set first. Without looks the model stays meshless until World is assigned.
            UpdateStackSize(visual);
            TryAssignLooks(visual);
            return visual;
        }

        /// <summary>The model's size for its stack: the item's own display size (<see cref="ItemLook.DisplayScale"/>),
        /// stepped up with the count.</summary>
        private void UpdateStackSize(ItemVisual visual)
        {
            float lookScale = ItemLooks.TryGet(visual.Stack.Item, out ItemLook look) ? look.DisplayScale : 1f;
            // Counts of 1 give 1, 2..15 give 1.15, and 16 or more give 1.3. With size 0.25 and
            // look scale 1, a stack of 20 is 0.325 blocks.
            float stackScale = visual.Stack.Count >= 16 ? 1.3f : visual.Stack.Count > 1 ? 1.15f : 1f;
            visual.Model.localScale = Vector3.one * (_itemSize * lookScale * stackScale);
        }

        /// <summary>
        /// Meshes the displayed item from the world's block looks, if the world and a mesh for the item are there.
        /// </summary>
        private void TryAssignLooks(ItemVisual visual)
        {
            BlockLooks looks = _world != null ? _world.Looks : null;
            if (looks == null)
            {
                return;
            }

            // Without a mesh for the item, whatever mesh and materials the visual already had are
            // kept.
            Mesh mesh = looks.GetItemMesh(visual.Stack.Item);
            if (mesh == null)
            {
                return;
            }

            visual.Filter.sharedMesh = mesh;
            visual.Renderer.sharedMaterials = looks.MaterialsOf(visual.Stack.Item);
        }

        /// <summary>One displayed dropped item, lying or flying.</summary>
        private sealed class ItemVisual
        {
            public Transform Root;
            public Transform Model;
            public MeshFilter Filter;
            public MeshRenderer Renderer;
            public ItemStack Stack;
            public Vector3 Target;
            public float Phase;
            public Transform Collector;
            public float CollectHeight;
            public Vector3 CollectStart;
            public Vector3 CollectScale;
            public float CollectTime;
            public byte Light;
            public bool HasLight;
        }
    }
}
