// Stand-in for UnityEngine.Mesh (Unity engine; not the engine's code): geometry data, no GPU upload.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Color> _colors = new List<Color>();
        private readonly List<int> _triangles = new List<int>();

        /// <summary>Box around the vertices, recalculated when triangles are set with calculateBounds.</summary>
        public Bounds bounds { get; set; }

        public void Clear(bool keepVertexLayout)
        {
            _vertices.Clear();
            _colors.Clear();
            _triangles.Clear();
            bounds = default;
        }

        /// <summary>
        /// A GPU upload hint in Unity; a no-op here.
        /// </summary>
        public void MarkDynamic()
        {
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices.Clear();
            _vertices.AddRange(inVertices);
        }

        public void SetColors(List<Color> inColors)
        {
            _colors.Clear();
            _colors.AddRange(inColors);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            // Indices are not checked; Unity logs an error and rejects triangles that refer past
            // the vertex count.
            _triangles.Clear();
            _triangles.AddRange(triangles);
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        private void RecalculateBounds()
        {
            if (_vertices.Count == 0)
            {
                bounds = default;
                return;
            }

            var result = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 vertex in _vertices)
            {
                result.Encapsulate(vertex);
            }

            bounds = result;
        }
    }
}
