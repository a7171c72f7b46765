using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Networking;
using VoxelGame.Player;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>What the player is aiming at, shown as a dark bar just below the top of the HUD: the
    /// block's name and, if breaking it with the held item would drop nothing, a warning naming the
    /// tool that is missing (the rule is <c>InteractionRules.Drops</c>). The bar disappears while
    /// a window is open.
    ///
    /// For a lit torch, a sapling, a fireplace, a machine, a power conductor or a pipe part, the bar
    /// asks the server for the block's state when the aim moves to it and then every
    /// <see cref="StatusIntervalSeconds"/>, and shows the state line and, where there is one, the
    /// power line beside a gear icon.</summary>
    [DisallowMultipleComponent]
    public sealed class TargetInfoView : GameConnectionListener
    {
        [SerializeField]
        [Tooltip("Distance of the bar's top from the top of the HUD, in reference pixels (the HUD scales from 1920 × 1080).")]
        private float _top = 16f;

        [SerializeField, Min(8f)]
        [Tooltip("Font size of the block's name.")]
        private int _nameFontSize = 20;

        [SerializeField, Min(8f)]
        [Tooltip("Font size of the warning line.")]
        private int _warningFontSize = 16;

        [SerializeField]
        [Tooltip("The local player's interactor: what it aims at is shown.")]
        private BlockInteractor _interactor;

        [SerializeField]
        [Tooltip("Optional. While a window is open (inventory, pause, chat), the bar hides.")]
        private ModalWindows _modals;

        private GameObject _panel;
        private Text _name;
        private Text _warning;
        private PlayerInventory _inventory;
        private BlockId _shownBlock;
        private ItemId _shownHeld;
        private bool _shownDrops;
        private bool _hasShown;

        /// <summary>How often a machine's state is asked of the server, in seconds of unscaled time.</summary>
        public const float StatusIntervalSeconds = 0.5f;

        private Text _status;
        private GameObject _powerRow;
        private Text _power;

        /// <summary>The block whose state/power were last asked for — asked again at once when the aim moves to
        /// another one. Null once nothing machine-like is aimed at.</summary>
        private BlockPos? _statusBlock;
        private float _statusAskedAt;

        /// <summary>Whether the bar is visible right now — for tests.</summary>
        public bool IsShown => _panel != null && _panel.activeSelf;

        /// <summary>The name shown right now — for tests.</summary>
        public string NameText => _name != null ? _name.text : string.Empty;

        /// <summary>The state line under the name — empty while nothing machine-like is aimed at.</summary>
        public string StatusLine => _status != null && _status.gameObject.activeSelf ? _status.text : string.Empty;

        /// <summary>The warning shown right now — empty when there is none.</summary>
        public string WarningText => _warning != null && _warning.gameObject.activeSelf ? _warning.text : string.Empty;

        /// <summary>The power line shown right now — empty when the aimed-at block has none.</summary>
        public string PowerLine => _powerRow != null && _powerRow.activeSelf ? _power.text : string.Empty;

        /// <summary>Aims the bar at an interactor, optionally hiding it while a window is open.</summary>
        public void Configure(BlockInteractor interactor, ModalWindows modals = null)
        {
            _interactor = interactor;
            _modals = modals;
            // The inventory is looked up again from the new interactor. Clearing _hasShown makes
            // the next Update repaint the name and warning.
            _inventory = null;
            _hasShown = false;
            // The current connection is kept when the new interactor has none.
            if (interactor != null && interactor.Connection != null)
                Connection = interactor.Connection;
        }

        /// <summary>Whether a block is one the server can be asked about: a lit torch, a sapling, a fireplace,
        /// a machine, a power conductor or a pipe part.</summary>
        public static bool HasStatus(GameContent content, BlockId block) =>
            InteractionRules.IsBurningTorch(block) || Trees.IsSapling(block) || block == BlockId.Fireplace
            || content.Blocks.MachineTypeOf(block) != null || PowerGrid.IsConductor(content.Blocks, block) || PipeGrid.IsPart(content.Blocks, block);

        /// <summary>The power line of a machine-like block, from the state the server keeps — null for
        /// everything else (a torch, a sapling, a well).</summary>
        public static string PowerText(GameContent content, BlockId block, BlockStatus status)
        {
            // The machine type is looked up only for Machine answers. Other kinds go straight on
            // to the pipe and network checks.
            var machine = status.Kind == BlockStatusKind.Machine ? content.Blocks.MachineTypeOf(block) : null;
            // Only machines that draw power get the machine line. Other machine answers end in
            // null below.
            if (machine != null && machine.Power == PowerKind.Drawn)
                return MachinePowerText(machine, status.Power, status.Machine);
            // A pump reports the network it is part of.
            if (status.Kind == BlockStatusKind.Pipe && PipeGrid.IsPump(content.Blocks, block))
                return NetworkText(status.Power);
            // A null result hides the power row in OnGameEvent.
            if (status.Kind != BlockStatusKind.PowerCarrier) return null;
            return NetworkText(status.Power);
        }

        /// <summary>The line of what a machine is doing with its power: a supplier's engine output, a pump's
        /// supply and demand, or a consumer's supply, demand and speed — for the bar above the machine and
        /// the machine panel. Static and server-free, so tests can feed it readings directly.</summary>
        public static string MachinePowerText(MachineType machine, PowerReading power, MachineState state = default)
        {
            // A supplier's own engine: what it gives out of what it can, and the share as a percent.
            if (machine != null && machine.IsSupplier)
            {
                // This is the permille of full output, clamped to 0..1000, and 0 while the machine
                // is not working. With PowerWatts 8000 and SpeedPermille 750, the line shows "6"
                // of "8" and the percent is 75. Both divisions are integer and truncate.
                int d = state.IsWorking ? Mathf.Clamp(state.SpeedPermille, 0, 1000) : 0;
                return Texts.Get("status.engine_power",
                    Kilowatts(machine.PowerWatts * d / 1000), Kilowatts(machine.PowerWatts),
                    (d * 100 / 1000).ToString(CultureInfo.InvariantCulture));
            }
            if (machine == null || machine.PowerUse == PowerUse.None)
                return NetworkText(power);
            // This is the same test for a live network that NetworkText uses.
            bool driven = power.InNetwork && power.SupplyWatts > 0;
            if (machine.PowerUse == PowerUse.Pump)
                return driven
                    ? Texts.Get("status.power_pumping", Kilowatts(power.SupplyWatts), Kilowatts(power.DemandWatts))
                    : Texts.Get("status.no_drive_pump");
            if (!driven) return Texts.Get("status.no_drive_speed");
            int permille = Mathf.Clamp(power.Speed, 0, 1000);
            return Texts.Get("status.power",
                Kilowatts(power.SupplyWatts), Kilowatts(power.DemandWatts), (permille * 100 / 1000).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary><paramref name="power"/> done the way a lever / machine cell shows it: supply / demand,
        /// with the speed as a percent.</summary>
        public static string NetworkText(PowerReading power)
        {
            // When the block is in no network, or its network supplies nothing, the bar says there
            // is no drive instead of showing a zero supply.
            if (!power.InNetwork || power.SupplyWatts <= 0) return Texts.Get("status.no_drive");
            var c = CultureInfo.InvariantCulture;
            // Speed is in permille and is not clamped here. A speed of 875 shows "87" because the
            // division truncates.
            return Texts.Get("status.power", Kilowatts(power.SupplyWatts), Kilowatts(power.DemandWatts), (power.Speed * 100 / 1000).ToString(c));
        }

        /// <summary>The power display's number — kilowatts, one decimal, culture-free, for every display of it.</summary>
        public static string Kilowatts(int watts) => (Mathf.Round(watts / 100f) / 10f).ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>The state line without a block to go by.</summary>
        public static string StatusText(GameContent content, BlockStatus status) =>
            StatusText(content, BlockId.Air, status, 0);

        /// <summary>The block's one-line state, from the state the server keeps for it: a pipe part's line,
        /// a supplier's water, a site's progress, a torch's time left, a sapling's growth and what it waits
        /// for, a machine's product, progress and what it waits for, a well's water, or a wheel's water and
        /// power. Null for anything else.</summary>
        public static string StatusText(GameContent content, BlockId block,
            BlockStatus status, byte state = 0)
        {
            var c = CultureInfo.InvariantCulture;
            // Pipe answers go to PipeText whatever the block is, before any machine lookup.
            if (status.Kind == BlockStatusKind.Pipe)
                return PipeText(content, block, status, state);
            // A supplier reports its water, never a recipe.
            var machine = status.Kind == BlockStatusKind.Machine ? content.Blocks.MachineTypeOf(block) : null;
            // Suppliers are handled before the switch, so their Machine answers never reach the
            // recipe branch.
            if (machine != null && machine.IsSupplier)
            {
                var water = Texts.Get("status.water", status.Machine.WaterLiters.ToString(c), machine.TankLiters.ToString(c));
                switch (status.MachineWait)
                {
                    case MachineWait.NeedsWater:
                        return water + " · " + Texts.Get("status.waiting_water");
                    case MachineWait.NeedsFuel:
                        return water + " · " + Texts.Get("status.waiting_fuel");
                    case MachineWait.NoDemand:
                        return water + " · " + Texts.Get("status.engine_no_demand");
                    default:
                        return water;
                }
            }
            switch (status.Kind)
            {
                case BlockStatusKind.Site:
                    return SiteText(content, status);
                case BlockStatusKind.Torch:
                    return SlotDisplay.TorchTimeLeft(status.TorchTicksLeft);
                case BlockStatusKind.Sapling:
                    // A zero requirement shows 0 % instead of dividing by zero. The clamp keeps
                    // growth beyond the need at 100. 30 grown of 120 needed shows 25.
                    int grownPct = status.SaplingNeeded > 0
                        ? Mathf.Clamp(100 * status.SaplingGrown / status.SaplingNeeded, 0, 100) : 0;
                    var grown = Texts.Get("status.grown", grownPct.ToString(c));
                    switch (status.SaplingWait)
                    {
                        case SaplingWait.Sky:
                            return grown + " · " + Texts.Get("status.waiting_sky");
                        case SaplingWait.Room:
                            return grown + " · " + Texts.Get("status.waiting_room");
                        default:
                            return grown;
                    }
                case BlockStatusKind.Machine:
                    Recipe recipe;
                    // An unknown recipe id is treated the same as having no recipe.
                    if (status.MachineWait == MachineWait.NoRecipe
                        || !content.Recipes.TryGet(status.Machine.Recipe, out recipe))
                        return Texts.Get("status.idle");
                    // Multiplying by 100 before dividing keeps small progress from truncating to
                    // 0: 7 of 40 ticks gives 17.
                    int percent = recipe.Ticks > 0
                        ? Mathf.Clamp(100 * status.Machine.ProgressTicks / recipe.Ticks, 0, 100) : 0;
                    var line = Texts.Get("status.making", SlotDisplay.ItemName(content, recipe.Output.Item), percent.ToString(c));
                    switch (status.MachineWait)
                    {
                        case MachineWait.NeedsWater:
                            line += " · " + Texts.Get("status.waiting_water");
                            break;
                        case MachineWait.OutputFull:
                            line += " · " + Texts.Get("status.waiting_output");
                            break;
                        case MachineWait.NeedsFuel:
                            line += " · " + Texts.Get("status.waiting_fuel");
                            break;
                        case MachineWait.NeedsPower:
                            line += " · " + Texts.Get("status.waiting_power");
                            break;
                        default:
                            if (status.Machine.BurnTicksLeft > 0)
                                line += " · " + Texts.Get("status.fire", (status.Machine.BurnTicksLeft / 50).ToString(c));
                            break;
                    }
                    return line;
                case BlockStatusKind.Well:
                    return Texts.Get("status.water", WaterVolume.LitersOf(status.WellUnits).ToString(c), 1000.ToString(c));
                case BlockStatusKind.Wheel:
                    // A wheel that gives no power shows the no-water line whatever its water
                    // counts are.
                    if (status.WheelWatts <= 0) return Texts.Get("status.wheel_no_water");
                    // When there is falling water, it is shown in place of flowing water.
                    bool falling = status.WheelFalling > 0;
                    return Texts.Get("status.wheel", (falling ? status.WheelFalling : status.WheelFlowing).ToString(c), falling ? "3" : "1", Kilowatts(status.WheelWatts));
                default:
                    return null;
            }
        }

        /// <summary>The building's own progress: "Wooden wall · 47 %", or what it still needs, or that
        /// there is no room for it.</summary>
        public static string SiteText(GameContent content, BlockStatus status)
        {
            var recipes = content.Recipes;
            Recipe build;
            if (!InteractionRules.TryGetBuild(recipes, status.Machine.Chosen, out build))
                return Texts.Get("status.site_choose"); // nothing chosen yet
            var c = CultureInfo.InvariantCulture;
            string what = SlotDisplay.ItemName(content, build.Output.Item);
            switch (status.MachineWait)
            {
                case MachineWait.NeedsMaterials:
                    var missing = new System.Text.StringBuilder();
                    for (int n = 0; n < build.Inputs.Count; n++)
                    {
                        // The delivered list may be shorter than the inputs, and a missing entry
                        // counts as nothing delivered. An input that needs 4 with 1 delivered is
                        // listed with 3. Inputs that are met or over-delivered are left out.
                        int left = build.Inputs[n].Count - (n < status.SiteDelivered.Count ? status.SiteDelivered[n] : 0);
                        if (left <= 0) continue;
                        if (missing.Length > 0) missing.Append(", ");
                        missing.Append(SlotDisplay.ItemName(content, build.Inputs[n].Item)).Append(' ').Append(left.ToString(c));
                    }
                    return what + " · " + Texts.Get("status.site_missing", missing.ToString());
                case MachineWait.NoRoom:
                    return what + " · " + Texts.Get("status.site_no_room");
                default:
                    var n2 = build.Ticks > 0 ? Mathf.Clamp(100 * status.Machine.ProgressTicks / build.Ticks, 0, 100) : 0;
		                    return what + " · " + Texts.Get("status.site_building", n2.ToString(c));
            }
        }

        /// <summary>A pipe part's line — a pump's reason for not pumping, or what it lifts and draws;
        /// a tap's state and water; a pipe's water, pumps and targets.</summary>
        public static string PipeText(GameContent content, BlockId block, BlockStatus status, byte state)
        {
            var c = CultureInfo.InvariantCulture;
            if (PipeGrid.IsPump(content.Blocks, block))
            {
                switch (status.PumpWait)
                {
                    case PumpWait.NoDrive: return Texts.Get("status.no_drive");
                    case PumpWait.NoWater: return Texts.Get("status.pump_no_water");
                    case PumpWait.NoTarget: return Texts.Get("status.pump_no_target");
                    default:
                        // Outside a network a pump counts as running at full speed (1000). At
                        // speed 500 the first figure is 125 * 500 / 1000 = 62, and the power is
                        // half of the pump's PowerWatts.
                        int speed = status.Power.InNetwork ? status.Power.Speed : 1000;
                        // Every pump block is expected to have a machine type, because the result
                        // is used without a null check.
                        int lift = content.Blocks.MachineTypeOf(block).PowerWatts;
                        return Texts.Get("status.pump_lifting", (125 * speed / 1000).ToString(c), Kilowatts(lift * speed / 1000));
                }
            }
            // Whether a tap is open comes from the shape state byte. The overload without a block
            // passes 0 for it.
            if (block == BlockId.Tap) return BlockShapes.TapIsOpen(state)
                ? Texts.Get("status.tap_open", status.PipeLiters.ToString(c)) : Texts.Get("status.tap_closed");
            return Texts.Get("status.pipe", status.PipeLiters.ToString(c), status.PipePumps.ToString(c), status.PipeTargets.ToString(c));
        }

        /// <summary>Shows the server's answer about the block still aimed at: its state line and its
        /// power line; an answer about any other block is ignored.</summary>
        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            var status = gameEvent as BlockStatusEvent;
            // An answer about any block other than the one last asked for is dropped, so a reply
            // that arrives after the aim has moved never paints the new block's line. _status is
            // null only before Build has run.
            if (status == null || _statusBlock != status.Position || _status == null) return;
            var content = GameConnections.ContentOrDefault(Connection);
            bool known = _interactor != null && _interactor.World != null;
            // The block is read from the local world and can differ from the one the server
            // answered about. StatusText and PowerText go by the answer's Kind first and return
            // null for kinds they do not handle.
            var block = known ? (BlockId)_interactor.World.GetBlock(status.Position.ToVector3Int()) : BlockId.Air;
            // The block and its shape state are read from the local copy of the world.
            byte aimedState = known ? _interactor.World.GetState(status.Position) : (byte)0;
            var text = StatusText(content, block, status.Status, aimedState);
            // A null line hides its row instead of leaving the old text up.
            _status.gameObject.SetActive(text != null);
            if (text != null) _status.text = text;
            var power = PowerText(content, block, status.Status);
            _powerRow.SetActive(power != null);
            if (power != null) _power.text = power;
        }

        /// <summary>The tool the aimed-at block needs for the player to keep what breaking it would
        /// drop, or <see cref="ItemId.Empty"/> when none is missing: never while mined blocks do not drop,
        /// never while the held item makes the block drop (the rule is InteractionRules.Drops).</summary>
        public static ItemId MissingTool(GameContent content, BlockId block, ItemStack held, ModeAbilities abilities)
        {
            // No warning is shown when mined blocks do not drop, or when the held item already
            // makes this block drop.
            if (!abilities.MinedBlocksDrop || InteractionRules.Drops(content, block, held))
                return ItemId.Empty;
            return InteractionRules.HarvestingTool(content, block);
        }

        private void Awake() => Build();

        private void Update()
        {
            var connection = _interactor != null ? _interactor.Connection : null;
            // The bar hides when there is no live connection, no target, no world, or an open
            // window.
            if (connection == null || !connection.IsConnected || !_interactor.HasTarget || _interactor.World == null
                || (_modals != null && _modals.IsAnyOpen))
            {
                if (_panel.activeSelf) _panel.SetActive(false);
                // Forgetting the asked-for block makes the next aim count as moved, so that block
                // is asked about at once.
                _statusBlock = null;
                return;
            }
            // Once found, the inventory is kept. Until then it is tried again each frame, and an
            // empty hand is assumed.
            if (_inventory == null) _inventory = _interactor.GetComponent<PlayerInventory>();

            var content = GameConnections.ContentOrDefault(connection);
            var block = _interactor.World.GetBlock(_interactor.Target.Block.ToVector3Int());
            var held = _inventory != null && _inventory.Inventory != null ? _inventory.Inventory.SelectedStack : ItemStack.Empty;
            var drops = GameConnections.LocalAbilities(connection).MinedBlocksDrop;
            // The name and warning are rebuilt only when the block, the held item or the drop rule
            // changes. _hasShown forces the first paint and is cleared by Configure. Two positions
            // holding the same block share one paint.
            if (!_hasShown || block != _shownBlock || held.Item != _shownHeld || drops != _shownDrops)
            {
                _hasShown = true;
                _shownBlock = block;
                _shownHeld = held.Item;
                _shownDrops = drops;
                _name.text = SlotDisplay.BlockName(content, block);
                var missing = MissingTool(content, block, held, GameConnections.LocalAbilities(connection));
                _warning.gameObject.SetActive(missing != ItemId.Empty);
                if (missing != ItemId.Empty)
                    _warning.text = Texts.Get("target.drops_nothing", SlotDisplay.ItemName(content, missing));
            }
            AskStatus(connection, content, block);
            if (!_panel.activeSelf) _panel.SetActive(true);
        }

        /// <summary>Asks the server about the aimed-at block — on a new aim right away, then on a
        /// timer — and hides the line while the aim does not rest on anything machine-like.</summary>
        private void AskStatus(IGameConnection connection, GameContent content, BlockId block)
        {
            var position = _interactor.Target.Block;
            if (!HasStatus(content, block))
            {
                _statusBlock = null;
                if (_status.gameObject.activeSelf) _status.gameObject.SetActive(false);
                if (_powerRow.activeSelf) _powerRow.SetActive(false);
                return;
            }
            // A new aim clears both lines at once, so the previous block's state never sits under
            // the new name while the answer is on its way. It also skips the timer, so the
            // question goes out this frame.
            bool moved = _statusBlock != position;
            if (moved)
            {
                _statusBlock = position;
                _status.gameObject.SetActive(false);
                _powerRow.SetActive(false);
            }
            // Unscaled time keeps the polling going while game time is paused or slowed. On a
            // steady aim this sends at most one question per StatusIntervalSeconds.
            if (!moved && Time.unscaledTime - _statusAskedAt < StatusIntervalSeconds) return;
            _statusAskedAt = Time.unscaledTime;
            connection.Send(new InspectBlockCommand(position));
        }

        private void Build()
        {
            // The whole bar is built in code. Update and OnGameEvent assume it exists, which is
            // why Build runs in Awake.
            _panel = new GameObject("Target Info Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            var panel = (RectTransform)_panel.transform;
            panel.SetParent(transform, false);
            // Anchor and pivot sit at the top centre, so _top is measured down from the HUD's top
            // edge and the bar grows downward.
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            panel.anchoredPosition = new Vector2(0f, -_top);
            var background = _panel.GetComponent<Image>();
            background.color = UiPalette.Panel;
            // The background is not a raycast target, so it catches no clicks.
            background.raycastTarget = false;
            var halo = _panel.AddComponent<Outline>();
            halo.effectColor = UiPalette.PanelStroke;
            halo.effectDistance = new Vector2(1, -1);
            var layout = _panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(16, 16, 6, 7);
            layout.spacing = 2f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            var fitter = _panel.GetComponent<ContentSizeFitter>();
            // The fitter sizes the panel to its visible rows, so hiding a row shrinks the bar.
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _name = GameFont.CreateText(panel, "Name", UiPalette.BoneWhite, _nameFontSize);
            _name.alignment = TextAnchor.MiddleCenter;
            _warning = GameFont.CreateText(panel, "Warning", UiPalette.Danger, _warningFontSize);
            _warning.alignment = TextAnchor.MiddleCenter;
            _warning.gameObject.SetActive(false);
            // The state line under the name, at the warning's size. Hidden until there is something to say.
            _status = GameFont.CreateText(panel, "Status", UiPalette.ElectricCyan, _warningFontSize);
            _status.alignment = TextAnchor.MiddleCenter;
            _status.gameObject.SetActive(false);
            // The power line: a gear icon beside the digits. Hidden until there is something to say.
            _powerRow = new GameObject("Power", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            _powerRow.transform.SetParent(panel, false);
            var row = _powerRow.GetComponent<HorizontalLayoutGroup>();
            row.spacing = 5f;
            row.childAlignment = TextAnchor.MiddleCenter;
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            var gear = new GameObject("Gear", typeof(RectTransform), typeof(RawImage), typeof(LayoutElement));
            gear.transform.SetParent(_powerRow.transform, false);
            var gearImage = gear.GetComponent<RawImage>();
            gearImage.texture = ButtonIcon.TextureOf(UiIcon.Gear);
            gearImage.color = UiPalette.MutedText;
            gearImage.raycastTarget = false;
            var gearSize = gear.GetComponent<LayoutElement>();
            // The gear is sized to match the height of the text beside it.
            gearSize.preferredWidth = gearSize.preferredHeight = _warningFontSize;
            _power = GameFont.CreateText(_powerRow.transform as RectTransform, "Text", UiPalette.MutedText, _warningFontSize);
            _power.alignment = TextAnchor.MiddleLeft;
            _powerRow.SetActive(false);
            // The bar stays hidden until Update finds a target.
            _panel.SetActive(false);
        }
    }
}
