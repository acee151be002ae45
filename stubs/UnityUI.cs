// Stand-in for Unity's UI (UnityEngine.UI, EventSystems) and TextMeshPro, which can't be had
// here. Each piece holds what is set on it; nothing is drawn. The host clicks a button by
// invoking its onClick.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Keywords and values are only stored here, and nothing reads them back or draws them. A Unity
    /// Material hands them to its shader and also offers getters such as IsKeywordEnabled and
    /// GetColor, which this stub lacks.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
    }

    public class Material : Object
    {
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetColor(int id, Color color) => values[id] = color;
        public void SetFloat(int id, float value) => values[id] = value;
    }

    public class Sprite : Object { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }
        private void Awake() => current = this;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : Behaviour { }

    public class RectMask2D : Behaviour { }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public bool horizontal = true, vertical = true;
        public MovementType movementType;
        public float scrollSensitivity;
        public RectTransform viewport, content;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
    }

    public class InputField : Selectable { }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public enum TextAlignmentOptions { TopLeft, Top, Midline, MidlineLeft, MidlineRight, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public static class ShaderUtilities
    {
        public static string Keyword_Underlay = "UNDERLAY_ON";
        /// <summary>
        /// These ids are fixed at 1 to 5 in this stub. TextMeshPro's own ShaderUtilities fills
        /// these fields from Shader.PropertyToID at run time.
        /// </summary>
        public static int ID_UnderlayColor = 1, ID_UnderlayOffsetX = 2, ID_UnderlayOffsetY = 3, ID_UnderlayDilate = 4, ID_UnderlaySoftness = 5;
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        private UnityEngine.Material material;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool richText = true, enableAutoSizing;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public string text = "";

        // Each text has a material instance of its own.
        public UnityEngine.Material fontMaterial
        {
            get => material ?? (material = new UnityEngine.Material());
            set => material = value;
        }

        // Sized from the text: half the font size a character, 1.2 times it a line; tags take no room.
        public UnityEngine.Vector2 GetPreferredValues(string s)
        {
            string[] lines = Regex.Replace(s ?? "", "<[^>]*>", "").Split('\n');
            return new UnityEngine.Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TMP_InputField : UnityEngine.UI.Selectable { }
}
