// Stand-in for Unity's GUIStyle, GUIStyleState and GUISkin (UnityEngine): plain holders of the style settings; nothing is drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Keeps only part of Unity's style settings as plain fields. Unity's GUIStyle also has font,
    /// margin, border, overflow and the active and on-state variants, none of which exist here.
    /// </summary>
    [Serializable]
    public sealed class GUIStyleState
    {
        [SerializeField] Color _textColor = Color.black;
        [SerializeField] Texture2D _background;

        public Color textColor { get => _textColor; set => _textColor = value; }
        public Texture2D background { get => _background; set => _background = value; }

        internal GUIStyleState Copy() => new GUIStyleState { _textColor = _textColor, _background = _background };
    }

    [Serializable]
    public sealed class GUIStyle
    {
        [SerializeField] string _name = "";
        [SerializeField] int _fontSize;
        [SerializeField] FontStyle _fontStyle = FontStyle.Normal;
        [SerializeField] TextAnchor _alignment = TextAnchor.UpperLeft;
        [SerializeField] bool _richText;
        [SerializeField] bool _wordWrap;
        [SerializeField] RectOffset _padding = new RectOffset();
        [SerializeField] GUIStyleState _normal = new GUIStyleState();
        [SerializeField] GUIStyleState _hover = new GUIStyleState();
        [SerializeField] GUIStyleState _focused = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            _name = other._name;
            _fontSize = other._fontSize;
            _fontStyle = other._fontStyle;
            _alignment = other._alignment;
            _richText = other._richText;
            _wordWrap = other._wordWrap;
            _padding = other._padding == null ? new RectOffset() : new RectOffset(other._padding.left, other._padding.right, other._padding.top, other._padding.bottom);
            _normal = other._normal?.Copy() ?? new GUIStyleState();
            _hover = other._hover?.Copy() ?? new GUIStyleState();
            _focused = other._focused?.Copy() ?? new GUIStyleState();
        }
        internal GUIStyle(string name, Color textColor, TextAnchor alignment, RectOffset padding, bool wordWrap)
        {
            _name = name; _alignment = alignment; _padding = padding; _wordWrap = wordWrap;
            _normal.textColor = _hover.textColor = _focused.textColor = textColor;
        }

        /// <summary>
        /// This is internal and read-only here. Unity's GUIStyle has a public name with a setter.
        /// </summary>
        internal string name => _name;
        public int fontSize { get => _fontSize; set => _fontSize = value; }
        public FontStyle fontStyle { get => _fontStyle; set => _fontStyle = value; }
        public TextAnchor alignment { get => _alignment; set => _alignment = value; }
        public bool richText { get => _richText; set => _richText = value; }
        public bool wordWrap { get => _wordWrap; set => _wordWrap = value; }
        public RectOffset padding { get => _padding; set => _padding = value; }
        public GUIStyleState normal => _normal;
        public GUIStyleState hover => _hover;
        public GUIStyleState focused => _focused;

        /// <summary>A style named by a string ("box", "button"...) is that style of the current skin.</summary>
        public static implicit operator GUIStyle(string str) => GUI.skin.FindStyle(str);

        public override string ToString() => $"GUIStyle '{_name}'";
    }

    public sealed class GUISkin : ScriptableObject
    {
        static readonly Color Text = new Color(0.9f, 0.9f, 0.9f, 1f);

        [SerializeField] GUIStyle _label = new GUIStyle("label", Text, TextAnchor.UpperLeft, new RectOffset(2, 2, 1, 2), true);
        [SerializeField] GUIStyle _button = new GUIStyle("button", Text, TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3), false);
        [SerializeField] GUIStyle _box = new GUIStyle("box", Text, TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), true);
        [SerializeField] GUIStyle _textField = new GUIStyle("textfield", Text, TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3), false);
        [SerializeField] GUIStyle _window = new GUIStyle("window", Text, TextAnchor.UpperCenter, new RectOffset(8, 8, 20, 8), false);

        public GUIStyle label { get => _label; set => _label = value; }
        public GUIStyle button { get => _button; set => _button = value; }
        public GUIStyle box { get => _box; set => _box = value; }
        public GUIStyle textField { get => _textField; set => _textField = value; }
        public GUIStyle window { get => _window; set => _window = value; }

        /// <summary>
        /// Only these five styles are searched, by name and ignoring case. Unity's skin also has
        /// toggle, text area, slider, scrollbar and custom styles, so a name like "toggle" gets the
        /// warning and a new default style here.
        /// </summary>
        internal GUIStyle FindStyle(string styleName)
        {
            foreach (var s in new[] { _label, _button, _box, _textField, _window })
                if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            Debug.LogWarning($"Unable to find style '{styleName}' in skin '{name}' Layout");
            return new GUIStyle();
        }
    }
}
