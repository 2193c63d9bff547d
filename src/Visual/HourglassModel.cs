/*
 * Builds the hourglass model's GameObject tree and its collision boxes, and loads the materials it
 * uses. Create calls Mats.Init first, then fills a PartSet twice: once for the fixed mount in body
 * space, once for the glass in the space of the "Flip" transform placed at the pivot height. Each
 * Emit turns the set into one mesh child per material and resets the set, which is why the same
 * set can be reused for the second group. The mount builders add PivotY themselves because they
 * draw from the ground up, while BuildGlass draws about its own origin. Colliders and GlassCenter
 * repeat the geometry constants by hand in root space, so all three must change together. Mats
 * adopts copies of game prefab materials when they are found and builds plain Standard-shader
 * materials for any slot still empty.
 */
namespace Hourglass.Visual
{
    using System;
    using System.Collections.Generic;
    using Hourglass.Gameplay;
    using UnityEngine;

    /// <summary>
    /// Procedural sandglass. The frame is drawn around the flip pivot, so the
    /// same transform turns the glass, its end caps, the posts and the sand bodies;
    /// only the fixed cradle or wall bracket lives outside it.
    /// </summary>
    internal static class HourglassModel
    {
        /// <summary>Uniform scale applied to the whole model body.</summary>
        public const float Scale = 1.7f;

        // ── Geometry (model units, before Scale) ──
        private const float FootH = 0.022f; // fixed timber base height
        /// <summary>
        /// Both mounts put their uprights or arms at ±SideX, inside the pin span of 0.066 to 0.114
        /// drawn by Pin.
        /// </summary>
        private const float SideX = 0.097f; // frame post offset from the centreline
        /// <summary>
        /// These are properties, so Sweep is read on each use rather than when the class is
        /// initialised.
        /// </summary>
        private static float PivotY => FootH + Sweep + 0.012f; // flip axis height above the ground
        private static float BoardZ => Sweep + FootH;          // backing board, object space
        private static readonly float Sweep = Mathf.Sqrt(0.028506251f);

        /// <summary>Fill levels of the engraved marks on the bronze posts.</summary>
        public static readonly float[] Marks = { 0.75f, 0.50f, 0.25f };

        /// <summary>
        /// Returns a new root object. The sand meshes are left empty and hidden, and
        /// SandglassVisual receives their filters through Setup.
        /// </summary>
        public static GameObject Create(Variant v)
        {
            // Must run before any FrameMat, TrimMat or PinMat call, because those return the
            // static material fields that Init fills.
            Mats.Init();
            var root = new GameObject("Hourglass_" + v.Prefab);
            var body = MeshKit.Child(root.transform, "Body");
            // Every mesh is built in model units, and this one scale enlarges them all, so world
            // size is model size × 1.7.
            body.localScale = Vector3.one * Scale;
            var parts = new PartSet();

            // Wall variants get only the bracket and floor variants only the cradle. Both are
            // emitted together as "Mount" children that do not turn.
            if (v.Wall) BuildBracket(parts, v.Frame);
            else BuildCradle(parts, v.Frame);
            parts.Emit(body, "Mount");

            // Everything parented under this transform rotates with the glass, so it sits exactly
            // at the pin height.
            var flip = MeshKit.Child(body, "Flip", new Vector3(0f, PivotY, 0f), Quaternion.identity);
            BuildGlass(parts, v.Frame);
            parts.Emit(flip, "Glass");

            var top = SandPart(flip, "SandTop", Quaternion.identity);
            // This mesh is rotated 180° about X, so a profile written for the upper bulb draws in
            // the lower half.
            var low = SandPart(flip, "SandTopLower", Quaternion.Euler(180f, 0f, 0f));
            var pile = SandPart(flip, "SandPile", Quaternion.identity);
            var thin = new MeshBuilder();
            // A six-sided, uncapped rod one unit long, running down from its origin.
            MeshKit.Cylinder(thin, Vector3.zero, Vector3.down, 0.0009f, 6, false, 1f, 1f);
            var stream = MeshKit.Part(flip, "Stream", thin.ToMesh("Hourglass_SandStream"), Mats.Sand, false);
            // The start of the stream is set just below the pivot, at the waist.
            stream.transform.localPosition = new Vector3(0f, -0.0015f, 0f);

            root.AddComponent<SandglassVisual>()
                .Setup(flip, top, low, pile, stream.transform, 0f);
            return root;
        }

        /// <summary>Collision boxes of the variant, in root space.</summary>
        public static List<Bounds> Colliders(Variant v)
        {
            // These boxes must track the mesh dimensions by hand; changing a geometry constant
            // means updating them too.
            // The cradle box reaches 0.155 above the pivot. With PivotY ≈ 0.203 that gives a
            // height ≈ 0.358, or ≈ 0.61 after Scale.
            var height = PivotY + 0.155f;
            // Every box is built in model units and then multiplied by Scale, so both centres and
            // sizes end up in root space.
            var list = new List<Bounds>();
            if (v.Wall)
            {
                // Same centre and size as the backing board box drawn in BuildBracket.
                list.Add(new Bounds(new Vector3(0f, PivotY, BoardZ + 0.011f) * Scale,
                    new Vector3(0.25f, 0.44f, FootH) * Scale));
                // Spans the arms in depth, from z = 0 at the glass axis out to the board.
                list.Add(new Bounds(new Vector3(0f, PivotY, BoardZ * 0.5f) * Scale,
                    new Vector3(0.214f, 0.31f, BoardZ) * Scale));
            }
            else
            {
                // Centred at half height, so the box rises from the ground (y = 0) up to `height`.
                list.Add(new Bounds(new Vector3(0f, height * 0.5f, 0f) * Scale,
                    new Vector3(0.234f, height, 0.14f) * Scale));
            }
            return list;
        }

        /// <summary>Centre of the glass (the flip pivot), in root space.</summary>
        public static Vector3 GlassCenter => new Vector3(0f, PivotY * Scale, 0f);

        /// <summary>The two bulbs with their end caps, four posts per cap (marked on
        /// Bronze), the waist ring and the pivot knobs.</summary>
        private static void BuildGlass(PartSet s, Frame frame)
        {
            // Steps around the end caps. The glass bulbs use 32 and each post uses 14.
            const int steps = 40;
            const float outerH = SandShape.H;
            // The inner wall stops short of the outer height, which leaves room for the end cap
            // between the glass and the rim.
            const float innerH = 0.1244f;
            // End cap: a flat disc with a stepped, moulded rim.
            var profile = new List<Vector2>
            {
                new Vector2(0f, -0.15f), new Vector2(0.068f, -0.15f), new Vector2(0.068f, -0.15f),
                new Vector2(0.073f, -0.1485f), new Vector2(0.075f, -0.145f),
                new Vector2(0.075f, -0.14f), new Vector2(0.0725f, -0.1385f),
                new Vector2(0.0725f, -0.1375f), new Vector2(0.0738f, -0.136f),
                new Vector2(0.0738f, -0.132f), new Vector2(0.0712f, -0.1292f),
                new Vector2(0.066f, -0.128f), new Vector2(0.066f, -0.128f),
                new Vector2(0f, -0.128f)
            };
            // Turned post running from the end cap to the waist.
            var post = new List<Vector2>
            {
                new Vector2(0f, -0.128f), new Vector2(0.0105f, -0.128f), new Vector2(0.0105f, -0.1215f),
                new Vector2(0.0088f, -0.1185f), new Vector2(0.0068f, -0.113f), new Vector2(0.0074f, -0.108f),
                new Vector2(0.009f, -0.1045f), new Vector2(0.0074f, -0.1005f), new Vector2(0.0064f, -0.096f),
                new Vector2(0.0058f, -0.065f), new Vector2(0.0055f, -0.032f), new Vector2(0.006f, -0.015f),
                new Vector2(0.0072f, -0.008f), new Vector2(0.0088f, -0.0035f), new Vector2(0.009f, -0.0012f),
                new Vector2(0.009f, 0f)
            };
            // Outer and inner surfaces of one bulb, following the sand shape.
            var outer = new List<Vector2>
            {
                new Vector2(0f, -outerH), new Vector2(SandShape.OuterR(outerH) * 0.8f, -outerH)
            };
            // Runs y from outerH (i = 0) down to 0 (i = 22), so the outer wall climbs from the cap
            // up to the waist. With the bottom points this gives an outward-facing surface.
            for (var i = 0; i <= 22; i++)
            {
                var y = outerH * (1f - i / 22f);
                outer.Add(new Vector2(SandShape.OuterR(y), -y));
            }
            var inner = new List<Vector2>();
            // Runs the other way, from the waist out to innerH and then in to the axis. The
            // reversed winding makes this surface face into the bulb.
            for (var i = 22; i >= 0; i--)
            {
                var y = innerH * (1f - i / 22f);
                inner.Add(new Vector2(SandShape.InnerR(y), -y));
            }
            inner.Add(new Vector2(SandShape.InnerR(innerH) * 0.8f, -innerH));
            inner.Add(new Vector2(0f, -innerH));

            // For a Bronze frame, FrameMat, TrimMat and PinMat all return Mats.Bronze, so every
            // frame part lands in one bronze mesh.
            var wood = FrameMat(frame);
            var trim = TrimMat(frame);
            // half 0 draws the lower bulb. half 1 draws the same parts turned 180° about X, which
            // is a rotation and not a mirror, so the winding stays unchanged.
            for (var half = 0; half < 2; half++)
            {
                s.Push(Vector3.zero, half == 0 ? Quaternion.identity : Quaternion.Euler(180f, 0f, 0f));
                // Tiles(0.075, 2) = max(1, round(2π·0.075·2)) = round(0.94) = 1, so the cap
                // texture wraps around once.
                MeshKit.Lathe(s[wood], profile, steps, MeshKit.Tiles(0.075f, 2f), 2f, null, false);
                MeshKit.Torus(s[trim], new Vector3(0f, -0.125f, 0f), Quaternion.identity,
                    SandShape.OuterR(outerH) + 0.0024f, 0.0032f, 28, 8, 3f, 1f);
                for (var q = 0; q < 4; q++)
                {
                    var angle = (45f + q * 90f) * Mathf.Deg2Rad;
                    // Four posts sit at 45°, 135°, 225° and 315° on a radius of PostR.
                    s.Push(new Vector3(Mathf.Cos(angle) * SandShape.PostR, 0f, Mathf.Sin(angle) * SandShape.PostR), Quaternion.identity);
                    // closeEnds is true. The post's first point is on the axis and gets no disc,
                    // while its last point (x = 0.009 at the waist) gets a flat end.
                    MeshKit.Lathe(s[wood], post, 14, 1f, 3f, null, true);
                    // The marks are drawn inside the post's push, so each ring circles its own
                    // post. Because they are inside the half loop, the turned half gets them at
                    // +level.
                    if (frame == Frame.Bronze)
                    {
                        foreach (var fill in Marks)
                        {
                            // LevelForFill gives a depth below the waist, which is negated here to
                            // place the ring down the post.
                            var level = SandShape.LevelForFill(fill);
                            // The 0.5 mark gets a thicker tube (0.0028) than the 0.75 and 0.25
                            // marks (0.0019).
                            MeshKit.Torus(s[Mats.Bronze], new Vector3(0f, -level, 0f), Quaternion.identity,
                                0.007f, fill == 0.5f ? 0.0028f : 0.0019f, 12, 6, 1f, 1f);
                        }
                    }
                    // Each Push here must be matched by a Pop, or later shapes inherit the post
                    // offset or the half rotation.
                    s.Pop();
                }
                // The glass surfaces are drawn after the posts in each half. They share one Glass
                // builder, and PartSet.Emit turns off shadows for that group.
                MeshKit.Lathe(s[Mats.Glass], inner, 32, 1f, 1f, null, false);
                MeshKit.Lathe(s[Mats.Glass], outer, 32, 1f, 1f, null, false);
                s.Pop();
            }
            // These waist parts are outside the half loop, so they are drawn once, at the pivot.
            MeshKit.Torus(s[wood], Vector3.zero, Quaternion.identity, SandShape.PostR, 0.0042f, 40, 8, 4f, 1f);
            MeshKit.Torus(s[trim], Vector3.zero, Quaternion.identity, 0.0071f, 0.0027f, 18, 8, 4f, 1f);
            for (var side = -1; side <= 1; side += 2)
            {
                // The knobs at x = ±PostR line up with the inner end of the pins at ±0.066.
                MeshKit.Sphere(s[wood], new Vector3(side * SandShape.PostR, 0f, 0f), 0.0085f, 10, 6);
            }
        }

        // ── Cradle frame: a timber base with two turned uprights holding the pins ─
        private static void BuildCradle(PartSet s, Frame frame)
        {
            var wood = FrameMat(frame);
            var pin = PinMat(frame);
            // All cradle heights are absolute, from the ground, because the mount is emitted to
            // body space.
            var pivot = PivotY;
            // The base slab spans y 0 to 0.0154. The second slab spans 0.0154 to 0.022, so its top
            // meets FootH, where the upright profile starts.
            MeshKit.Box(s[Mats.DarkWood], new Vector3(0f, 0.0077f, 0f),
                new Vector3(0.244f, 0.0154f, 0.13f), Quaternion.identity, 6f);
            MeshKit.Box(s[Mats.DarkWood], new Vector3(0f, 0.0187f, 0f),
                new Vector3(0.23f, 0.0066f, 0.116f), Quaternion.identity, 6f);
            // Upright profile from the base top, swelling around the pivot.
            var fist = new List<Vector2>
            {
                new Vector2(0f, FootH), new Vector2(0.016f, FootH), new Vector2(0.016f, 0.032f),
                new Vector2(0.012f, 0.038f), new Vector2(0.0095f, 0.052f),
                new Vector2(0.0085f, pivot - 0.06f), new Vector2(0.01f, pivot - 0.04f),
                new Vector2(0.0125f, pivot - 0.012f), new Vector2(0.0125f, pivot + 0.012f),
                new Vector2(0.01f, pivot + FootH), new Vector2(0.006f, pivot + 0.03f),
                new Vector2(0.0075f, pivot + 0.036f), new Vector2(0f, pivot + 0.046f)
            };
            // side takes only −1 and +1, giving one upright and one pin on each side.
            for (var side = -1; side <= 1; side += 2)
            {
                s.Push(new Vector3(side * SideX, 0f, 0f), Quaternion.identity);
                // The profile starts and ends on the axis, so closeEnds adds no discs here.
                MeshKit.Lathe(s[wood], fist, 16, 1f, 3f, null, true);
                s.Pop();

                // Pins are drawn after the Pop, so their ±x coordinates are in body space and not
                // offset again by SideX.
                Pin(s, pin, side);
            }
        }

        // ── Hanging bracket ─────────────────────────────────────────────────────
        private static void BuildBracket(PartSet s, Frame frame)
        {
            // The z values grow away from the glass, and BoardZ sets how far behind the axis the
            // board stands.
            var wood = FrameMat(frame);
            var pin = PinMat(frame);
            var pivot = PivotY;
            var board = BoardZ;
            // The backing board with a rail across its top and bottom.
            MeshKit.Box(s[Mats.DarkWood], new Vector3(0f, pivot, board + 0.011f),
                new Vector3(0.25f, 0.44f, FootH), Quaternion.identity, 6f);
            // The rails sit at pivot ± 0.185, inside the board's ±0.22 height, and stand 0.013 to
            // 0.001 in front of the board face.
            MeshKit.Box(s[wood], new Vector3(0f, pivot + 0.185f, board - 0.006f), new Vector3(0.27f, 0.035f, 0.014f), Quaternion.identity, 6f);
            MeshKit.Box(s[wood], new Vector3(0f, pivot - 0.185f, board - 0.006f), new Vector3(0.27f, 0.035f, 0.014f), Quaternion.identity, 6f);

            for (var side = -1; side <= 1; side += 2)
            {
                // Each arm reaches from the glass axis at z = 0 back to the board face, centred
                // halfway.
                MeshKit.Box(s[wood], new Vector3(side * SideX, pivot, board * 0.5f), new Vector3(0.02f, 0.026f, board), Quaternion.identity, 6f);
                // A short collar around the pin where the arm meets it.
                MeshKit.Cylinder(s[wood], new Vector3(side * 0.0855f, pivot, 0f),
                    new Vector3(side * 0.1085f, pivot, 0f), 0.017f, 18, true, 1f, 1f);
                // The collar (x 0.0855 to 0.1085) surrounds the outer part of the pin rod.
                Pin(s, pin, side);
                // One sphere per rail height on each side, just in front of the rail face.
                foreach (float drop in new[] { pivot + 0.185f, pivot - 0.185f })
                {
                    MeshKit.Sphere(s[Mats.Iron], new Vector3(side * 0.105f, drop, board - 0.014f), 0.006f, 8, 5);
                }
            }
        }

        /// <summary>
        /// The pivot pin on one side: a thin rod, then a wider head on the outside.
        /// </summary>
        private static void Pin(PartSet s, Material m, int side)
        {
            // The coordinates are absolute, so Pin must be called with no PartSet transform
            // pushed.
            var y = PivotY;
            // The rod runs from 0.066 to 0.11 and the head from 0.109 to 0.114. The 0.001 overlap
            // leaves no gap between them.
            MeshKit.Cylinder(s[m], new Vector3(side * 0.066f, y, 0f),
                new Vector3(side * 0.11f, y, 0f), 0.0035f, 10, true, 1f, 1f);
            MeshKit.Cylinder(s[m], new Vector3(side * 0.109f, y, 0f),
                new Vector3(side * 0.114f, y, 0f), 0.0065f, 12, true, 1f, 1f);
        }

        /// <summary>
        /// Creates a shadow-casting part under flip with no mesh and with its renderer turned off.
        /// The filter is returned so the caller can supply the mesh.
        /// </summary>
        private static MeshFilter SandPart(Transform flip, string name, Quaternion rot)
        {
            var r = MeshKit.Part(flip, name, null, Mats.Sand, true);
            r.transform.localRotation = rot;
            r.enabled = false;
            return r.GetComponent<MeshFilter>();
        }

        /// <summary>
        /// These three choose materials per frame: bronze for everything on a Bronze frame, and
        /// wood, dark wood or iron otherwise.
        /// </summary>
        private static Material FrameMat(Frame f) => f == Frame.Bronze ? Mats.Bronze : Mats.Wood;
        private static Material TrimMat(Frame f) => f == Frame.Bronze ? Mats.Bronze : Mats.DarkWood;
        private static Material PinMat(Frame f) => f == Frame.Bronze ? Mats.Bronze : Mats.Iron;
    }

    /// <summary>
    /// Materials copied from vanilla prefabs, with plain fallbacks when a prefab
    /// is missing.
    /// </summary>
    internal static class Mats
    {
        /// <summary>
        /// These are shared by every model. Init assigns them, and existing Material objects are
        /// updated in place on later Init runs.
        /// </summary>
        public static Material Wood;
        public static Material DarkWood;
        public static Material Bronze;
        public static Material Iron;
        public static Material Glass;
        public static Material Sand;

        /// <summary>
        /// Set only when all four game source materials were found. Until then each Init call
        /// retries the lookups.
        /// </summary>
        private static bool _vanilla;
        private static Texture2D _sandTex;

        private static readonly int ValueNoise = Shader.PropertyToID("_ValueNoise");
        private static readonly int MoveableObject = Shader.PropertyToID("_MoveableObject");
        private static readonly int Glossiness = Shader.PropertyToID("_Glossiness");
        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int BumpScale = Shader.PropertyToID("_BumpScale");
        private static readonly Color SandColor = new Color(0.68f, 0.48f, 0.25f);
        private static readonly Color GlassColor = new Color(0.8f, 0.9f, 0.92f, 0.08f);

        /// <summary>Finds a material on a vanilla prefab by name, also when it carries a suffix.</summary>
        private static Material VanillaMat(string prefabName, string matName)
        {
            // Any exception from the prefab lookup is swallowed, so a missing or failing prefab
            // just gives null.
            GameObject prefab = null;
            try
            {
                prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
            }
            catch (Exception)
            {
            }
            if (prefab == null) return null;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                foreach (var m in r.sharedMaterials)
                {
                    // Besides an exact match, this accepts the name followed by a space, such as a
                    // name ending in " (Instance)".
                    if (m != null && (m.name == matName || m.name.StartsWith(matName + " ", StringComparison.Ordinal))) return m;
                }
            }
            return null;
        }

        private static Material CacheMat(string name)
        {
            try
            {
                // A second lookup by name in Jotunn's prefab cache, used when the prefab search
                // finds nothing. Failures give null.
                return Jotunn.Managers.PrefabManager.Cache.GetPrefab<Material>(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void Init()
        {
            // Once all game materials have been adopted, later calls return at once.
            if (_vanilla) return;
            try
            {
                // Each source is tried in order with ??, so a later lookup runs only when the
                // earlier ones return null.
                var cart = VanillaMat("Cart", "cart_wood")
                    ?? CacheMat("cart_wood");
                var bronze = VanillaMat("BronzeNails", "bronzenails")
                    ?? CacheMat("bronzenails");
                var iron = VanillaMat("iron_grate", "metalwall")
                    ?? VanillaMat("IronNails", "ironnails");
                if (cart != null)
                {
                    // Wood, DarkWood and Sand all come from the same cart material. DarkWood is a
                    // darker tinted copy, and Sand gets its own colour and texture.
                    Adopt(ref Wood, cart, "Wood");
                    Adopt(ref DarkWood, cart, "DarkWood");
                    // Adopt copies the source properties first, so the tint is applied to the cart
                    // colour each run and never piles up on an earlier tint.
                    Tint(DarkWood, new Color(0.50f, 0.40f, 0.32f));
                }
                if (bronze != null)
                {
                    Adopt(ref Bronze, bronze, "Bronze");
                    Tint(Bronze, new Color(0.78f, 0.60f, 0.45f));
                    SetF(Bronze, Metallic, 0.85f);
                    SetF(Bronze, Glossiness, 0.42f);
                }
                if (iron != null)
                {
                    Adopt(ref Iron, iron, "Iron");
                }
                var glass = VanillaMat("crystal_wall_1x1", "crystal_window");
                if (glass != null)
                {
                    Adopt(ref Glass, glass, "Glass");
                    Glass.color = GlassColor;
                    // The texture is removed so that only the pale GlassColor, with 0.08 alpha,
                    // shows.
                    if (Glass.HasProperty(MainTex)) Glass.SetTexture(MainTex, null);
                    SetF(Glass, BumpScale, 0.15f);
                    SetF(Glass, Glossiness, 0.6f);
                    SetF(Glass, Metallic, 0f);
                }
                if (cart != null)
                {
                    Adopt(ref Sand, cart, "Sand");
                    Sand.color = SandColor;
                    // This replaces the wood texture with the generated grain at one repeat.
                    Sand.SetTexture(MainTex, SandTexture());
                    Sand.SetTextureScale(MainTex, Vector2.one);
                    SetF(Sand, BumpScale, 0f);
                    SetF(Sand, Glossiness, 0.06f);
                    SetF(Sand, Metallic, 0f);
                }
                // If any source is missing, this stays false, and the slots that were found will
                // be copied again on the next call.
                _vanilla = cart != null && bronze != null && iron != null && glass != null;
            }
            catch (Exception e)
            {
                // A failure part-way through is only logged. The fallbacks below still fill every
                // slot left null.
                HourglassPlugin.Log?.LogWarning("Building materials failed: " + e.Message);
            }

            // Fallbacks keep the model whole and visible even if a vanilla prefab is missing.
            if (Wood == null) Wood = Fallback("Wood", new Color(0.52f, 0.36f, 0.21f), 0f, 0.20f);
            if (DarkWood == null) DarkWood = Fallback("DarkWood", new Color(0.28f, 0.18f, 0.11f), 0f, 0.20f);
            if (Bronze == null) Bronze = Fallback("Bronze", new Color(0.78f, 0.52f, 0.28f), 1f, 0.6f);
            if (Iron == null) Iron = Fallback("Iron", new Color(0.2f, 0.2f, 0.21f), 0.8f, 0.4f);
            if (Glass == null) Glass = Fallback("Glass", GlassColor, 0f, 0.9f);
            if (Sand == null) Sand = Fallback("Sand", SandColor, 0f, 0.06f);
        }

        /// <summary>
        /// If the slot is new, it gets a copy of the source. If it already holds a material, that
        /// object is rewritten, so renderers already using it pick up the change.
        /// </summary>
        private static void Adopt(ref Material slot, Material src, string name)
        {
            if (slot == null)
            {
                slot = new Material(src); // keep the vanilla shader & its properties
            }
            else
            {
                slot.shader = src.shader;
                slot.CopyPropertiesFromMaterial(src);
                slot.shaderKeywords = src.shaderKeywords;
                slot.renderQueue = src.renderQueue;
            }
            // Emit removes this "Hourglass_" prefix when naming the mesh children.
            slot.name = "Hourglass_" + name;
            slot.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // These shader properties are set only when the adopted shader has them.
            if (slot.HasProperty(ValueNoise)) slot.SetFloat(ValueNoise, 0f);
            if (slot.HasProperty(MoveableObject)) slot.SetFloat(MoveableObject, 1f);
        }

        private static Material Fallback(string name, Color c, float metallic, float gloss)
        {
            // Each shader name is tried in turn until one is found.
            var sh = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")
                ?? Shader.Find("Sprites/Default");
            var m = new Material(sh)
            {
                name = "Hourglass_" + name,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                color = c
            };
            SetF(m, Metallic, metallic);
            SetF(m, Glossiness, gloss);
            return m;
        }

        private static void Tint(Material m, Color tint)
        {
            // The tint multiplies the current colour per channel and keeps its alpha.
            if (m == null || !m.HasProperty("_Color")) return;
            var c = m.color;
            m.color = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
        }

        /// <summary>
        /// SetF silently skips a null material or a shader without the property, so a call is safe
        /// on any shader here.
        /// </summary>
        private static void SetF(Material m, int id, float v)
        {
            if (m != null && m.HasProperty(id)) m.SetFloat(id, v);
        }

        private static Texture2D SandTexture()
        {
            // The texture is built once and shared by later calls.
            if (_sandTex != null) return _sandTex;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            {
                name = "Hourglass_SandGrain",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            // A fixed seed gives the same grain pattern on every run.
            var rng = new System.Random(1852);
            var px = new Color32[64 * 64];
            for (var i = 0; i < px.Length; i++)
            {
                // Value noise per grain: most read as mid-tone, a few darker or lighter.
                var r = rng.NextDouble();
                // v lies in [0.86, 1]. Shadowed grains (about 6% of draws) drop to [0.62, 0.72],
                // and catch-lights (about 3%) are set to 1.
                var v = 0.86f + 0.14f * (float)rng.NextDouble();
                if (r < 0.06) v *= 0.72f;      // shadowed grains
                else if (r > 0.97) v = 1f;     // catch-lights
                var green = (byte)(v * 255f);
                // Red is lifted 2% and capped at 1, and blue is lowered 3%. At v = 1 this gives
                // (255, 255, 247) after the byte casts truncate.
                var red = (byte)(Mathf.Min(1f, v * 1.02f) * 255f);
                var blue = (byte)(v * 0.97f * 255f);
                px[i] = new Color32(red, green, blue, 255);
            }
            t.SetPixels32(px);
            // Apply(true, false) generates the mipmaps and leaves the texture readable.
            t.Apply(true, false);
            _sandTex = t;
            return t;
        }
    }
}
