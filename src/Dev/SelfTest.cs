/*
 * Runs a scripted in-game test and writes its results to a folder given by the environment, then
 * quits the game. TryStart attaches the component only when that folder is set and a scratch save
 * folder is given. Run then waits for the main menu and chains the passes the flags select, each
 * wrapped by Safe. Every pass reports through Check or plain report lines into one shared list,
 * which Flush rewrites to report.txt after each stage. The workshop scenes share a base point and
 * keep the glasses they build in fields, so Showcase, which photographs them, must run after them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Hourglass.Core;
using Hourglass.Gameplay;
using Hourglass.Visual;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Hourglass.Dev;

/// <summary>
/// Dev-only: set HOURGLASS_SELFTEST=<dir> to run a scripted tour after the game
/// has started on its own (main menu). Writes a report and screenshots to <dir>
/// and quits. HOURGLASS_SELFTEST_WORLD also enters a throwaway world, and
/// HOURGLASS_SELFTEST_GLASSLAB adds the material comparison sheets. The test
/// needs -savedir <scratch folder>, because EnterWorld creates a real world
/// and profile on disk.
/// Shots need the window focused, hence runInBackground in TryStart.
/// </summary>
public class SelfTest : MonoBehaviour
{
    /// <summary>
    /// Output folder for report.txt and every picture; set by TryStart before Start runs, since
    /// Start creates it.
    /// </summary>
    string _out;
    /// <summary>
    /// Running totals of passed and failed checks; a step that throws inside Safe also adds one
    /// failure.
    /// </summary>
    int _pass;
    int _fail;
    /// <summary>
    /// Every report line in order, including engine errors caught by OnLog; Flush writes the whole
    /// list each time, so the file always holds everything so far.
    /// </summary>
    readonly List<string> _report = new();
    /// <summary>
    /// Centre of the flat workshop area found by FlatSpot; each scene places its stations at a
    /// fixed x offset from it.
    /// </summary>
    Vector3 _base;
    /// <summary>
    /// Glasses kept from the scenes for the showcase pictures; any stays null if its scene stopped
    /// early, and Showcase skips the null ones.
    /// </summary>
    HourglassPiece _smelterGlass, _kilnTopGlass, _spitGlass, _ovenGlass, _hiveGlass;

    public static void TryStart(GameObject host)
    {
        // A missing or empty variable leaves the game untouched: no component and no change to
        // background running.
        var dir = Environment.GetEnvironmentVariable("HOURGLASS_SELFTEST");
        if (string.IsNullOrEmpty(dir)) return;
        Application.runInBackground = true;
        // EnterWorld saves a player profile and a world to disk. Without
        // -savedir those go to the real saves folder.
        var args = System.Environment.GetCommandLineArgs();
        var onScratch = false;
        // The loop stops one short of the end so args[i + 1] always exists; a trailing -savedir
        // with no value is ignored. Each valid pair is applied in order.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1]))
            {
                Directory.CreateDirectory(args[i + 1]);
                Utils.SetSaveDataPath(args[i + 1]);
                onScratch = true;
            }
        // Without a scratch folder the component is never added, so nothing later can write a
        // world or profile.
        if (!onScratch)
        {
            HourglassPlugin.Log.LogError(
                "Self test needs -savedir <scratch folder>; not starting it.");
            return;
        }
        var t = host.AddComponent<SelfTest>();
        // Set right after AddComponent, so the field is filled before Unity calls Start on the new
        // component.
        t._out = dir;
    }

    static bool Flag(string name) =>
        (System.Environment.GetEnvironmentVariable("HOURGLASS_SELFTEST_" + name) ?? "") == "1";

    void Start()
    {
        // Invariant culture makes formatted numbers use a dot, which the expected strings such as
        // "Idle 1.00" or "at 0.50" rely on.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(_out);
        // From here on every engine error or exception, from any code, lands in the report with
        // its stack trace; Run removes the handler before quitting.
        Application.logMessageReceived += OnLog;
        StartCoroutine(Run());
    }

    void OnLog(string condition, string stackTrace, LogType type)
    {
        // Warnings and plain logs are dropped; only errors and exceptions are worth a line.
        if (type == LogType.Error || type == LogType.Exception)
            _report.Add($"[{type}] {condition}\n{stackTrace}");
    }

    IEnumerator Run()
    {
        // The main-menu wait gives up after ten minutes of real time; the passes then run anyway
        // and report their own failures.
        var timeout = Time.realtimeSinceStartup + 600;
        while ((FejdStartup.instance == null || ObjectDB.instance == null)
               && Time.realtimeSinceStartup < timeout) yield return null;
        yield return new WaitForSecondsRealtime(4);

        // The material lab needs no world, so it runs from the main menu before any world is
        // entered.
        if (Flag("GLASSLAB")) yield return StartCoroutine(Safe(GlassLab()));
        if (Flag("WORLD"))
        {
            yield return StartCoroutine(Safe(EnterWorld()));
            if (Player.m_localPlayer != null)
            {
                // Within the world only one pass runs: RESEARCH beats GLASSWORLD, and the workshop
                // is the default. None runs if the player never spawned.
                if (Flag("RESEARCH"))
                    yield return StartCoroutine(Safe(Research()));
                else if (Flag("GLASSWORLD"))
                    yield return StartCoroutine(Safe(GlassLabWorld()));
                else
                    yield return StartCoroutine(Safe(Workshop()));
            }
        }

        // The final tally is the last report line, so the file can be checked by reading its end.
        _report.Add($"RESULT pass {_pass} fail {_fail}");
        Flush();
        Application.logMessageReceived -= OnLog;
        // The short real-time pause lets the final write settle before the quit.
        yield return new WaitForSecondsRealtime(0.5f);
        Application.Quit();
    }

    /// <summary>
    /// Advances a coroutine by hand so an exception in any step is logged and counted as one
    /// failure instead of ending the calling chain. The yield sits outside the try because C#
    /// forbids a yield return inside a try block with a catch clause.
    /// </summary>
    IEnumerator Safe(IEnumerator inner)
    {
        while (true)
        {
            object cur;
            // MoveNext runs the inner code up to its next yield; when it returns false the inner
            // routine has finished normally.
            try { if (!inner.MoveNext()) yield break; cur = inner.Current; }
            catch (Exception ex) { _report.Add("step failed: " + ex); _fail++; yield break; }
            // Whatever the inner routine yields, such as a wait or a nested coroutine, is passed
            // on unchanged, so Unity honours it as if the inner routine were running directly.
            yield return cur;
        }
    }

    /// <summary>
    /// Overwrites the file with the full list each time, so an earlier flush is never lost on a
    /// later crash, only superseded.
    /// </summary>
    void Flush() => File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);

    void Check(string what, string actual, string expected)
    {
        // Exact ordinal comparison: "1.00" and "1.0" differ, which is why numbers are formatted
        // with fixed patterns in every call.
        var ok = actual == expected;
        if (ok) _pass++; else _fail++;
        // A line reads, for example, "FAIL current item: X (expected Y)", keeping both values side
        // by side.
        _report.Add((ok ? "PASS" : "FAIL") + " " + what + ": " + actual + " (expected " + expected + ")");
    }

    void Check(string what, bool ok, string detail = "")
    {
        if (ok) _pass++; else _fail++;
        // The detail is appended only when given, for example "PASS wall glass built on the wall"
        // without a colon.
        _report.Add((ok ? "PASS" : "FAIL") + " " + what + (detail.Length == 0 ? "" : ": " + detail));
    }

    // ---------- research pass ----------

    /// <summary>
    /// Everything read off the prefabs Valheim actually ships: what each work
    /// station produces and how it is fuelled, and the materials of a few
    /// reference objects.
    /// </summary>
    IEnumerator Research()
    {
        // Lists work stations straight from the scene's registered prefabs, so no world objects
        // are needed beyond the scene itself.
        var zs = ZNetScene.instance;
        // Null entries are skipped and the rest sorted by name, so two runs give report lines in
        // the same order and can be compared line by line.
        foreach (var prefab in zs.m_prefabs.Where(p => p != null).OrderBy(p => p.name))
        {
            // A prefab with several of these components gets one line for each, each tagged with
            // its kind at the start.
            var smelter = prefab.GetComponent<Smelter>();
            if (smelter != null)
                _report.Add($"SMELTER {prefab.name} '{smelter.m_name}' piece '{prefab.GetComponent<Piece>()?.m_name}' sec {smelter.m_secPerProduct} maxOre {smelter.m_maxOre} maxFuel {smelter.m_maxFuel} fuel/product {smelter.m_fuelPerProduct} fuelItem {smelter.m_fuelItem?.name} roof {smelter.m_requiresRoof} windmill {smelter.m_windmill != null} smoke {smelter.m_smokeSpawner != null} conv {string.Join(",", smelter.m_conversion.Select(c => c.m_from?.name + ">" + c.m_to?.name))}");
            var cook = prefab.GetComponent<CookingStation>();
            if (cook != null)
                _report.Add($"COOK {prefab.name} '{cook.m_name}' piece '{prefab.GetComponent<Piece>()?.m_name}' slots {cook.m_slots?.Length} fire {cook.m_requireFire} fuel {cook.m_useFuel} {cook.m_fuelItem?.name} max {cook.m_maxFuel} secPerFuel {cook.m_secPerFuel} whileEmpty {cook.m_useFueldWhileEmpty} overcook {cook.m_canOvercookItems} conv {string.Join(",", cook.m_conversion.Select(c => c.m_from?.name + ">" + c.m_to?.name + ":" + c.m_cookTime))}");
            var ferm = prefab.GetComponent<Fermenter>();
            if (ferm != null)
                _report.Add($"FERMENTER {prefab.name} '{ferm.m_name}' duration {ferm.m_fermentationDuration} conv {ferm.m_conversion.Count}");
            var hive = prefab.GetComponent<Beehive>();
            if (hive != null)
                _report.Add($"BEEHIVE {prefab.name} '{hive.m_name}' sec {hive.m_secPerUnit} max {hive.m_maxHoney} biome {hive.m_biome} cover {hive.m_maxCover} item {hive.m_honeyItem?.name}");
            var sap = prefab.GetComponent<SapCollector>();
            if (sap != null)
                _report.Add($"SAP {prefab.name} '{sap.m_name}' sec {sap.m_secPerUnit} max {sap.m_maxLevel} item {sap.m_spawnItem?.name}");
            var fire = prefab.GetComponent<Fireplace>();
            if (fire != null)
                _report.Add($"FIRE {prefab.name} '{fire.m_name}' piece {prefab.GetComponent<Piece>() != null} secPerFuel {fire.m_secPerFuel} max {fire.m_maxFuel} start {fire.m_startFuel} infinite {fire.m_infiniteFuel} fuel {fire.m_fuelItem?.name}");
        }

        // Materials and shaders of a few reference objects.
        foreach (var id in new[] { "Cart", "BronzeNails", "iron_grate", "IronNails", "wood_beam" })
        {
            // Build pieces are found in the scene's prefabs and items such as nails in the object
            // database, so both are tried.
            var pre = zs.GetPrefab(id) ?? ObjectDB.instance.GetItemPrefab(id);
            if (pre == null) { _report.Add("MAT " + id + ": missing"); continue; }
            // The true argument includes inactive children, so every renderer of the prefab is
            // listed.
            foreach (var r in pre.GetComponentsInChildren<Renderer>(true))
                _report.Add("MAT " + id + "/" + r.gameObject.name + ": " + string.Join(", ",
                    r.sharedMaterials.Where(m => m != null).Select(m => m.name + " [" + m.shader.name + "]")));
        }
        Flush();
        // Nothing here waits, so the routine ends on its first step; Safe still guards it.
        yield break;
    }

    // ---------- throwaway world ----------

    IEnumerator EnterWorld()
    {
        var fejd = FejdStartup.instance;
        if (fejd == null) { _report.Add("world: no FejdStartup"); yield break; }

        // The profile is saved to disk before Game.SetProfile names it, so the name refers to an
        // existing saved profile.
        var profile = new PlayerProfile("hourglasstester", FileHelpers.FileSource.Legacy);
        profile.SetName("Smith");
        // Clearing the first-spawn flag skips the first-arrival sequence, so the player is usable
        // as soon as it exists.
        profile.m_firstSpawn = false;
        profile.Save();
        Game.SetProfile("hourglasstester", FileHelpers.FileSource.Legacy);
        var world = new World("HourglassTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Legacy };
        // The world's metadata is written before the server is set up with it.
        world.SaveWorldFWLData(DateTime.Now);
        fejd.m_world = world;
        fejd.m_startingWorld = true;
        // Runs a local server for this world, so the test holds authority over every ZDO it writes
        // later.
        ZNet.SetServer(true, false, false, world.m_name, "", world);
        ZNet.ResetServerHost();
        fejd.TransitionToMainScene();
        _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);

        // Spawn wait is capped at five minutes of real time; the player must exist, the scene
        // manager must exist and teleporting must be over.
        var timeout = Time.realtimeSinceStartup + 300;
        while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting())
               && Time.realtimeSinceStartup < timeout) yield return null;
        // A missing player ends the step here; Run then skips every world pass because it checks
        // the local player again.
        if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }
        yield return new WaitForSecondsRealtime(6); // a save cycle and ground settling
        _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
    }

    static void Stand(Player p, Vector3 at)
    {
        // Drops the player onto the terrain 0.1 m above ground height at the given x and z,
        // ignoring the y passed in.
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
        p.transform.position = at;
        // Both the transform and the rigidbody are moved and the velocity zeroed, so physics
        // neither snaps the player back nor carries old motion.
        p.m_body.position = at;
        p.m_body.linearVelocity = Vector3.zero;
    }

    /// <summary>
    /// Destroys trees, logs, rocks, pickables and creatures near the test
    /// area, so they stay out of the shots.
    /// </summary>
    void ClearArea(Vector3 c, float r)
    {
        var n = 0;
        // Looks at every networked object in the scene, then filters; players are never removed.
        foreach (var z in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (z == null || !z.IsValid() || z.GetComponent<Player>() != null) continue;
            // Distance is measured in x and z only, so objects above or below the area still count
            // as inside.
            if (Utils.DistanceXZ(z.transform.position, c) > r) continue;
            // Only natural things and creatures go; build pieces spawned by the test have none of
            // these components and stay.
            if (z.GetComponent<TreeBase>() || z.GetComponent<TreeLog>()
                || z.GetComponent<Destructible>() || z.GetComponent<MineRock>()
                || z.GetComponent<MineRock5>() || z.GetComponent<Pickable>()
                || z.GetComponent<Character>())
            { z.Destroy(); n++; }
        }
        _report.Add("workshop: cleared " + n + " objects");
    }

    /// <summary>
    /// Walks rings around the player and takes the first meadow spot that
    /// lies above the water and stays flat for 12 m around.
    /// </summary>
    Vector3 FlatSpot(Vector3 from)
    {
        // Search rings run from 40 m to 296 m out in 8 m steps, 33 rings of 24 candidates each (15
        // degrees apart), 792 candidates at most.
        var w = ZoneSystem.instance.m_waterLevel;
        for (var r = 40f; r < 300; r += 8)
        {
            for (var a = 0; a < 24; a++)
            {
                var ang = a * Mathf.PI * 2 / 24;
                var p = new Vector3(from.x + Mathf.Cos(ang) * r, 0, from.z + Mathf.Sin(ang) * r);
                // Only meadow points are considered, so the area stays in the same biome's
                // lighting and ground.
                if (WorldGenerator.instance.GetBiome(p) != Heightmap.Biome.Meadows) continue;
                var g = ZoneSystem.instance.GetGroundHeight(p);
                // The centre must sit more than 2 m above sea level.
                var ok = g > w + 2;
                // Twelve directions 30 degrees apart, sampled at 4, 8 and 12 m, up to 36 samples;
                // each must be more than 1.5 m above water and within 1.6 m of the centre's
                // height. The first failure ends the check for that candidate.
                for (var t = 0; t < 12 && ok; t++)
                {
                    var tang = t * Mathf.PI / 6;
                    foreach (var d in new[] { 4f, 8f, 12f })
                    {
                        var gg = ZoneSystem.instance.GetGroundHeight(p + new Vector3(Mathf.Cos(tang), 0, Mathf.Sin(tang)) * d);
                        ok &= gg > w + 1.5f && Mathf.Abs(gg - g) < 1.6f;
                    }
                }
                // The returned point lies on the ground: y is the centre's terrain height.
                if (ok) return new Vector3(p.x, g, p.z);
            }
        }
        _report.Add("workshop: no flat spot found");
        // Fallback: 40 m along +x from the start at the start's height; the report line above
        // records that no spot was found.
        return from + new Vector3(40, 0, 0);
    }

    /// <summary>Camera pose looking at a target from a bearing (0 = north).</summary>
    static Pose Look(Vector3 target, float bearing, float dist, float height)
    {
        // Rotates +z by the bearing, moves out by dist and up by height, then looks back at the
        // target; bearing 180 with dist 3.4 puts the camera 3.4 m along -z from the target.
        var pos = target + Quaternion.Euler(0, bearing, 0) * Vector3.forward * dist + Vector3.up * height;
        return new Pose(pos, Quaternion.LookRotation(target - pos));
    }

    /// <summary>Takes a main-camera screenshot with the HUD hidden.</summary>
    IEnumerator MainShot(string name, Pose pose, float fovDeg = 50)
    {
        var cam = Utils.GetMainCamera();
        var gc = GameCamera.instance;
        if (cam == null) { _report.Add("mainshot: no camera"); yield break; }
        // The game camera is switched off so its own update does not move the main camera away
        // from the pose set below.
        if (gc != null) gc.enabled = false;
        if (Hud.instance != null) Hud.instance.m_userHidden = true;
        cam.transform.SetPositionAndRotation(pose.position, pose.rotation);
        var oldFov = cam.fieldOfView;
        cam.fieldOfView = fovDeg;
        // Two frames let the new pose, field of view and hidden HUD take effect before the
        // end-of-frame capture.
        yield return null; yield return null;
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
        // Two more frames pass before anything is restored, so the capture is taken with this
        // setup.
        yield return null; yield return null;
        // View angle, game camera and HUD are restored in that order.
        cam.fieldOfView = oldFov;
        if (gc != null) gc.enabled = true;
        if (Hud.instance != null) Hud.instance.m_userHidden = false;
    }

    /// <summary>
    /// Captures the screen as it is, HUD included; HoverShot uses it so the hover text on screen is
    /// part of the picture.
    /// </summary>
    IEnumerator Shot(string name)
    {
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
        yield return null; yield return null;
    }

    static void SavePng(Texture tex, string path)
    {
        // Blitting into a temporary render texture lets textures whose pixels are not readable on
        // the CPU, such as rendered icons, be copied out.
        var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(tex, rt);
        var prev = RenderTexture.active;
        // ReadPixels reads from the active render texture, so it is switched to the copy target
        // and the previous one restored afterwards.
        RenderTexture.active = rt;
        var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
        copy.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        // When the encoder cannot be found, EncodePng gives an empty array and an empty file is
        // written.
        File.WriteAllBytes(path, EncodePng(copy));
        // The readable copy is only needed for encoding and is destroyed straight away.
        Object.Destroy(copy);
    }

    // UnityEngine.ImageConversionModule sits in a separate assembly that the
    // plugin's build does not reference; resolve the method at run time.
    static byte[] EncodePng(Texture2D tex)
    {
        // Looked up by assembly-qualified name on every call; a missing type or method yields an
        // empty array instead of an exception.
        var imaging = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
        var encode = imaging?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
        return encode != null ? (byte[])encode.Invoke(null, new object[] { tex }) : System.Array.Empty<byte>();
    }

    /// <summary>
    /// Newlines become '|' so multi-line hover text fits on one report line; null prints as "null".
    /// </summary>
    static string Flat(string s) => s?.Replace('\n', '|') ?? "null";

    // ---------- material laboratory ----------

    /// <summary>
    /// Renders one sandglass with several glass material settings, each to
    /// its own picture, and lists the glass, sand and reference materials.
    /// </summary>
    IEnumerator GlassLab()
    {
        // Mats must be initialised before its glass and sand materials are read.
        Mats.Init();
        var base0 = Mats.Glass;
        // Records the glass material's shader, queue, keywords, colour, blend mode and smoothness
        // as a baseline for the variants below.
        _report.Add($"glass: shader {base0.shader.name} queue {base0.renderQueue} keywords [{string.Join(",", base0.shaderKeywords)}] color {base0.color} mode {base0.GetFloat("_Mode")} gloss {base0.GetFloat("_Glossiness")}");
        var sand = Mats.Sand;
        _report.Add($"sand: shader {sand.shader.name} queue {sand.renderQueue} color {sand.color} tex {(sand.mainTexture != null ? sand.mainTexture.name : "-")}");

        // Each tuple is a file name, an alpha, a smoothness, a premultiplied-alpha switch and a
        // hide switch. "now" repeats the current values so it gives a reference picture.
        var variants = new[]
        {
            ("now", base0.color.a, base0.GetFloat("_Glossiness"), false, false),
            ("hidden", 0f, 0f, false, true),
            ("a10_g85", 0.10f, 0.85f, false, false),
            ("a30_g90", 0.30f, 0.90f, false, false),
            ("a20_g60", 0.20f, 0.60f, false, false),
        };
        var c0 = base0.color;
        foreach (var (name, alpha, gloss, premul, hide) in variants)
        {
            // A fresh model per variant, with the sand set to 35 percent progress, so every
            // picture shows the same state.
            var model = HourglassModel.Create(Variant.All[0]);
            model.GetComponent<SandglassVisual>().SetProgress(0.35f);
            if (hide)
            {
                // Renderers are matched by reference to the shared glass material; the hidden
                // variant shows the model with no glass at all.
                foreach (var r in model.GetComponentsInChildren<Renderer>())
                    if (r.sharedMaterial == base0) r.enabled = false;
            }
            else
            {
                // A copy of the glass material keeps its colour but takes the variant's alpha and
                // smoothness, so only those two differ between pictures.
                var m = new Material(base0);
                m.color = new Color(c0.r, c0.g, c0.b, alpha);
                m.SetFloat("_Glossiness", gloss);
                if (premul)
                {
                    // Blend mode 3 with source blend One and the premultiply keyword in place of
                    // alpha blending.
                    m.SetFloat("_Mode", 3);
                    m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                    m.DisableKeyword("_ALPHABLEND_ON");
                    m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                }
                foreach (var r in model.GetComponentsInChildren<Renderer>())
                    if (r.sharedMaterial == base0) r.sharedMaterial = m;
            }
            // UseCache is off so each variant is really rendered instead of returning the picture
            // of an earlier model.
            var sprite = Jotunn.Managers.RenderManager.Instance.Render(
                new Jotunn.Managers.RenderManager.RenderRequest(model)
                {
                    Rotation = Quaternion.Euler(10, 0, 0) * Quaternion.Euler(0, 200, 0),
                    Width = 384, Height = 384, UseCache = false
                });
            if (sprite != null) SavePng(sprite.texture, Path.Combine(_out, "lab_" + name + ".png"));
            // Destroyed immediately, so the model is gone before the next variant is built and
            // rendered.
            Object.DestroyImmediate(model);
            yield return null;
        }

        // Reference materials from the game's own crystal and black metal pieces.
        foreach (var id in new[] { "crystal_wall_1x1", "piece_chest_blackmetal", "Crystal" })
        {
            // Looked up through Jotunn's prefab manager; a missing id is skipped silently.
            var pre = PrefabManager.Instance.GetPrefab(id);
            if (pre == null) continue;
            foreach (var r in pre.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null)
                        _report.Add($"MAT {id}/{r.name}: {m.name} [{m.shader.name}] queue {m.renderQueue} kw [{string.Join(",", m.shaderKeywords)}]");
        }
        Flush();
    }

    IEnumerator GlassLabWorld()
    {
        var p = Player.m_localPlayer;
        // God and ghost mode keep the player unharmed while the rows are built and photographed.
        p.SetGodMode(true);
        p.SetGhostMode(true);
        // The day clock is pinned at 0.37 of a day in clear weather, so every shot shares the same
        // light until the afternoon shot changes it.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.37f;
        EnvMan.instance.m_debugEnv = "Clear";
        // A row of glasses on a plank floor, one per material variant,
        // photographed in daylight.
        var spot = FlatSpot(p.transform.position);
        // The player stands 4 m south of the spot, so the area around it is loaded before it is
        // cleared.
        Stand(p, spot + new Vector3(0, 0, -4));
        yield return new WaitForSecondsRealtime(2);
        ClearArea(spot, 15);
        var crystal = Mats.Glass;
        Material particle = null;
        // The last renderer on the nails whose shader name contains "Particles" supplies the
        // particle material; with none found that variant is left out.
        foreach (var r in ObjectDB.instance.GetItemPrefab("BronzeNails").GetComponentsInChildren<Renderer>(true))
            if (r.sharedMaterial != null && r.sharedMaterial.shader.name.Contains("Particles"))
                particle = r.sharedMaterial;
        // Every entry except the first is a copy of the crystal glass material, changed below by
        // index: lower smoothness, no rain keyword, and alpha 0.06 with smoothness 0.5.
        var lab = new List<(string name, Material mat)>
        {
            ("crystal_now", crystal),
            ("crystal_gloss15", new Material(crystal) { }),
            ("crystal_norain", new Material(crystal) { }),
            ("crystal_a06", new Material(crystal) { }),
        };
        lab[1].mat.SetFloat("_Glossiness", 0.15f);
        lab[2].mat.DisableKeyword("_ADDRAIN_ON");
        lab[3].mat.color = new Color(crystal.color.r, crystal.color.g, crystal.color.b, 0.06f);
        lab[3].mat.SetFloat("_Glossiness", 0.5f);
        if (particle != null)
        {
            var b = new Material(particle);
            b.mainTexture = null;
            // The tint is set only where the shader has that property; the main colour is set in
            // any case.
            if (b.HasProperty("_TintColor")) b.SetColor("_TintColor", new Color(0.42f, 0.47f, 0.5f, 0.12f));
            b.color = new Color(0.85f, 0.93f, 0.95f, 0.12f);
            lab.Add(("particle", b));
            _report.Add($"particle shader {particle.shader.name} props tint {particle.HasProperty("_TintColor")}");
        }
        // A null material marks the variant whose glass renderers are switched off.
        lab.Add(("hidden", (Material)null));
        // A plank floor for the row to stand on.
        var top = ZoneSystem.instance.GetGroundHeight(spot) + 1.0f;
        // Four planks centred at x offsets -3, -1, 1 and 3 m from the spot.
        for (var i = -2; i <= 1; i++)
        {
            var f = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"),
                new Vector3(spot.x + i * 2 + 1, top, spot.z), Quaternion.identity);
            // SyncTransforms makes collider bounds reflect the newly instantiated plank before its
            // top is measured.
            Physics.SyncTransforms();
            var topY = f.GetComponentsInChildren<Collider>().Max(cc => cc.bounds.max.y);
            // Each plank is shifted so its highest collider top lies exactly at top, whatever its
            // pivot height.
            f.transform.position += Vector3.up * (top - topY);
        }
        Physics.SyncTransforms();
        for (var i = 0; i < lab.Count; i++)
        {
            // Glasses sit 0.8 m apart, centred on the spot: with six entries the offsets are -2.0,
            // -1.2, -0.4, 0.4, 1.2 and 2.0 m.
            var at = spot + new Vector3((i - (lab.Count - 1) * 0.5f) * 0.8f, 0, 0);
            at.y = top;
            var g = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_hourglass_wood"), at,
                Quaternion.Euler(0, 180, 0));
            // The glass component is switched off so it cannot replace the 35 percent progress set
            // on the next line.
            g.GetComponent<HourglassPiece>().enabled = false;
            g.GetComponentInChildren<SandglassVisual>().SetProgress(0.35f);
            foreach (var r in g.GetComponentsInChildren<Renderer>())
                if (r.sharedMaterial == crystal)
                {
                    // Only renderers that use the crystal glass material change; sand and frame
                    // keep theirs.
                    if (lab[i].mat == null) r.enabled = false; else r.sharedMaterial = lab[i].mat;
                }
            _report.Add($"lab {i}: {lab[i].name}");
        }
        yield return new WaitForSecondsRealtime(2);
        // The camera aims 0.45 m above the plank tops, about where the glasses' middles are.
        var mid = new Vector3(spot.x, top + 0.45f, spot.z);
        yield return StartCoroutine(MainShot("glw_front", Look(mid, 180, 3.4f, 0.5f), 45));
        yield return StartCoroutine(MainShot("glw_side", Look(mid, 140, 3.6f, 1.2f), 45));
        // Moving the pinned time to 0.60 gives the same row in afternoon light for the third shot.
        EnvMan.instance.m_debugTime = 0.60f;
        yield return new WaitForSecondsRealtime(1.5f);
        yield return StartCoroutine(MainShot("glw_afternoon", Look(mid, 200, 3.4f, 0.6f), 45));
        Flush();
    }

    // ---------- the workshop ----------

    IEnumerator Workshop()
    {
        var p = Player.m_localPlayer;
        p.SetGodMode(true);
        p.SetGhostMode(true);
        // No placement cost lets Build place pieces from the hammer without any materials in the
        // inventory.
        p.m_noPlacementCost = true;
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.36f; // mid-morning
        EnvMan.instance.m_debugEnv = "Clear";
        Registration();

        // Undergrowth would crowd every shot.
        if (ClutterSystem.instance != null)
        {
            // Ground clutter is cut to 12 percent of its normal amount and the clutter already
            // present removed.
            ClutterSystem.instance.m_amountScale = 0.12f;
            ClutterSystem.instance.ClearAll();
        }

        // Move the clock on, then find a flat spot for the workshop.
        ZNet.instance.m_netTime += 4000;
        // The spot is searched from where the player spawned, after the clock has been moved on.
        _base = FlatSpot(p.transform.position);
        _report.Add($"workshop: flat spot {_base}");
        // The player stands 6 m south of the base, and the wait lets that area load before the 40
        // m clearing.
        Stand(p, _base + new Vector3(0, 0, -6));
        yield return new WaitForSecondsRealtime(2);
        ClearArea(_base, 40);
        yield return new WaitForSecondsRealtime(1);

        // Each scene has its own Safe wrapper, so a failure in one is counted and the next still
        // runs; the flush after each keeps the report current.
        yield return StartCoroutine(Safe(SmelterScene(p)));
        Flush();
        yield return StartCoroutine(Safe(CookingScene(p)));
        Flush();
        yield return StartCoroutine(Safe(OvenScene(p)));
        Flush();
        yield return StartCoroutine(Safe(OtherStations(p)));
        Flush();
        // Showcase runs last because it photographs the glasses the earlier scenes kept in fields.
        yield return StartCoroutine(Safe(Showcase(p)));
        Flush();
    }

    // ---------- scene 0: everything registered ----------

    void Registration()
    {
        var n = 0;
        // Runs over every variant, whether or not its prefab exists; missing parts show as "-" or
        // empty values in that variant's line.
        foreach (var v in Variant.All)
        {
            var go = ZNetScene.instance.GetPrefab(v.Prefab);
            var piece = go != null ? go.GetComponent<Piece>() : null;
            // A missing icon leaves icon null, so no picture is written and the variant does not
            // count below.
            Pieces.Icons.TryGetValue(v.Prefab, out var icon);
            if (icon != null) SavePng(icon.texture, Path.Combine(_out, "icon_" + v.Prefab + ".png"));
            var cost = piece == null ? "-" : string.Join(",",
                piece.m_resources.Select(r => (r.m_resItem != null ? r.m_resItem.name : "MISSING") + ":" + r.m_amount));
            _report.Add($"piece {v.Prefab} '{Lang.L("$" + v.Token)}' icon {icon != null} cost {cost} cat {piece?.m_category} station {piece?.m_craftingStation?.name} hammer {PieceInHammer(go)}");
            // A variant counts only if it has a prefab, a Piece, an icon, a glass component and a
            // place in the hammer; the check below expects every variant to pass.
            if (go != null && piece != null && icon != null && go.GetComponent<HourglassPiece>() != null && PieceInHammer(go)) n++;
            if (Flag("SHOTS"))
            {
                var model = HourglassModel.Create(v);
                // With the SHOTS flag, each model is also rendered at 512 pixels and saved, then
                // destroyed.
                var s = Pieces.RenderIcon(model, 512);
                if (s != null) SavePng(s.texture, Path.Combine(_out, "render_" + v.Prefab + ".png"));
                Object.Destroy(model);
            }
        }
        Check("pieces registered with icon, component and in the hammer", n.ToString(), Variant.All.Length.ToString());
        // Recipes as the game sees them.
        Check("wood recipe", Cost("piece_hourglass_wood"),
            "Wood:2,Resin:4,Stone:1 @piece_workbench");
        Check("bronze wall recipe", Cost("piece_hourglass_bronze_wall"),
            "Bronze:3,Resin:4,Stone:1 @forge");
    }

    static bool PieceInHammer(GameObject go)
    {
        // Follows the hammer item to its build piece table; a missing hammer, drop or table gives
        // false through the null-conditional chain.
        var pieces = ObjectDB.instance.GetItemPrefab("Hammer")
            ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        return pieces != null && go != null && pieces.m_pieces.Contains(go);
    }

    static string Cost(string prefab)
    {
        // A missing prefab or piece gives "-"; otherwise the resources in their listed order,
        // joined by commas, then the crafting station's prefab name.
        var p = ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Piece>();
        return p == null ? "-" : string.Join(",", p.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))
               + " @" + p.m_craftingStation?.name;
    }

    // ---------- scene 1: the smelter ----------

    IEnumerator SmelterScene(Player p)
    {
        // The smelter stands 9 m west of the base and the kiln 3.6 m east of it, so the glass near
        // the smelter has a second station in reach for the E tests.
        var at = _base + new Vector3(-9, 0, 0);
        var smelter = Spawn<Smelter>("smelter", at, 180);
        var kiln = Spawn<Smelter>("charcoal_kiln", at + new Vector3(3.6f, 0, 0), 180);
        yield return new WaitForSecondsRealtime(1.5f);

        // The glass stands 0.8 m east and 1.6 m south of the smelter, much closer to it than to
        // the kiln.
        var glass = SpawnGlass("piece_hourglass_wood", at + new Vector3(0.8f, 0, -1.6f), 200);
        _smelterGlass = glass;
        Stand(p, at + new Vector3(1.5f, 0, -5));
        // WaitFor gives up after 6 s without failing; the checks after it report what was seen.
        yield return WaitFor(() => glass.Station != null, 6);
        _report.Add($"smelter glass: in reach {glass.InReach} → {Name(glass.Station)}");
        Check("a fresh glass watches the nearest work station", Name(glass.Station), "smelter");
        var gz = glass.GetComponent<ZNetView>().GetZDO();
        // The ZDO holds the stable hash of the pinned prefab's name; on a mismatch the raw stored
        // number is printed so the failure shows what was kept.
        Check("and keeps it in its ZDO", gz.GetInt(HourglassPiece.ZPinPrefab, 0) == "smelter".GetStableHashCode() ? "smelter" : gz.GetInt(HourglassPiece.ZPinPrefab, 0).ToString(), "smelter");
        // An idle station shows a run-out glass: shown sand at 1.00.
        Check("idle smelter: glass run out", glass.Current.State + " " + glass.Clock.Shown.ToString("0.00"), "Idle 1.00");

        // Three copper ores and ten fuel; the expectations below treat three bars as 90 s of
        // baking in total.
        for (var i = 0; i < 3; i++) smelter.QueueOre("CopperOre", false);
        smelter.SetFuel(10);
        var turns0 = glass.Turns;
        yield return WaitFor(() => glass.Current.State == CycleState.Running, 4);
        Check("loading an empty smelter turns the glass over", (glass.Turns - turns0).ToString(), "1");
        Check("current item", glass.Current.Item, Token("CopperOre"));
        yield return new WaitForSecondsRealtime(6);
        var cycle = glass.Current;
        _report.Add($"smelter: bake {cycle.Elapsed:0.0}/{cycle.Total} shown {glass.Clock.Shown:0.000} truth {cycle.Fraction:0.000} running {glass.Clock.Running} stream {glass.Glass.IsRunning}");
        // The allowed gap is 8/150, about 0.053 of a full glass, between the shown sand and the
        // station's own fraction.
        Check("sand follows the bake timer (within 1.5 ticks)",
            Mathf.Abs(glass.Clock.Shown - cycle.Fraction) <= 8f / 150,
            $"{glass.Clock.Shown:0.000} vs {cycle.Fraction:0.000}");
        Check("all done = 3 bars less the baked seconds",
            Mathf.Abs(cycle.AllDone - (90 - cycle.Elapsed)) < 0.01f, $"{cycle.AllDone:0.0}");
        yield return StartCoroutine(MainShot("w1_smelter_running", Front(glass, 1.5f, 0.35f, 25), 40));

        // Bake the first bar to its end, with more ore left.
        smelter.SetBakeTimer(27);
        turns0 = glass.Turns;
        yield return WaitFor(() => glass.Turns > turns0, 8);
        // After one bar the cycle shows one more turn and one ore waiting, and since ore remains
        // the chime count must stay the same.
        Check("a finished bar turns the glass over", $"turns +{glass.Turns - turns0} waiting {glass.Current.Waiting}", "turns +1 waiting 1");
        Check("no bell while ore is left", glass.Chimes.ToString(), "0");

        // Fuel gone: production stops, the glass stops with it, and the
        // stall is named.
        smelter.SetFuel(0);
        yield return WaitFor(() => glass.Current.State == CycleState.Paused, 4);
        // The shown sand is sampled once paused and again 2.5 s later; moving more than 0.002
        // counts as moved.
        var cookA = glass.Clock.Shown;
        yield return new WaitForSecondsRealtime(2.5f);
        Check("no coal: stands still", $"{glass.Current.State} {glass.Current.Stall} running {glass.Clock.Running} moved {Mathf.Abs(glass.Clock.Shown - cookA) > 0.002f}", "Paused NoFuel running False moved False");
        Words("smelter paused", glass);

        smelter.SetFuel(10);
        yield return WaitFor(() => glass.Current.State == CycleState.Running, 4);
        Check("coal again: runs on", glass.Clock.Running.ToString(), "True");

        // Two iron ore, little coal and a short bake left, for the hover texts.
        for (var i = 0; i < 2; i++) smelter.QueueOre("IronOre", false);
        smelter.SetFuel(3);
        smelter.SetBakeTimer(10);
        yield return new WaitForSecondsRealtime(1.2f);
        // The wood readout setting is saved here and restored after the loop, so later scenes see
        // the original setting.
        var saved = Cfg.ReadoutWood.Value;
        // Every readout setting in both languages.
        foreach (var lang in new[] { "English", "German" })
        {
            Localization.instance.SetLanguage(lang);
            foreach (var readout in new[] { Readout.Exact, Readout.Rough, Readout.Glance })
            {
                Cfg.ReadoutWood.Value = readout;
                var hover = Flat(glass.GetHoverText());
                _report.Add($"hover {lang} {readout}: {hover}");
                // A clock time looks like "1:05": a digit, a colon and two digits.
                var timed = Regex.IsMatch(hover, @"\d:\d\d");
                if (readout == Readout.Exact)
                    Check(lang + " exact: clock times and coal warning",
                        timed && (hover.Contains("Coal runs out") || hover.Contains("aufgebraucht")), hover);
                if (readout == Readout.Rough)
                    Check(lang + " rough: spoken times, no clock",
                        !timed && (hover.Contains("about") || hover.Contains("etwa") || hover.Contains("under") || hover.Contains("keine")), hover);
                if (readout == Readout.Glance)
                    Check(lang + " glance: no times at all",
                        !timed && !Regex.IsMatch(hover, @"\d+ (min|Min|sec|Sek)") && !hover.Contains("about") && !hover.Contains("etwa"), hover);
            }
        }
        // English is restored because later checks look for English phrases in hover texts.
        Localization.instance.SetLanguage("English");
        Cfg.ReadoutWood.Value = saved;

        // E on the glass moves it to the kiln.
        glass.Interact(p, false, false);
        yield return new WaitForSecondsRealtime(0.5f);
        Check("E watches the kiln", Name(glass.Station), "charcoal_kiln");
        // A scan run by hand must not move the glass back to the nearest station while one is
        // pinned.
        glass.Scan();
        Check("a scan keeps the chosen kiln", Name(glass.Station), "charcoal_kiln");
        Check("kiln pinned in the ZDO", gz.GetInt(HourglassPiece.ZPinPrefab, 0) == "charcoal_kiln".GetStableHashCode() ? "kiln" : "other", "kiln");
        Check("empty kiln: run out", glass.Current.State.ToString(), "Idle");
        // A second E goes back to the smelter.
        glass.Interact(p, false, false);
        yield return new WaitForSecondsRealtime(0.5f);
        Check("E again: back to the smelter", Name(glass.Station), "smelter");

        // Last bar: the bell rings once the glass has run out.
        ZdoOf(smelter).Set(ZDOVars.s_queued, 1);
        smelter.SetFuel(10);
        smelter.SetBakeTimer(27);
        var chimes0 = glass.Chimes;
        yield return WaitFor(() => glass.Current.State == CycleState.Idle, 8);
        // The chime is checked only after the sand has fully run out to 0.999 or more.
        yield return WaitFor(() => glass.Clock.Shown >= 0.999f, 4);
        Check("last bar: the bell rings once, the glass runs out", $"chimes +{glass.Chimes - chimes0} {glass.Current.State} {glass.Clock.Shown:0.00}", "chimes +1 Idle 1.00");

        // Runs in its own Safe wrapper, so a failure while building on the kiln counts once and
        // ends only that part.
        yield return StartCoroutine(Safe(PlaceOnTop(p, kiln)));
    }

    /// <summary>
    /// Assumes the component's object carries a ZNetView.
    /// </summary>
    static ZDO ZdoOf(Component s) => s.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Builds a wood glass on top of the kiln with the hammer: a ray down
    /// through the kiln's solid colliders finds its top.
    /// </summary>
    IEnumerator PlaceOnTop(Player p, Smelter kiln)
    {
        // Only solid colliders count; their combined bounds give the kiln's top, and cs[0] exists
        // only if the kiln has at least one.
        var cs = kiln.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
        var b = cs[0].bounds; foreach (var c in cs) b.Encapsulate(c.bounds);
        // The ray starts 3 m above the bounds' top and 0.1 m south of their centre.
        var eye = b.center + Vector3.up * (b.extents.y + 3) + new Vector3(0, 0, -0.1f);
        // Uses the player's own placement mask and ignores triggers, so it hits what the build
        // ghost would rest on; a hit on any other object ends the step with a report line.
        if (!Physics.Raycast(eye, Vector3.down, out var hit, 10, p.m_placeRayMask, QueryTriggerInteraction.Ignore)
            || hit.collider.GetComponentInParent<Smelter>() != kiln)
        { _report.Add("place on top: no kiln surface below " + eye + " → " + (hit.collider != null ? hit.collider.name + " of " + hit.collider.transform.root.name : "nothing")); yield break; }
        _report.Add($"place on top: kiln top at {hit.point.y - kiln.transform.position.y:0.00} m, normal {hit.normal}");
        HourglassPiece placed = null;
        // The camera eye is 2.4 m above and 1.4 m south of the hit point, looking at it; the
        // callback stores the new glass.
        yield return StartCoroutine(Build(p, "piece_hourglass_wood", hit.point + new Vector3(0, 2.4f, -1.4f), hit.point, 0,
            g => placed = g));
        Check("built on top of the kiln", placed != null, placed != null ? $"at {placed.transform.position.y - kiln.transform.position.y:0.00} m" : "");
        if (placed == null) yield break;
        // The built glass must stand within 0.25 m of the surface the ray hit.
        Check("standing on the kiln's top", Mathf.Abs(placed.transform.position.y - hit.point.y) < 0.25f, $"{placed.transform.position.y - hit.point.y:0.000}");
        yield return WaitFor(() => placed.Station != null, 5);
        Check("the glass on the kiln watches the kiln", Name(placed.Station), "charcoal_kiln");
        _kilnTopGlass = placed;
    }

    // ---------- scene 2: campfire glass on a cooking station ----------

    /// <summary>
    /// A spit over a campfire: the glass follows the meat, then the fire.
    /// </summary>
    IEnumerator CookingScene(Player p)
    {
        // The fire pit and the spit share one point 3 m east of the base, so the spit stands over
        // the fire.
        var at = _base + new Vector3(3, 0, 0);
        var fire = Spawn<Fireplace>("fire_pit", at, 0);
        var spit = Spawn<CookingStation>("piece_cookingstation", at, 0);
        yield return new WaitForSecondsRealtime(1);
        // Fuel is written after a one-second wait, so it goes to a ZDO the fire already has.
        fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 6f);

        var glass = SpawnGlass("piece_hourglass_bronze", at + new Vector3(1.1f, 0, -1.2f), 160);
        _spitGlass = glass;
        Stand(p, at + new Vector3(1, 0, -5));
        yield return WaitFor(() => glass.Station != null, 6);
        Check("next to spit and campfire, the glass watches the spit", Name(glass.Station), "piece_cookingstation");
        yield return WaitFor(() => spit.IsFireLit(), 8);
        Check("the campfire heats the spit", spit.IsFireLit().ToString(), "True");
        // Slot 0 starts with 4 s cooked and slot 1 with 18 s, so slot 1 finishes first and the
        // glass should follow it with one piece waiting.
        spit.SetSlot(0, "RawMeat", 4, CookingStation.Status.NotDone, false);
        spit.SetSlot(1, "RawMeat", 18, CookingStation.Status.NotDone, false);
        yield return WaitFor(() => glass.Current.State == CycleState.Running, 4);
        var cycle = glass.Current;
        _report.Add($"spit: next {cycle.Item} {cycle.Elapsed:0.0}/{cycle.Total} waiting {cycle.Waiting} all done {cycle.AllDone:0.0} burn {cycle.Burn}");
        Check("the glass follows the piece done first", $"{cycle.Item} waiting {cycle.Waiting} burn {cycle.Burn}", Token("RawMeat") + " waiting 1 burn False");
        // The expected figure is 25 - (Elapsed - 14), within 1.5 s: with Elapsed 18 that is 21 s.
        Check("all done when the other piece is", Mathf.Abs(cycle.AllDone - (25 - (cycle.Elapsed - 14))) < 1.5f, $"{cycle.AllDone:0.0}");
        Words("spit cooking", glass);
        yield return StartCoroutine(MainShot("w2_spit_running", Front(glass, 1.6f, 0.45f, -20), 40));

        // First meat off: the bell, and the glass turns to the second piece.
        var chimes0 = glass.Chimes;
        var turns0 = glass.Turns;
        // Waits up to 12 s for the first piece to be ready, then 0.6 s more for the turn and the
        // bell to be counted.
        yield return WaitFor(() => glass.Current.Ready > 0, 12);
        yield return new WaitForSecondsRealtime(0.6f);
        var rd = glass.Current;
        Check("first meat done: bell, the glass turns to the other piece",
            $"chimes +{glass.Chimes - chimes0} turns +{glass.Turns - turns0} ready {rd.Ready} burn {rd.Burn} item {rd.Item}",
            "chimes +1 turns +1 ready 1 burn False item " + Token("RawMeat"));
        Check("the done piece is named with its burn time", glass.GetHoverText().Contains("1 done, burns in"), Flat(glass.GetHoverText()));
        Words("spit burning", glass);

        // Fire goes out: nothing cooks, the glass stalls.
        fire.GetComponent<ZNetView>().Destroy();
        yield return WaitFor(() => glass.Current.State == CycleState.Paused, 8);
        // Slot 0's cooked time is read twice, 2.5 s apart; with no fire it must not grow.
        spit.GetSlot(0, out _, out var cooked, out _, out _);
        yield return new WaitForSecondsRealtime(2.5f);
        spit.GetSlot(0, out _, out var cooked2, out _, out _);
        Check("no fire: the spit stands still, and so does its meat", $"{glass.Current.State} {glass.Current.Stall} cooked +{cooked2 - cooked:0.0}", "Paused NoFire cooked +0.0");

        // A new fire with two logs; E moves the glass to the fire.
        fire = Spawn<Fireplace>("fire_pit", at, 0);
        yield return new WaitForSecondsRealtime(1);
        // With the expected 5000 s per log, fuel of 2.0006 leaves about 3 s of the current log, so
        // the next turn comes well within the 10 s wait.
        fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 2.0006f);
        yield return WaitFor(() => glass.Current.State == CycleState.Running, 8);
        // E moves the glass from the spit to the fire.
        glass.Interact(p, false, false);
        yield return new WaitForSecondsRealtime(0.6f);
        Check("E watches the campfire", Name(glass.Station), "fire_pit");
        cycle = glass.Current;
        Check("the fire's cycle is one log", $"{cycle.FuelClock} total {cycle.Total} waiting {cycle.Waiting}", "True total 5000 waiting 2");
        Words("campfire", glass);
        turns0 = glass.Turns;
        yield return WaitFor(() => glass.Turns > turns0, 10);
        Check("a log burnt down: the glass turns over", $"turns +{glass.Turns - turns0} waiting {glass.Current.Waiting}", "turns +1 waiting 1");

        // Finished food taken off the spit must not ring the bell.
        glass.Interact(p, false, false);
        yield return new WaitForSecondsRealtime(0.4f);
        // Both slots are set done, then emptied as if taken off; the chime count is read in
        // between, so only the emptying is measured.
        spit.SetSlot(0, "CookedMeat", 30, CookingStation.Status.Done, false);
        spit.SetSlot(1, "CookedMeat", 30, CookingStation.Status.Done, false);
        yield return new WaitForSecondsRealtime(0.8f);
        chimes0 = glass.Chimes;
        spit.SetSlot(0, "", 0, CookingStation.Status.NotDone, false);
        spit.SetSlot(1, "", 0, CookingStation.Status.NotDone, false);
        yield return WaitFor(() => glass.Current.State == CycleState.Idle, 4);
        Check("food taken off: no bell", (glass.Chimes - chimes0).ToString(), "0");
    }

    // ---------- scene 3: the oven and a glass held by a wall ----------

    /// <summary>
    /// An oven with a wood wall beside it. A bronze wall glass is built on
    /// that wall with the hammer and must watch the oven.
    /// </summary>
    IEnumerator OvenScene(Player p)
    {
        var at = _base + new Vector3(12, 0, 0);
        // The oven stands 12 m east of the base; the wall is 1.7 m east and 2.4 m north of it.
        var oven = Spawn<CookingStation>("piece_oven", at, 0);
        var wallAt = at + new Vector3(1.7f, 0, 2.4f);
        var wall = Spawn<WearNTear>("woodwall", wallAt, 0)?.gameObject;
        yield return new WaitForSecondsRealtime(1.5f);
        if (wall == null) { _report.Add("oven: no woodwall prefab"); yield break; }
        // Seat the wall on the ground.
        var bottom = wall.GetComponentsInChildren<Collider>().Min(c => c.bounds.min.y);
        wall.transform.position += Vector3.up * (ZoneSystem.instance.GetGroundHeight(wallAt) - bottom);
        // Collider bounds are refreshed so the report and the raycast below see the moved wall.
        Physics.SyncTransforms();
        foreach (var c in wall.GetComponentsInChildren<Collider>())
            _report.Add($"wall collider {c.name} trigger {c.isTrigger} layer {LayerMask.LayerToName(c.gameObject.layer)} bounds {c.bounds.center - wallAt:F2} size {c.bounds.size:F2} (ground {ZoneSystem.instance.GetGroundHeight(wallAt) - wallAt.y:F2})");
        // Bounds start at the oven's position with zero size and grow over each solid collider.
        var ob = oven.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger)
            .Aggregate(new Bounds(oven.transform.position, Vector3.zero), (acc, c) => { acc.Encapsulate(c.bounds); return acc; });
        _report.Add($"oven bounds {ob.size:F2} center {ob.center - at:F2}");
        // The target is 1.9 m east of the oven and 1.3 m above the ground, on the wall's z line;
        // the eye is 0.2 m west, 0.4 m above, and 1.6 m south of the oven.
        var target = new Vector3(at.x + 1.9f, ZoneSystem.instance.GetGroundHeight(at) + 1.3f, wallAt.z);
        var eye = new Vector3(target.x - 0.2f, target.y + 0.4f, at.z - 1.6f);
        // The ray must hit this very wall within 8 m; hitting anything else ends the scene with a
        // report line.
        if (!Physics.Raycast(eye, (target - eye).normalized, out var hit, 8, p.m_placeRayMask, QueryTriggerInteraction.Ignore)
            || hit.collider.GetComponentInParent<WearNTear>()?.gameObject != wall)
        { _report.Add("oven: wall not hit from " + eye + " → " + (hit.collider != null ? hit.collider.name : "nothing")); yield break; }
        HourglassPiece glass = null;
        // The player stands under the eye point, so the placement happens within the player's
        // reach.
        Stand(p, new Vector3(eye.x, 0, eye.z));
        yield return new WaitForSecondsRealtime(0.5f);
        yield return StartCoroutine(Build(p, "piece_hourglass_bronze_wall", eye, hit.point, 0,
            g => glass = g));
        Check("wall glass built on the wall", glass != null, "");
        if (glass == null) yield break;
        _ovenGlass = glass;
        // Where the wall point lies in the glass's own frame.
        var lz = glass.transform.InverseTransformPoint(hit.point).z;
        _report.Add($"wall glass: local z of the wall point {lz:0.000}, height {glass.transform.position.y - at.y:0.00}");
        yield return WaitFor(() => glass.Station != null, 6);
        Check("the wall glass watches the oven", Name(glass.Station), "piece_oven");
        // Fuel and two dishes in the oven.
        oven.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 4f);
        // Bread starts at 40 s cooked and the pie at 10 s; the check expects bread to be followed
        // first with one dish waiting.
        oven.SetSlot(0, "BreadDough", 40, CookingStation.Status.NotDone, false);
        oven.SetSlot(1, "LoxPieUncooked", 10, CookingStation.Status.NotDone, false);
        yield return WaitFor(() => glass.Current.State == CycleState.Running, 5);
        Words("oven", glass);
        Check("oven: bread first, the pie after it", $"{glass.Current.Item} waiting {glass.Current.Waiting}", Token("BreadDough") + " waiting 1");
        yield return StartCoroutine(MainShot("w3_oven_wall", Front(glass, 2.4f, 0.2f, -35, 0, false), 42));
        // Bread done: the turn and the bell.
        var turns0 = glass.Turns;
        var chimes0 = glass.Chimes;
        // Waits up to 14 s for the bread, then 0.6 s for the turn and the bell.
        yield return WaitFor(() => glass.Current.Ready > 0, 14);
        yield return new WaitForSecondsRealtime(0.6f);
        Check("bread done: bell, the glass turns to the pie", $"turns +{glass.Turns - turns0} chimes +{glass.Chimes - chimes0} ready {glass.Current.Ready} item {glass.Current.Item}", "turns +1 chimes +1 ready 1 item " + Token("LoxPieUncooked"));
        Words("oven bread done", glass);
        yield return new WaitForSecondsRealtime(4);
        // After 4 more seconds the glass must still exist with a valid network view.
        Check("the glass still hangs (no support needed)", glass != null && glass.GetComponent<ZNetView>().IsValid(), "");
    }

    // ---------- scene 4: fermenter, beehive, bathtub ----------

    IEnumerator OtherStations(Player p)
    {
        // The fermenter stands 21 m east of the base, the beehive 5 m east of it, each with its
        // own glass close by.
        var at = _base + new Vector3(21, 0, 0);
        var ferm = Spawn<Fermenter>("fermenter", at, 0);
        var hive = Spawn<Beehive>("piece_beehive", at + new Vector3(5, 0, 0), 0);
        yield return new WaitForSecondsRealtime(1.5f);
        var fg = SpawnGlass("piece_hourglass_wood", at + new Vector3(1, 0, -1.1f), 180);
        var hg = SpawnGlass("piece_hourglass_bronze", hive.transform.position + new Vector3(0.9f, 0, -0.9f), 180);
        Stand(p, at + new Vector3(2.5f, 0, -5));
        yield return WaitFor(() => fg.Station != null && hg.Station != null, 6);
        Check("fermenter and beehive glasses", Name(fg.Station) + " " + Name(hg.Station), "fermenter piece_beehive");
        // Fill the fermenter with its first recipe, starting now.
        var fz = ferm.GetComponent<ZNetView>().GetZDO();
        // Content is the stable hash of the first conversion's input item name, with the start
        // time now.
        var raw = ferm.m_conversion[0].m_from.gameObject.name;
        fz.Set(ZDOVars.s_content, raw.GetStableHashCode());
        fz.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        yield return WaitFor(() => fg.Current.State == CycleState.Paused, 6);
        Check("fermenter in the open: stands still, needs a roof", $"{fg.Current.State} {fg.Current.Stall}", "Paused NoRoof");
        Words("fermenter in the open", fg);
        // Under a roof, out of the weather, and nearly done.
        ferm.m_hasRoof = true;
        ferm.m_exposed = false;
        ferm.m_updateCoverTimer = 1e9f;
        // The start is moved back so 6 s remain: with 2400 s the fraction is 2394 / 2400, about
        // 0.9975, above 0.99.
        fz.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-(ferm.m_fermentationDuration - 6)).Ticks);
        yield return WaitFor(() => fg.Current.State == CycleState.Running, 4);
        Check("fermenter: 40 minutes, nearly through", $"{fg.Current.Total} {fg.Current.Fraction > 0.99f}", "2400 True");
        Words("fermenter", fg);
        var chimes0 = fg.Chimes;
        // Up to 12 s for the last 6 s of fermenting and the bell.
        yield return WaitFor(() => fg.Current.State == CycleState.Done, 12);
        Check("mead ready: the bell", $"{fg.Current.State} chimes +{fg.Chimes - chimes0}", "Done chimes +1");
        Words("fermenter done", fg);

        // A hive a few seconds short of its next honey.
        var hz = hive.GetComponent<ZNetView>().GetZDO();
        // The hive's ZDO is set to level 3 and a product time 4 s short of one unit; the wait
        // allows 25 s.
        hz.Set(ZDOVars.s_level, 3);
        hz.Set(ZDOVars.s_product, hive.m_secPerUnit - 4);
        yield return new WaitForSecondsRealtime(1);
        Words("beehive", hg);
        _hiveGlass = hg;
        chimes0 = hg.Chimes;
        yield return WaitFor(() => hg.Current.State == CycleState.Done, 25);
        Check("hive full: done, bell", $"{hg.Current.State} chimes +{hg.Chimes - chimes0}", "Done chimes +1");

        // The hot tub, read directly.
        var tub = Spawn<Smelter>("piece_bathtub", at + new Vector3(14, 0, 0), 0);
        yield return new WaitForSecondsRealtime(1);
        // With 3.5 logs the expected read is three logs waiting and the current one half burnt:
        // fraction 0.50.
        tub.SetFuel(3.5f); // three and a half logs
        // The tub is read with Stations.TryRead directly, with no glass watching it.
        Stations.TryRead(tub, out var tc);
        Check("hot tub: one log per cycle", $"{tc.FuelClock} {tc.State} waiting {tc.Waiting} at {tc.Fraction:0.00}", "True Running waiting 3 at 0.50");

        // The hive goes away: no station, no bell.
        hz.Set(ZDOVars.s_level, 1);
        hz.Set(ZDOVars.s_product, 10f);
        yield return WaitFor(() => hg.Current.State == CycleState.Running || hg.Current.State == CycleState.Paused, 4);
        chimes0 = hg.Chimes;
        hive.GetComponent<ZNetView>().Destroy();
        yield return new WaitForSecondsRealtime(0.5f);
        // Scan and Read are called by hand, so the check does not depend on when the glass would
        // update itself.
        hg.Scan();
        hg.Read(Time.time);
        Check("station removed: the glass watches nothing, no bell", $"{hg.Station == null} chimes +{hg.Chimes - chimes0}", "True chimes +0");
        _report.Add("hover without station: " + Flat(hg.GetHoverText()));

        // A placement ghost: the glass component stays off.
        ZNetView.m_forceDisableInit = true;
        var ghost = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_hourglass_wood_wall"),
            at + Vector3.up * 3, Quaternion.identity);
        ZNetView.m_forceDisableInit = false;
        yield return null;
        // A ghost must leave its glass component disabled.
        Check("ghost: glass component idle", (!ghost.GetComponent<HourglassPiece>().enabled).ToString(), "True");
        Object.Destroy(ghost);
    }

    // ---------- showcase ----------

    IEnumerator Showcase(Player p)
    {
        // Pins the same morning light as the lab row before the wide shot of the whole workshop.
        EnvMan.instance.m_debugTime = 0.37f;
        yield return new WaitForSecondsRealtime(1);
        yield return StartCoroutine(MainShot("w9_workshop", Look(_base + new Vector3(-3, 0.8f, -1), 190, 9, 3.2f), 50));
        if (_smelterGlass != null)
        {
            yield return StartCoroutine(MainShot("w4_smelter_wide", Front(_smelterGlass, 4.2f, 1.3f, 30, 0.6f, false), 48));
            // Catch the flip about half way.
            _smelterGlass.Glass.PlayFlip(0.9f);
            yield return new WaitForSecondsRealtime(0.9f * 0.45f);
            yield return StartCoroutine(MainShot("w5_turning", Front(_smelterGlass, 1.4f, 0.25f, -35, 0, true), 40));
        }
        if (_hiveGlass != null)
        {
            // The hive glass is switched off so its own update cannot override the 40 percent
            // progress set for the picture; it is switched on again after the shot.
            _hiveGlass.enabled = false;
            _hiveGlass.Glass.SetProgress(0.4f);
            yield return StartCoroutine(MainShot("w6_bronze_marks", Front(_hiveGlass, 1, 0.1f, 0, 0, true), 35));
            _hiveGlass.enabled = true;
        }
        if (_kilnTopGlass != null)
            yield return StartCoroutine(MainShot("w7_on_the_kiln", Look(_kilnTopGlass.transform.position + Vector3.up * 0.1f, 200, 4.2f, 1.2f), 45));

        // Hover text in both languages, as the player sees it.
        foreach (var (glass, name) in new[] { (_smelterGlass, "h1_smelter"), (_ovenGlass, "h2_oven") })
        {
            if (glass == null) continue;
            yield return StartCoroutine(HoverShot(p, glass, name + "_en"));
            Localization.instance.SetLanguage("German");
            yield return StartCoroutine(HoverShot(p, glass, name + "_de"));
            Localization.instance.SetLanguage("English");
        }
    }

    /// <summary>Camera pose in front of a glass: away from its station, or straight out from a wall glass.</summary>
    static Pose Front(HourglassPiece g, float dist, float height, float turn, float lift = 0, bool own = false)
    {
        // The camera aims at the glass's middle, taken from the model's glass centre in the
        // piece's own frame.
        var c = g.transform.TransformPoint(HourglassModel.GlassCenter);
        var variant = own || Variant.Get(g.VariantPrefab) is { Wall: true };
        // Wall glasses, own views and glasses without a station are seen from behind their forward
        // axis; otherwise from the side away from the station.
        var side = variant || g.Station == null ? -g.transform.forward : c - g.Station.transform.position;
        side.y = 0;
        // The flat direction is rotated by turn degrees about the vertical; the camera sits dist
        // along it and height above the centre.
        var n = Quaternion.Euler(0, turn, 0) * side.normalized;
        // Lift raises the aim point and moves it away from the camera by the same amount.
        var look = c + Vector3.up * lift - n * lift;
        var pos = c + n * dist + Vector3.up * height;
        return new Pose(pos, Quaternion.LookRotation(look - pos));
    }

    /// <summary>The player stands looking at the glass, and the engine's own
    /// hover result is read: this is the text a real player's glass shows.</summary>
    IEnumerator HoverShot(Player p, HourglassPiece g, string name)
    {
        var c = g.transform.TransformPoint(HourglassModel.GlassCenter);
        // Picks the side as Front does, without the own switch, then stands the player 1.7 m out
        // on it.
        var side = Variant.Get(g.VariantPrefab) is { Wall: true } || g.Station == null
            ? -g.transform.forward : c - g.Station.transform.position;
        side.y = 0;
        var stand = c + side.normalized * 1.7f;
        Stand(p, stand);
        var until = Time.realtimeSinceStartup + 1.5f;
        // For 1.5 s of real time the player's look is aimed at the glass every frame, so the
        // engine's hover search has time to settle on it.
        while (Time.realtimeSinceStartup < until)
        {
            var cam = Utils.GetMainCamera();
            var eye = cam != null ? cam.transform.position : p.m_eye.position;
            var look = (c - eye).normalized;
            p.SetLookDir(look);
            // Pitch follows the vertical part of the look direction: a look.y of -0.5 gives 30
            // degrees.
            p.m_lookPitch = -Mathf.Asin(look.y) * Mathf.Rad2Deg;
            p.UpdateEyeRotation();
            yield return null;
        }
        var hov = p.GetHoverObject();
        _report.Add("hover object for " + name + ": " + (hov != null ? hov.name : "none"));
        // Passes only if the hovered object belongs to this exact glass.
        Check("player's hover finds the glass (" + name + ")", hov != null && hov.GetComponentInParent<HourglassPiece>() == g, "");
        yield return StartCoroutine(Shot(name));
    }

    // ---------- spawning and building as a player would ----------

    T Spawn<T>(string prefab, Vector3 at, float yaw) where T : Component
    {
        var go = ZNetScene.instance.GetPrefab(prefab);
        if (go == null) { _report.Add("spawn: no prefab " + prefab); return null; }
        // Puts the pivot on the ground at the given x and z; the yaw turns the object about the
        // vertical.
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        // The component is searched in children too; a prefab without it gives null, as does a
        // missing prefab.
        return Object.Instantiate(go, at, Quaternion.Euler(0, yaw, 0)).GetComponentInChildren<T>();
    }

    HourglassPiece SpawnGlass(string prefab, Vector3 at, float yaw) => Spawn<HourglassPiece>(prefab, at, yaw);

    /// <summary>
    /// Places a piece from the hammer's build menu, with the game camera
    /// aimed at the target from at most 3.5 m along the line from the eye.
    /// </summary>
    IEnumerator Build(Player p, string prefab, Vector3 eye, Vector3 target, int rotation,
        Action<HourglassPiece> done)
    {
        var inv = p.GetInventory();
        // A hammer is added only when none is in the inventory, then equipped if it is not
        // already.
        if (inv.GetItem("$item_hammer", -1, false) == null) inv.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
        var hammer = inv.GetItem("$item_hammer", -1, false);
        if (!p.IsItemEquiped(hammer)) p.EquipItem(hammer);
        // One frame lets equipping fill the player's build piece table before it is searched.
        yield return null;
        var piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
        // The piece's index and category must be found in the hammer's table; otherwise the step
        // reports and ends without calling done, so the caller keeps its null.
        if (p.m_buildPieces == null || !p.m_buildPieces.GetPieceIndex(piece, out var index, out var cat))
        { _report.Add("build: " + prefab + " not in the hammer"); yield break; }
        p.m_buildPieces.SetCategory(cat);
        p.SetSelectedPiece(index);
        p.m_placeRotation = rotation;
        var gc = GameCamera.instance;
        gc.enabled = false;
        // The camera sits on the line from eye to target, at most 3.5 m from the target: an eye 5
        // m away gives 3.5 m, one 2 m away stays at 2 m.
        var camPos = target - (target - eye).normalized * Mathf.Min(3.5f, Vector3.Distance(eye, target));
        gc.transform.SetPositionAndRotation(camPos, Quaternion.LookRotation(target - camPos));
        yield return null;
        // The set of glasses before placing lets the new one be told apart afterwards.
        var before = new HashSet<HourglassPiece>(HourglassPiece.All);
        // The pose is set again after the frame, and the placement ghost updated from it, so the
        // ghost follows this aim.
        gc.transform.SetPositionAndRotation(camPos, Quaternion.LookRotation(target - camPos));
        p.UpdatePlacementGhost(false);
        _report.Add($"build {prefab}: status {p.m_placementStatus} ghost {(p.m_placementGhost != null ? p.m_placementGhost.transform.position.ToString("F2") : "-")}");
        var ok = p.TryPlacePiece(piece);
        // The game camera is switched back on whether placing worked or not.
        gc.enabled = true;
        yield return new WaitForSecondsRealtime(0.6f);
        // The first glass that was not there before counts as the placed one; none gives null to
        // the callback.
        var placed = HourglassPiece.All.FirstOrDefault(g => g != null && !before.Contains(g));
        _report.Add($"build {prefab}: placed {ok} → {(placed != null ? placed.transform.position.ToString("F2") : "none")}");
        p.UnequipItem(hammer);
        done(placed);
    }

    IEnumerator WaitFor(Func<bool> cond, float seconds)
    {
        var until = Time.realtimeSinceStartup + seconds;
        // Polls every frame in real time; a condition that throws counts as false, and a timeout
        // ends quietly, leaving the outcome to the following check.
        while (Time.realtimeSinceStartup < until) { var ok = false; try { ok = cond(); } catch { } if (ok) yield break; yield return null; }
    }

    static string Token(string item)
        => ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? item;

    /// <summary>
    /// The station's root object decides the name, so a component on a child still gives the
    /// prefab's name.
    /// </summary>
    static string Name(MonoBehaviour m) => m == null ? "none" : Utils.GetPrefabName(m.transform.root.gameObject);

    /// <summary>
    /// Records the glass's hover text as one flattened report line under the given label.
    /// </summary>
    void Words(string what, HourglassPiece g) => _report.Add("text " + what + ": " + Flat(g.GetHoverText()));
}
