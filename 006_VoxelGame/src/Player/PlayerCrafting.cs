using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VoxelGame.Core.Client;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Networking;

namespace VoxelGame.Player
{
    /// <summary>
    /// The local player's crafting requests: asks for recipes (and cancels of queued ones) over
    /// the connection, and listens for that player's <see cref="CraftQueueEvent"/> queue snapshots
    /// for the HUD.
    ///
    /// The UI layer picks recipes from <see cref="HandRecipes"/> and reads the queue
    /// (<see cref="Orders"/>) and its progress (<see cref="CurrentProgress"/>).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerCrafting : GameConnectionListener
    {
        /// <summary>
        /// Fires after the local queue snapshot changed (each <see cref="CraftQueueEvent"/> for
        /// this player): the HUD redraws the queue from there.
        /// </summary>
        public event Action Changed;

        /// <summary>The content pack, falling back to the built-in defaults (no connection yet).</summary>
        public GameContent Content => GameConnections.ContentOrDefault(Connection);

        /// <summary>The recipes in effect (the pack's, or the defaults without a connection).</summary>
        public RecipeCatalog Recipes => Content.Recipes;

        /// <summary>
        /// The recipes the hand itself makes (maker <see cref="MakerId.Hand"/>): what the HUD's
        /// recipe list offers.
        /// </summary>
        public IReadOnlyList<Recipe> HandRecipes
        {
            get
            {
                var recipes = Recipes;

                // The cache is keyed by the catalog instance and is rebuilt only when Recipes
                // returns a different one, as when a connection's pack replaces the defaults.
                if (!ReferenceEquals(recipes, _handRecipesOf))
                {
                    _handRecipes.Clear();
                    _handRecipes.AddRange(
                        recipes.Recipes.Where(r => r.IsMadeBy(MakerId.Hand)));
                    _handRecipesOf = recipes;
                }

                // The same list is always returned, so a caller's reference changes in place on a
                // rebuild.
                return _handRecipes;
            }
        }

        /// <summary>
        /// The local player's queued crafts as last snapshotted (oldest first; <see cref="Orders"/>[0]
        /// is the one in progress): the HUD's source of truth.
        /// </summary>
        public IReadOnlyList<CraftOrder> Orders => _orders;

        /// <summary>How far along the in-progress order is (0-1), updated from each snapshot.</summary>
        public float CurrentProgress =>
            _orders.Count > 0 ? _progress.FractionAt(Time.time) : 0f;

        private bool CanSend => Connection != null && Connection.IsConnected;

        /// <summary>
        /// Asks the host (or the local simulation) to queue this many executions of a recipe as
        /// hand crafts.
        /// </summary>
        /// <returns>Whether the request was sent (there is a live connection).</returns>
        public bool RequestCraft(RecipeId recipe, int count)
        {
            // A count below 1 is refused; anything above 999 is sent as 999.
            if (!CanSend || recipe == RecipeId.None || count < 1)
            {
                return false;
            }

            Connection.Send(new CraftCommand(recipe, Math.Min(count, 999)));
            return true;
        }

        /// <summary>
        /// Asks the host (or the local simulation) to remove this many executions from the order
        /// at this index of <see cref="Orders"/> (0 is the in-progress one).
        /// </summary>
        /// <returns>Whether the request was sent (there is a live connection).</returns>
        public bool RequestCancel(int order, int count)
        {
            // The index is checked only against the last snapshot the host sent.
            if (!CanSend || order < 0 || order >= _orders.Count || count < 1)
            {
                return false;
            }

            Connection.Send(new CancelCraftCommand(order, Math.Min(count, 999)));
            return true;
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            // Snapshots for other players, or arriving without a connection, are ignored.
            if (gameEvent is not CraftQueueEvent queue || Connection == null
                || queue.PlayerId != Connection.LocalPlayerId)
            {
                return;
            }

            // Each snapshot replaces the whole queue.
            _orders.Clear();
            _orders.AddRange(queue.Orders);

            // The tick count is 0 when the queue is empty or its first recipe is not in the
            // catalog.
            int ticks = _orders.Count > 0 && Recipes.TryGet(_orders[0].Recipe, out var recipe)
                ? recipe.Ticks
                : 0;

            // Anchored at the arrival time; CurrentProgress asks for the fraction at the current
            // time.
            _progress = new TickProgress(queue.ProgressTicks, ticks, Time.time);
            // Fired only after both the orders and the progress are in place.
            Changed?.Invoke();
        }

        /// <summary>The catalog the hand recipes were taken from (rebuilt when the pack changes).</summary>
        private RecipeCatalog _handRecipesOf;

        /// <summary>The recipes the hand makes: the browse list.</summary>
        private readonly List<Recipe> _handRecipes = new();

        /// <summary>The local player's queued crafts as last snapshotted (oldest first): Orders.</summary>
        private readonly List<CraftOrder> _orders = new();

        /// <summary>The progress of the in-progress order (basis 1000).</summary>
        private TickProgress _progress;
    }
}
