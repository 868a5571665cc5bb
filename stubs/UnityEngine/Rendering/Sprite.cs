// Stand-in for Unity's Sprite (UnityEngine): a plain holder of its texture, rect, pivot and pixels per unit, with the bounds they imply.
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        Texture2D _texture;
        Rect _rect = new Rect(0f, 0f, 100f, 100f);
        Vector2 _pivot = new Vector2(50f, 50f);
        float _pixelsPerUnit = 100f;

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight);
        /// <summary>As Unity's: the pivot is given relative to the rect (0..1) and kept in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            if (texture == null) return null;
            return new Sprite
            {
                _texture = texture,
                _rect = rect,
                _pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                _pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
                name = "",
            };
        }

        public Rect rect => _rect;
        public Vector2 pivot => _pivot;
        public float pixelsPerUnit => _pixelsPerUnit;

        /// <summary>Local bounds of the sprite in world units, around its pivot.</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(_rect.width / _pixelsPerUnit, _rect.height / _pixelsPerUnit, 0.2f);
                var center = new Vector3((_rect.width * 0.5f - _pivot.x) / _pixelsPerUnit, (_rect.height * 0.5f - _pivot.y) / _pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }
    }
}
