// Stand-in for UnityEngine.LineRenderer (Unity engine; not the engine's code): holds the polyline and its style.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only stores the points and settings; unlike Unity, nothing is ever drawn.
    /// </summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public bool loop { get; set; }

        public bool useWorldSpace { get; set; } = true;

        public int numCapVertices { get; set; }

        public int numCornerVertices { get; set; }

        public float widthMultiplier { get; set; } = 1f;

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public void SetPosition(int index, Vector3 position)
        {
            _positions[index] = position;
        }
    }
}
