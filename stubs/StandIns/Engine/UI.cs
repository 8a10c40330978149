// Stand-in for the Unity engine's UI (UnityEngine.UI, EventSystems, Events), its rendering enum and
// TextMeshPro: the components keep their values; nothing is laid out or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();

        // Listeners added or removed during Invoke take effect from the next Invoke.
        public void Invoke()
        {
            foreach (var call in _listeners.ToArray())
                call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Nothing assigns this, so it is always null here. In Unity it returns the active
        /// EventSystem.
        /// </summary>
        public static EventSystem current { get; }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    // Clicking an active, enabled and interactable button invokes onClick.
    public class Button : MonoBehaviour, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        // Instantiate gives the clone a fresh event without the listeners added at run time.
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public bool interactable = true;

        /// <summary>
        /// The event data is never read here. A Unity button also ignores any click that is not
        /// made with the left pointer button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable)
                onClick.Invoke();
        }
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth = -1f;
        public float minHeight = -1f;
        public float preferredWidth = -1f;
        public float preferredHeight = -1f;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight,
        Left, Center, Right,
        BottomLeft, Bottom, BottomRight,
        MidlineLeft, Midline, MidlineRight
    }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public float fontSize = 36f;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
