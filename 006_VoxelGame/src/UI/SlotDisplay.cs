using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.Localization;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>Rita ut en ruta i ett inventarium: item-ikonen om den finns,
    /// annars swatchen i itemets färg.
    /// Används av hotbaren och inventariet så att de visar samma sak.</summary>
    public static class SlotDisplay
    {
        /// <summary>
        /// Must stay above zero, since GroupStep divides unscaled time by it. A group's shown
        /// member then changes once per this many seconds, even while game time is paused or
        /// scaled.
        /// </summary>
        public const float GroupCycleSeconds = 1f;

        /// <summary>
        /// Any widget may be null and is then skipped. Icon and swatch are never both enabled, and
        /// an empty stack hides both. The swatch colour and icon texture are still written for an
        /// empty stack.
        /// </summary>
        public static void Show(RawImage icon, Image swatch, Text count, Graphic selectionFrame,
                                ItemStack stack, SlotLook look, bool selected)
        {
            // Ikonen visas bara om rutan har en RawImage och looken har en textur;
            // annars tar swatchen över.
            bool hasIcon = icon != null && look.Icon != null;
            if (icon != null)
            {
                icon.enabled = hasIcon && !stack.IsEmpty;
                // The texture is cleared when there is no icon, so a reused RawImage does not keep
                // the previous stack's texture.
                icon.texture = hasIcon ? look.Icon : null;
            }
            // Bara om rutan har swatch.
            if (swatch != null)
            {
                swatch.enabled = !hasIcon && !stack.IsEmpty;
                swatch.color = look.SwatchColor;
            }

            if (count != null)
            {
                // A count of 1 or less shows nothing. For example, 1 shows "" and 12 shows "12".
                count.text = stack.Count > 1 ? stack.Count.ToString() : string.Empty;
            }

            if (selectionFrame != null)
            {
                selectionFrame.enabled = selected;
            }
        }

        public static SlotLook LookOf(GameContent content, BlockAppearance appearance,
                                      BlockIcons icons, ItemStack stack, GameRules rules = null)
        {
            // En grupp visas med den medlem som GroupStep pekar på.
            ItemId shown = ItemGroups.Shown(stack.Item, GroupStep);
            // The group member chosen by GroupStep decides colour and icon. A member that places a
            // block takes that block's top colour; otherwise it takes the item look's colour, or
            // clear if there is none.
            BlockId placed = content.Items.PlacedBlock(shown);
            Color color = placed != BlockId.Air
                ? SwatchColor(appearance, placed)
                : ItemLooks.TryGet(shown, out ItemLook token) ? token.SwatchColor : Color.clear;
            // The icon is fetched only for a non-empty stack when icons is given. A null rules
            // value is passed on, and the torch burn time then falls back to GameRules.Default.
            return new SlotLook(
                icons != null && !stack.IsEmpty ? icons.GetIcon(shown) : null,
                color,
                DurabilityLeft(content, stack, rules));
        }

        /// <summary>Snäppet som grupper väljer sin visade medlem på; byts en gång
        /// per GroupCycleSeconds i oskalad tid.</summary>
        public static int GroupStep => (int)(Time.unscaledTime / GroupCycleSeconds);

        /// <summary>Om någon av receptets insatser är en grupp.</summary>
        public static bool TakesAGroup(Recipe recipe)
        {
            if (recipe == null)
            {
                return false;
            }
            foreach (ItemStack input in recipe.Inputs)
            {
                if (ItemGroups.IsGroup(input.Item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Vilken färg som representerar ett block: toppytans färg ur
        /// BlockAppearance, genomskinlig om blocket saknar utseende.</summary>
        public static Color SwatchColor(BlockAppearance appearance, BlockId block)
        {
            if (appearance == null || !appearance.TryGetVisual(block, out BlockVisual visual))
            {
                return Color.clear;
            }
            return visual.GetColor(BlockFace.Top);
        }

        /// <summary>Namnet som tooltipen visar: blocktypens namnnyckel om katalogen
        /// har blocket, annars standardnyckeln för blocket.</summary>
        public static string BlockName(GameContent content, BlockId block)
        {
            string key = content.Blocks.TryGet(block, out BlockType type)
                ? type.NameKey : TextKeys.Block(block);
            return Texts.Get(key);
        }

        /// <summary>Namnet som tooltipen visar.</summary>
        public static string ItemName(GameContent content, ItemId item)
        {
            return Texts.Get(content.Items.NameKeyOf(item));
        }

        /// <summary>Hur mycket av stackens mätare som är kvar, 0..1; -1 om stacken
        /// inte är sliten eller varken är ett verktyg eller en fackla.</summary>
        public static float DurabilityLeft(GameContent content, ItemStack stack, GameRules rules = null)
        {
            // Zero or negative wear means no bar for any item, torches and tools included.
            if (stack.IsEmpty || stack.Wear <= 0)
            {
                return -1f;
            }
            if (InteractionRules.IsTorchItem(stack.Item))
            {
                // For example, a torch that burns 1000 ticks with Wear 250 gives 0.75.
                // TorchBurnTicks is at least 1, so the divisor is never zero.
                return Mathf.Clamp01(1f - (float)stack.Wear / TorchBurnTicks(stack.Item, rules));
            }
            ToolType tool = content.Items.ToolOf(stack.Item);
            if (tool == null)
            {
                return -1f;
            }
            // For example, Durability 200 with Wear 150 gives 0.25. Wear beyond durability clamps
            // to 0.
            return Mathf.Clamp01(1f - (float)stack.Wear / tool.Durability);
        }

        /// <summary>Hur många tick en fackla brinner. Utan rules används
        /// GameRules.Default.</summary>
        private static int TorchBurnTicks(ItemId torch, GameRules rules)
        {
            // The floor of 1 keeps DurabilityLeft's divisor above zero.
            return Mathf.Max(1, InteractionRules.BurnTicksOf(torch, rules ?? GameRules.Default));
        }

        /// <summary>En facklas återstående brinntid som tid: M:SS.</summary>
        public static string TorchTimeLeft(int ticksLeft)
        {
            var invariant = CultureInfo.InvariantCulture;
            // Negative ticks show as 0:00, and the division truncates. For example, 3725 ticks
            // gives 74 s, shown as "1:14". Seconds are padded to two digits but minutes are not.
            // Invariant culture keeps the digits the same in every locale.
            int seconds = Mathf.Max(0, ticksLeft) / 50;
            return Texts.Get("tooltip.torch_left",
                (seconds / 60).ToString(invariant) + ":" + (seconds % 60).ToString("00", invariant));
        }

        /// <summary>Tooltipens extrarad för en stack: facklans brinntid kvar,
        /// vattenkannans volym, verktygets slitstyrka kvar eller bränslets brinntid.
        /// Null om stacken inte har något att visa.</summary>
        public static string TooltipDetail(GameContent content, ItemStack stack, GameRules rules = null)
        {
            if (stack.IsEmpty)
            {
                return null;
            }
            var invariant = CultureInfo.InvariantCulture;
            // Checks run in the order torch, (ItemId)65, tool, fuel, and the first match wins. An
            // item that is both a tool and a fuel therefore shows only durability.
            if (InteractionRules.IsTorchItem(stack.Item))
            {
                // Wear past the burn time gives negative ticks, which TorchTimeLeft shows as 0:00.
                return TorchTimeLeft(TorchBurnTicks(stack.Item, rules) - stack.Wear);
            }
            if (stack.Item == (ItemId)65)
            {
                return Texts.Get("tooltip.water", 125.ToString(invariant));
            }
            ToolType tool = content.Items.ToolOf(stack.Item);
            if (tool != null)
            {
                // Wear beyond durability shows 0. For example, Durability 100 with Wear 130 passes
                // "0" and "100".
                int left = Mathf.Max(0, tool.Durability - stack.Wear);
                return Texts.Get("tooltip.durability",
                    left.ToString(invariant), tool.Durability.ToString(invariant));
            }
            int fuel = content.Items.FuelTicksOf(stack.Item);
            if (fuel > 0)
            {
                // For example, 1600 ticks gives "32" and 1625 gives "32.5", because "0.#" drops a
                // trailing zero.
                double seconds = fuel / 50d;
                return Texts.Get("tooltip.burns", seconds.ToString("0.#", invariant));
            }
            return null;
        }

        /// <summary>Mätarens färg: cyan mestadels, gul sist, röd när knappt något finns kvar.</summary>
        public static Color WearColor(float durabilityLeft)
        {
            // Above 0.5 is cyan, above 0.2 up to and including 0.5 is Warning, and 0.2 or less is
            // Danger.
            if (durabilityLeft > 0.5f)
            {
                return UiPalette.ElectricCyan;
            }
            return durabilityLeft > 0.2f ? UiPalette.Warning : UiPalette.Danger;
        }
    }

    /// <summary>Vad en slot visas med: item-ikonen, swatchfärgen för det som saknar
    /// egen ikon, och mätarens värde (-1 om ingen mätare visas).</summary>
    public readonly struct SlotLook
    {
        public SlotLook(Texture icon, Color swatchColor, float durabilityLeft = -1f)
        {
            Icon = icon;
            SwatchColor = swatchColor;
            // Any negative value means no bar, and DurabilityLeft then reads -1; for example, -5
            // reads back as -1. default(SlotLook) also reads -1, since _hasWearBar is false.
            _hasWearBar = durabilityLeft >= 0f;
            _durabilityLeft = durabilityLeft;
        }

        public float DurabilityLeft => _hasWearBar ? _durabilityLeft : -1f;

        /// <summary>Ikonen; null om ingen finns.
        /// SlotDisplay har swatchen som fallback.</summary>
        public Texture Icon { get; }

        public Color SwatchColor { get; }

        private readonly float _durabilityLeft;
        private readonly bool _hasWearBar;
    }

    /// <summary>
    /// Tooltip med itemnamnet som musmarkören står på: en panel som följer pekaren,
    /// med namnet och en eventuell detaljrad på grafitbakgrund med cyan kant.
    /// </summary>
    internal sealed class SlotTooltip
    {
        public SlotTooltip(RectTransform canvasArea)
        {
            var panelObject = new GameObject("Slot Tooltip",
                typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            _panel = (RectTransform)panelObject.transform;
            _panel.SetParent(canvasArea, false);
            _panel.anchorMin = _panel.anchorMax = Vector2.zero;
            _panel.pivot = new Vector2(0f, 1f);
            var image = panelObject.GetComponent<Image>();
            image.color = UiPalette.Graphite;
            // The panel must not take raycasts, or it would swallow pointer events meant for the
            // slots beneath it.
            image.raycastTarget = false;
            var outline = panelObject.AddComponent<Outline>();
            outline.effectColor = UiPalette.ElectricCyan;
            outline.effectDistance = new Vector2(1f, -1f);
            var layout = panelObject.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 5, 6);
            layout.spacing = 1f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            var fitter = panelObject.GetComponent<ContentSizeFitter>();
            // Preferred-size fitting makes the panel grow to its text. ShowAt reads rect.size, so
            // the layout has to be current first.
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _name = GameFont.CreateText(_panel, "Name", UiPalette.BoneWhite, 18);
            _detail = GameFont.CreateText(_panel, "Detail", UiPalette.MutedText, 15);
            panelObject.SetActive(false);
        }

        public bool IsShown => _panel.gameObject.activeSelf;

        /// <summary>Namnet som visas just nu.</summary>
        public string Name => _name.text;
        /// <summary>Rad två som visas just nu; tom om slottypen inte har någon.</summary>
        public string Detail => _detail.gameObject.activeSelf ? _detail.text : string.Empty;

        public void SetText(string name, string detail)
        {
            _name.text = name;
            _detail.gameObject.SetActive(detail != null);
            if (detail != null)
            {
                _detail.text = detail;
            }
            // As the last sibling the panel is drawn above every other child of canvasArea.
            _panel.SetAsLastSibling();
            // Storleken räknas om direkt i stället för ett bildvarv senare.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_panel);
        }

        /// <summary>Visar panelen vid markörens skärmposition, med pivot uppe till
        /// vänster. Får panelen inte plats åt höger eller nedåt vänds den till
        /// andra sidan om markören; måtten räknas i skärmpixlar.</summary>
        public void ShowAt(Vector2 screenPoint)
        {
            if (!_panel.gameObject.activeSelf)
            {
                _panel.gameObject.SetActive(true);
            }
            // lossyScale converts canvas units to screen pixels, and a zero scale falls back to 1.
            // For example, at scale 2 a 150×40 panel covers 300×80 px, and the offset becomes 36,
            // -36.
            float scale = _panel.lossyScale.x > 0f ? _panel.lossyScale.x : 1f;
            Vector2 size = _panel.rect.size * scale;
            Vector2 at = screenPoint + PointerOffset * scale;
            if (at.x + size.x > Screen.width)
            {
                // The panel flips to the left of the pointer. For example, with width 1920,
                // pointer x 1800, scale 1 and panel width 300, at.x becomes 1800 - 18 - 300 =
                // 1482.
                at.x = screenPoint.x - PointerOffset.x * scale - size.x;
            }
            if (at.y - size.y < 0f)
            {
                // PointerOffset.y is negative, so this places the panel above the pointer. For
                // example, pointer y 30 with height 80 gives a top at 128 and a bottom at 48.
                at.y = screenPoint.y - PointerOffset.y * scale + size.y;
            }
            _panel.position = at;
        }

        public void Hide()
        {
            if (_panel.gameObject.activeSelf)
            {
                _panel.gameObject.SetActive(false);
            }
        }

        private static readonly Vector2 PointerOffset = new Vector2(18f, -18f);

        private readonly RectTransform _panel;
        private readonly Text _name;
        private readonly Text _detail;
    }
}
