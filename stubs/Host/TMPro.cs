/*
 * Stand-in for TextMesh Pro: the text component with its right-to-left flag, spacing, wrapping,
 * auto-size and style, and font assets with their fallback tables. Members the plugin patches are
 * virtual, as in TextMesh Pro.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Font sourceFontFile;
        public List<TMP_FontAsset> fallbackFontAssetTable;

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) throw new ArgumentNullException("font");
            return new TMP_FontAsset { name = font.name + " SDF", sourceFontFile = font };
        }
    }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        protected string m_text = "";

        public virtual string text { get { return m_text; } set { m_text = value ?? ""; } }
        public virtual void SetText(string sourceText) { SetText(sourceText, true); }
        public virtual void SetText(string sourceText, bool syncTextInputBox) { m_text = sourceText ?? ""; }

        public bool isRightToLeftText { get; set; }
        public float characterSpacing { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public FontStyles fontStyle { get; set; }
        public TMP_FontAsset font { get; set; }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
