/*
 * Adds a fifth-style tab named Umas to the cosmetics page and builds its model picker. The Start
 * postfix clears the shared UmasTabState, copies the last category button as the tab, and attaches
 * a click forwarder that later calls OnUmasTabClicked. That method hides the normal cosmetic
 * section and lays out, under a new root, a None tile and one tile per slot, then a banner and two
 * outfit arrows. Tile, None and arrow clicks write ModdedModelPlayerAvatar.LocalModelID and
 * CustomModelSwapMod.ColorToModel, apply the model, and refresh every tile's border. The panel is
 * built once per page and reused until the page changes.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UmamusumeSemiBots
{
    /// <summary>
    /// Adds the Umas tab to the cosmetics page: a tab button beside the category buttons that
    /// opens a panel with a None tile, one thumbnail tile per slot and the outfit arrows.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageCosmetics), "Start")]
    class MenuPageCosmeticsPatch
    {
        /// <summary>
        /// The name doubles as a marker, so a second Start on the same page finds the existing tab
        /// and adds no duplicate.
        /// </summary>
        const string TabButtonName = "Umas Tab Button";
        /// <summary>
        /// Tiles wrap after five columns; the None tile takes grid index 0, so slot s sits at index
        /// s + 1.
        /// </summary>
        const int Columns = 5;
        const float Gap = 8f;
        /// <summary>
        /// Thickness in UI units of each of the four border lines made by MakeBorder.
        /// </summary>
        const float LineWidth = 3f;
        static readonly Color NoneBorderColor = new Color(0.0157f, 0.2863f, 0.7451f, 1f);

        [HarmonyPostfix]
        public static void Postfix(MenuPageCosmetics __instance)
        {
            var page = __instance;
            // A fresh page starts on its normal tab.
            UmasTabState.IsUmasTabActive = false;
            UmasTabState.UmasSectionRoot = null;
            UmasTabState.LastBuiltFor = null;

            // The template is taken before any tab click, while the normal section is still
            // present to copy from.
            CacheCosmeticButton(page);

            var categories = page.GetComponentsInChildren<MenuElementButtonCosmeticCategory>(true);
            // Includes inactive children, so a hidden tab from an earlier run still counts and
            // stops a second copy.
            if (categories.Any(c => c.gameObject.name == TabButtonName))
                return;
            // The last category button is both the template and the anchor for placement; with no
            // buttons the page keeps only its normal tabs.
            var source = categories.LastOrDefault();
            if (source == null)
            {
                Debug.LogWarning("[UmaSemiBots] No category button to copy for the Umas tab");
                return;
            }

            // A copy of the last category button, one button further along.
            var tab = Object.Instantiate(source.gameObject, source.transform.parent);
            tab.name = TabButtonName;
            tab.transform.SetAsLastSibling();
            var rt = tab.GetComponent<RectTransform>();
            var srcRt = source.GetComponent<RectTransform>();
            if (rt != null && srcRt != null)
                rt.anchoredPosition = srcRt.anchoredPosition + new Vector2(srcRt.sizeDelta.x + Gap, 0f);
            var label = tab.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
                label.text = "Umas";

            // The click goes through the forwarder, which holds this page so OnUmasTabClicked
            // knows which page to build on.
            var forwarder = tab.AddComponent<UmasTabClickForwarder>();
            forwarder.page = page;
            UmasTabState.UmasTabButton = tab;
        }

        // Keeps a cosmetic button of the page's section to copy for the tiles.
        static void CacheCosmeticButton(MenuPageCosmetics page)
        {
            // Kept across pages once found. Unity's overloaded null check also treats a destroyed
            // template as missing, so a later page can cache a new one.
            if (UmasTabState.CachedCosmeticButtonTemplate != null)
                return;
            var section = page.GetComponentInChildren<MenuElementCosmeticSection>(true);
            var button = section != null ? section.GetComponentInChildren<MenuButton>(true) : null;
            if (button != null)
                UmasTabState.CachedCosmeticButtonTemplate = button.gameObject;
        }

        /// <summary>
        /// Opens the Umas tab on the page: hides the normal section and builds the panel, the
        /// banner and the arrows, once while the panel is up.
        /// </summary>
        internal static void OnUmasTabClicked(MenuPageCosmetics page)
        {
            if (page == null)
                return;
            // Set before the early return, so reopening the tab on an already built page still
            // marks it active.
            UmasTabState.IsUmasTabActive = true;
            if (UmasTabState.UmasSectionRoot != null && UmasTabState.LastBuiltFor == page)
                return;
            UmasTabState.LastBuiltFor = page;

            CacheCosmeticButton(page);
            var template = UmasTabState.CachedCosmeticButtonTemplate;
            var section = page.GetComponentInChildren<MenuElementCosmeticSection>(true);
            if (section != null)
                section.gameObject.SetActive(false);

            var root = new GameObject("UmasSectionRoot");
            root.AddComponent<RectTransform>();
            root.transform.SetParent(page.transform, false);
            if (section != null)
                root.transform.localPosition = section.transform.localPosition;
            UmasTabState.UmasSectionRoot = root;

            // Falls back to 100 by 100 when there is no template or its size is zero in either
            // direction.
            Vector2 cell = new Vector2(100f, 100f);
            var templateRt = template != null ? template.GetComponent<RectTransform>() : null;
            if (templateRt != null && templateRt.sizeDelta.x > 0f && templateRt.sizeDelta.y > 0f)
                cell = templateRt.sizeDelta;

            // The None tile first, then one tile per slot.
            var none = MakeTile(template, root.transform, "UmaTile_None", 0, cell);
            SetLabel(none, "None");
            // Assumes MakeTile has added an Image, which it does whenever the tile lacks one.
            none.GetComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f, 1f);
            var noneButton = none.AddComponent<UmaNoneButton>();
            noneButton.borderImage = MakeBorder(none.transform, NoneBorderColor);
            none.GetComponent<Button>().onClick.AddListener(OnNoneClicked);
            // RefreshBorder runs after borderImage is set, since the border object starts hidden.
            noneButton.RefreshBorder();

            for (int slot = 0; slot < CustomModelSwapMod.ModelOutfitGroups.Count; slot++)
            {
                // A copy of the loop variable, so each tile's click closure keeps its own slot.
                int s = slot;
                // Names the tile after the slot's base model, the first flat index in its group,
                // and uses the slot number if that index has no name.
                string baseName = CustomModelSwapMod.ModelNames.ElementAtOrDefault(
                    CustomModelSwapMod.ModelOutfitGroups[s][0]) ?? s.ToString();
                var tile = MakeTile(template, root.transform, "UmaTile_" + baseName, s + 1, cell);
                // Clears the copied cosmetic text so only the thumbnail shows.
                SetLabel(tile, "");
                var thumb = tile.AddComponent<UmaThumbnailButton>();
                thumb.slotIndex = s;
                thumb.borderImage = MakeBorder(tile.transform, Color.clear);
                thumb.pageRef = page;
                tile.GetComponent<Button>().onClick.AddListener(() => OnTileClicked(s));
                thumb.RefreshThumbnail();
                thumb.RefreshBorder();
            }

            MakeBanner(page);
            ShowArrow(page, "UmaOutfitArrow_Left", "<", -1, new Vector2(-60f, 0f));
            ShowArrow(page, "UmaOutfitArrow_Right", ">", 1,
                new Vector2(Columns * (cell.x + Gap) + 60f - Gap, 0f));
        }

        // A copy of the cosmetic button (or a plain image) placed in the grid, with a Button.
        static GameObject MakeTile(GameObject template, Transform parent, string name, int index, Vector2 cell)
        {
            GameObject tile;
            if (template != null)
            {
                // The copy is activated because the template may come from an inactive part of the
                // section.
                tile = Object.Instantiate(template, parent);
                tile.SetActive(true);
            }
            else
            {
                tile = new GameObject(name, typeof(RectTransform));
                tile.transform.SetParent(parent, false);
            }
            tile.name = name;

            var rt = tile.GetComponent<RectTransform>();
            if (rt == null)
                rt = tile.AddComponent<RectTransform>();
            rt.sizeDelta = cell;
            // Index 6 with 100-unit cells gives column 1, row 1, which places the tile at (108,
            // −108); rows grow downward.
            rt.anchoredPosition = new Vector2((index % Columns) * (cell.x + Gap), -(index / Columns) * (cell.y + Gap));

            if (tile.GetComponent<Image>() == null)
                tile.AddComponent<Image>();
            var button = tile.GetComponent<Button>();
            if (button == null)
                button = tile.AddComponent<Button>();
            // Drops the listeners added at runtime, so the callers' AddListener calls set the
            // tile's only runtime click handlers.
            button.onClick.RemoveAllListeners();
            return tile;
        }

        // The tile's own text (a copied cosmetic name) shows this instead.
        static void SetLabel(GameObject tile, string text)
        {
            var label = tile.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
                label.text = text;
        }

        // An invisible border image whose four child images are the border lines.
        static Image MakeBorder(Transform tile, Color lineColor)
        {
            var border = new GameObject("UmaBorder", typeof(RectTransform));
            border.transform.SetParent(tile, false);
            var borderRt = border.GetComponent<RectTransform>();
            borderRt.anchorMin = Vector2.zero;
            borderRt.anchorMax = Vector2.one;
            // With anchors at both corners and a zero size delta, the border fills the tile
            // exactly.
            borderRt.sizeDelta = Vector2.zero;
            var image = border.AddComponent<Image>();
            image.color = Color.clear;

            // Top, bottom, left, right: anchors and size of each line.
            var lines = new (string name, Vector2 min, Vector2 max, Vector2 size)[]
            {
                ("Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, LineWidth)),
                ("Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, LineWidth)),
                ("Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(LineWidth, 0f)),
                ("Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(LineWidth, 0f)),
            };
            foreach (var l in lines)
            {
                var line = new GameObject(l.name, typeof(RectTransform));
                line.transform.SetParent(border.transform, false);
                var lineRt = line.GetComponent<RectTransform>();
                lineRt.anchorMin = l.min;
                lineRt.anchorMax = l.max;
                lineRt.sizeDelta = l.size;
                line.AddComponent<Image>().color = lineColor;
            }
            // Starts hidden; the tile's RefreshBorder is called right after creation to set its
            // state.
            border.SetActive(false);
            return image;
        }

        // The "select" banner above the panel; CosmeticCategoryClickPatch removes it.
        static void MakeBanner(MenuPageCosmetics page)
        {
            var old = page.transform.Find("UmasSelectBanner");
            if (old != null)
                Object.Destroy(old.gameObject);

            var banner = new GameObject("UmasSelectBanner", typeof(RectTransform));
            banner.transform.SetParent(page.transform, false);
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(banner.transform, false);
            var tmp = text.AddComponent<TextMeshProUGUI>();
            var fontSource = page.GetComponentInChildren<TextMeshProUGUI>(true);
            // The banner's own text is already under the page, so GetComponentInChildren can
            // return it; the check keeps it from copying its own font.
            if (fontSource != null && fontSource != tmp)
                tmp.font = fontSource.font;
            tmp.alignment = TextAlignmentOptions.Center;

            UISafe.Text(page.transform, "UmasSelectBanner/Text", "Select your Umamusume");
            UISafe.Size(page.transform, "UmasSelectBanner/Text", 24f);
            UISafe.Delta(page.transform, "UmasSelectBanner", new Vector2(400f, 40f));
            var rootRt = UmasTabState.UmasSectionRoot.GetComponent<RectTransform>();
            // Places the banner 60 units above the grid root.
            UISafe.Anchor(page.transform, "UmasSelectBanner", rootRt.anchoredPosition + new Vector2(0f, 60f));
        }

        // Shows the arrow on the page, making it the first time.
        static void ShowArrow(MenuPageCosmetics page, string name, string glyph, int step, Vector2 offset)
        {
            // Arrows persist on the page between tab openings; only a missing arrow is created, so
            // its click listener is added once.
            var arrow = page.transform.Find(name);
            if (arrow == null)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(page.transform, false);
                go.GetComponent<RectTransform>().sizeDelta = new Vector2(40f, 40f);
                go.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f, 0.8f);
                // The step value is captured, giving −1 for the left arrow and +1 for the right.
                go.AddComponent<Button>().onClick.AddListener(() => StepOutfit(step));
                var text = new GameObject("Text", typeof(RectTransform));
                text.transform.SetParent(go.transform, false);
                var tmp = text.AddComponent<TextMeshProUGUI>();
                tmp.text = glyph;
                tmp.alignment = TextAlignmentOptions.Center;
                arrow = go.transform;
            }
            var rootRt = UmasTabState.UmasSectionRoot.GetComponent<RectTransform>();
            UISafe.Anchor(page.transform, name, rootRt.anchoredPosition + offset);
            arrow.gameObject.SetActive(true);
        }

        // A tile's click: the local player wears its slot.
        static void OnTileClicked(int slot)
        {
            ModdedModelPlayerAvatar.LocalModelID = slot;
            ModdedModelPlayerAvatar.LocalPlayerAvatarSetModel();
            // Every tile updates its border, so the earlier choice loses its highlight.
            RefreshBorders();
            UISafe.ForceRefreshMenuVisual();
        }

        // The None tile's click: the vanilla avatar comes back.
        static void OnNoneClicked()
        {
            ModdedModelPlayerAvatar.LocalModelID = -1;
            ModdedModelPlayerAvatar.LocalPlayerAvatarSetModel();
            var mod = PlayerAvatar.instance != null
                ? PlayerAvatar.instance.GetComponent<ModdedModelPlayerAvatar>() : null;
            if (mod != null)
                mod.ClearMenuModel();
            RefreshBorders();
        }

        // Steps the chosen slot's outfit back or forward (round), then dresses the player.
        static void StepOutfit(int step)
        {
            int slot = ModdedModelPlayerAvatar.LocalModelID;
            if (slot < 0 || slot >= CustomModelSwapMod.ModelOutfitGroups.Count)
                return;
            var group = CustomModelSwapMod.ModelOutfitGroups[slot];
            // An index not found in the group falls back to the base model at position 0.
            int at = Mathf.Max(0, group.IndexOf(CustomModelSwapMod.SlotToFlatIndex(slot)));
            // Wraps in both directions: with 3 outfits at position 0 and step −1, ((0 − 1) % 3 +
            // 3) % 3 = 2, the last outfit.
            at = ((at + step) % group.Count + group.Count) % group.Count;
            // This only changes which outfit the slot shows; OnTileClicked below then puts it on
            // the player.
            CustomModelSwapMod.ColorToModel[slot] = group[at];

            if (UmasTabState.UmasSectionRoot != null)
            {
                foreach (var thumb in UmasTabState.UmasSectionRoot.GetComponentsInChildren<UmaThumbnailButton>(true))
                {
                    // Only the stepped slot's tile needs its picture changed, since other slots
                    // keep their outfit.
                    if (thumb.slotIndex == slot)
                        thumb.RefreshThumbnail();
                }
            }
            OnTileClicked(slot);
        }

        static void RefreshBorders()
        {
            if (UmasTabState.UmasSectionRoot == null)
                return;
            foreach (var thumb in UmasTabState.UmasSectionRoot.GetComponentsInChildren<UmaThumbnailButton>(true))
                thumb.RefreshBorder();
            foreach (var none in UmasTabState.UmasSectionRoot.GetComponentsInChildren<UmaNoneButton>(true))
                none.RefreshBorder();
        }

        /// <summary>
        /// The name of the model that the slot shows now; empty for a negative or unknown slot.
        /// </summary>
        internal static string GetModelDisplayName(int slot)
        {
            if (slot < 0)
                return "";
            int flat = CustomModelSwapMod.SlotToFlatIndex(slot);
            // SlotToFlatIndex returns −1 for a slot past the last group, so out-of-range slots end
            // here too.
            if (flat < 0 || flat >= CustomModelSwapMod.ModelNames.Count)
                return "";
            return CustomModelSwapMod.ModelNames[flat] ?? "";
        }
    }
}
