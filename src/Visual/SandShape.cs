using UnityEngine;

namespace Hourglass.Visual
{
    /// <summary>
    /// Sand surfaces of the glass as lathe profiles, with a table that maps a
    /// sand level in a bulb to the sand volume below it and back.
    /// </summary>
    internal static class SandShape
    {
        /// <summary>Height of the glass centre on the piece.</summary>
        public const float Center = 0.15f;

        /// <summary>Height of one bulb.</summary>
        public const float H = 0.126f;

        /// <summary>Glass thickness.</summary>
        public const float Glass = 0.0016f;

        /// <summary>Outer radius at the throat.</summary>
        public const float RN = 0.0045f;

        /// <summary>Outer radius at the widest point of a bulb.</summary>
        public const float RM = 0.048f;

        /// <summary>Outer radius of the pillar mount ring.</summary>
        public const float PostR = 0.062f;

        /// <summary>Profile points on each wall in the fill surfaces.</summary>
        private const int WallPts = 12;

        /// <summary>Profile points of the sand surface from the wall to the axis.</summary>
        private const int SurfPts = 6;

        /// <summary>
        /// Wall points plus the wall top, then the surface points and the axis point at the end.
        /// </summary>
        public const int FillCount = WallPts + 1 + SurfPts + 1; // 20
        /// <summary>
        /// One extra leading point, because the pile starts on the axis at the floor and then goes
        /// out to the wall.
        /// </summary>
        public const int PileCount = 1 + 1 + WallPts + 1 + SurfPts; // 21

        /// <summary>Angle of repose of the pile, relative to horizontal.</summary>
        private const float Slope = 0.55f;

        /// <summary>Resolution of the level↔volume table.</summary>
        private const int Samples = 128;

        /// <summary>
        /// Built once on first use and filled by trapezoids. Entry i is the volume between the
        /// throat and height i * SFloor / Samples.
        /// </summary>
        private static float[] _cum; // volume from the throat up to i * dy

        /// <summary>Inner height of a bulb, from the throat to the floor.</summary>
        private static float SFloor => H - Glass;

        /// <summary>Sand volume of a full glass.</summary>
        public static float SandVolume
        {
            get
            {
                EnsureTable();
                // A full glass fills a bulb up to 78% of its inner height, not to the floor.
                return VolNeck(0.78f * SFloor);
            }
        }

        /// <summary>Outer radius of the glass at height s above the throat.</summary>
        public static float OuterR(float s)
        {
            // The parameter t runs from 1 at the throat to 0 at the floor. The sine only goes from
            // 0.12π to π, so at the floor v is 0 and the radius drops to RN, while the throat
            // keeps a small width.
            float t = 1f - Mathf.Clamp01(s / H);
            float v = Mathf.Sin(Mathf.PI * (0.12f + 0.88f * t));
            return RN + (RM - RN) * Mathf.Pow(Mathf.Max(v, 0f), 0.9f);
        }

        /// <summary>Inner radius of the glass — where sand meets it.</summary>
        public static float InnerR(float s) => Mathf.Max(OuterR(s) - Glass, 0.0012f);

        // --- level ↔ volume ------------------------------------------------

        private static void EnsureTable()
        {
            // The first call builds the table. Callers must go through EnsureTable before they
            // read _cum.
            if (_cum != null) return;
            _cum = new float[Samples + 1];
            float dy = SFloor / Samples;
            for (int i = 0; i < Samples; i++)
            {
                float a = InnerR(i * dy), b = InnerR((i + 1) * dy);
                // Each slice is a frustum, with the mean of the two end disc areas times its
                // height.
                _cum[i + 1] = _cum[i] + Mathf.PI * (a * a + b * b) * 0.5f * dy;
            }
        }

        /// <summary>Sand volume from the throat up to a height.</summary>
        private static float VolNeck(float s)
        {
            // This clamps to the table range, so heights past the floor give the floor volume.
            float x = Mathf.Clamp01(s / SFloor) * Samples;
            // This keeps i + 1 inside the table when x lands exactly on Samples.
            int i = Mathf.Min((int)x, Samples - 1);
            return Mathf.Lerp(_cum[i], _cum[i + 1], x - i);
        }

        /// <summary>Level of the sand surface for a fill, 0..1.</summary>
        public static float LevelForFill(float fill)
        {
            EnsureTable();
            return LevelForVolume(Mathf.Clamp01(fill) * SandVolume);
        }

        /// <summary>Level whose volume is v, 0..SandVolume. Bisection, then one interpolation.</summary>
        private static float LevelForVolume(float v)
        {
            // Empty sand and overfull sand both return at once, so the bisection below only runs
            // for volumes inside the table.
            if (v <= 0f) return 0f;
            if (v >= _cum[Samples]) return SFloor;
            int lo = 0, hi = Samples;
            while (hi - lo > 1)
            {
                int m = (lo + hi) / 2;
                // Invariant: _cum[lo] < v <= _cum[hi]. The loop stops when the two are
                // neighbouring samples.
                if (_cum[m] < v) lo = m; else hi = m;
            }
            float seg = _cum[hi] - _cum[lo];
            // A flat table segment would divide by zero, so it falls back to the lower sample.
            float k = seg > 1e-12f ? (v - _cum[lo]) / seg : 0f;
            return (lo + k) * SFloor / Samples;
        }

        // --- Meshes --------------------------------------------------------

        /// <summary>
        /// Sand filling a bulb from the throat up to the level for the fill:
        /// axis, wall up to the level, then a surface back to the axis that
        /// sinks by the dip towards the centre.
        /// </summary>
        public static bool FillProfile(Vector2[] pts, float fill, float dip)
        {
            EnsureTable();
            float v = Mathf.Clamp01(fill) * SandVolume;
            // A volume this small would build a degenerate mesh. Returning false makes the caller
            // hide the renderer.
            if (v < 2e-8f) return false;

            // This keeps a minimum height, so the wall points never collapse onto the throat.
            float s = Mathf.Max(LevelForVolume(v), 0.0012f);

            pts[0] = new Vector2(0f, 0.0006f); // axis, just above the throat
            for (int i = 0; i < WallPts; i++)
            {
                float height = Mathf.Lerp(0.0006f, s, i / (float)(WallPts - 1));
                // The sand sits 0.2 mm inside the glass so it does not z-fight with the glass
                // wall.
                pts[1 + i] = new Vector2(InnerR(height) - 0.0002f, height);
            }

            // The repeated point gives the surface its own vertex, so the wall and surface get a
            // hard edge.
            pts[1 + WallPts] = pts[WallPts];       // surface starts at the wall
            float rb = pts[WallPts].x;
            // The dip is capped at 45% of the level, so the crater never goes below the throat.
            float d = Mathf.Min(dip, s * 0.45f);
            for (int j = 1; j <= SurfPts; j++)
            {
                float r = rb * (1f - j / (float)SurfPts);
                pts[1 + WallPts + j] = new Vector2(r, s - d * Mathf.Pow(1f - r / rb, 1.5f));
            }
            return true;
        }

        /// <summary>
        /// The lower bulb's sand: filled from the floor up to a flat level along
        /// the wall, topped by a mound at the angle of repose (0.55), up to the
        /// axis.
        /// </summary>
        public static bool PileProfile(Vector2[] pts, float fraction, out float topY)
        {
            EnsureTable();
            float yFloor = -SFloor;
            // On an empty pile topY stays at the floor, which is what the stream length reads.
            topY = yFloor;
            float v = Mathf.Clamp01(fraction) * SandVolume;
            if (v < 2e-8f) return false;

            // Inner radius measured from the floor of the lower bulb, at height h above that
            // floor.
            float RAbove(float h) => InnerR(SFloor - h) - 0.0002f;

            // Volume of a cone with the floor radius at the angle of repose: π·r²·(0.55·r)/3.
            // Below this volume the pile is a free-standing cone and has no flat part.
            float cone = Mathf.PI * RAbove(0f) * RAbove(0f) * (Slope * RAbove(0f)) / 3f;
            float fill, rStar, s;
            if (v <= cone)
            {
                fill = 0f;
                // Inverts V = π·0.55·r³/3 to get the cone radius.
                rStar = Mathf.Pow(3f * v / (Slope * Mathf.PI), 1f / 3f);
            }
            else
            {
                float lo = 0f, hi = SFloor * 0.9f;
                // There are 18 halvings of a 0.9·SFloor range, which resolves the flat level to
                // about 0.4 µm.
                for (int it = 0; it < 18; it++)
                {
                    float m = (lo + hi) * 0.5f;
                    float r = RAbove(m);
                    // This is the flat layer volume, found as the difference of neck volumes
                    // measured from the other end, plus the cone on top of it.
                    if (VolNeck(SFloor) - VolNeck(SFloor - m) + Mathf.PI * r * r * (Slope * r) / 3f < v) lo = m; else hi = m;
                }
                fill = (lo + hi) * 0.5f;
                rStar = RAbove(fill);
            }

            float flatY = yFloor + fill;
            // The mound is capped 4 mm below the throat, so it never reaches into the neck.
            s = Mathf.Clamp(Slope * rStar, 0f, Mathf.Max(0f, -0.004f - flatY));

            pts[0] = new Vector2(0f, yFloor); // axis, on the floor
            // With no flat layer, the pile's foot is the cone radius and not the wall.
            pts[1] = new Vector2(fill > 0f ? RAbove(0f) : rStar, yFloor); // out to the wall

            for (int i = 0; i < WallPts; i++)
            {
                float hh = fill * i / (WallPts - 1);
                pts[2 + i] = new Vector2(fill > 0f ? RAbove(hh) : rStar, yFloor + hh);
            }

            // The wall top is repeated, so the mound starts with its own vertex.
            pts[2 + WallPts] = pts[1 + WallPts]; // mound starts at the wall

            for (int j = 1; j <= SurfPts; j++)
            {
                float r = rStar * (1f - j / (float)SurfPts);
                // The exponent 1.15 rounds the cone a little at its peak. The max guards against
                // dividing by a zero rStar.
                pts[2 + WallPts + j] = new Vector2(r, flatY + s * (1f - Mathf.Pow(r / Mathf.Max(rStar, 1e-6f), 1.15f)));
            }

            topY = flatY + s;
            return true;
        }
    }
}
