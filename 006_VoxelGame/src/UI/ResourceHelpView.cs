/*
 * Shows an on-demand help panel in the screen's upper-right corner: a four-column table of
 * resources (block name, where it lies, its sign, and the tool that mines it), followed by a line
 * with the player's current height. Awake builds the whole UI hierarchy once, binds F1 to Toggle,
 * and hides the panel. SetVisible rewrites the table each time the panel is shown. Update then
 * keeps the height line current, rewriting it only when the floored feet height changes. The
 * deposit rows come from the generator's deposit table and are followed by the fixed rock and
 * shore layers. The tool names are asked of the content's interaction rules.
 */
using System;
using System.Linq;
using System.Text;
using VoxelGame.App;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// Resource Help: which deposit you stand at, what is buried lower, and
    /// what each one is mined with. Read the generator's deposit table rather
    /// than restating it, so the screen cannot drift from the world.
    /// 
    /// F1 toggles it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ResourceHelpView : MonoBehaviour
    {
        /// <summary>
        /// May be left null. Then the height reads 0 and the table uses GameContent.Default.
        /// </summary>
        [SerializeField]
        [Tooltip("Where the player and the game's content come from.")]
        private GameBootstrap _bootstrap;
        /// <summary>
        /// The title is drawn three points larger than this.
        /// </summary>
        [SerializeField]
        [Min(8f)]
        [Tooltip("Font size of the table.")]
        private int _fontSize = 17;

        // The rock layers and the shore, listed after the deposit rows. Each
        // row names the block, where it lies, its sign key and, through the
        // block, the tool that mines it.
        private static readonly (BlockId Block, string Key, string Sign)[] Layers =
        {
            (BlockId.Limestone, "help.limestone_beds", "limestone"),
            (BlockId.Clay, "help.flood_clay", "clay"),
            (BlockId.Peat, "help.peat_bogs", "peat"),
            (BlockId.Sand, "help.sand_shores", "sand")
        };

        /// <summary>Every deposit, rows of the same block kept together in the generator's order.</summary>
        public static readonly OreDeposit[] DepositRows =
            TerrainGenerator.Deposits
            .Select((deposit, index) => (deposit, index))
            .OrderBy(pair => TerrainGenerator.Deposits.ToList()
                .FindIndex(other => other.Block == pair.deposit.Block))
            .ThenBy(pair => pair.index)
            .Select(pair => pair.deposit)
            .ToArray();
        /// <summary>
        /// Wrapped in a rich-text color tag, which only renders because Build sets supportRichText
        /// on every column.
        /// </summary>
        private const string HeaderColor = "#9CA3AF";

        /// <summary>
        /// One builder shared by all columns and cleared before each one, so a column's text is
        /// never appended to the previous one.
        /// </summary>
        private readonly StringBuilder _builder = new StringBuilder(256);
        private InputAction _toggleAction;
        private GameObject _panel;
        private Text _height;
        private Text[] _columns;
        /// <summary>
        /// Sentinel for "nothing shown yet". Resetting it to this value forces the next
        /// UpdateHeight to write the text even if the height has not changed.
        /// </summary>
        private int _shownHeight = int.MinValue;

        /// <summary>Whether the screen is on.</summary>
        public bool IsVisible { get { return _panel != null && _panel.activeSelf; } }

        /// <summary>The player's height, as shown.</summary>
        public string HeightText { get { return _height != null ? _height.text : string.Empty; } }

        /// <summary>The table, column by column, for the tests.</summary>
        public string TableText
        {
            get
            {
                // Null until Awake has run Build.
                if (_columns == null)
                {
                    return string.Empty;
                }
                // Joins the four column texts with " | ", each column keeping its header and
                // newline-separated rows.
                return string.Join(" | ", Array.ConvertAll(_columns, column => column.text));
            }
        }

        /// <summary>Where the player and the game's content come from, for the tests.</summary>
        public GameBootstrap Bootstrap { get { return _bootstrap; } set { _bootstrap = value; } }

        /// <summary>What a block of a world is mined with, asked of it rather than reread from a table.</summary>
        public static string ToolOf(GameContent content, BlockId block)
        {
            // ItemId.None means no tool is required, so the row shows the by-hand text instead of
            // an item name.
            ItemId tool = InteractionRules.HarvestingTool(content, block);
            return tool == ItemId.None ? Texts.Get("help.by_hand") : SlotDisplay.ItemName(content, tool);
        }

        /// <summary>Shows or hides the screen.</summary>
        public void SetVisible(bool visible)
        {
            // Relies on Awake having created _panel.
            _panel.SetActive(visible);
            if (visible)
            {
                // The table is rebuilt only on showing, so it reflects the content and language at
                // that moment and is not refreshed while the panel stays open.
                WriteTable();
                // Without this reset, an unchanged height would skip the write in UpdateHeight.
                _shownHeight = int.MinValue;
                UpdateHeight();
            }
        }

        /// <summary>Flips the screen. What F1 calls.</summary>
        public void Toggle()
        {
            SetVisible(!IsVisible);
        }

        private void Awake()
        {
            // The callback ignores the input context and only flips visibility. OnEnable and
            // OnDisable follow the component's state, and OnDestroy disposes the action.
            _toggleAction = CodeInputActions.Button("Resource Help", _ => Toggle(), "<Keyboard>/f1");
            Build();
            // The panel starts hidden, so nothing is written until the first SetVisible(true).
            _panel.SetActive(false);
        }
        private void OnEnable()
        {
            _toggleAction.Enable();
        }
        private void OnDisable()
        {
            _toggleAction.Disable();
        }
        private void OnDestroy()
        {
            _toggleAction.Dispose();
        }

        private void Update()
        {
            // The player's position is not polled while the panel is hidden.
            if (IsVisible)
            {
                UpdateHeight();
            }
        }

        private void UpdateHeight()
        {
            PlayerMotor player = _bootstrap != null ? _bootstrap.Player : null;
            // The value is floored, not rounded: a Y of 12.7 shows 12 and a Y of -0.3 shows -1.
            // With no bootstrap or player, it shows 0.
            int feetY = player != null ? Mathf.FloorToInt(player.State.Position.Y) : 0;
            // Skips the string formatting and the text assignment on frames where the whole-block
            // height is unchanged.
            if (feetY == _shownHeight)
            {
                return;
            }
            _shownHeight = feetY;
            _height.text = Texts.Get("help.your_height", feetY.ToString());
        }

        private void WriteTable()
        {
            // Prefers the connection's content and falls back to the default content when there is
            // no bootstrap or connection.
            GameContent content = _bootstrap != null && _bootstrap.Connection != null
                ? GameConnections.ContentOrDefault(_bootstrap.Connection)
                : GameContent.Default;
            // Indexed by column, so this array must keep one entry for each of the four Text
            // columns that Build creates.
            string[] headers = { "help.column_resource", "help.column_where", "help.column_sign", "help.column_tool" };
            // Each column is a separate Text with one line per row. The rows line up across
            // columns only because every column gets the header and then the same rows in the same
            // order.
            for (int column = 0; column < _columns.Length; column++)
            {
                _builder.Clear();
                _builder.Append("<color=").Append(HeaderColor).Append('>').Append(Texts.Get(headers[column]))
                    .Append("</color>");
                foreach (OreDeposit deposit in DepositRows)
                {
                    _builder.Append('\n');
                    // Column 0 is the name, 1 is where, 2 is the sign, and any other column (3) is
                    // the tool.
                    switch (column)
                    {
                        case 0:
                            _builder.Append(SlotDisplay.BlockName(content, deposit.Block));
                            break;
                        case 1:
                            // For deposits, the where and sign keys are both derived from the
                            // deposit's key.
                            _builder.Append(Texts.Get(UiText.HelpWhere(deposit.Key)));
                            break;
                        case 2:
                            _builder.Append(Texts.Get(UiText.HelpSign(deposit.Key)));
                            break;
                        default:
                            _builder.Append(ToolOf(content, deposit.Block));
                            break;
                    }
                }
                // The layers come after the deposits. The where key is used as-is and the sign
                // goes through HelpSign, just as a deposit key does.
                foreach ((BlockId block, string key, string sign) in Layers)
                {
                    _builder.Append('\n');
                    switch (column)
                    {
                        case 0:
                            _builder.Append(SlotDisplay.BlockName(content, block));
                            break;
                        case 1:
                            _builder.Append(Texts.Get(key));
                            break;
                        case 2:
                            _builder.Append(Texts.Get(UiText.HelpSign(sign)));
                            break;
                        default:
                            _builder.Append(ToolOf(content, block));
                            break;
                    }
                }
                _columns[column].text = _builder.ToString();
            }
        }

        private void Build()
        {
            // The panel is created under this component's transform rather than assigned in the
            // editor.
            _panel = new GameObject("Resource Help Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            RectTransform rect = (RectTransform)_panel.transform;
            rect.SetParent(transform, false);
            // Anchored and pivoted at the top-right corner and inset 12 units from each edge, so
            // it grows leftward and downward.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-12f, -12f);

            Image panel = _panel.GetComponent<Image>();
            panel.color = UiPalette.Panel;
            // Lets clicks pass through the panel to whatever lies underneath.
            panel.raycastTarget = false;
            Outline stroke = _panel.AddComponent<Outline>();
            stroke.effectColor = UiPalette.PanelStroke;
            stroke.effectDistance = new Vector2(1f, -1f);

            VerticalLayoutGroup layout = _panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(14, 14, 10, 10);
            layout.spacing = 6f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            ContentSizeFitter fit = _panel.GetComponent<ContentSizeFitter>();
            // The panel is sized to its children's preferred size, so it grows and shrinks with
            // the table text.
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Text title = GameFont.CreateText(rect, "Title", UiPalette.CopperOrange, _fontSize + 3);
            title.fontStyle = FontStyle.Bold;
            LocalizedLabel.Attach(title, "help.title", false);
            _height = GameFont.CreateText(rect, "Height", UiPalette.ElectricCyan, _fontSize);

            GameObject table = new GameObject("Table", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            table.transform.SetParent(rect, false);
            HorizontalLayoutGroup columns = table.GetComponent<HorizontalLayoutGroup>();
            columns.spacing = 18f;
            columns.childControlWidth = columns.childControlHeight = true;
            columns.childForceExpandWidth = columns.childForceExpandHeight = false;

            // Exactly four columns, matching the headers and the switch cases in WriteTable.
            _columns = new Text[4];
            for (int column = 0; column < _columns.Length; column++)
            {
                _columns[column] = GameFont.CreateText(table.transform, "Column " + (column + 1),
                    UiPalette.BoneWhite, _fontSize);
                _columns[column].supportRichText = true;
                // Overflow rather than wrap: a wrapped cell would take an extra line and push its
                // column out of step with the others.
                _columns[column].horizontalOverflow = HorizontalWrapMode.Overflow;
                _columns[column].lineSpacing = 1.15f;
            }
        }
    }
}
