// Stand-in for UnityEngine.UI layout (Unity UI), written from this plugin's calls.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }

    /// <summary>
    /// This LayoutGroup does not implement ILayoutElement and never arranges its children, unlike
    /// Unity's, so a group reports no sizes to LayoutUtility and child RectTransforms are never
    /// moved or resized.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { FixedColumnCount = 1 }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
        public virtual int layoutPriority { get; set; } = 1;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    /// <summary>
    /// Only stores the fit modes: unlike Unity's ContentSizeFitter, it never resizes its
    /// RectTransform to the preferred size.
    /// </summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty body here. In Unity this recomputes the layout of the root and its children at
        /// once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public static class LayoutUtility
    {
        public static float GetMinWidth(RectTransform rect) => Get(rect, e => e.minWidth);
        public static float GetPreferredWidth(RectTransform rect) => Math.Max(GetMinWidth(rect), Get(rect, e => e.preferredWidth));
        public static float GetFlexibleWidth(RectTransform rect) => Get(rect, e => e.flexibleWidth);
        public static float GetMinHeight(RectTransform rect) => Get(rect, e => e.minHeight);
        public static float GetPreferredHeight(RectTransform rect) => Math.Max(GetMinHeight(rect), Get(rect, e => e.preferredHeight));
        public static float GetFlexibleHeight(RectTransform rect) => Get(rect, e => e.flexibleHeight);

        // The highest-priority enabled ILayoutElement on the object with a value >= 0 wins; the largest value among equals.
        private static float Get(RectTransform rect, Func<ILayoutElement, float> read)
        {
            if (!rect) return 0f;
            float result = 0f;
            int priority = int.MinValue;
            foreach (var component in rect.GetComponents<Component>())
            {
                if (!(component is ILayoutElement element)) continue;
                if (component is Behaviour behaviour && !behaviour.enabled) continue;
                if (element is LayoutElement le && le.ignoreLayout) continue;
                float value = read(element);
                if (value < 0f) continue;
                if (element.layoutPriority > priority) { priority = element.layoutPriority; result = value; }
                else if (element.layoutPriority == priority && value > result) result = value;
            }
            return result;
        }
    }
}
