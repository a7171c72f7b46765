/*
 * Holds the localization keys the UI looks up, as dotted lower-case strings whose first part names
 * the screen or subject. Fixed keys are constants. Keys that vary by band, item kind, maker class,
 * raw item or ore deposit are built by helper methods, each adding a fixed prefix to the part that
 * varies. RecipesFamilyKeys and HelpFamilyKeys walk the same sources those helpers are fed from,
 * plus three static arrays. They yield every key the helpers can produce, so the full set of
 * composed keys can be listed without opening any screen.
 */
using System.Collections.Generic;
using VoxelGame.Core.Crafting;
using VoxelGame.Core.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// Text keys known by scripts instead of by string spelling. These values are
    /// keys, not words for a player to read.
    /// </summary>
    public static class UiText
    {
        // Main menu and its screens.
        public const string MenuSingleplayer = "menu.singleplayer";
        /// <summary>
        /// Only the string value is looked up. Renaming a constant changes code only, while editing
        /// its value changes which key is asked for everywhere the constant is used.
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

        // The worlds screen.
        public const string WorldsRow = "worlds.row";
        /// <summary>
        /// Plain, damaged and older rows are three separate keys, and nothing here chooses between
        /// them. The caller picks the one that fits the world being listed.
        /// </summary>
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

        // Joining a server and opening a world.
        public const string AddressEmpty = "address.empty";
        /// <summary>
        /// These address. keys form one family with AddressEmpty just above. The game. keys that
        /// follow are a separate family, even though they share this group.
        /// </summary>
        public const string AddressForm = "address.form";
        public const string AddressHost = "address.host";
        public const string AddressPort = "address.port";
        public const string GameConnecting = "game.connecting";
        public const string GameLoadingWorld = "game.loading_world";
        public const string GameOpeningWorld = "game.opening_world";
        public const string GameSavingWorld = "game.saving_world";
        public const string GameCannotOpenWorld = "game.cannot_open_world";
        public const string GameCannotReadPlayer = "game.cannot_read_player";

        // Pause.
        public const string PauseTitle = "pause.title";
        public const string PauseTitleOnline = "pause.title_online";
        public const string PauseResume = "pause.resume";
        public const string PauseMainMenu = "pause.main_menu";
        public const string PauseQuitGame = "pause.quit_game";

        // Settings.
        public const string SettingsVolume = "settings.volume";
        /// <summary>
        /// Each setting has a label key and a separate value key, such as settings.volume and
        /// settings.volume_value. The frame-rate setting adds a third key for the unlimited case.
        /// </summary>
        public const string SettingsVolumeValue = "settings.volume_value";
        public const string SettingsViewDistance = "settings.view_distance";
        public const string SettingsViewDistanceValue = "settings.view_distance_value";
        public const string SettingsFrameRate = "settings.frame_rate";
        public const string SettingsFrameRateValue = "settings.frame_rate_value";
        public const string SettingsFrameRateUnlimited = "settings.frame_rate_unlimited";

        // Panels.
        public const string InventoryTitle = "inventory.title";
        public const string InventoryHint = "inventory.hint";
        public const string InventoryPicker = "inventory.picker";
        public const string InventoryPickerSearch = "inventory.picker_search";
        /// <summary>
        /// Picker tabs use three-part keys of the form inventory.picker_tab.&lt;tab&gt;, unlike the
        /// two-part keys around them. Each tab name is fixed here rather than built by a helper.
        /// </summary>
        public const string InventoryPickerTabAll = "inventory.picker_tab.all";
        public const string InventoryPickerTabNature = "inventory.picker_tab.nature";
        public const string InventoryPickerTabBuilding = "inventory.picker_tab.building";
        public const string InventoryPickerTabMachines = "inventory.picker_tab.machines";
        public const string InventoryPickerTabMaterials = "inventory.picker_tab.materials";
        public const string InventoryPickerTabTools = "inventory.picker_tab.tools";
        public const string CraftTitle = "craft.title";
        public const string CraftHint = "craft.hint";
        public const string CraftQueue = "craft.queue";
        public const string CraftSeconds = "craft.seconds";
        public const string CraftCanCraft = "craft.can_craft";
        public const string CraftMissing = "craft.missing";
        public const string RecipesTitle = "recipes.title";
        public const string RecipesHint = "recipes.hint";
        public const string RecipesHand = "recipes.hand";
        /// <summary>
        /// recipes.tag.byproduct has no underscore, while RecipesByProductOf uses
        /// recipes.byproduct_of. The two spellings are distinct keys and are not interchangeable.
        /// </summary>
        public const string RecipesTagByProduct = "recipes.tag.byproduct";
        public const string RecipesTagLabels = "recipes.tag.labels";
        public const string RecipesFit = "recipes.fit";
        public const string RecipesCoke = "recipes.coke";
        public const string RecipesSearch = "recipes.search";
        public const string RecipesSearchNone = "recipes.search_none";

        /// <summary>
        /// Grouping in this class is by position only and has no effect on lookup. The recipes.,
        /// status., machine. and site. constants placed after the map keys still belong to their
        /// own families by prefix.
        /// </summary>
        public const string MapTitle = "map.title";
        public const string MapHint = "map.hint";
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
        /// <summary>
        /// These recipes. constants sit among map and status keys, but they are ordinary fixed keys
        /// like RecipesTitle above. None of them is yielded by RecipesFamilyKeys.
        /// </summary>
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
        /// RecipesLegendKinds and with the keys RecipesLegendMaker builds. However,
        /// RecipesFamilyKeys yields neither of these two constants.
        /// </summary>
        public const string RecipesLegendLines = "recipes.legend.lines";
        public const string RecipesLegendFuel = "recipes.legend.fuel";
        public const string StatusWaitingWater = "status.waiting_water";
        public const string MachineRecipes = "machine.recipes";
        public const string SiteBuilds = "site.builds";
        public const string SiteCancel = "site.cancel";
        public const string ContainerStoreAlike = "container.store_alike";
        public const string ContainerServeHintChest = "container.serve_hint_chest";
        public const string ContainerServeHintMachine = "container.serve_hint_machine";
        public const string ContainerServeHintSite = "container.serve_hint_site";
        public const string StatusSiteChoose = "status.site_choose";
        public const string StatusSiteMissing = "status.site_missing";
        public const string StatusSiteBuilding = "status.site_building";
        public const string StatusSiteNoRoom = "status.site_no_room";
        public const string TargetDropsNothing = "target.drops_nothing";
        public const string TooltipDurability = "tooltip.durability";
        public const string TooltipBurns = "tooltip.burns";
        public const string TooltipWater = "tooltip.water";
        public const string TooltipTorchLeft = "tooltip.torch_left";
        /// <summary>
        /// Every status. key here is a plain constant. None is composed from a machine or block
        /// state by this class.
        /// </summary>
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
        public const string StatusTapOpen = "status.tap_open";
        public const string StatusTapClosed = "status.tap_closed";
        public const string StatusWheel = "status.wheel";
        public const string StatusWheelNoWater = "status.wheel_no_water";
        public const string StatusFire = "status.fire";
        public const string StatusWater = "status.water";
        public const string ChatPlaceholder = "chat.placeholder";
        public const string HudHelpKey = "hud.help_key";
        public const string HelpTitle = "help.title";
        public const string HelpYourHeight = "help.your_height";
        public const string HelpColumnResource = "help.column_resource";
        public const string HelpColumnWhere = "help.column_where";
        public const string HelpColumnSign = "help.column_sign";
        public const string HelpColumnTool = "help.column_tool";
        /// <summary>
        /// These help. constants are fixed. They are separate from the help.where. and help.sign.
        /// families, which HelpWhere and HelpSign build per deposit or layer.
        /// </summary>
        public const string HelpFloodClay = "help.flood_clay";
        public const string HelpLimestoneBeds = "help.limestone_beds";
        public const string HelpByHand = "help.by_hand";
        public const string HelpPeatBogs = "help.peat_bogs";
        public const string HelpSandShores = "help.sand_shores";
        public const string HudDebugKey = "hud.debug_key";
        public const string HudViewKey = "hud.view_key";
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
        /// Numbered thanks and plain thanks are separate keys; which one applies is left to the
        /// caller.
        /// </summary>
        public const string ReportThanksNumbered = "report.thanks_numbered";
        public const string ReportThanks = "report.thanks";
        public const string ReportOpenTicket = "report.open_ticket";
        public const string ReportClose = "report.close";
        public const string ReportNoConnection = "report.no_connection";

        /// <summary>
        /// The band text is appended as given and checked against nothing. A null band yields
        /// "recipes.band." because C# string concatenation treats null as empty.
        /// </summary>
        public static string RecipesBand(string band)
        {
            return "recipes.band." + band;
        }

        /// <summary>
        /// Pairs with RecipesBand: the same band text goes under the recipes.bandhint. prefix.
        /// Every band used with one should also be used with the other, and RecipesFamilyKeys
        /// always yields both.
        /// </summary>
        public static string RecipesBandHint(string band)
        {
            return "recipes.bandhint." + band;
        }

        /// <summary>
        /// The key part is the enum member's name, lower-cased with the invariant culture so the
        /// result does not depend on the player's locale. For example, a member named ByProduct
        /// would give recipes.kind.byproduct. Renaming a member changes its key. A value with no
        /// named member turns into its number as text.
        /// </summary>
        public static string RecipesKind(VoxelGame.Core.Crafting.RecipeTreeLayout.ItemKind kind)
        {
            return "recipes.kind." + kind.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// The item is appended as given. The key matches a listed one only when the caller passes
        /// the same lower snake-case spelling found in RecipesRawItems; for example, any_stone
        /// gives recipes.raw.any_stone.
        /// </summary>
        public static string RecipesRaw(string item)
        {
            return "recipes.raw." + item;
        }

        /// <summary>
        /// Uses the same name conversion as RecipesKind, under recipes.legend. instead. A maker
        /// whose lower-cased name equals an entry of RecipesLegendKinds, such as raw, would build
        /// exactly that key.
        /// </summary>
        public static string RecipesLegendMaker(VoxelGame.Core.Crafting.RecipeTreeLayout.MakerClass maker)
        {
            return "recipes.legend." + maker.ToString().ToLowerInvariant();
        }

        /// <summary>Every key the recipe screen may build from a band, kind, maker
        /// or raw item.</summary>
        public static IEnumerable<string> RecipesFamilyKeys()
        {
            // This is an iterator, so nothing runs until the result is enumerated, and each
            // enumeration reads the sources again. Each band contributes two keys in a row, name
            // then hint, in the order BandKeys holds them.
            foreach (string band in VoxelGame.Core.Crafting.RecipeTreeLayout.BandKeys)
            {
                yield return RecipesBand(band);
                yield return RecipesBandHint(band);
            }
            foreach (VoxelGame.Core.Crafting.RecipeTreeLayout.ItemKind kind in
                     System.Enum.GetValues(typeof(VoxelGame.Core.Crafting.RecipeTreeLayout.ItemKind)))
            {
                yield return RecipesKind(kind);
            }
            foreach (VoxelGame.Core.Crafting.RecipeTreeLayout.MakerClass maker in
                     System.Enum.GetValues(typeof(VoxelGame.Core.Crafting.RecipeTreeLayout.MakerClass)))
            {
                yield return RecipesLegendMaker(maker);
            }
            // The fixed legend keys are yielded exactly as stored. Duplicates are not removed, so
            // a key that a maker name also builds appears twice in the sequence.
            foreach (string key in RecipesLegendKinds)
            {
                yield return key;
            }
            // Raw items come last. The fifteen entries of RecipesRawItems yield fifteen
            // recipes.raw. keys.
            foreach (string item in RecipesRawItems)
            {
                yield return RecipesRaw(item);
            }
        }

        /// <summary>
        /// Like RecipesBand, the key part is appended unchecked. For example, a deposit key of clay
        /// would give help.where.clay.
        /// </summary>
        public static string HelpWhere(string key)
        {
            return "help.where." + key;
        }

        public static string HelpSign(string key)
        {
            return "help.sign." + key;
        }

        /// <summary>
        /// Every key the guide asks for: where and sign for each deposit, and the
        /// sign for each layer band.
        /// </summary>
        public static IEnumerable<string> HelpFamilyKeys()
        {
            // Each deposit yields its where key and then its sign key, so n deposits give 2n keys
            // before any layer key.
            foreach (OreDeposit deposit in TerrainGenerator.Deposits)
            {
                yield return HelpWhere(deposit.Key);
                yield return HelpSign(deposit.Key);
            }
            // Layer bands yield only a sign key, so the four entries add four keys, such as
            // help.sign.limestone. A deposit with the same key would produce that sign key a
            // second time.
            foreach (string key in HelpLayerKeys)
            {
                yield return HelpSign(key);
            }
        }

        /// <summary>
        /// Static readonly fields are set when the type initializes, before any static method here
        /// runs. Their place at the end of the class therefore does not affect the iterators that
        /// read them.
        /// </summary>
        public static readonly string[] RecipesLegendKinds = new[]
        {
            "recipes.legend.raw", "recipes.legend.material",
            "recipes.legend.product", "recipes.legend.byproduct", "recipes.legend.label",
        };

        /// <summary>
        /// Entries hold only the part that varies; RecipesRaw adds the recipes.raw. prefix when the
        /// keys are listed or built.
        /// </summary>
        public static readonly string[] RecipesRawItems =
        {
            "wood", "stone", "sand", "clay", "any_foliage", "coal",
            "malachite", "hematite", "limestone", "sandstone", "shale",
            "any_stone", "any_wood", "peat", "any_coal",
        };

        /// <summary>The layer bands the guide lists after the deposits.</summary>
        public static readonly string[] HelpLayerKeys = { "limestone", "clay", "peat", "sand" };
    }
}
