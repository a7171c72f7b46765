using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using VoxelGame.Networking;
using VoxelGame.Player;
using VoxelGame.World;

namespace VoxelGame.UI
{
  /// <summary>
  /// What the player is on: the name of the block or construction site under the crosshair, over a short warning when
  /// mining it with the held tool gives nothing back, the port of a build, and what the block has to say about itself
  /// and its power. Shown only while connected, aiming at something, and with no window open.
  /// </summary>
  [DisallowMultipleComponent]
  public sealed class TargetInfoView : GameConnectionListener
  {
    /// <summary>How often the aimed-at block's state is asked about: twice a second is plenty for what it has to say.</summary>
    public const float StatusIntervalSeconds = 0.5f;

    [SerializeField]
    [Tooltip("Distance of the bar's top from the top of the HUD, in reference pixels (the HUD scales from 1920 × 1080).")]
    private float _top = 16f;

    [SerializeField]
    [Min(8f)]
    [Tooltip("Font size of the block's name.")]
    private int _nameFontSize = 20;

    [SerializeField]
    [Min(8f)]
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

    // What the name and the warning show: cached, so neither is rebuilt every frame.
    private BlockId _shownBlock;
    private ItemId _shownHeld;
    private bool _shownDrops;
    private bool _shownWholeBuild;
    private bool _hasShown;

    // The port on the aimed-at face of a build, under the name; most of the time there is none, and it is then hidden
    // like the warning.
    private Text _port;
    private string _shownPort;
    private bool _hasShownPort;

    // What the aimed-at block has to say about itself, under the name: a torch's time left, a sapling's growth, a
    // machine's work. Asked of the server on a slow timer, only while the player is aiming at a block that has
    // something to say: an empty line is simply hidden.
    private Text _status;
    private GameObject _powerRow;
    private Text _power;
    private BlockPos? _statusBlock;
    private float _statusAskedAt;

    /// <summary>Whether the bar is showing.</summary>
    public bool IsShown => _panel != null && _panel.activeSelf;

    /// <summary>The block's name (test seam).</summary>
    public string NameText => _name != null ? _name.text : string.Empty;

    /// <summary>What the block has to say about itself, empty when there is none (test seam).</summary>
    public string StatusLine => _status != null && _status.gameObject.activeSelf ? _status.text : string.Empty;

    /// <summary>The port of the aimed-at face, empty when there is none (test seam).</summary>
    public string PortLine => _port != null && _port.gameObject.activeSelf ? _port.text : string.Empty;

    /// <summary>The warning, empty when nothing is shown (test seam).</summary>
    public string WarningText => _warning != null && _warning.gameObject.activeSelf ? _warning.text : string.Empty;

    /// <summary>What the block's power row says, empty when it is hidden (test seam).</summary>
    public string PowerLine => _powerRow != null && _powerRow.activeSelf ? _power.text : string.Empty;

    /// <summary>Points the bar at the player's interactor, forgetting the old inventory and taking its connection.</summary>
    public void Configure(BlockInteractor interactor, ModalWindows modals = null)
    {
      _interactor = interactor;
      _modals = modals;
      _inventory = null;
      _hasShown = false;
      // Without a connection on the interactor, the bar keeps the connection it already had.
      if (interactor != null && interactor.Connection != null)
        Connection = interactor.Connection;
    }

    /// <summary>
    /// What a block has to say about itself, empty when there is nothing to say, read without knowing which block it is.
    /// </summary>
    public static string StatusText(GameContent content, BlockStatus status)
    {
      // The block is passed as 0, so anything in the fuller overload that depends on which block
      // it is reads from that id rather than from a real one.
      return StatusText(content, 0, status);
    }

    /// <summary>
    /// What the aimed-at block has to say about itself: what it is doing and how near it is to done, and what it is
    /// waiting for. The engine is spoken for in the power row with the watts it makes; the pipes are spoken for by
    /// <see cref="PipeText"/> and the tubes by <see cref="PostText"/>.
    /// </summary>
    public static string StatusText(GameContent content, BlockId block, BlockStatus status, byte state = 0)
    {
      CultureInfo invariant = CultureInfo.InvariantCulture;

      // Pipes and tube posts are sent to their own texts before any machine lookup, so they never
      // reach the machine or supplier branches below.
      if (status.Kind == BlockStatusKind.Pipe)
        return PipeText(content, block, status, state);
      if (status.Kind == BlockStatusKind.Post)
        return PostText(content, block, status);

      MachineType machine = status.Kind == BlockStatusKind.Machine ? content.Blocks.MachineTypeOf(block) : null;
      // A supplier is handled before the switch; otherwise it would fall into the Machine case and
      // read as idle or as making a recipe.
      if (machine != null && machine.IsSupplier)
      {
        string line = Texts.Get("status.water", status.Machine.WaterLiters.ToString(invariant), machine.TankLiters.ToString(invariant));
        switch (status.MachineWait)
        {
          case MachineWait.NoWater: return line + " · " + Texts.Get("status.waiting_water");
          case MachineWait.NoFuel: return line + " · " + Texts.Get("status.waiting_fuel");
          case MachineWait.NoDemand: return line + " · " + Texts.Get("status.engine_no_demand");
          default: return line;
        }
      }

      switch (status.Kind)
      {
        case BlockStatusKind.Site:
          return SiteText(content, status);
        case BlockStatusKind.Torch:
          return SlotDisplay.TorchTimeLeft(status.TorchTicksLeft);
        case BlockStatusKind.Sapling:
          // Integer percent: 3 grown of 8 needed gives 300 / 8 = 37. Nothing needed reads as 0
          // rather than dividing by zero, and the clamp keeps overgrowth at 100.
          int done = status.SaplingNeeded > 0 ? Mathf.Clamp(100 * status.SaplingGrown / status.SaplingNeeded, 0, 100) : 0;
          string grown = Texts.Get("status.grown", done.ToString(invariant));
          switch (status.SaplingWait)
          {
            case SaplingWait.NoSky:
              return grown + " · " + Texts.Get("status.waiting_sky");
            case SaplingWait.NoRoom:
              return grown + " · " + Texts.Get("status.waiting_room");
            default:
              return grown;
          }

        case BlockStatusKind.Machine:
          // NoRecipe and a recipe id the catalog does not know both read as idle, so the lines
          // below always have a recipe.
          if (status.MachineWait == MachineWait.NoRecipe || !content.Recipes.TryGet(status.Machine.Recipe, out Recipe recipe))
            return Texts.Get("status.idle");
          // Same rule as the sapling: 45 of 120 ticks gives 4500 / 120 = 37.
          int percent = recipe.Ticks > 0 ? Mathf.Clamp(100 * status.Machine.ProgressTicks / recipe.Ticks, 0, 100) : 0;
          string making = Texts.Get("status.making", SlotDisplay.ItemName(content, recipe.Output.Item), percent.ToString(invariant));
          // Each of these waits returns early, so the fire note below is only added when the
          // machine is not waiting on any of them.
          switch (status.MachineWait)
          {
            case MachineWait.NoWater:
              return making + " · " + Texts.Get("status.waiting_water");
            case MachineWait.NoRoom:
              return making + " · " + Texts.Get("status.waiting_output");
            case MachineWait.NoFuel:
              return making + " · " + Texts.Get("status.waiting_fuel");
            case MachineWait.NoPower:
              return making + " · " + Texts.Get("status.waiting_power");
          }
          if (status.Machine.BurnTicksLeft > 0)
            making += " · " + Texts.Get("status.fire", (status.Machine.BurnTicksLeft / 50).ToString(invariant));
          return making;

        case BlockStatusKind.Well:
          return Texts.Get("status.water",
            WaterVolume.LitersOf(status.WellUnits).ToString(invariant), 1000.ToString(invariant));

        case BlockStatusKind.Spring:
          // An empty line is dropped from the bar, which says nothing at all about whether the spring is feeding, so
          // a spring with the pipe shut on it has to say so itself rather than going silent.
          return status.SpringLiters > 0
            ? Texts.Get("status.spring", status.SpringLiters.ToString(invariant))
            : Texts.Get("status.spring_shut");

        case BlockStatusKind.WaterWheel:
          if (status.WheelWatts <= 0)
            return Texts.Get("status.wheel_no_water");
          // A wheel with falling water is described by the falling count. The flowing count is
          // only used when nothing falls.
          bool falling = status.WheelFalling > 0;
          return Texts.Get("status.wheel",
            (falling ? status.WheelFalling : status.WheelFlowing).ToString(invariant),
            falling ? "3" : "1",
            Kilowatts(status.WheelWatts));

        default:
          return null;
      }
    }

    /// <summary>What one pipe's network is, all of it: its water, its pumps and their work, and its takes.</summary>
    public static string PipeText(GameContent content, BlockId block, BlockStatus status, byte state)
    {
      CultureInfo invariant = CultureInfo.InvariantCulture;

      if (PipeGrid.IsPump(content.Blocks, block))
      {
        switch (status.PumpWait)
        {
          case PumpWait.NoPower:
            return Texts.Get("status.no_drive");
          case PumpWait.NoWater:
            return Texts.Get("status.pump_no_water");
          case PumpWait.NoTarget:
            return Texts.Get("status.pump_no_target");
        }

        // Speed is in thousandths. Outside a network the pump is shown at full speed. At 500, 125
        // * 500 / 1000 gives 62, and 2000 W gives 1000 W, shown as "1".
        int speed = status.Power.InNetwork ? status.Power.Speed : 1000;
        int watts = content.Blocks.MachineTypeOf(block).PowerWatts;
        return Texts.Get("status.pump_lifting",
          (WaterVolume.LitersPerUnit * speed / 1000).ToString(invariant),
          Kilowatts(watts * speed / 1000));
      }

      // A tap says whether it is open, and when it is, how much water its network holds.
      if (block == BlockId.Tap)
      {
        if (!BlockShapes.TapIsOpen(state))
          return Texts.Get("status.tap_closed");
        return Texts.Get("status.tap_open", status.PipeLiters.ToString(invariant));
      }

      return Texts.Get("status.pipe",
        status.PipeLiters.ToString(invariant),
        status.PipePumps.ToString(invariant),
        status.PipeTargets.ToString(invariant));
    }

    /// <summary>What one line of the tube network is doing: what it is waiting for, or what it carries and where to.</summary>
    public static string PostText(GameContent content, BlockId block, BlockStatus status)
    {
      CultureInfo invariant = CultureInfo.InvariantCulture;
      ItemStack carried = status.PostStack;
      string name = carried.IsEmpty ? string.Empty : SlotDisplay.ItemName(content, carried.Item);

      switch (status.PostWait)
      {
        case PostWait.NoTube:
          return Texts.Get("status.post_no_tube");
        case PostWait.TwoStations:
          return Texts.Get("status.post_two_stations");
        case PostWait.MoreEnds:
          return Texts.Get("status.post_more_ends");
        case PostWait.LeadsNowhere:
          return Texts.Get("status.post_nowhere");
        case PostWait.NoStation:
          return Texts.Get("status.post_no_station");
        case PostWait.TargetOnlyGives:
          return Texts.Get("status.post_target_only_gives");
        case PostWait.SourceOnlyTakes:
          return Texts.Get("status.post_source_only_takes");
        case PostWait.NothingToSend:
          return Texts.Get("status.post_nothing");
        case PostWait.NoPower:
          return Texts.Get("status.post_no_power");
        case PostWait.Blocked:
          return Texts.Get("status.post_blocked", SlotDisplay.BlockName(content, status.PostTarget), name);
      }

      if (carried.IsEmpty)
        return Texts.Get("status.post_nothing");

      if (!TubeGrid.IsTube(block))
        return Texts.Get("status.post_sending", name, carried.Count.ToString(invariant));
      return Texts.Get("status.post_carries", name, carried.Count.ToString(invariant),
        SlotDisplay.BlockName(content, status.PostTarget));
    }

    /// <summary>What a power reading says: the supply, the demand and the speed the network runs at.</summary>
    public static string NetworkText(PowerReading power)
    {
      // Having no network and having a network with nothing feeding it both read as no drive, so a
      // speed is never shown for an unfed network.
      if (!power.InNetwork || power.SupplyWatts <= 0)
        return Texts.Get("status.no_drive");
      CultureInfo invariant = CultureInfo.InvariantCulture;
      return Texts.Get("status.power",
        Kilowatts(power.SupplyWatts), Kilowatts(power.DemandWatts), (power.Speed * 100 / 1000).ToString(invariant));
    }

    /// <summary>What a block has to say about its power, null when it has none to speak of.</summary>
    public static string PowerText(GameContent content, BlockId block, BlockStatus status)
    {
      // Order matters. A generator speaks through its machine reading; pumps and stations speak
      // through their network. Anything else that is not a conductor gets null, which hides the
      // row.
      MachineType machine = status.Kind == BlockStatusKind.Machine ? content.Blocks.MachineTypeOf(block) : null;
      if (machine != null && machine.IsSupplier)
        return MachinePowerText(machine, status.Power, status.Machine);

      if (status.Kind == BlockStatusKind.Pipe && PipeGrid.IsPump(content.Blocks, block))
        return NetworkText(status.Power);

      if (status.Kind == BlockStatusKind.Post && TubeGrid.IsStation(content.Blocks, block))
        return NetworkText(status.Power);

      return status.Kind == BlockStatusKind.PowerPart ? NetworkText(status.Power) : null;
    }

    /// <summary>What one machine has to say about its power: how it is driven, and at what rate.</summary>
    public static string MachinePowerText(MachineType machine, PowerReading power, MachineState state = default)
    {
      if (machine != null && machine.IsSupplier)
      {
        // A machine that is not working reads 0 whatever its last speed. At 500 of a 4000 W engine
        // this shows "2" of "4" at 50.
        int speed = state.IsWorking ? Mathf.Clamp(state.SpeedPermille, 0, 1000) : 0;
        return Texts.Get("status.engine_power",
          Kilowatts(machine.PowerWatts * speed / 1000),
          Kilowatts(machine.PowerWatts),
          (speed * 100 / 1000).ToString(CultureInfo.InvariantCulture));
      }

      if (machine == null || machine.Power == PowerKind.None)
        return NetworkText(power);

      // A machine only counts as driven when it is in a network that has some supply.
      bool provided = power.InNetwork && power.SupplyWatts > 0;

      if (machine.PowerUse == PowerUse.Pumps)
      {
        if (!provided)
          return Texts.Get("status.no_drive_pump");
        return Texts.Get("status.power_pumping", Kilowatts(power.SupplyWatts), Kilowatts(power.DemandWatts));
      }

      if (!provided)
        return Texts.Get("status.no_drive_speed");
      // The rate is the clamped speed, so the percent shown runs from 0 to 100: a speed of 250
      // reads as 25.
      int rate = Mathf.Clamp(power.Speed, 0, 1000);
      return Texts.Get("status.power",
        Kilowatts(power.SupplyWatts), Kilowatts(power.DemandWatts),
        (rate * 100 / 1000).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>What a wattage says, in the kilowatt the rest of the game gauges with.</summary>
    public static string Kilowatts(int watts)
    {
      // Rounds to the nearest 100 W and shows at most one decimal: 1260 W reads as "1.3" and 2000
      // W as "2". Mathf.Round sends a half to the even neighbour, so 1250 W reads as "1.2".
      return (Mathf.Round(watts / 100f) / 10f).ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>What a construction site has to say: its build, and in building what is left to be brought in and the share of the work done.</summary>
    public static string SiteText(GameContent content, BlockStatus status)
    {
      RecipeCatalog recipes = content.Recipes;
      if (!InteractionRules.TryGetBuild(recipes, status.Machine.Chosen, out Recipe build))
        return Texts.Get("status.site_choose");

      CultureInfo invariant = CultureInfo.InvariantCulture;
      string thing = SlotDisplay.ItemName(content, build.Output.Item);

      switch (status.MachineWait)
      {
        case MachineWait.Missing:
          StringBuilder missing = new();
          for (int i = 0; i < build.Inputs.Count; i++)
          {
            // The delivered list may be shorter than the inputs, and a missing entry counts as
            // nothing delivered. An over-delivered input gives a negative owed and is left out.
            int owed = build.Inputs[i].Count - (i < status.SiteDelivered.Count ? status.SiteDelivered[i] : 0);
            if (owed > 0)
            {
              if (missing.Length > 0)
                missing.Append(", ");
              missing.Append(SlotDisplay.ItemName(content, build.Inputs[i].Item)).Append(' ').Append(owed.ToString(invariant));
            }
          }
          return thing + " · " + Texts.Get("status.site_missing", missing.ToString());

        case MachineWait.NoRoom:
          return thing + " · " + Texts.Get("status.site_no_room");
      }

      int percent = build.Ticks > 0 ? Mathf.Clamp(100 * status.Machine.ProgressTicks / build.Ticks, 0, 100) : 0;
      return thing + " · " + Texts.Get("status.site_building", percent.ToString(invariant));
    }

    private void Awake()
    {
      Build();
    }

    private void Build()
    {
      // The size fitter shrinks the panel to its lines. Hidden lines are inactive, and layout
      // groups skip inactive children, so a hidden line takes no space.
      _panel = new GameObject("Target Info Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
      RectTransform panel = (RectTransform)_panel.transform;
      panel.SetParent(transform, false);
      panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1f);
      panel.pivot = new Vector2(0.5f, 1f);
      // The offset and font sizes are read only here, once in Awake. Changing the fields
      // afterwards does not restyle the bar.
      panel.anchoredPosition = new Vector2(0f, -_top);

      Image background = _panel.GetComponent<Image>();
      background.color = UiPalette.Panel;
      // The bar must not catch pointer raycasts meant for the world or other UI.
      background.raycastTarget = false;
      Outline outline = _panel.AddComponent<Outline>();
      outline.effectColor = UiPalette.PanelStroke;
      outline.effectDistance = new Vector2(1f, -1f);

      VerticalLayoutGroup layout = _panel.GetComponent<VerticalLayoutGroup>();
      layout.padding = new RectOffset(16, 16, 6, 7);
      layout.spacing = 2f;
      layout.childAlignment = TextAnchor.UpperCenter;
      layout.childControlWidth = layout.childControlHeight = true;
      layout.childForceExpandWidth = layout.childForceExpandHeight = false;

      ContentSizeFitter fitter = _panel.GetComponent<ContentSizeFitter>();
      fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

      _name = GameFont.CreateText(panel, "Name", UiPalette.BoneWhite, _nameFontSize);
      _name.alignment = TextAnchor.MiddleCenter;

      _port = GameFont.CreateText(panel, "Port", UiPalette.MutedText, _warningFontSize);
      _port.alignment = TextAnchor.MiddleCenter;
      _port.gameObject.SetActive(false);

      _warning = GameFont.CreateText(panel, "Warning", UiPalette.Danger, _warningFontSize);
      _warning.alignment = TextAnchor.MiddleCenter;
      _warning.gameObject.SetActive(false);

      _status = GameFont.CreateText(panel, "Status", UiPalette.ElectricCyan, _warningFontSize);
      _status.alignment = TextAnchor.MiddleCenter;
      _status.gameObject.SetActive(false);

      _powerRow = new GameObject("Power", typeof(RectTransform), typeof(HorizontalLayoutGroup));
      _powerRow.transform.SetParent(panel, false);
      HorizontalLayoutGroup row = _powerRow.GetComponent<HorizontalLayoutGroup>();
      row.spacing = 5f;
      row.childAlignment = TextAnchor.MiddleCenter;
      row.childControlWidth = row.childControlHeight = true;
      row.childForceExpandWidth = row.childForceExpandHeight = false;

      GameObject gear = new GameObject("Gear", typeof(RectTransform), typeof(RawImage), typeof(LayoutElement));
      gear.transform.SetParent(_powerRow.transform, false);
      RawImage gearImage = gear.GetComponent<RawImage>();
      gearImage.texture = ButtonIcon.TextureOf(UiIcon.Gear);
      gearImage.color = UiPalette.MutedText;
      gearImage.raycastTarget = false;
      LayoutElement gearSize = gear.GetComponent<LayoutElement>();
      // The gear is sized to the row's font size so it stands as tall as the text beside it.
      gearSize.preferredWidth = gearSize.preferredHeight = _warningFontSize;

      _power = GameFont.CreateText((RectTransform)_powerRow.transform, "Text", UiPalette.MutedText, _warningFontSize);
      _power.alignment = TextAnchor.MiddleLeft;
      _powerRow.SetActive(false);

      // The bar starts hidden. Update shows it only once every condition for showing holds.
      _panel.SetActive(false);
    }

    private void Update()
    {
      IGameConnection connection = _interactor != null ? _interactor.Connection : null;
      bool clear = connection != null && connection.IsConnected
        && _interactor.HasTarget && _interactor.World != null
        && (_modals == null || !_modals.IsAnyOpen);

      if (!clear)
      {
        if (_panel.activeSelf)
          _panel.SetActive(false);
        // Forgetting the block makes a return to it count as a change, so it is asked about at
        // once. Replies that arrive in between are ignored.
        _statusBlock = null;
        return;
      }

      if (_inventory == null)
        _inventory = _interactor.GetComponent<PlayerInventory>();

      GameContent content = GameConnections.ContentOrDefault(connection);
      BlockId block = _interactor.TargetBlock;
      ItemStack held = _inventory != null && _inventory.Inventory != null ? _inventory.Inventory.SelectedStack : ItemStack.Empty;
      bool drops = GameConnections.LocalAbilities(connection).MinedBlocksDrop;

      bool wholeBuild = _interactor.IsMiningABuild;
      // Only the held item is compared, not its count, which the name and warning never show.
      if (!_hasShown || block != _shownBlock || held.Item != _shownHeld || drops != _shownDrops || wholeBuild != _shownWholeBuild)
      {
        _hasShown = true;
        _shownBlock = block;
        _shownHeld = held.Item;
        _shownDrops = drops;
        _shownWholeBuild = wholeBuild;

        _name.text = SlotDisplay.BlockName(content, block);

        ItemId missingTool = MissingTool(content, block, held, GameConnections.LocalAbilities(connection));
        _warning.gameObject.SetActive(wholeBuild || missingTool != ItemId.None);
        // The whole-build warning takes precedence over the missing-tool warning when both apply.
        if (wholeBuild)
          _warning.text = Texts.Get("target.whole_build", _name.text);
        else if (missingTool != ItemId.None)
          _warning.text = Texts.Get("target.drops_nothing", SlotDisplay.ItemName(content, missingTool));
      }

      // The port on the aimed-at face of a build, said on the same bar as the name.
      string port = BuildCells.PortTowards(_interactor.World, _interactor.Target.Block, _interactor.Target.Normal).NameKey;
      // The port is read every frame but the text is set only on a change. The flag forces the
      // first pass even when the port is null.
      if (port != _shownPort || !_hasShownPort)
      {
        _hasShownPort = true;
        _shownPort = port;
        _port.gameObject.SetActive(port != null);
        if (port != null)
          _port.text = Texts.Get(port);
      }

      AskStatus(connection, content, block);

      if (!_panel.activeSelf)
        _panel.SetActive(true);
    }

    private void AskStatus(IGameConnection connection, GameContent content, BlockId block)
    {
      BlockPos position = _interactor.Target.Block;

      if (!HasStatus(content, block))
      {
        _statusBlock = null;
        if (_status.gameObject.activeSelf)
          _status.gameObject.SetActive(false);
        if (_powerRow.activeSelf)
          _powerRow.SetActive(false);
        return;
      }

      // A change is judged by position, not block id, so two blocks of the same kind still count
      // as different. The old lines are hidden until the new block's reply arrives.
      bool changed = _statusBlock != position;
      if (changed)
      {
        _statusBlock = position;
        _status.gameObject.SetActive(false);
        _powerRow.SetActive(false);
      }

      // The status is asked for on arriving at the block, and twice a second for as long as it is aimed at.
      if (changed || Time.unscaledTime - _statusAskedAt >= StatusIntervalSeconds)
      {
        _statusAskedAt = Time.unscaledTime;
        connection.Send(new InspectBlockCommand(position));
      }
    }

    /// <inheritdoc />
    protected override void OnGameEvent(IGameEvent gameEvent)
    {
      // Replies for any block other than the one last asked about are dropped, as are replies
      // before Build has made the lines.
      if (gameEvent is not BlockStatusEvent status || _statusBlock != status.Position || _status == null)
        return;

      GameContent content = GameConnections.ContentOrDefault(Connection);
      bool inWorld = _interactor != null && _interactor.World != null;
      // The block and state are read at the cell BuildCells.MainOf gives for the reply's position,
      // not necessarily at that position itself. Without a world they read as Air and 0.
      BlockPos position = inWorld ? BuildCells.MainOf(_interactor.World, status.Position) : status.Position;
      BlockId block = inWorld ? _interactor.World.GetBlock(position.ToVector3Int()) : BlockId.Air;
      byte state = inWorld ? _interactor.World.GetState(position) : (byte)0;

      string line = StatusText(content, block, status.Status, state);
      // A null line hides the status. An empty string would still show an empty line.
      _status.gameObject.SetActive(line != null);
      if (line != null)
        _status.text = line;

      string power = PowerText(content, block, status.Status);
      _powerRow.SetActive(power != null);
      if (power != null)
        _power.text = power;
    }

    /// <summary>
    /// Whether the server has anything to say about a block: a torch, a sapling, a machine, a conductor, a pipe or a
    /// tube. Must agree with the server with what it can ask about (test seam).
    /// </summary>
    public static bool HasStatus(GameContent content, BlockId block)
    {
      // This must match what the server answers. If it wrongly says no, the block is never asked
      // about. If it wrongly says yes, the lines stay hidden because they were hidden on arrival.
      return InteractionRules.IsBurningTorch(block) || Trees.IsSapling(block)
        || content.Blocks.MachineTypeOf(block) != null
        || PowerGrid.IsConductor(content.Blocks, block) || PipeGrid.IsPart(content.Blocks, block) || TubeGrid.IsTube(block);
    }

    /// <summary>Which tool a block needs to give anything back, given what is held: None when the held tool is the right one.</summary>
    public static ItemId MissingTool(GameContent content, BlockId block, ItemStack held, ModeAbilities abilities)
    {
      // Where mined blocks never drop in this mode, no tool is missing, so no warning is shown.
      if (!abilities.MinedBlocksDrop || InteractionRules.Drops(content, block, held))
        return ItemId.None;

      return InteractionRules.HarvestingTool(content, block);
    }
  }
}
