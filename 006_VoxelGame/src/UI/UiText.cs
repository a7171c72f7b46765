/*
 * Holds the interface's string ids as constants grouped by screen, and builds the remaining ids by
 * adding a key to a fixed prefix, for words that come in families: bands, item kinds, maker
 * classes, raw items and deposits. The ids are only lookup keys, so each one needs a matching
 * entry in the client's table before it shows any text. RecipesFamilyKeys and HelpFamilyKeys walk
 * the same sources the building helpers are fed from and yield every id those helpers produce for
 * them. This gives one place to list ids that never appear as constants.
 */
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The interface's wording as string ids only. The client's table holds the
    /// words behind them.
    /// </summary>
    public static class UiText
    {
        // Main menu and world list.
        public const string MenuSingleplayer = "menu.singleplayer";
        /// <summary>
        /// Each id is a const, so C# copies its text into every compiled caller. Changing an id
        /// means changing the table entry too, and an assembly built against the old value keeps
        /// asking for it until it is rebuilt.
        /// </summary>
        public const string MenuMultiplayer = "menu.multiplayer";
        public const string MenuQuit = "menu.quit";
        public const string MenuSubtitle = "menu.subtitle";
        public const string MenuLanguage = "menu.language";
        public const string MenuServerAddress = "menu.server_address";
        public const string MenuAddressHint = "menu.address_hint";
        public const string MenuPlayerName = "menu.player_name";
        public const string MenuConnect = "menu.connect";
        public const string MenuBack = "menu.back";
        public const string MenuCancel = "menu.cancel";
        public const string MenuPlay = "menu.play";
        public const string MenuNewWorld = "menu.new_world";
        public const string MenuDelete = "menu.delete";
        public const string MenuNoWorlds = "menu.no_worlds";
        public const string MenuWorldName = "menu.world_name";
        public const string MenuSeed = "menu.seed";
        public const string MenuSeedHint = "menu.seed_hint";
        public const string MenuGameMode = "menu.game_mode";
        public const string MenuSurvivalDescription = "menu.survival_description";
        public const string MenuSandboxDescription = "menu.sandbox_description";
        public const string MenuCreateWorld = "menu.create_world";
        public const string MenuSettings = "menu.settings";
        public const string MenuRename = "menu.rename";
        /// <summary>
        /// The three row ids are separate entries, so the table words a normal, a damaged and an
        /// older world row each on its own.
        /// </summary>
        public const string WorldsRow = "worlds.row";
        public const string WorldsRowDamaged = "worlds.row_damaged";
        public const string WorldsRowOlder = "worlds.row_older";
        public const string WorldsOlder = "worlds.older";
        public const string WorldsDefaultName = "worlds.default_name";
        public const string WorldsCannotList = "worlds.cannot_list";
        public const string WorldsUnreadable = "worlds.unreadable";
        public const string WorldsDeleteQuestion = "worlds.delete_question";
        public const string WorldsCannotDelete = "worlds.cannot_delete";
        public const string WorldsRenameQuestion = "worlds.rename_question";
        public const string WorldsNameTaken = "worlds.name_taken";
        public const string WorldsCannotRename = "worlds.cannot_rename";
        public const string AddressEmpty = "address.empty";
        public const string AddressForm = "address.form";
        public const string AddressHost = "address.host";
        public const string AddressPort = "address.port";
        public const string GameConnecting = "game.connecting";
        public const string GameLoadingWorld = "game.loading_world";
        public const string GameOpeningWorld = "game.opening_world";
        public const string GameSavingWorld = "game.saving_world";
        public const string GameCannotOpenWorld = "game.cannot_open_world";
        public const string GameCannotReadPlayer = "game.cannot_read_player";

        // Pause overlay.
        public const string PauseTitle = "pause.title";
        /// <summary>
        /// PauseTitleOnline is a second title id beside PauseTitle. The caller picks between them,
        /// so the table needs both.
        /// </summary>
        public const string PauseTitleOnline = "pause.title_online";
        public const string PauseResume = "pause.resume";
        public const string PauseMainMenu = "pause.main_menu";
        public const string PauseQuitGame = "pause.quit_game";

        // Pause-menu settings.
        public const string SettingsVolume = "settings.volume";
        /// <summary>
        /// Each setting has a label id and a separate _value id, so the table words the setting's
        /// name and its shown amount apart. The frame-rate setting adds a third id,
        /// SettingsFrameRateUnlimited.
        /// </summary>
        public const string SettingsVolumeValue = "settings.volume_value";
        public const string SettingsViewDistance = "settings.view_distance";
        public const string SettingsViewDistanceValue = "settings.view_distance_value";
        public const string SettingsFrameRate = "settings.frame_rate";
        public const string SettingsFrameRateValue = "settings.frame_rate_value";
        public const string SettingsFrameRateUnlimited = "settings.frame_rate_unlimited";

        // Inventory screen.
        public const string InventoryTitle = "inventory.title";
        public const string InventoryHint = "inventory.hint";
        /// <summary>
        /// Gamepad variants add .gamepad to the keyboard id after a dot, e.g. inventory.hint
        /// becomes inventory.hint.gamepad. The craft, recipes, map and container serve hints follow
        /// the same pattern, so the table needs both forms for each of them.
        /// </summary>
        public const string InventoryHintGamepad = "inventory.hint.gamepad";
        public const string InventoryPicker = "inventory.picker";
        public const string InventoryPickerSearch = "inventory.picker_search";
        /// <summary>
        /// The picker tabs share the inventory.picker_tab. prefix, with one lower-case suffix per
        /// tab.
        /// </summary>
        public const string InventoryPickerTabAll = "inventory.picker_tab.all";
        public const string InventoryPickerTabNature = "inventory.picker_tab.nature";
        public const string InventoryPickerTabBuilding = "inventory.picker_tab.building";
        public const string InventoryPickerTabMachines = "inventory.picker_tab.machines";
        public const string InventoryPickerTabMaterials = "inventory.picker_tab.materials";
        public const string InventoryPickerTabTools = "inventory.picker_tab.tools";

        // Workbench screen.
        public const string CraftTitle = "craft.title";
        public const string CraftHint = "craft.hint";
        public const string CraftHintGamepad = "craft.hint.gamepad";
        public const string CraftQueue = "craft.queue";
        public const string CraftQueueGamepad = "craft.queue.gamepad";
        public const string CraftSeconds = "craft.seconds";
        public const string CraftCanCraft = "craft.can_craft";
        public const string CraftMissing = "craft.missing";

        // Recipe screen.
        public const string RecipesTitle = "recipes.title";
        public const string RecipesHint = "recipes.hint";
        public const string RecipesHintGamepad = "recipes.hint.gamepad";
        public const string RecipesHand = "recipes.hand";
        /// <summary>
        /// The id spells byproduct as one word, the same spelling as recipes.legend.byproduct in
        /// RecipesLegendKinds.
        /// </summary>
        public const string RecipesTagByProduct = "recipes.tag.byproduct";
        public const string RecipesTagLabels = "recipes.tag.labels";
        public const string RecipesFit = "recipes.fit";
        public const string RecipesCoke = "recipes.coke";
        public const string RecipesSearch = "recipes.search";
        public const string RecipesSearchNone = "recipes.search_none";

        // Map screen and its markers.
        public const string MapTitle = "map.title";
        public const string MapHint = "map.hint";
        public const string MapHintGamepad = "map.hint.gamepad";
        public const string MapCenter = "map.center";
        public const string MapContours = "map.contours";
        public const string MapWalk = "map.walk";
        public const string MapCursor = "map.cursor";
        public const string MapCursorWater = "map.cursor_water";
        public const string MapUnexplored = "map.unexplored";
        public const string MapSpawn = "map.spawn";
        public const string MapDeath = "map.death";
        public const string MapMarkerNew = "map.marker_new";
        public const string MapMarkerEdit = "map.marker_edit";
        public const string MapMarkerName = "map.marker_name";
        public const string MapMarkerSave = "map.marker_save";
        public const string MapMarkerDelete = "map.marker_delete";
        public const string MapMarkerCancel = "map.marker_cancel";

        // Progression tree.
        public const string RecipesPick = "recipes.pick";
        public const string RecipesIntro = "recipes.intro";
        public const string RecipesUpLegend = "recipes.up_legend";
        public const string RecipesDownLegend = "recipes.down_legend";
        public const string RecipesAll = "recipes.all";
        public const string RecipesChipsNote = "recipes.chips_note";
        public const string RecipesProcess = "recipes.process";
        public const string RecipesBuildFirst = "recipes.build_first";
        public const string RecipesAndBeside = "recipes.and_beside";
        public const string RecipesResult = "recipes.result";
        public const string RecipesResultHint = "recipes.result_hint";
        public const string RecipesMined = "recipes.mined";
        public const string RecipesMadeBy = "recipes.made_by";
        public const string RecipesByProductOf = "recipes.byproduct_of";
        public const string RecipesRawPer = "recipes.raw_per";
        public const string RecipesRawPerCoke = "recipes.raw_per_coke";
        public const string RecipesFractions = "recipes.fractions";
        public const string RecipesMachines = "recipes.machines";
        public const string RecipesUsedIn = "recipes.used_in";
        public const string RecipesNowhere = "recipes.nowhere";
        public const string RecipesCommonNote = "recipes.common_note";
        /// <summary>
        /// RecipesLegendLines and RecipesLegendFuel share the recipes.legend. prefix with
        /// RecipesLegendMaker and RecipesLegendKinds. No maker name, once lower-cased, may read
        /// lines, fuel, raw, material, product, byproduct or label, or two legend entries would ask
        /// for the same id.
        /// </summary>
        public const string RecipesLegendLines = "recipes.legend.lines";
        public const string RecipesLegendFuel = "recipes.legend.fuel";

        // Machines: the recipe picker, a recipe line, the status readout.
        public const string StatusWaitingWater = "status.waiting_water";
        public const string MachineRecipes = "machine.recipes";

        // The construction site panel and its bill.
        public const string SiteBuilds = "site.builds";
        public const string SiteCancel = "site.cancel";

        // Shared container screens.
        public const string ContainerStoreAlike = "container.store_alike";
        public const string ContainerServeHintChest = "container.serve_hint_chest";
        public const string ContainerServeHintChestGamepad = "container.serve_hint_chest.gamepad";
        public const string ContainerServeHintMachine = "container.serve_hint_machine";
        public const string ContainerServeHintMachineGamepad = "container.serve_hint_machine.gamepad";
        public const string ContainerServeHintSite = "container.serve_hint_site";
        public const string ContainerServeHintSiteGamepad = "container.serve_hint_site.gamepad";
        /// <summary>
        /// The site status ids use status.site_ with an underscore, not a dot, so they sit in the
        /// same flat status. set as the machine status ids further down.
        /// </summary>
        public const string StatusSiteChoose = "status.site_choose";
        public const string StatusSiteMissing = "status.site_missing";
        public const string StatusSiteBuilding = "status.site_building";
        public const string StatusSiteNoRoom = "status.site_no_room";

        // Block readout.
        public const string TargetDropsNothing = "target.drops_nothing";
        public const string TargetWholeBuild = "target.whole_build";
        /// <summary>
        /// The tooltip ids sit with the block readout but use their own tooltip. prefix.
        /// </summary>
        public const string TooltipDurability = "tooltip.durability";
        public const string TooltipBurns = "tooltip.burns";
        public const string TooltipWater = "tooltip.water";
        public const string TooltipTorchLeft = "tooltip.torch_left";

        // Machine status readout.
        public const string StatusGrown = "status.grown";
        public const string StatusWaitingSky = "status.waiting_sky";
        public const string StatusWaitingRoom = "status.waiting_room";
        public const string StatusIdle = "status.idle";
        public const string StatusMaking = "status.making";
        public const string StatusWaitingOutput = "status.waiting_output";
        public const string StatusWaitingFuel = "status.waiting_fuel";
        public const string StatusWaitingPower = "status.waiting_power";
        public const string StatusPower = "status.power";
        public const string StatusNoDrive = "status.no_drive";
        public const string StatusNoDriveSpeed = "status.no_drive_speed";
        public const string StatusPowerPumping = "status.power_pumping";
        public const string StatusNoDrivePump = "status.no_drive_pump";
        public const string StatusEnginePower = "status.engine_power";
        public const string StatusEngineNoDemand = "status.engine_no_demand";
        public const string StatusPumpLifting = "status.pump_lifting";
        public const string StatusPumpNoWater = "status.pump_no_water";
        public const string StatusPumpNoTarget = "status.pump_no_target";
        public const string StatusPipe = "status.pipe";
        public const string StatusPostSending = "status.post_sending";
        public const string StatusPostCarries = "status.post_carries";
        public const string StatusPostNothing = "status.post_nothing";
        public const string StatusPostNoPower = "status.post_no_power";
        public const string StatusPostBlocked = "status.post_blocked";
        public const string StatusPostNoTube = "status.post_no_tube";
        public const string StatusPostTwoStations = "status.post_two_stations";
        public const string StatusPostMoreEnds = "status.post_more_ends";
        public const string StatusPostNowhere = "status.post_nowhere";
        public const string StatusPostNoStation = "status.post_no_station";
        public const string StatusPostTargetOnlyGives = "status.post_target_only_gives";
        public const string StatusPostSourceOnlyTakes = "status.post_source_only_takes";
        public const string StatusTapOpen = "status.tap_open";
        public const string StatusTapClosed = "status.tap_closed";
        public const string StatusSpring = "status.spring";
        public const string StatusSpringShut = "status.spring_shut";
        public const string StatusWheel = "status.wheel";
        public const string StatusWheelNoWater = "status.wheel_no_water";
        public const string StatusFire = "status.fire";
        public const string StatusWater = "status.water";

        /// <summary>The hint about the on-screen keyboard on the Steam Deck.</summary>
        public const string SteamKeyboardHint = "hint.steam_keyboard";

        // Chat.
        public const string ChatPlaceholder = "chat.placeholder";

        /// <summary>
        /// HudHelpKey stands alone between chat and the help board. HudDebugKey and HudViewKey
        /// share its hud. prefix but are listed under the help board below.
        /// </summary>
        public const string HudHelpKey = "hud.help_key";

        // Help board.
        public const string HelpTitle = "help.title";
        public const string HelpYourHeight = "help.your_height";
        public const string HelpColumnResource = "help.column_resource";
        public const string HelpColumnWhere = "help.column_where";
        public const string HelpColumnSign = "help.column_sign";
        public const string HelpColumnTool = "help.column_tool";
        public const string HelpFloodClay = "help.flood_clay";
        public const string HelpLimestoneBeds = "help.limestone_beds";
        public const string HelpByHand = "help.by_hand";
        public const string HelpPeatBogs = "help.peat_bogs";
        public const string HelpSandShores = "help.sand_shores";
        public const string HudDebugKey = "hud.debug_key";
        public const string HudViewKey = "hud.view_key";

        // The report sheet, its list and its delivery line.
        public const string ReportBugTitle = "report.bug_title";
        public const string ReportIdeaTitle = "report.idea_title";
        public const string ReportTitleLabel = "report.title_label";
        public const string ReportTitleHint = "report.title_hint";
        public const string ReportDescriptionLabel = "report.description_label";
        public const string ReportBugHint = "report.bug_hint";
        public const string ReportIdeaHint = "report.idea_hint";
        public const string ReportPrivacy = "report.privacy";
        public const string ReportAttachLog = "report.attach_log";
        public const string ReportAttachScreenshot = "report.attach_screenshot";
        public const string ReportSend = "report.send";
        public const string ReportSending = "report.sending";
        public const string ReportSentTitle = "report.sent_title";
        /// <summary>
        /// ReportThanksNumbered and ReportThanks are two separate thank-you entries. Callers decide
        /// which one is shown.
        /// </summary>
        public const string ReportThanksNumbered = "report.thanks_numbered";
        public const string ReportThanks = "report.thanks";
        public const string ReportOpenTicket = "report.open_ticket";
        public const string ReportClose = "report.close";
        public const string ReportNoConnection = "report.no_connection";

        /// <summary>
        /// The argument is added to the prefix unchanged, so callers must pass a band key already
        /// in the table's spelling. RecipesBand("x") gives recipes.band.x, while RecipesBandHint
        /// writes bandhint as one word with no separator: recipes.bandhint.x.
        /// </summary>
        public static string RecipesBand(string band) => "recipes.band." + band;
        public static string RecipesBandHint(string band) => "recipes.bandhint." + band;
        /// <summary>
        /// An enum member becomes part of an id through its name, lower-cased with the invariant
        /// culture, so word breaks are lost: a member named ByProduct would give
        /// recipes.kind.byproduct. Renaming a member therefore renames its id, and the table entry
        /// must be renamed with it.
        /// </summary>
        public static string RecipesKind(RecipeTreeLayout.ItemKind kind) => "recipes.kind." + kind.ToString().ToLowerInvariant();
        /// <summary>
        /// Unlike the enum helpers, RecipesRaw does not lower-case its item, so the words in
        /// RecipesRawItems are already written in the table's spelling.
        /// </summary>
        public static string RecipesRaw(string item) => "recipes.raw." + item;
        public static string RecipesLegendMaker(RecipeTreeLayout.MakerClass maker) => "recipes.legend." + maker.ToString().ToLowerInvariant();

        /// <summary>
        /// Words the progression tab composes without reading from one place: the bands
        /// and their mouse-over lines, the kind names, the legend's maker names and kinds,
        /// and the raw items a label spells.
        /// </summary>
        public static IEnumerable<string> RecipesFamilyKeys()
        {
            // Nothing here runs until a caller iterates. Each pass reads BandKeys and the arrays
            // as they are at that moment. Each band yields two ids in a row: its name, then its
            // mouse-over hint.
            foreach (string band in RecipeTreeLayout.BandKeys)
            {
                yield return RecipesBand(band);
                yield return RecipesBandHint(band);
            }
            // Enum.GetValues returns every declared member in order of underlying value. A newly
            // added member therefore shows up here with no other change, but it still needs its
            // table entry.
            foreach (RecipeTreeLayout.ItemKind kind in System.Enum.GetValues(typeof(RecipeTreeLayout.ItemKind)))
            {
                yield return RecipesKind(kind);
            }
            foreach (RecipeTreeLayout.MakerClass maker in System.Enum.GetValues(typeof(RecipeTreeLayout.MakerClass)))
            {
                yield return RecipesLegendMaker(maker);
            }
            // The legend kinds are already full ids and go out as they are. The raw items are bare
            // words and go through RecipesRaw first.
            foreach (string key in RecipesLegendKinds) yield return key;
            foreach (string item in RecipesRawItems) yield return RecipesRaw(item);
        }

        /// <summary>
        /// The kind lines under the colours legend, in order down the panel.
        /// </summary>
        public static readonly string[] RecipesLegendKinds =
        {
            "recipes.legend.raw", "recipes.legend.material", "recipes.legend.product",
            "recipes.legend.byproduct", "recipes.legend.label"
        };

        /// <summary>
        /// Every raw item the progression tab has to spell out.
        /// </summary>
        public static readonly string[] RecipesRawItems =
        {
            "wood", "stone", "sand", "clay", "any_foliage", "coal", "malachite", "hematite",
            "limestone", "sandstone", "shale", "any_stone", "any_wood", "peat", "any_coal",
            "any_aggregate"
        };

        /// <summary>
        /// As with RecipesRaw, the key is added unchanged: HelpWhere("clay") gives help.where.clay
        /// and HelpSign("clay") gives help.sign.clay.
        /// </summary>
        public static string HelpWhere(string key) => "help.where." + key;
        public static string HelpSign(string key) => "help.sign." + key;

        /// <summary>
        /// Every deposit and layer the help board composes sentences around:
        /// where it sits and the sign left under it.
        /// </summary>
        public static IEnumerable<string> HelpFamilyKeys()
        {
            // Each deposit yields a where id and a sign id built from its Key. Layers in
            // HelpLayerKeys yield only a sign id. Nothing removes repeats, so a deposit whose Key
            // matches a layer key yields the same sign id twice.
            foreach (OreDeposit deposit in TerrainGenerator.Deposits)
            {
                yield return HelpWhere(deposit.Key);
                yield return HelpSign(deposit.Key);
            }
            foreach (string key in HelpLayerKeys) yield return HelpSign(key);
        }

        /// <summary>The horizontal layers the help board signs, in board order.</summary>
        public static readonly string[] HelpLayerKeys =
        {
            "limestone", "clay", "peat", "sand"
        };
    }
}
