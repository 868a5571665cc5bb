// Stand-in for Unity's Rect (UnityEngine): a real 2D rectangle (edges, centre, containment), written from the game's callers.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Axis-aligned rectangle kept as its minimum corner and size, with Unity's edge, containment,
    /// equality and text rules. A negative width or height is stored as set, and the edge getters
    /// then return the true edges: x 5 with width -2 gives xMin 3 and xMax 5.
    /// </summary>
    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        // Position of the minimum corner and the size.
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public Rect(Vector2 position, Vector2 size)
        {
            x = position.x; y = position.y; width = size.x; height = size.y;
        }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public Vector2 position
        {
            get => new Vector2(x, y);
            set { x = value.x; y = value.y; }
        }

        public Vector2 size
        {
            get => new Vector2(width, height);
            set { width = value.x; height = value.y; }
        }

        public Vector2 center
        {
            get => new Vector2(x + width / 2f, y + height / 2f);
            set { x = value.x - width / 2f; y = value.y - height / 2f; }
        }

        public Vector2 min
        {
            get => new Vector2(xMin, yMin);
            set { xMin = value.x; yMin = value.y; }
        }

        public Vector2 max
        {
            get => new Vector2(xMax, yMax);
            set { xMax = value.x; yMax = value.y; }
        }

        // Moving one edge keeps the opposite edge in place.
        public float xMin
        {
            get => Math.Min(x, x + width);
            set { float oldMax = xMax; x = value; width = oldMax - x; }
        }

        public float yMin
        {
            get => Math.Min(y, y + height);
            set { float oldMax = yMax; y = value; height = oldMax - y; }
        }

        public float xMax
        {
            get => Math.Max(x, x + width);
            set => width = value - x;
        }

        public float yMax
        {
            get => Math.Max(y, y + height);
            set => height = value - y;
        }

        /// <summary>Min edges inclusive, max edges exclusive.</summary>
        public bool Contains(Vector2 point)
            => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public bool Contains(Vector3 point)
            => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public static bool operator ==(Rect lhs, Rect rhs)
            => lhs.x == rhs.x && lhs.y == rhs.y && lhs.width == rhs.width && lhs.height == rhs.height;
        public static bool operator !=(Rect lhs, Rect rhs) => !(lhs == rhs);

        public bool Equals(Rect other) => x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => x.GetHashCode() ^ (width.GetHashCode() << 2) ^ (y.GetHashCode() >> 2) ^ (height.GetHashCode() >> 1);

        public override string ToString()
        {
            var f = CultureInfo.InvariantCulture.NumberFormat;
            return "(x:" + Mathf.Format(x, "F2", f) + ", y:" + Mathf.Format(y, "F2", f) + ", width:" + Mathf.Format(width, "F2", f)
                + ", height:" + Mathf.Format(height, "F2", f) + ")";
        }
    }
}
