namespace Hourglass.Visual
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Mesh builder with a small transform stack: every vertex is baked through the
    /// part's base transform and the current stack top. Normals are transformed by
    /// the inverse-transpose, and winding flips when a transform mirrors, so any
    /// generated shape renders front-facing wherever it is placed.
    /// </summary>
    internal sealed class MeshBuilder
    {
        public readonly List<Vector3> Vertices = new List<Vector3>(256);
        public readonly List<Vector3> Normals = new List<Vector3>(256);
        public readonly List<Vector2> UVs = new List<Vector2>(256);
        public readonly List<int> Triangles = new List<int>(512);

        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _base = Matrix4x4.identity; // the part's transform within its group
        private Matrix4x4 _local = Matrix4x4.identity; // the transform stack's top
        /// <summary>
        /// _m maps shape space into the part's mesh space; _n is used for normals so they stay
        /// perpendicular under non-uniform scale.
        /// </summary>
        private Matrix4x4 _m = Matrix4x4.identity;     // object space -> part space
        private Matrix4x4 _n = Matrix4x4.identity;
        private bool _flip;

        /// <summary>The group transform every shape starts from in this part.</summary>
        public void SetBase(Matrix4x4 m)
        {
            // Skipping identical bases avoids a matrix inverse on every PartSet lookup.
            if (m == _base) return;
            _base = m;
            Recalc();
        }

        public bool IsEmpty => Triangles.Count == 0;

        public void Push(Matrix4x4 m)
        {
            _stack.Push(_local);
            _local = _local * m;
            Recalc();
        }

        public void Push(Vector3 pos, Quaternion rot)
        {
            Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        }

        public void Pop()
        {
            // A Pop on an empty stack resets to identity instead of throwing.
            _local = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity;
            Recalc();
        }

        private void Recalc()
        {
            _m = _base * _local;
            _n = _m.inverse.transpose;
            // A negative determinant means the transform mirrors, so Tri swaps two indices to keep
            // faces outward.
            _flip = _m.determinant < 0f;
        }

        public int Add(Vector3 p, Vector3 n, Vector2 uv)
        {
            Vertices.Add(_m.MultiplyPoint3x4(p));
            var wn = _n.MultiplyVector(n);
            var len = wn.magnitude;
            // A normal that collapses to zero length under a degenerate matrix falls back to up,
            // which avoids a NaN.
            Normals.Add(len > 1e-8f ? wn / len : Vector3.up);
            UVs.Add(uv);
            return Vertices.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            Triangles.Add(a);
            if (_flip) { Triangles.Add(c); Triangles.Add(b); }
            else { Triangles.Add(b); Triangles.Add(c); }
        }

        public void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c);
            Tri(a, c, d);
        }

        public Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            // A 16-bit index can address at most 65535 vertices, so larger meshes switch to 32-bit
            // indices.
            if (Vertices.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(Vertices);
            m.SetNormals(Normals);
            m.SetUVs(0, UVs);
            m.SetTriangles(Triangles, 0, keepVertices: true);
            // Tangents are needed by normal-mapped vanilla shaders; the normals are kept as baked.
            m.RecalculateTangents();
            return m;
        }

        public void Clear()
        {
            Vertices.Clear();
            Normals.Clear();
            UVs.Clear();
            Triangles.Clear();
        }
    }

    /// <summary>One mesh per material: shapes group themselves per material onto a
    /// shared transform stack.</summary>
    internal sealed class PartSet
    {
        private readonly List<Material> _mats = new List<Material>();
        private readonly List<MeshBuilder> _builders = new List<MeshBuilder>();
        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _current = Matrix4x4.identity;

        public MeshBuilder this[Material mat]
        {
            get
            {
                MeshBuilder b = null;
                for (var i = 0; i < _mats.Count; i++)
                {
                    // Materials are grouped by reference, so two distinct materials with equal
                    // settings still give two meshes.
                    if (ReferenceEquals(_mats[i], mat)) { b = _builders[i]; break; }
                }
                if (b == null)
                {
                    b = new MeshBuilder();
                    _mats.Add(mat);
                    _builders.Add(b);
                }
                // The builder's base is set on every lookup, so a shape uses the transform that is
                // current at the moment of the s[mat] access.
                b.SetBase(_current);
                return b;
            }
        }

        public void Push(Matrix4x4 m)
        {
            _stack.Push(_current);
            _current = _current * m;
        }

        public void Push(Vector3 pos, Quaternion rot)
        {
            Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        }

        public void Push(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            Push(Matrix4x4.TRS(pos, rot, scale));
        }

        public void Pop()
        {
            _current = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity;
        }

        /// <summary>Instantiate each non-empty group as a named child of `parent`,
        /// then start the set afresh.</summary>
        public void Emit(Transform parent, string name)
        {
            for (var i = 0; i < _builders.Count; i++)
            {
                var b = _builders[i];
                var mat = _mats[i];
                // Groups that received no triangles produce no object.
                if (b.IsEmpty) continue;
                var matName = mat != null ? mat.name.Replace("Hourglass_", "") : "Mat";
                var go = new GameObject(name + "_" + matName);
                go.transform.SetParent(parent, false);
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = b.ToMesh(go.name);
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                // Glass casts no shadow, so the sand inside stays lit.
                mr.shadowCastingMode = mat == Mats.Glass
                    ? UnityEngine.Rendering.ShadowCastingMode.Off
                    : UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
            }
            // Emit clears all state, so each Emit call yields one independent set of parts.
            _mats.Clear();
            _builders.Clear();
            _stack.Clear();
            _current = Matrix4x4.identity;
        }
    }
}
