// Stand-in for UnityEngine's Font, CharacterInfo and TextMesh (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1
    }

    public struct CharacterInfo
    {
        public int advance { get; set; }
        public int glyphHeight { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public Vector2 uvBottomLeft { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
    }

    // No font files: glyphs are a fixed-pitch grid (advance 0.6 em, one em high) laid out 16 x 16 by character code
    // in the font texture, so every glyph is known without being requested first.
    public sealed class Font : Object
    {
        [field: SerializeField] public Material material { get; set; }

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            info = new CharacterInfo();
            int advance = Mathf.RoundToInt(0.6f * size);
            float cell = 1f / 16f;
            float u = (ch % 16) * cell;
            float v = 1f - ((ch / 16) % 16 + 1) * cell;
            info.advance = advance;
            info.glyphHeight = size;
            info.minX = 0;
            info.maxX = advance;
            info.minY = 0;
            info.maxY = size;
            info.uvBottomLeft = new Vector2(u, v);
            info.uvBottomRight = new Vector2(u + cell, v);
            info.uvTopLeft = new Vector2(u, v + cell);
            info.uvTopRight = new Vector2(u + cell, v + cell);
            return true;
        }
    }

    public sealed class TextMesh : Component
    {
        [field: SerializeField] public string text { get; set; } = "";
        [field: SerializeField] public Font font { get; set; }
        [field: SerializeField] public int fontSize { get; set; }
        [field: SerializeField] public FontStyle fontStyle { get; set; }
        [field: SerializeField] public float characterSize { get; set; } = 1f;
        [field: SerializeField] public TextAlignment alignment { get; set; }
        [field: SerializeField] public Color color { get; set; } = Color.white;
    }
}
