// Stands in for the Unity scene "MainMenu": builds the objects the scene holds (camera, event
// system, and a canvas with the main menu, the multiplayer page, the world list and its dialogs,
// the report dialog, the settings window and the language switch) and wires them through the
// classes' own Configure methods, or their serialized fields where a class has none.
using UnityEngine;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Protocol;
using VoxelGame.UI;
using static UnityPlayer.SceneParts;

namespace UnityPlayer;

static class MainMenuScene
{
    public static void Build()
    {
        var scene = new SceneParts();
        scene.MainCamera();
        scene.EventSystemRoot();
        var canvas = scene.CanvasRoot().transform;

        Label(canvas, "Title").text = BuildVersion.GameName.ToUpperInvariant();
        Label(canvas, "Subtitle", "menu.subtitle");

        var mainPanel = Panel(canvas, "Main Panel");
        mainPanel.AddComponent<GamepadMenu>();
        var single = Button(mainPanel.transform, "Singleplayer", "menu.singleplayer", primary: true);
        var multi = Button(mainPanel.transform, "Multiplayer", "menu.multiplayer");
        var settings = Button(mainPanel.transform, "Settings", "menu.settings");
        var reportBug = Button(mainPanel.transform, "Report Bug", "report.bug_title");
        var suggest = Button(mainPanel.transform, "Suggest", "report.idea_title");
        var quit = Button(mainPanel.transform, "Quit", "menu.quit");

        var multiPanel = Panel(canvas, "Multiplayer Panel", active: false);
        Label(multiPanel.transform, "Address Label", "menu.server_address");
        var address = Field(multiPanel.transform, "Address", "menu.address_hint");
        Label(multiPanel.transform, "Name Label", "menu.player_name");
        var playerName = Field(multiPanel.transform, "Name", null);
        var connect = Button(multiPanel.transform, "Connect", "menu.connect", primary: true);
        var back = Button(multiPanel.transform, "Back", "menu.back");

        var message = Label(canvas, "Message");
        var version = Label(canvas, "Version", size: 16);

        var worldSelect = Child(canvas, "World Select").AddComponent<WorldSelectMenu>();
        var w = worldSelect.transform;
        var listPanel = Panel(w, "World List", active: false);
        var listContent = (RectTransform)Child(listPanel.transform, "Worlds").transform;
        var rowTemplate = Button(listContent, "World Row", null);
        rowTemplate.GetComponentInChildren<Text>(true).supportRichText = true;
        var empty = Label(listPanel.transform, "Empty", "menu.no_worlds");
        var play = Button(listPanel.transform, "Play", "menu.play", primary: true);
        var newWorld = Button(listPanel.transform, "New World", "menu.new_world");
        var rename = Button(listPanel.transform, "Rename", "menu.rename");
        var delete = Button(listPanel.transform, "Delete", "menu.delete");
        var listBack = Button(listPanel.transform, "Back", "menu.back");

        var newPanel = Panel(w, "New World", active: false);
        Label(newPanel.transform, "Name Label", "menu.world_name");
        var worldName = Field(newPanel.transform, "World Name", null);
        Label(newPanel.transform, "Seed Label", "menu.seed");
        var seed = Field(newPanel.transform, "Seed", "menu.seed_hint");
        Label(newPanel.transform, "Mode Label", "menu.game_mode");
        var survival = Button(newPanel.transform, "Survival", "mode.survival");
        Label(survival.transform, "Description", "menu.survival_description", 16);
        var sandbox = Button(newPanel.transform, "Sandbox", "mode.sandbox");
        Label(sandbox.transform, "Description", "menu.sandbox_description", 16);
        var create = Button(newPanel.transform, "Create", "menu.create_world", primary: true);
        var cancelCreate = Button(newPanel.transform, "Cancel", "menu.cancel");

        var deletePanel = Panel(w, "Delete World", active: false);
        var deleteQuestion = Label(deletePanel.transform, "Question");
        var confirmDelete = Button(deletePanel.transform, "Confirm Delete", "menu.delete", primary: true);
        var cancelDelete = Button(deletePanel.transform, "Cancel", "menu.cancel");

        var renamePanel = Panel(w, "Rename World", active: false);
        var renameQuestion = Label(renamePanel.transform, "Question");
        var renameField = Field(renamePanel.transform, "New Name", null);
        var confirmRename = Button(renamePanel.transform, "Confirm Rename", "menu.rename", primary: true);
        var cancelRename = Button(renamePanel.transform, "Cancel", "menu.cancel");

        var reportDialog = View<ReportDialog>(canvas, "Report Dialog");
        var settingsWindow = View<SettingsWindow>(canvas, "Settings Window");
        View<LanguageSwitch>(canvas, "Language Switch").ShownWith = mainPanel;

        var menu = Child(canvas, "Main Menu").AddComponent<MainMenu>();
        Set(menu, "_versionLabel", version);

        // Awake first, then Configure, as the classes expect: Configure unwires what Awake wired.
        scene.Activate();
        menu.Configure(mainPanel, single, multi, quit, multiPanel, address, playerName, connect, back, message);
        menu.ConfigureReports(reportBug, suggest, reportDialog);
        menu.ConfigureSettings(settings, settingsWindow);
        menu.WorldSelect = worldSelect;

        worldSelect.Configure(listPanel, listContent, rowTemplate, empty, play, newWorld, delete, listBack,
            newPanel, worldName, seed, create, cancelCreate, deletePanel, deleteQuestion, confirmDelete, cancelDelete,
            menu, survival, sandbox);
        worldSelect.ConfigureRename(rename, renamePanel, renameQuestion, renameField, confirmRename, cancelRename);
    }
}
