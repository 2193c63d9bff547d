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
            m.SetTriangles(Triangles, 0, calculateBounds: true);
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
    /// <summary>
    /// The shapes of the model, written into a MeshBuilder in its current transform. Surfaces of
    /// revolution turn about the Y axis and face the side their profile's winding gives: a profile
    /// that runs outwards along the bottom and up the wall faces outwards. Repeating a profile
    /// point gives a hard edge there.
    /// </summary>
    internal static class MeshKit
    {
        /// <summary>A named, empty child transform.</summary>
        public static Transform Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.transform;
        }

        public static Transform Child(Transform parent, string name, Vector3 localPos, Quaternion localRot)
        {
            var t = Child(parent, name);
            t.localPosition = localPos;
            t.localRotation = localRot;
            return t;
        }

        /// <summary>A named child that draws the mesh (which may come later) with the material.</summary>
        public static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material mat, bool castShadows)
        {
            var go = Child(parent, name).gameObject;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = castShadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            return r;
        }

        /// <summary>Whole texture repeats around a circle of the radius, at perUnit repeats per unit of length.</summary>
        public static float Tiles(float radius, float perUnit)
            => Mathf.Max(1f, Mathf.Round(2f * Mathf.PI * radius * perUnit));

        /// <summary>
        /// Turns the profile (x the radius, y the height) about the Y axis in the given steps. V runs
        /// along the profile's length, or takes the given v per point. With closeEnds an end that
        /// stops off the axis gets a flat disc.
        /// </summary>
        public static void Lathe(MeshBuilder b, IList<Vector2> profile, int steps, float uTiles, float vTiles,
            float[] v, bool closeEnds)
        {
            var pts = new List<Vector2>(profile);
            if (closeEnds && pts.Count > 0)
            {
                // The disc is one more, repeated point out to the axis at each open end.
                var first = pts[0];
                var last = pts[pts.Count - 1];
                if (first.x > 1e-6f) { pts.Insert(0, first); pts.Insert(0, new Vector2(0f, first.y)); }
                if (last.x > 1e-6f) { pts.Add(last); pts.Add(new Vector2(0f, last.y)); }
                v = null;
            }
            int n = pts.Count;
            if (n < 2 || steps < 3) return;

            // Outward normal of each segment: its direction turned a quarter clockwise; zero when
            // the segment has no length.
            var seg = new Vector2[n - 1];
            var along = new float[n];
            for (int i = 0; i < n - 1; i++)
            {
                var d = pts[i + 1] - pts[i];
                float len = d.magnitude;
                seg[i] = len > 1e-7f ? new Vector2(d.y, -d.x) / len : Vector2.zero;
                along[i + 1] = along[i] + len;
            }
            float total = Mathf.Max(along[n - 1], 1e-6f);

            var rows = new int[n];
            for (int i = 0; i < n; i++)
            {
                var nm = (i > 0 ? seg[i - 1] : Vector2.zero) + (i < n - 1 ? seg[i] : Vector2.zero);
                nm = nm.sqrMagnitude > 1e-12f ? nm.normalized : Vector2.up;
                float vv = (v != null && i < v.Length ? v[i] : along[i] / total) * vTiles;
                rows[i] = b.Vertices.Count;
                for (int j = 0; j <= steps; j++)
                {
                    float a = 2f * Mathf.PI * j / steps;
                    float c = Mathf.Cos(a), s = Mathf.Sin(a);
                    b.Add(new Vector3(pts[i].x * c, pts[i].y, pts[i].x * s),
                        new Vector3(nm.x * c, nm.y, nm.x * s),
                        new Vector2(uTiles * j / steps, vv));
                }
            }
            for (int i = 0; i < n - 1; i++)
            {
                // A repeated point only splits the normals; it adds no faces.
                if (seg[i] == Vector2.zero) continue;
                for (int j = 0; j < steps; j++)
                    b.Quad(rows[i] + j, rows[i + 1] + j, rows[i + 1] + j + 1, rows[i] + j + 1);
            }
        }

        /// <summary>A round rod from one point to another, with flat ends when capped.</summary>
        public static void Cylinder(MeshBuilder b, Vector3 from, Vector3 to, float radius, int steps, bool caps,
            float uTiles, float vTiles)
        {
            var d = to - from;
            float len = d.magnitude;
            if (len < 1e-7f) return;
            d /= len;
            // The lathe runs along +Y, so +Y is turned onto the rod's direction.
            var rot = Mathf.Abs(d.y) > 0.9999f
                ? (d.y > 0f ? Quaternion.identity : Quaternion.Euler(180f, 0f, 0f))
                : Quaternion.LookRotation(d) * Quaternion.Euler(90f, 0f, 0f);
            b.Push(from, rot);
            Lathe(b, new[] { new Vector2(radius, 0f), new Vector2(radius, len) }, steps, uTiles, vTiles, null, caps);
            b.Pop();
        }

        /// <summary>A ring about the Y axis of its own rotation: tube of minor radius on a circle of major radius.</summary>
        public static void Torus(MeshBuilder b, Vector3 center, Quaternion rot, float major, float minor,
            int majorSteps, int minorSteps, float uTiles, float vTiles)
        {
            b.Push(center, rot);
            int first = b.Vertices.Count;
            for (int i = 0; i <= majorSteps; i++)
            {
                float a = 2f * Mathf.PI * i / majorSteps;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                for (int j = 0; j <= minorSteps; j++)
                {
                    float p = 2f * Mathf.PI * j / minorSteps;
                    var nm = new Vector3(Mathf.Cos(p) * ca, Mathf.Sin(p), Mathf.Cos(p) * sa);
                    b.Add(new Vector3(major * ca, 0f, major * sa) + nm * minor, nm,
                        new Vector2(uTiles * i / majorSteps, vTiles * j / minorSteps));
                }
            }
            int row = minorSteps + 1;
            for (int i = 0; i < majorSteps; i++)
                for (int j = 0; j < minorSteps; j++)
                {
                    int a = first + i * row + j;
                    b.Quad(a, a + 1, a + row + 1, a + row);
                }
            b.Pop();
        }

        /// <summary>A ball: a half circle from pole to pole, turned.</summary>
        public static void Sphere(MeshBuilder b, Vector3 center, float radius, int segments, int rings)
        {
            var arc = new Vector2[rings + 1];
            for (int k = 0; k <= rings; k++)
            {
                float t = Mathf.PI * k / rings - Mathf.PI * 0.5f;
                arc[k] = new Vector2(Mathf.Cos(t) * radius, Mathf.Sin(t) * radius);
            }
            // The poles sit exactly on the axis.
            arc[0].x = 0f;
            arc[rings].x = 0f;
            b.Push(center, Quaternion.identity);
            Lathe(b, arc, segments, 1f, 1f, null, false);
            b.Pop();
        }

        /// <summary>A box of the given full size, centred and turned; UVs at tiles repeats per unit.</summary>
        public static void Box(MeshBuilder b, Vector3 center, Vector3 size, Quaternion rot, float tiles)
        {
            b.Push(center, rot);
            var h = size * 0.5f;
            // Each face as its normal and two edge directions whose cross product is that normal.
            Face(b, Vector3.right, Vector3.up * h.y, Vector3.forward * h.z, h.x, tiles);
            Face(b, Vector3.left, Vector3.forward * h.z, Vector3.up * h.y, h.x, tiles);
            Face(b, Vector3.up, Vector3.forward * h.z, Vector3.right * h.x, h.y, tiles);
            Face(b, Vector3.down, Vector3.right * h.x, Vector3.forward * h.z, h.y, tiles);
            Face(b, Vector3.forward, Vector3.right * h.x, Vector3.up * h.y, h.z, tiles);
            Face(b, Vector3.back, Vector3.up * h.y, Vector3.right * h.x, h.z, tiles);
            b.Pop();
        }

        private static void Face(MeshBuilder b, Vector3 n, Vector3 s, Vector3 t, float depth, float tiles)
        {
            var c = n * depth;
            float su = s.magnitude * 2f * tiles, tv = t.magnitude * 2f * tiles;
            int a = b.Add(c - s - t, n, new Vector2(0f, 0f));
            b.Add(c + s - t, n, new Vector2(su, 0f));
            b.Add(c + s + t, n, new Vector2(su, tv));
            b.Add(c - s + t, n, new Vector2(0f, tv));
            b.Quad(a, a + 1, a + 2, a + 3);
        }
    }

    /// <summary>
    /// A lathe mesh that is rewritten in place from a new profile on every Write, for the sand
    /// surfaces that change with the level.
    /// </summary>
    internal sealed class DynamicLathe
    {
        public readonly Mesh Mesh;

        private readonly MeshBuilder _b = new MeshBuilder();
        private readonly int _steps;
        private readonly float _uTiles, _vTiles;

        public DynamicLathe(string name, int profilePoints, int steps, float uTiles, float vTiles)
        {
            Mesh = new Mesh { name = name };
            Mesh.MarkDynamic();
            _steps = steps;
            _uTiles = uTiles;
            _vTiles = vTiles;
            _b.Vertices.Capacity = profilePoints * (steps + 1);
        }

        public void Write(Vector2[] profile)
        {
            _b.Clear();
            MeshKit.Lathe(_b, profile, _steps, _uTiles, _vTiles, null, false);
            Mesh.Clear();
            Mesh.SetVertices(_b.Vertices);
            Mesh.SetNormals(_b.Normals);
            Mesh.SetUVs(0, _b.UVs);
            Mesh.SetTriangles(_b.Triangles, 0);
            Mesh.RecalculateBounds();
        }
    }
}
