// Part of a plain stand-in for the Unity engine, written from the game's calls.
using System;
using System.Globalization;

namespace UnityEngine {
    /// <summary>An axis-aligned rectangle from (x, y) of the given width and height.</summary>
    [Serializable]
    public struct Rect : IEquatable<Rect> {
        [SerializeField] float m_X, m_Y, m_Width, m_Height;

        public Rect(float x, float y, float width, float height) { m_X = x; m_Y = y; m_Width = width; m_Height = height; }
        public Rect(Vector2 position, Vector2 size) { m_X = position.x; m_Y = position.y; m_Width = size.x; m_Height = size.y; }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => m_X; set => m_X = value; }
        public float y { get => m_Y; set => m_Y = value; }
        public float width { get => m_Width; set => m_Width = value; }
        public float height { get => m_Height; set => m_Height = value; }

        public Vector2 position {
            get => new Vector2(m_X, m_Y);
            set { m_X = value.x; m_Y = value.y; }
        }

        public Vector2 size {
            get => new Vector2(m_Width, m_Height);
            set { m_Width = value.x; m_Height = value.y; }
        }

        /// <summary>Setting the centre moves the rectangle and keeps its size.</summary>
        public Vector2 center {
            get => new Vector2(m_X + m_Width / 2f, m_Y + m_Height / 2f);
            set { m_X = value.x - m_Width / 2f; m_Y = value.y - m_Height / 2f; }
        }

        // x and y are the min edges. Setting an edge moves only that edge: the opposite edge stays put.
        public float xMin {
            get => m_X;
            set { float oldMax = xMax; m_X = value; m_Width = oldMax - m_X; }
        }
        public float yMin {
            get => m_Y;
            set { float oldMax = yMax; m_Y = value; m_Height = oldMax - m_Y; }
        }
        public float xMax {
            get => m_X + m_Width;
            set => m_Width = value - m_X;
        }
        public float yMax {
            get => m_Y + m_Height;
            set => m_Height = value - m_Y;
        }

        public Vector2 min {
            get => new Vector2(xMin, yMin);
            set { xMin = value.x; yMin = value.y; }
        }
        public Vector2 max {
            get => new Vector2(xMax, yMax);
            set { xMax = value.x; yMax = value.y; }
        }

        /// <summary>Inside including the min edges, excluding the max edges.</summary>
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        public bool Contains(Vector3 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        /// <summary>True when the two share some area; touching edges do not count.</summary>
        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

        public static bool operator ==(Rect a, Rect b) => a.m_X == b.m_X && a.m_Y == b.m_Y && a.m_Width == b.m_Width && a.m_Height == b.m_Height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public bool Equals(Rect other) => this == other;
        public override bool Equals(object other) => other is Rect r && this == r;
        public override int GetHashCode() => HashCode.Combine(m_X, m_Y, m_Width, m_Height);

        public override string ToString() => ToString("F2");
        public string ToString(string format) {
            var c = CultureInfo.InvariantCulture;
            return "(x:" + m_X.ToString(format, c) + ", y:" + m_Y.ToString(format, c) + ", width:" + m_Width.ToString(format, c) + ", height:" + m_Height.ToString(format, c) + ")";
        }
    }

    /// <summary>Padding or margins in whole pixels on each side.</summary>
    [Serializable]
    public class RectOffset {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }
}
