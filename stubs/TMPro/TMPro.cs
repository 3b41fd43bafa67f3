// Stand-in for TextMeshPro (TMPro), written from this plugin's calls.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    /// <summary>
    /// Members here take plain values 0 to 4, unlike TextMeshPro, where each member combines a
    /// horizontal and a vertical alignment flag, so cast values differ.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, MidlineLeft }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = string.Empty;
        public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }
        public virtual TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public float characterSpacing { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        /// <summary>
        /// Only SingleLine exists here; TextMeshPro's LineType also has MultiLineSubmit and
        /// MultiLineNewline.
        /// </summary>
        public enum LineType { SingleLine }
        public class OnChangeEvent : UnityEvent<string> { }

        private string m_Text = string.Empty;
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool notify)
        {
            value ??= string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (lineType == LineType.SingleLine) value = value.Replace("\n", string.Empty).Replace("\r", string.Empty);
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent) textComponent.text = value;
            if (notify) onValueChanged?.Invoke(value);
        }
    }
}
