// Stand-in for UnityEngine.UI (Unity UI), written from this plugin's calls.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// Unlike Unity's Image, this one is not an ILayoutElement, so LayoutUtility gets no preferred
    /// size from its sprite.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { }

        private Sprite m_OverrideSprite;
        private float m_FillAmount = 1f;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => m_OverrideSprite ? m_OverrideSprite : sprite; set => m_OverrideSprite = value; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Math.Clamp(value, 0f, 1f); }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }
        public Mode mode;
    }

    public struct SpriteState { }

    public class AnimationTriggers { }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1 }

        public virtual bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public SpriteState spriteState { get; set; }
        public AnimationTriggers animationTriggers { get; set; } = new AnimationTriggers();
        /// <summary>
        /// Does nothing here. In Unity, Select makes this the EventSystem's currently selected
        /// object.
        /// </summary>
        public virtual void Select() { }
    }

    /// <summary>
    /// Nothing here handles pointer or submit events, so onClick fires only when it is invoked in
    /// code, never from a click as in Unity.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop = 2 }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped = 2 }
        public enum ScrollbarVisibility { AutoHide = 1 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour { }

    public class GraphicRaycaster : UIBehaviour { }

    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }
}
