using System.Collections.Generic;

using UnityEngine;

using VoxelGame.Core.Client;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Looks;
using VoxelGame.Networking;
using VoxelGame.World;

namespace VoxelGame.Player
{
    /// <summary>
    /// Owns visual-only remote player avatars. It spawns them from server events and catches up new ones.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RemotePlayersView : GameConnectionListener
    {
        [SerializeField]
        [Tooltip("Visual-only character with a RemotePlayerAvatar component.")]
        private RemotePlayerAvatar _avatarPrefab;

        [SerializeField]
        [Tooltip("Outline material for blocks other players mine (the local player's outline material).")]
        private Material _miningOutlineMaterial;

        /// <summary>
        /// Holds one avatar per player id. Spawn's check keeps Add from throwing on a duplicate.
        /// </summary>
        private readonly Dictionary<int, RemotePlayerAvatar> _avatars = new();
        private VoxelGame.World.VoxelWorld _world;

        /// <summary>Number of replicated avatars currently alive on this client.</summary>
        public int AvatarCount => _avatars.Count;

        /// <summary>
        /// The visible world, for the looks of every avatar. Set by whoever builds the world, which may
        /// come after avatars have spawned.
        /// </summary>
        public VoxelGame.World.VoxelWorld World
        {
            get => _world;
            set
            {
                _world = value;
                // Reapplies looks to avatars spawned before the world existed.
                foreach (RemotePlayerAvatar avatar in _avatars.Values) GiveLooks(avatar);
            }
        }

        /// <summary>Configures the prefab, which Unity requires to be a project object rather than a scene one.</summary>
        public void Configure(RemotePlayerAvatar avatarPrefab, Material miningOutlineMaterial = null)
        {
            _avatarPrefab = avatarPrefab;
            _miningOutlineMaterial = miningOutlineMaterial;
        }

        /// <summary>Returns a visual player by id, mainly useful for tests and debugging.</summary>
        public bool TryGetAvatar(int playerId, out RemotePlayerAvatar avatar) => _avatars.TryGetValue(playerId, out avatar);

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            switch (gameEvent)
            {
                // The local player is excluded because PlayerMotor handles it.
                case PlayerJoinedEvent joined when joined.PlayerId != Connection.LocalPlayerId:
                    // Spawn does nothing without a prefab or for an id already shown, hence the
                    // lookup below.
                    Spawn(joined.PlayerId, joined.Name, joined.State);

                    // A player who arrives holding something is shown holding it at once.
                    if (_avatars.TryGetValue(joined.PlayerId, out RemotePlayerAvatar arrived))
                    {
                        arrived.ShowHeldItem(joined.HeldItem);
                    }
                    break;

                case HeldItemEvent held when _avatars.TryGetValue(held.PlayerId, out RemotePlayerAvatar avatar):
                    avatar.ShowHeldItem(held.Item);
                    break;

                case BlockChangedEvent changed
                    when changed.PlayerId != 0
                         && _avatars.TryGetValue(changed.PlayerId, out RemotePlayerAvatar placed):
                    placed.Swing();
                    break;

                // States for ids with no avatar, including the local player's, are dropped.
                case PlayerStateEvent state when _avatars.TryGetValue(state.PlayerId, out RemotePlayerAvatar avatar):
                    avatar.ReceiveState(state.Tick, state.State);
                    break;

                case MiningEvent mining when _avatars.TryGetValue(mining.PlayerId, out RemotePlayerAvatar avatar):
                    avatar.ShowMining(mining, _miningOutlineMaterial);
                    break;

                case PlayerLeftEvent left when _avatars.TryGetValue(left.PlayerId, out RemotePlayerAvatar avatar):
                    // Removed before destroying, so no later event can reach a destroyed avatar.
                    _avatars.Remove(left.PlayerId);
                    Object.Destroy(avatar.gameObject);
                    break;
            }
        }

        private void GiveLooks(RemotePlayerAvatar avatar)
        {
            // With no world the looks are set to null, clearing any earlier ones.
            if (avatar != null && avatar.Hands != null) avatar.Hands.Looks = _world != null ? _world.Looks : null;
            // Lighting needs a world. The World setter calls this again once one arrives.
            if (avatar != null && _world != null) EntityLighting.Attach(avatar.gameObject, _world, Vector3.up);
        }

        private void Spawn(int playerId, string playerName, PlayerState state)
        {
            if (_avatarPrefab == null || _avatars.ContainsKey(playerId)) return;

            // Parented under this view, so destroying the view takes the avatars with it.
            RemotePlayerAvatar spawned = Instantiate(_avatarPrefab, transform);

            // The model goes on before Initialize, which builds the name tag at the top of the body.
            CharacterModels.Apply(spawned.transform.Find("Model"),
                spawned.TryGetComponent(out CharacterHands hands) ? hands.Material : null);
            spawned.Initialize(
                playerId, playerName, state, GameConnections.MovementOrDefault(Connection));
            GiveLooks(spawned);
            // Activated only after setup, so a prefab stored inactive starts its first frame
            // already initialized.
            spawned.gameObject.SetActive(true);
            _avatars.Add(playerId, spawned);
        }
    }
}
