/*
 * Stand-in for Unity's UI: the graphic base, the UI.Text component (its text lives in m_Text) and
 * the vertex helper that OnPopulateMesh fills when the mesh is rebuilt. Members the plugin patches
 * are virtual or not inlined.
 */
using System.Runtime.CompilerServices;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender }

    public class VertexHelper
    {
        public int lineCount;
        public void Clear() { lineCount = 0; }
    }

    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        // the canvas rebuilds the mesh of a graphic whose vertices are dirty
        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.PreRender) OnPopulateMesh(new VertexHelper());
        }

        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }

    public class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        protected string m_Text = "";
        Font m_Font;
        int m_FontSize = 14;

        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public Font font { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_Font; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_Font = value; } }
        public int fontSize { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_FontSize; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_FontSize = value; } }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public TextAnchor alignment { get; set; }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings { font = font, fontSize = fontSize, generationExtents = extents,
                horizontalOverflow = horizontalOverflow, resizeTextForBestFit = resizeTextForBestFit };
        }

        // lays the text out at the node's width; the line count stands for the mesh
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            var gen = new TextGenerator();
            gen.Populate(m_Text, GetGenerationSettings(rectTransform != null ? rectTransform.rect.size : new Vector2(0, 0)));
            toFill.Clear();
            toFill.lineCount = gen.lines.Count;
        }
    }
}
