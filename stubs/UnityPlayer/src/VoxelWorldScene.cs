// Stands in for the Unity scene "VoxelWorld": builds the objects the game scene holds (the
// bootstrap with the local host and the server connection, the world, the player with its
// controllers, hands and input actions, the camera, the sun, the views of other players, dropped
// items, sounds and icons, and the canvas with every window and HUD view) and wires them through
// the classes' own Configure methods, or their serialized fields where a class has none.
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Audio;
using VoxelGame.Looks;
using VoxelGame.Networking;
using VoxelGame.Player;
using VoxelGame.UI;
using VoxelGame.World;
using static UnityPlayer.SceneParts;

namespace UnityPlayer;

static class VoxelWorldScene
{
    public static void Build()
    {
        var scene = new SceneParts();
        var appearance = ScriptableObject.CreateInstance<BlockAppearance>();

        var sunObject = scene.Root("Directional Light");
        var sun = Add<Light>(sunObject);
        sun.type = LightType.Directional;

        var game = scene.Root("Game");
        var bootstrap = Add<GameBootstrap>(game);
        var host = Add<LocalGameHost>(game);
        var remote = Add<RemoteGameConnection>(game);

        var world = Add<VoxelWorld>(scene.Root("Voxel World"));
        world.Configure(appearance, null);

        // The camera comes before the player, so Camera.main is there for the player's Awake.
        var cameraObject = scene.MainCamera();

        var playerObject = scene.Root("Player");
        var model = Child(playerObject.transform, "Model", rect: false).transform;
        var input = Add<PlayerInputReader>(playerObject);
        var motor = Add<PlayerMotor>(playerObject);
        var inventory = Add<PlayerInventory>(playerObject);
        var interactor = Add<BlockInteractor>(playerObject);
        var crafting = Add<PlayerCrafting>(playerObject);
        var animator = Add<BlockyCharacterAnimator>(playerObject);
        var hands = Add<CharacterHands>(playerObject);
        var localHands = Add<LocalPlayerHands>(playerObject);
        var heldItem = Child(model, "Held Item", rect: false).AddComponent<HeldItemView>();
        Set(motor, "_input", input);
        Set(motor, "_cameraTransform", cameraObject.transform);
        Set(inventory, "_input", input);
        Set(interactor, "_input", input);
        Set(interactor, "_aimTransform", cameraObject.transform);
        Set(interactor, "_highlight", BlockHighlight.Create(null, null, "Block Highlight"));
        Set(animator, "_motionSource", motor);
        ConfigureActions(input);

        var playerCamera = Add<PlayerCamera>(cameraObject);
        var arm = Add<FirstPersonArm>(cameraObject);

        var avatarPrototype = new GameObject("Remote Player");
        avatarPrototype.SetActive(false);
        var avatarModel = Child(avatarPrototype.transform, "Model", rect: false).transform;
        var avatarHeld = Child(avatarModel, "Held Item", rect: false).AddComponent<HeldItemView>();
        var avatar = Add<RemotePlayerAvatar>(avatarPrototype);
        Add<BlockyCharacterAnimator>(avatarPrototype);
        var avatarHands = Add<CharacterHands>(avatarPrototype);
        var remotePlayers = Add<RemotePlayersView>(scene.Root("Remote Players"));
        var droppedItems = Add<DroppedItemsView>(scene.Root("Dropped Items"));
        var dayNight = Add<DayNightCycle>(scene.Root("Day Night Cycle"));
        var sounds = Set(Add<GameSounds>(scene.Root("Game Sounds")), "_world", world);
        var icons = Add<BlockIcons>(scene.Root("Block Icons"));

        scene.EventSystemRoot();
        var canvas = scene.CanvasRoot().transform;
        var modalsObject = Child(canvas, "Modal Windows");
        var modals = Add<ModalWindows>(modalsObject);
        var cursor = Add<CursorLockController>(modalsObject);

        var hotbar = Child(canvas, "Hotbar").AddComponent<HotbarView>();
        var hotbarSlots = new HotbarSlotView[10];
        for (int i = 0; i < hotbarSlots.Length; i++) hotbarSlots[i] = SlotView<HotbarSlotView>(hotbar.transform, "Hotbar Slot " + (i + 1));
        Set(hotbar, "_playerInventory", inventory);
        Set(hotbar, "_slots", hotbarSlots);
        Set(hotbar, "_blockAppearance", appearance);
        Set(hotbar, "_blockIcons", icons);
        Set(hotbar, "_selectedItemLabel", Label(hotbar.transform, "Selected Item"));

        var inventoryWindow = Child(canvas, "Inventory Window").AddComponent<InventoryWindow>();
        var inventoryPanel = (RectTransform)Panel(inventoryWindow.transform, "Inventory Panel").transform;
        var slotTemplate = SlotView<InventorySlotView>(inventoryPanel, "Slot");
        var backpack = (RectTransform)Child(inventoryPanel, "Backpack").transform;
        var hotbarRow = (RectTransform)Child(inventoryPanel, "Hotbar Row").transform;
        var dragIcon = (RectTransform)Child(inventoryWindow.transform, "Drag Icon").transform;
        var dragImage = Child(dragIcon, "Icon").AddComponent<RawImage>();
        var dragSwatch = Child(dragIcon, "Swatch").AddComponent<Image>();
        var dragCount = Label(dragIcon, "Count");
        dragIcon.gameObject.SetActive(false);
        var padCursor = (RectTransform)Child(inventoryWindow.transform, "Gamepad Cursor").transform;
        Set(inventoryWindow, "_gamepadCursor", padCursor);

        // Beside the backpack, inside the inventory's panel: it shows while the inventory does.
        var craftingPanel = View<CraftingPanel>(inventoryPanel, "Crafting Panel");
        var recipeTree = View<RecipeTreeWindow>(canvas, "Recipe Tree");
        var chat = View<ChatView>(canvas, "Chat");
        var map = View<MapWindow>(canvas, "Map");
        var target = View<TargetInfoView>(canvas, "Target Info");
        View<HealthBarView>(canvas, "Health Bar");
        Set(View<DebugOverlay>(canvas, "Debug Overlay"), "_bootstrap", bootstrap);
        Set(View<ResourceHelpView>(canvas, "Resource Help"), "_bootstrap", bootstrap);
        var connecting = Label(canvas, "Connecting");
        connecting.gameObject.SetActive(false);

        var pause = Child(canvas, "Pause Menu").AddComponent<PauseMenu>();
        var pausePanel = Panel(pause.transform, "Pause Panel", active: false);
        Add<GamepadMenu>(pausePanel);
        Label(pausePanel.transform, "Title", "pause.title");
        var resume = Button(pausePanel.transform, "Resume", "pause.resume", primary: true);
        var toMenu = Button(pausePanel.transform, "Main Menu", "pause.main_menu");
        var pauseSettings = Button(pausePanel.transform, "Settings", "menu.settings");
        var reportBug = Button(pausePanel.transform, "Report Bug", "report.bug_title");
        var suggest = Button(pausePanel.transform, "Suggest", "report.idea_title");
        var quit = Button(pausePanel.transform, "Quit", "pause.quit_game");

        var settings = View<SettingsWindow>(canvas, "Settings Window");
        var report = View<ReportDialog>(canvas, "Report Dialog");
        // Last, so it lies over the rest while the world opens.
        var loading = View<LoadingScreen>(canvas, "Loading Screen");

        // The crafting panel builds its tabs in Awake from the recipes its scene references give.
        craftingPanel.Configure(inventoryWindow, crafting, inventory, appearance, icons, recipeTree);
        // Awake first, then Configure, as the classes expect.
        scene.Activate();
        bootstrap.Configure(GameBootstrap.ConnectionMode.SinglePlayer, host, remote, world, motor, playerCamera,
            remotePlayers, connecting, droppedItems, dayNight);
        dayNight.Configure(sun);
        icons.Configure(world);
        hands.Configure(animator, heldItem);
        avatarHands.Configure(avatarPrototype.GetComponent<BlockyCharacterAnimator>(), avatarHeld);
        remotePlayers.Configure(avatar);
        playerCamera.Configure(playerObject.transform, input, model);
        arm.Configure(localHands);
        modals.Configure(input, cursor);
        inventoryWindow.Configure(inventoryPanel, slotTemplate, backpack, hotbarRow, dragIcon, dragSwatch, dragCount,
            inventory, appearance, modals, icons, dragImage);
        recipeTree.Configure(modals, icons);
        chat.Configure(modals);
        map.Configure(modals, bootstrap);
        target.Configure(interactor, modals);
        settings.Configure(modals);
        report.Configure(modals);
        pause.Configure(pausePanel, resume, toMenu, quit, bootstrap, modals);
        pause.ConfigureReports(reportBug, suggest, report);
        pause.ConfigureSettings(pauseSettings, settings);
        loading.Configure(bootstrap, null, icons: icons, recipeTree: recipeTree, sounds: sounds);
    }

    /// <summary>A slot view with its icon, swatch, count and selection frame.</summary>
    static T SlotView<T>(Transform parent, string name) where T : VoxelGame.UI.SlotView
    {
        var slot = Child(parent, name).AddComponent<T>();
        var swatch = Child(slot.transform, "Swatch").AddComponent<Image>();
        var icon = Child(slot.transform, "Icon").AddComponent<RawImage>();
        var frame = Child(slot.transform, "Selection").AddComponent<Image>();
        slot.Configure(swatch, Label(slot.transform, "Count"), frame, icon);
        return slot;
    }

    /// <summary>The player's input actions, as the project's input asset maps them.</summary>
    static void ConfigureActions(PlayerInputReader input)
    {
        static InputActionReference Button(string name, params string[] paths)
        {
            var action = new InputAction(name, InputActionType.Button);
            foreach (var path in paths) action.AddBinding(path);
            return InputActionReference.Create(action);
        }

        var move = new InputAction("Move", InputActionType.Value, expectedControlType: "Vector2");
        move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
            .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
        move.AddBinding("<Gamepad>/leftStick");
        var look = new InputAction("Look", InputActionType.Value, expectedControlType: "Vector2");
        look.AddBinding("<Mouse>/delta");
        look.AddBinding("<Gamepad>/rightStick");

        input.Configure(InputActionReference.Create(move), InputActionReference.Create(look),
            Button("Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth"),
            Button("Sprint", "<Keyboard>/leftShift", "<Gamepad>/leftStickPress"));
        input.ConfigureFlyActions(Button("Crouch", "<Keyboard>/c", "<Gamepad>/buttonEast"));
        input.ConfigureBlockActions(
            Button("Attack", "<Mouse>/leftButton", "<Gamepad>/rightTrigger"),
            Button("Place", "<Mouse>/rightButton", "<Gamepad>/leftTrigger"),
            Button("PreviousBlock", "<Mouse>/scroll/up", "<Gamepad>/dpad/left"),
            Button("NextBlock", "<Mouse>/scroll/down", "<Gamepad>/dpad/right"),
            Button("HotbarSlot", "<Keyboard>/1", "<Keyboard>/2", "<Keyboard>/3", "<Keyboard>/4", "<Keyboard>/5",
                "<Keyboard>/6", "<Keyboard>/7", "<Keyboard>/8", "<Keyboard>/9", "<Keyboard>/0"));
        input.ConfigureItemActions(Button("DropItem", "<Keyboard>/q", "<Gamepad>/dpad/down"),
            Button("PickBlock", "<Mouse>/middleButton", "<Gamepad>/dpad/up"));
        input.ConfigureViewActions(Button("ToggleView", "<Keyboard>/f5", "<Gamepad>/rightStickPress"));
    }
}
