/*
 * Harmony patches that adapt the game's menus to a custom-model feature. Several patches skip or
 * replace menu methods when the objects they touch are destroyed or missing. Others route cosmetic
 * category clicks to or away from the Umas tab, hide the crown of a player wearing a custom model,
 * and relabel the Escape page's Customize button while adding a model name header with an optional
 * growth-rate strip. The thumbnail and None tiles draw borders from
 * ModdedModelPlayerAvatar.LocalModelID and from a hover flag that the OnHovering and ButtonNormal
 * patches set and clear. UmasTabState is shared by the tab click and confirm patches, which reset
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace UmamusumeSemiBots
{
    /// <summary>
    /// Lets ButtonNormal run only while the button's private buttonText label is still alive;
    /// otherwise the original method is skipped.
    /// </summary>
    [HarmonyPatch(typeof(MenuButton), "ButtonNormal")]
    class MenuButtonNormalPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(MenuButton __instance)
        {
            // Traverse reads the non-public buttonText field by name, because MenuButton does not
            // expose it.
            var textField = HarmonyLib.Traverse.Create(__instance).Field<TMPro.TextMeshProUGUI>("buttonText");
            var buttonText = textField.Value;

            // Unity's overloaded == reports a destroyed component as null, so a label destroyed
            // along with its panel is caught here.
            bool componentDestroyed = buttonText == null || buttonText.transform == null;

            // A false return from a Harmony prefix skips the original ButtonNormal, but Harmony
            // still runs postfixes such as the hover-clear patch below.
            if (componentDestroyed)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Runs after ButtonNormal and clears the hover flag on our thumbnail
    /// button, so its border is reset whenever the button is deselected.
    /// </summary>
    [HarmonyPatch(typeof(MenuButton), "ButtonNormal")]
    class MenuButtonNormalHoverClearPatch
    {
        [HarmonyPostfix]
        public static void Postfix(MenuButton __instance)
        {
            var thumb = __instance?.GetComponent<UmaThumbnailButton>();
            // Only buttons that carry an UmaThumbnailButton are affected. Clearing the flag makes
            // RefreshBorder hide the border unless this tile is the current model.
            if (thumb != null)
                thumb.SetHovered(false);
        }
    }

    /// <summary>
    /// Replaces MenuButton.OnHovering for our thumbnails (which draw their own
    /// hover border) and for the None button; every other MenuButton keeps
    /// the native behaviour.
    /// </summary>
    [HarmonyPatch(typeof(MenuButton), "OnHovering")]
    class MenuButtonOnHoveringPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(MenuButton __instance)
        {
            // A null instance skips the native method instead of running it.
            if (__instance == null) return false;
            var thumb = __instance.GetComponent<UmaThumbnailButton>();
            // Thumbnails colour their own border through SetHovered, so the native hover handling
            // is skipped for them.
            if (thumb != null)
            {
                thumb.SetHovered(true);
                return false;
            }
            // The None tile also skips native hover handling; its border depends only on
            // LocalModelID, never on hover.
            if (__instance.GetComponent<UmaNoneButton>() != null)
                return false;
            return true; // any other MenuButton keeps its native behaviour
        }
    }

    /// <summary>
    /// Skips the vanilla UpdateColorButton entirely.
    /// </summary>
    [HarmonyPatch(typeof(MenuElementCosmeticSection), "UpdateColorButton")]
    class MenuElementCosmeticSectionColorButtonPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(MenuElementCosmeticSection __instance)
        {
            // This menu is unconditionally disabled
            return false;
        }
    }

    /// <summary>
    /// Lets the cosmetic section's Start run only when its private menuPageCosmetics reference is
    /// set.
    /// </summary>
    [HarmonyPatch(typeof(MenuElementCosmeticSection), "Start")]
    class MenuElementCosmeticSectionStartPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(MenuElementCosmeticSection __instance)
        {
            var page = HarmonyLib.Traverse.Create(__instance).Field("menuPageCosmetics").GetValue<MenuPageCosmetics>();
            return page != null;
        }
    }

    /// <summary>
    /// Postfix on PlayerCrown.Update — hides the crown mesh when its owner
    /// has a custom model equipped. The owner is resolved by
    /// CustomModelSwapMod.ResolveOwner, falling back to the session's
    /// crowned player.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCrown), "Update")]
    class PlayerCrownPatch
    {
        [HarmonyPostfix]
        public static void Postfix(PlayerCrown __instance)
        {
            // ResolveOwner may return null, in which case the ??= on the next line falls back to
            // the crowned player.
            PlayerAvatar owner = CustomModelSwapMod.ResolveOwner(__instance);
            // ??= assigns only when owner is null; with no SessionManager instance the ?. yields
            // null, so owner can stay null.
            owner ??= SessionManager.instance?.CrownedPlayerGet();

            // HasUmaModel is called even when owner is still null.
            if (CustomModelSwapMod.HasUmaModel(owner))
                __instance.crownMesh.GetComponent<MeshRenderer>().enabled = false;
        }
    }

    /// <summary>
    /// Replaces SemiFunc.MenuSelectionBoxTargetSet with a version that guards
    /// every dereference that may hit a destroyed or missing object, and skips
    /// targets that are not selectable menu elements.
    /// </summary>
    [HarmonyPatch(typeof(SemiFunc), "MenuSelectionBoxTargetSet")]
    class MenuSelectionBoxTargetSetPatch
    {
        /// <summary>
        /// Every path returns false, including the exception path, so the native
        /// MenuSelectionBoxTargetSet never runs while this patch is active.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(MenuPage parentPage, RectTransform rectTransform,
            Vector2 customOffset, Vector2 customScale)
        {
            try
            {
                if (parentPage == null
                    || rectTransform == null
                    || rectTransform.gameObject == null)
                  return false; // just destroyed

                // Only objects carrying a MenuSelectableElement get a selection box; any other
                // target is ignored.
                var element = rectTransform.GetComponent<MenuSelectableElement>();
                if (element == null)
                    return false;

                // Reimplementation of the native MenuSelectionBoxTargetSet with
                // every potentially-destroyed dereference guarded.
                var elementTrav = HarmonyLib.Traverse.Create(element);
                // The page's own selectionBox is the default; an element inside a scroll container
                // uses that container's box instead.
                MenuSelectionBox box = HarmonyLib.Traverse.Create(parentPage)
                    .Field("selectionBox").GetValue<MenuSelectionBox>();
                bool isInScrollBox = elementTrav.Field("isInScrollBox").GetValue<bool>();
                MenuScrollBox scrollBox = elementTrav.Field("menuScrollBox").GetValue<MenuScrollBox>();
                MenuElementCosmeticCategoryScroll catScroll = elementTrav.Field("categoryScroll").GetValue<MenuElementCosmeticCategoryScroll>();

                // isCat is passed on to MenuSelectionBoxSetTarget and is true for any element in a
                // scroll box, whether its container is a MenuScrollBox or a category scroll.
                bool isCat = false;
                if (isInScrollBox)
                {
                    isCat = true;
                    // When both are set, a MenuScrollBox takes precedence over a category scroll.
                    if (scrollBox != null)
                    {
                        box = HarmonyLib.Traverse.Create(scrollBox)
                            .Field("menuSelectionBox").GetValue<MenuSelectionBox>();
                    }
                    else if (catScroll != null)
                    {
                        box = HarmonyLib.Traverse.Create(catScroll)
                            .Field("menuSelectionBox").GetValue<MenuSelectionBox>();
                    }
                    else
                        return false; // isInScrollBox set but no container resolved
                }

                if (box == null)
                    return false;

                var boxRect = HarmonyLib.Traverse.Create(box)
                    .Field("rectTransform").GetValue<RectTransform>();
                if (boxRect == null)
                    return false;

                // Corners are converted into the box's parent space, because the box is placed
                // relative to its parent. The page's RectTransform is used when that parent is not
                // a RectTransform.
                var boxParentRect = boxRect.parent as RectTransform;
                if (boxParentRect == null)
                    boxParentRect = parentPage.GetComponent<RectTransform>();
                if (boxParentRect == null)
                    return false;

                Vector3[] corners = new Vector3[4];
                // GetWorldCorners fills the array as bottom-left, top-left, top-right,
                // bottom-right, so indices 0 and 2 are opposite corners.
                rectTransform.GetWorldCorners(corners);
                for (int j = 0; j < 4; j++)
                {
                    corners[j] = boxParentRect.InverseTransformPoint(corners[j]);
                }
                // Example: corners at (-50,-20) and (50,20) in parent space give a centre of (0,0)
                // and a size of (100,40). customOffset then shifts the centre, and customScale is
                // passed through unchanged.
                float left = corners[0].x;
                float right = corners[2].x;
                float bottom = corners[0].y;
                float top = corners[2].y;
                Vector3 center = new Vector3((left + right) * 0.5f, (bottom + top) * 0.5f, 0f);
                Vector3 sizeDelta = new Vector3(right - left, top - bottom, 0f);
                center += (Vector3)customOffset;
                // The element's own parentPage wins over the parentPage argument; the argument is
                // used only when the field is null.
                MenuPage parentPageComp = elementTrav.Field("parentPage").GetValue<MenuPage>();
                if (parentPageComp == null)
                    parentPageComp = parentPage;

                // GetComponentInParent searches this object and then its ancestors; a null result
                // is passed through as is.
                var boxColor = rectTransform.GetComponentInParent<MenuSelectionBoxColor>();
                box.MenuSelectionBoxSetTarget(
                    center, sizeDelta, parentPageComp, isCat,
                    scrollBox, catScroll, customScale, boxColor);
                return false;
            }
            catch (Exception ex)
            {
                // Any exception is logged as a warning and the native method is still skipped.
                Debug.LogWarning("[UmaSemiBots] Safe MenuSelectionBoxTargetSet failed:\n" + ex);
                return false;
            }
        }
    }
    /// <summary>
    /// Intercepts cosmetic category button clicks: the Umas tab button opens
    /// the Umas tab, and any other category click while the Umas tab is active
    /// closes it and restores the normal cosmetics view.
    /// </summary>
    [HarmonyPatch(typeof(MenuElementButtonCosmeticCategory), "ClickCategory")]
    class CosmeticCategoryClickPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(MenuElementButtonCosmeticCategory __instance)
        {
            // The Umas tab button is recognised only by its GameObject name, so the name must be
            // exactly "Umas Tab Button". The stock ClickCategory never runs for it.
            if (__instance.gameObject.name == "Umas Tab Button")
            {
                var page = __instance.GetComponentInParent<MenuPageCosmetics>();
                if (page != null)
                    MenuPageCosmeticsPatch.OnUmasTabClicked(page);
                return false;
            }

            // Only intercept when Umas tab is active - otherwise let every other
            // category button work exactly as stock
            if (!UmasTabState.IsUmasTabActive)
                return true;

            // Reset Umas tab state, so we know we're no longer on it
            UmasTabState.IsUmasTabActive = false;

            var cosmeticsPage = __instance.GetComponentInParent<MenuPageCosmetics>();
            if (cosmeticsPage != null)
            {
                // Restore the page to its normal tab and the first category
                cosmeticsPage.selectedTab = MenuPageCosmetics.CosmeticPageTab.Normal;
                // The first non-null entry of CosmeticCategoryAssets becomes the selected
                // category. If there is none, FirstOrDefault yields null and null is written.
                var hatsCategory = MetaManager.instance.CosmeticCategoryAssets
                    .FirstOrDefault(c => c != null);
                // selectedCategory is written through reflection with public and non-public flags;
                // the ?. skips the write if no such field exists.
                typeof(MenuPageCosmetics).GetField("selectedCategory",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.SetValue(cosmeticsPage, hatsCategory);

                // The outfit arrows are hidden, not destroyed
                var leftArrow = cosmeticsPage.transform.Find("UmaOutfitArrow_Left");
                var rightArrow = cosmeticsPage.transform.Find("UmaOutfitArrow_Right");
                // The ?. on the Find results skips arrows that are not present under the page.
                leftArrow?.gameObject.SetActive(false);
                rightArrow?.gameObject.SetActive(false);
            }

            // The panel is torn down before returning true, so the stock ClickCategory then runs
            // against a page without the Umas panel.
            SafeDestroyUmasSectionRoot();
            return true;
        }

        /// <summary>
        /// Removes the current Umas panel's buttons from MenuManager before
        /// destroying the panel, so no stale entries remain.
        /// </summary>
        static void SafeDestroyUmasSectionRoot()
        {
            if (UmasTabState.UmasSectionRoot == null)
                return;

            // Without a MenuManager the button list is left untouched, but the banner and panel
            // are still destroyed.
            if (MenuManager.instance != null)
            {
                // Clear MenuManager's hover/selection references first so the
                // destroyed panel's buttons are no longer referenced.
                var mm = MenuManager.instance;
                HarmonyLib.Traverse.Create(mm).Field("currentHoverButton").SetValue(null);
                HarmonyLib.Traverse.Create(mm).Field("currentSelectedButton").SetValue(null);

                // allMenuButtons is the manager's live list, and RemoveAll edits it in place. It
                // drops entries that are null or destroyed and every button under the panel,
                // including inactive ones because of the true argument.
                var allButtons = HarmonyLib.Traverse.Create(mm)
                    .Field<System.Collections.Generic.List<MenuButton>>("allMenuButtons").Value;
                if (allButtons != null)
                {
                    // A HashSet makes each membership test in RemoveAll constant-time.
                    var umasButtons = new System.Collections.Generic.HashSet<MenuButton>(
                        UmasTabState.UmasSectionRoot.GetComponentsInChildren<MenuButton>(true));
                    allButtons.RemoveAll(mb => mb == null || umasButtons.Contains(mb));
                }
            }

            // Remove the select banner from the page the panel was built for.
            if (UmasTabState.LastBuiltFor != null)
            {
                // The banner is looked up on the page recorded in LastBuiltFor, which may differ
                // from the page clicked now.
                var srcBanner = UmasTabState.LastBuiltFor.transform.Find("UmasSelectBanner");
                if (srcBanner != null)
                    UnityEngine.Object.Destroy(srcBanner.gameObject);
            }

            // Object.Destroy is deferred until after the current frame's update, so the field is
            // nulled at once to mark the panel as gone for later checks.
            UnityEngine.Object.Destroy(UmasTabState.UmasSectionRoot);
            UmasTabState.UmasSectionRoot = null;
        }
    }

    /// <summary>Clears the Umas tab state when leaving the cosmetics menu.</summary>
    [HarmonyPatch(typeof(MenuPageCosmetics), "ConfirmButton")]
    class MenuPageCosmeticsConfirmPatch
    {
        /// <summary>
        /// Only references are cleared here; this prefix destroys no objects, and ConfirmButton
        /// itself still runs.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix()
        {
            // Tracker resets
            UmasTabState.IsUmasTabActive = false;
            UmasTabState.UmasSectionRoot = null;
            UmasTabState.UmasTabButton = null;
            UmasTabState.LastBuiltFor = null;
        }
    }

    /// <summary>
    /// Thumbnail tile for one model slot. It shows a sprite from CustomModelSwapMod.Thumbnails and
    /// a border that is blue when slotIndex equals LocalModelID and lighter and translucent while
    /// hovered.
    /// </summary>
    class UmaThumbnailButton : MonoBehaviour
    {
        /// <summary>
        /// slotIndex is compared with LocalModelID in RefreshBorder and, through ColorToModel,
        /// picks the thumbnail texture.
        /// </summary>
        internal int slotIndex;
        internal UnityEngine.UI.Image borderImage;
        internal MenuPageCosmetics pageRef;

        UnityEngine.UI.Image _img;
        /// <summary>
        /// Sprite created and owned by this tile; it is replaced on each RefreshThumbnail and
        /// destroyed with the tile.
        /// </summary>
        Sprite _thumbnailSprite;
        static readonly Color HoverBorderColor = new Color(0.3f, 0.6f, 1f, 0.6f);
        static readonly Color SelectedBorderColor = new Color(0.0157f, 0.2863f, 0.7451f, 1f);

        void Awake()
        {
            _img = GetComponent<UnityEngine.UI.Image>();
        }

        /// <summary>
        /// Clearing the flag keeps a tile that was hidden while hovered from returning with a hover
        /// border. RefreshBorder is not called here, so the change shows on the next refresh.
        /// </summary>
        void OnDisable()
        {
            _hovered = false;
        }

        void OnDestroy()
        {
            // Only the sprite is destroyed; the texture it wraps belongs to
            // CustomModelSwapMod.Thumbnails and is kept.
            if (_thumbnailSprite != null) Destroy(_thumbnailSprite);
        }

        internal void SetHovered(bool hovered)
        {
            _hovered = hovered;
            RefreshBorder();
        }

        internal void RefreshThumbnail()
        {
            // ColorToModel remaps a slot to a thumbnail index, and an unmapped slot uses its own
            // number. For example, slot 3 mapped to 7 shows Thumbnails[7], while an unmapped slot
            // 3 shows Thumbnails[3].
            int modelID = CustomModelSwapMod.ColorToModel.TryGetValue(slotIndex, out int mapped)
                ? mapped : slotIndex;
            // An index outside Thumbnails leaves the current sprite untouched.
            if (modelID < 0 || modelID >= CustomModelSwapMod.Thumbnails.Count)
                return;

            // Awake may not have run yet, or may have found no Image, so the lookup is retried
            // here.
            if (_img == null)
                _img = GetComponent<UnityEngine.UI.Image>();
            if (_img == null)
                return;

            var tex = CustomModelSwapMod.Thumbnails[modelID];
            // The texture object is shared, so this filter mode applies to every other user of the
            // same thumbnail.
            tex.filterMode = FilterMode.Bilinear;
            // Sprite.Create builds a new sprite on every call, pivoted at the centre with 100
            // pixels per unit. A 256-pixel texture is therefore 2.56 units wide. The previous
            // one is destroyed, and the last one goes with the tile.
            if (_thumbnailSprite != null) Destroy(_thumbnailSprite);
            _img.sprite = _thumbnailSprite = Sprite.Create(tex,
                new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f);
            // A white tint shows the texture with its own colours.
            _img.color = Color.white;
        }

        /// <summary>
        /// Returns the first slot whose outfit group contains the prefab index, or 0 when none
        /// does, so an unknown prefab maps to slot 0.
        /// </summary>
        static int GetSlotForPrefab(int prefabIndex)
        {
            for (int s = 0; s < CustomModelSwapMod.ModelOutfitGroups.Count; s++)
                if (CustomModelSwapMod.ModelOutfitGroups[s].Contains(prefabIndex)) return s;
            return 0;
        }

        bool _hovered = false;

        /// <summary>
        /// Colours every border line under borderImage, skipping the parent image itself.
        /// </summary>
        void SetBorderLines(Color color)
        {
            // The true argument includes inactive children, so the lines are recoloured even while
            // the border object is hidden.
            var lines = borderImage.GetComponentsInChildren<Image>(true);
            foreach (var child in lines)
            {
                // GetComponentsInChildren also returns the Image on borderImage's own object,
                // which is skipped so only the line children change colour.
                if (child == borderImage)
                {
                    continue;
                }
                child.color = color;
            }
        }

        /// <summary>
        /// Shows the selected border for the current model, the hover border
        /// while hovered, and hides the border otherwise.
        /// </summary>
        internal void RefreshBorder()
        {
            if (borderImage == null)
                return;

            int current = ModdedModelPlayerAvatar.LocalModelID;
            // A negative LocalModelID means no custom model is selected, so no tile shows the
            // selected border in that case.
            bool isCurrentModel = current >= 0 && slotIndex == current;

            // The selected colour takes precedence over hover; a hovered current tile keeps the
            // selected colour.
            if (isCurrentModel)
            {
                SetBorderLines(SelectedBorderColor);
                borderImage.gameObject.SetActive(true);
            }
            else if (_hovered)
            {
                SetBorderLines(HoverBorderColor);
                borderImage.gameObject.SetActive(true);
            }
            else
            {
                borderImage.gameObject.SetActive(false);
            }
        }
    }

    // ---------------------------------------------------------------------
    // "None" reset tile: its border shows while no custom model is selected.
    // ---------------------------------------------------------------------

    class UmaNoneButton : MonoBehaviour
    {
        internal UnityEngine.UI.Image borderImage;

        internal void RefreshBorder()
        {
            if (borderImage == null)
                return;
            // The border shows exactly when LocalModelID is negative, which is the opposite of the
            // condition the thumbnails use for their selected border.
            borderImage.gameObject.SetActive(
                ModdedModelPlayerAvatar.LocalModelID < 0);
        }

    }

    /// <summary>
    /// Forwards pointer clicks on the Umas tab button to
    /// MenuPageCosmeticsPatch.OnUmasTabClicked.
    /// </summary>
    class UmasTabClickForwarder : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Must be set by whoever adds this component; a click while it is null does nothing.
        /// </summary>
        internal MenuPageCosmetics page;
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
        {
            if (page != null)
                MenuPageCosmeticsPatch.OnUmasTabClicked(page);
        }
    }

    /// <summary>Updates the Escape page's Customize button label and Start adds the dedicated model name header.</summary>
    [HarmonyPatch(typeof(MenuPageEsc))]
    class MenuPageEscPatch
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        public static void Start_Postfix(MenuPageEsc __instance)
        {
            // The coroutine runs on the page, so it stops if the page is destroyed or deactivated
            // before finishing.
            __instance.StartCoroutine(ApplyModelNameNextFrame(__instance));
        }

        private static System.Collections.IEnumerator ApplyModelNameNextFrame(MenuPageEsc page)
        {
            // Waits one frame before looking up the stock Header.
            yield return null;

            // The stock Header is the template for the clone; without it nothing is added.
            var stock = page.transform.Find("Header");
            if (stock == null)
                yield break;

            // Replace any model name header left from an earlier run.
            var existing = page.transform.Find("ModelNameHeader");
            if (existing != null)
                UnityEngine.Object.Destroy(existing.gameObject);

            // LocalModelID is read once, so the name and the growth strip describe the same model
            // even if it changes during the frames waited below.
            int liveID = ModdedModelPlayerAvatar.LocalModelID;

            // The clone becomes a child of the page at a fixed local position of (506, 79).
            var header = UnityEngine.Object.Instantiate(stock.gameObject, page.transform);
            header.name = "ModelNameHeader";
            header.transform.localPosition = new Vector3(506, 79, 0);

            // Instantiate copies every component, including the event
            // listeners that would re-set the text behind our back.
            foreach (var lce in header.GetComponentsInChildren<LocalizationChangedEvent>(true))
                UnityEngine.Object.DestroyImmediate(lce);
            // DestroyImmediate removes these components now rather than at frame end, before the
            // text is set below.
            foreach (var lcu in header.GetComponentsInChildren<LocalizeChangedUI>(true))
                UnityEngine.Object.DestroyImmediate(lcu);

            TextMeshProUGUI tmp = header.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp != null)
            {
                // Auto sizing shrinks long names to fit, with 36 as the largest font size allowed.
                tmp.fontSizeMax = 36f;
                tmp.enableAutoSizing = true;
                tmp.text = MenuPageCosmeticsPatch.GetModelDisplayName(liveID);
            }

            // Growth rate strip for the current model, looked up by its model name.
            if (CustomModelSwapMod.GrowthRatesEnabled.Value) {
                // The slot is converted with SlotToFlatIndex before indexing ModelNames. A
                // negative liveID, meaning no custom model, skips the strip.
                int modelID = liveID >= 0 ? CustomModelSwapMod.SlotToFlatIndex(liveID) : -1;
                if (modelID >= 0 && modelID < CustomModelSwapMod.ModelNames.Count)
                {
                    // A null model name becomes an empty key, which is then looked up like any
                    // other name.
                    string modelKey = CustomModelSwapMod.ModelNames[modelID] ?? "";
                    if (UmaGrowthRateData.UmaGrowthRateTable.TryGetValue(modelKey, out var rates))
                    {
                        // The strip holds five icon and label pairs laid out side by side and
                        // centred.
                        var growthGO = new GameObject("EscGrowthRates");
                        growthGO.transform.SetParent(header.transform, false);
                        var growthRT = growthGO.AddComponent<RectTransform>();
                        growthRT.sizeDelta = new Vector2(300, 20);
                        var hLayout = growthGO.AddComponent<HorizontalLayoutGroup>();
                        hLayout.spacing = 2;
                        hLayout.childAlignment = TextAnchor.MiddleCenter;
                        hLayout.childForceExpandWidth = false;
                        hLayout.childForceExpandHeight = false;
                        var fontSource = page.GetComponentInChildren<TextMeshProUGUI>(true);

                        string[] iconNames = { "icon_speed", "icon_stamina", "icon_power", "icon_guts", "icon_wits" };
                        // Values are paired with iconNames by index, so rates.Wit goes with
                        // "icon_wits".
                        int[] values = { rates.Speed, rates.Stamina, rates.Power, rates.Guts, rates.Wit };

                        for (int i = 0; i < iconNames.Length; i++)
                        {
                            var iconObj = new GameObject($"GR_Icon_{i}");
                            iconObj.transform.SetParent(growthGO.transform, false);
                            var iconRT = iconObj.AddComponent<RectTransform>();
                            iconRT.sizeDelta = new Vector2(18, 18);
                            var iconImg = iconObj.AddComponent<Image>();
                            iconImg.color = new Color(0.8f, 0.8f, 0.8f, 1);
                            // Without a matching icon in StatIcons the Image stays an untextured
                            // grey square.
                            if (CustomModelSwapMod.StatIcons.TryGetValue(iconNames[i], out var spr))
                                iconImg.sprite = spr;
                            var iconLE = iconObj.AddComponent<LayoutElement>();
                            iconLE.preferredWidth = 18;
                            iconLE.minWidth = 18;
                            iconLE.preferredHeight = 18;
                            iconLE.minHeight = 18;

                            var labelObj = new GameObject($"GR_Label_{i}");
                            labelObj.transform.SetParent(growthGO.transform, false);
                            var labelRT = labelObj.AddComponent<RectTransform>();
                            labelRT.sizeDelta = new Vector2(36, 18);
                            var label = labelObj.AddComponent<TextMeshProUGUI>();
                            // For example, a Speed rate of 20 is shown as "+20%".
                            label.text = $"+{values[i]}%";
                            label.fontSize = 15;
                            label.color = new Color(0.8f, 0.8f, 0.8f, 1);
                            label.alignment = TextAlignmentOptions.MidlineLeft;
                            // The font is taken from the first TextMeshProUGUI under the page,
                            // including inactive ones; the default font stays if none is found.
                            if (fontSource != null) label.font = fontSource.font;
                            var labelLE = labelObj.AddComponent<LayoutElement>();
                            labelLE.preferredWidth = 30;
                            labelLE.minWidth = 30;
                        }

                        // Let the layout settle for one frame, then position the strip.
                        yield return null;
                        // The strip is placed 30 units below the header's origin, centred
                        // horizontally.
                        growthGO.transform.localPosition = new Vector3(0f, -30f, 0f);
                    }
                }
            }

        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        public static void Update_Postfix(MenuPageEsc __instance)
        {
            // As an Update postfix this runs every frame, so the label, size, colour and hidden
            // highlight are reapplied each frame over any other change.
            var menuButtonText = __instance.transform.Find("Menu Button - Customize/ButtonText").GetComponent<TextMeshProUGUI>();
            menuButtonText.text = "Change Umamusume";

            var menuBtn = __instance.transform.Find("Menu Button - Customize").GetComponent<RectTransform>();
            // Fixed size in the parent's units for the relabelled Customize button.
            menuBtn.sizeDelta = new Vector2(165.38f, 35.83f);

            // Disable the button's highlight.
            var highlight = __instance.transform.Find("Menu Button - Customize/Menu Element Cosmetic Highlight");
            highlight.gameObject.SetActive(false);

            // Gray out the button text.
            menuButtonText.color = new Color(0.5f, 0.5f, 0.5f, 1f);
        }
    }

    /// <summary>
    /// Null-tolerant UI setters: each looks up a child by path and silently
    /// skips it if missing, logging any exception as a warning.
    /// </summary>
    static class UISafe
    {
        /// <summary>
        /// Text and Size act on the first TextMeshProUGUI on the target or its children; Delta and
        /// Anchor need a RectTransform on the target itself.
        /// </summary>
        public static void Text(UnityEngine.Transform root, string path, string text)
        {
            try
            {
                // Transform.Find takes a slash-separated path relative to root and returns null
                // when nothing matches.
                var target = root.Find(path);
                if (target == null) return;
                var tmp = target.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                if (tmp != null) tmp.text = text;
            }
            catch (System.Exception e) { UnityEngine.Debug.LogWarning($"[UmaSemiBots] Text({path}): {e.Message}"); }
        }
        public static void Size(UnityEngine.Transform root, string path, float fontSize)
        {
            try
            {
                var target = root.Find(path);
                if (target == null) return;
                var tmp = target.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                if (tmp != null) tmp.fontSize = fontSize;
            }
            catch (System.Exception e) { UnityEngine.Debug.LogWarning($"[UmaSemiBots] Size({path}): {e.Message}"); }
        }
        public static void Delta(UnityEngine.Transform root, string path, UnityEngine.Vector2 delta)
        {
            try
            {
                var target = root.Find(path);
                if (target == null) return;
                var rt = target.GetComponent<UnityEngine.RectTransform>();
                if (rt != null) rt.sizeDelta = delta;
            }
            catch (System.Exception e) { UnityEngine.Debug.LogWarning($"[UmaSemiBots] Delta({path}): {e.Message}"); }
        }
        public static void Anchor(UnityEngine.Transform root, string path, UnityEngine.Vector2 pos)
        {
            try
            {
                var target = root.Find(path);
                if (target == null) return;
                var rt = target.GetComponent<UnityEngine.RectTransform>();
                if (rt != null) rt.anchoredPosition = pos;
            }
            catch (System.Exception e) { UnityEngine.Debug.LogWarning($"[UmaSemiBots] Anchor({path}): {e.Message}"); }
        }
        /// <summary>
        /// Re-applies the local player's custom model to every menu avatar
        /// visual and makes sure its animator plays SpecialIdle.
        /// </summary>
        public static void ForceRefreshMenuVisual()
        {
            // Nothing happens unless the local avatar has a ModdedModelPlayerAvatar with a
            // non-negative currentModelID.
            var mod = PlayerAvatar.instance?.GetComponent<ModdedModelPlayerAvatar>();


            if (mod == null || mod.currentModelID < 0)
                return;


            // FindObjectsOfType returns only active objects, so inactive menu avatars are not
            // refreshed here.
            foreach (var v in UnityEngine.Object.FindObjectsOfType<PlayerAvatarVisuals>())
            {

                if (!v.isMenuAvatar)
                    continue;

                // Game visuals are skipped above, so the model is applied only to menu avatars.
                mod.ApplyModelToVisual(v);

                if (mod._cachedMenuModelTransform != null)
                {
                    // The fixed offset is set on the parent of the cached model transform, not on
                    // the model itself.
                    mod._cachedMenuModelTransform.parent.localPosition = new Vector3(0.1f, -0.686f, 0.2f);
                    var animator = mod._cachedMenuModelTransform.GetComponent<Animator>();
                    // SpecialIdle is restarted from time 0 only when layer 0 is not already in
                    // that state, so repeated calls do not keep resetting the animation.
                    if (animator != null && !animator.GetCurrentAnimatorStateInfo(0).IsName("SpecialIdle"))
                        animator.Play("SpecialIdle", 0, 0f);

                }

            }

        }
    }

    // Data for a blend shape expression preset.
    [Serializable]
    public class BlendShapeExpression
    {
        /// <summary>
        /// Per-feature 2D offsets, all starting at zero.
        /// </summary>
        public class SmolFaceData
        {
            public Vector2 eyeOffset = Vector2.zero;
            public Vector2 eyebrowOffset = Vector2.zero;
            public Vector2 mouthOffset = Vector2.zero;
            public Vector2 talkingMouthOffset = Vector2.zero;
            public Vector2 blinkOffset = Vector2.zero;
        }
        public string name;
        /// <summary>
        /// Blend shape weights of the preset, keyed by shape name.
        /// </summary>
        public Dictionary<string, float> shapes;
        public string talkingBlendShape;
        public float talkingMaxValue;
        public string blinkBlendShapeLeft;
        public string blinkBlendShapeRight;
        public float blinkClosedValue;
        public SmolFaceData smolFace = new SmolFaceData();
        /// <summary>
        /// Defaults are empty talking and blink shape names and 100 for both talkingMaxValue and
        /// blinkClosedValue. smolFace is not set here, so it keeps its zero offsets from the field
        /// initialiser.
        /// </summary>
        public BlendShapeExpression(
            string name,
            Dictionary<string, float> shapes,
            string talkingBlendShape = "",
            float talkingMaxValue = 100f,
            string blinkBlendShapeLeft = "",
            string blinkBlendShapeRight = "",
            float blinkClosedValue = 100f)
        {
            this.name = name;
            // The dictionary is stored by reference, so later changes made to it by the caller
            // show up in this preset.
            this.shapes = shapes;
            this.talkingBlendShape = talkingBlendShape;
            this.talkingMaxValue = talkingMaxValue;
            this.blinkBlendShapeLeft = blinkBlendShapeLeft;
            this.blinkBlendShapeRight = blinkBlendShapeRight;
            this.blinkClosedValue = blinkClosedValue;
        }
    }

}
