// Stand-in for UnityEngine.LineRenderer: a line through points; a data holder.
using System;

namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        /// <summary>
        /// Setting this overwrites both startWidth and endWidth, and reading it gives startWidth.
        /// In Unity it is a separate factor that scales the width curve and leaves the start and
        /// end widths as they are.
        /// </summary>
        public float widthMultiplier
        {
            get => startWidth;
            set
            {
                startWidth = value;
                endWidth = value;
            }
        }

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;

        internal override Bounds LocalBounds
        {
            get
            {
                if (m_Positions.Length == 0) return default;
                var b = new Bounds(m_Positions[0], Vector3.zero);
                foreach (Vector3 p in m_Positions) b.Encapsulate(p);
                return b;
            }
        }
    }
}
