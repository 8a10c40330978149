// Stand-in for the host game's menu types: plain members that the plug-in calls; fields that it reads
// by name through reflection or Traverse keep those names and types. No layout or input of their own:
// the stand-in game program hovers and clicks, and the engine calls Start and Update.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MenuPage : MonoBehaviour
{
    public MenuSelectionBox selectionBox;
}

public class MenuPageEsc : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
    }
}

public class MenuPageCosmetics : MonoBehaviour
{
    public enum CosmeticPageTab
    {
        Normal,
        Color
    }

    public CosmeticPageTab selectedTab;
    public CosmeticCategoryAsset selectedCategory;

    // Opens on the normal tab and the first category.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        selectedTab = CosmeticPageTab.Normal;
        if (selectedCategory == null && MetaManager.instance != null)
            selectedCategory = MetaManager.instance.CosmeticCategoryAssets.FirstOrDefault();
    }

    // Confirms the choice and closes the page.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfirmButton()
    {
        Debug.Log("[HostGame] Cosmetics confirmed");
        Destroy(gameObject);
    }
}

public class MenuButton : MonoBehaviour
{
    public TextMeshProUGUI buttonText;
    public bool hovering;
    static readonly Color NormalColor = Color.white;
    static readonly Color HoverColor = new Color(1f, 0.8f, 0.2f, 1f);

    void Awake()
    {
        if (MenuManager.instance != null)
            MenuManager.instance.allMenuButtons.Add(this);
    }

    // Back to the normal look when the pointer leaves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonNormal()
    {
        hovering = false;
        if (buttonText != null)
            buttonText.color = NormalColor;
    }

    // The hover look while the pointer is on the button.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHovering()
    {
        hovering = true;
        if (buttonText != null)
            buttonText.color = HoverColor;
    }
}

public class MenuSelectableElement : MonoBehaviour
{
    public bool isInScrollBox;
    public MenuScrollBox menuScrollBox;
    public MenuElementCosmeticCategoryScroll categoryScroll;
    public MenuPage parentPage;
}

public class MenuScrollBox : MonoBehaviour
{
    public MenuSelectionBox menuSelectionBox;
}

public class MenuElementCosmeticCategoryScroll : MonoBehaviour
{
    public MenuSelectionBox menuSelectionBox;
}

// The box drawn around the hovered element; it keeps the last target it was given.
public class MenuSelectionBox : MonoBehaviour
{
    public RectTransform rectTransform;
    public Vector3 targetPosition;
    public Vector3 targetSize;
    public MenuPage targetPage;
    public bool targetInScroll;
    public MenuScrollBox targetScrollBox;
    public MenuElementCosmeticCategoryScroll targetCategoryScroll;
    public Vector2 targetScale;
    public MenuSelectionBoxColor targetColor;
    public int targetSetCount;

    void Awake()
    {
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MenuSelectionBoxSetTarget(Vector3 position, Vector3 size, MenuPage parentPage, bool isInScroll,
        MenuScrollBox scrollBox, MenuElementCosmeticCategoryScroll categoryScroll, Vector2 customScale,
        MenuSelectionBoxColor color)
    {
        targetPosition = position;
        targetSize = size;
        targetPage = parentPage;
        targetInScroll = isInScroll;
        targetScrollBox = scrollBox;
        targetCategoryScroll = categoryScroll;
        targetScale = customScale;
        targetColor = color;
        targetSetCount++;
    }
}

public class MenuSelectionBoxColor : MonoBehaviour
{
}

// The list of cosmetic buttons of the chosen category, with its colour button.
public class MenuElementCosmeticSection : MonoBehaviour
{
    // Set by the page that owns the section; a copy does not carry it.
    [System.NonSerialized] public MenuPageCosmetics menuPageCosmetics;
    public GameObject colorButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        Debug.Log("[HostGame] Cosmetic section started on " + menuPageCosmetics.name);
        UpdateColorButton();
    }

    // Shows the colour button.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateColorButton()
    {
        if (colorButton != null)
            colorButton.SetActive(true);
    }
}

public class MenuElementButtonCosmeticCategory : MonoBehaviour
{
    public CosmeticCategoryAsset category;

    // Shows this category's cosmetics in the section, on the normal tab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClickCategory()
    {
        var page = GetComponentInParent<MenuPageCosmetics>();
        if (page == null)
            return;
        page.selectedTab = MenuPageCosmetics.CosmeticPageTab.Normal;
        page.selectedCategory = category;
        foreach (var section in page.GetComponentsInChildren<MenuElementCosmeticSection>(true))
        {
            section.gameObject.SetActive(true);
            section.UpdateColorButton();
        }
        Debug.Log("[HostGame] Category " + (category != null ? category.name : "none"));
    }
}

public class LocalizationChangedEvent : MonoBehaviour
{
}

// Keeps its text in the current language: it writes its text every frame.
public class LocalizeChangedUI : MonoBehaviour
{
    public string localizedText;

    void Update()
    {
        var tmp = GetComponent<TextMeshProUGUI>();
        if (tmp != null && !string.IsNullOrEmpty(localizedText))
            tmp.text = localizedText;
    }
}

public static class SemiFunc
{
    // Moves the page's selection box onto the element.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuSelectionBoxTargetSet(MenuPage parentPage, RectTransform rectTransform,
        Vector2 customOffset, Vector2 customScale)
    {
        var box = parentPage.selectionBox;
        var size = rectTransform.sizeDelta;
        box.MenuSelectionBoxSetTarget(rectTransform.position + new Vector3(customOffset.x, customOffset.y, 0f),
            new Vector3(size.x, size.y, 0f), parentPage, false, null, null, customScale, null);
    }
}
