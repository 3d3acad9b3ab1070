// Stand-in for UnityEngine.UI.Text, UnityEngine.Font and the text enums: the text and its settings; headless
// there are no glyphs, so a text with content builds its box.
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Font : Object
    {
        internal string[] m_FontNames;
        internal int m_Size;

        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size)
            => new Font { name = fontNames.Length > 0 ? fontNames[0] : "", m_FontNames = fontNames, m_Size = size };
    }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        string m_Text = "";

        public string text { get => m_Text; set => Set(ref m_Text, value ?? ""); }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Font, size, alignment and overflow are never read, so the box is the whole rect; in
            // Unity they place and clip the glyphs.
            if (m_Text.Length > 0) base.OnPopulateMesh(vh);
            else vh.Clear();
        }
    }
}
