// The plug-in loaded once per test run, as the example host loads it: BepInEx's part (the plug-in
// added to a manager object, so Awake runs) with a config file already holding one value, then
// Valheim's part (the world started). Each test places its objects at its own spot and removes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Hourglass.Gameplay;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hourglass.Tests
{
    internal static class World
    {
        public const float Frame = 0.05f;
        private static GameObject _manager;

        /// <summary>The manager object BepInEx put the plug-in on.</summary>
        public static GameObject Load()
        {
            if (_manager != null) return _manager;
            var dir = Path.Combine(Path.GetTempPath(), "hourglass-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(dir, true);
            // A value already in the file must win over the default.
            File.WriteAllText(Path.Combine(dir, "zap.hourglass.cfg"), "[3 - Client]\nVolume = 0.5\n");
            BepInEx.Paths.ConfigPath = dir;
            _manager = new GameObject("BepInEx_Manager");
            _manager.AddComponent<HourglassPlugin>();
            Vanilla.StartWorld();
            return _manager;
        }

        /// <summary>Runs frames for that long; returns the sound sources that played meanwhile.</summary>
        public static List<AudioSource> Run(float seconds)
        {
            var heard = new List<AudioSource>();
            for (float t = 0f; t < seconds - 1e-4f; t += Frame)
            {
                Application.RunFrame(Frame);
                foreach (var src in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                    if (src.isPlaying && !heard.Contains(src)) heard.Add(src);
            }
            return heard;
        }

        public static Piece PieceOf(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();

        /// <summary>A piece's cost as the config writes it, "Item:amount,Item:amount".</summary>
        public static string Cost(Piece p) => string.Join(",", p.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
    }

    /// <summary>What one test placed; disposing removes it.</summary>
    internal sealed class Scene : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        public readonly Vector3 At;

        public Scene(int spot)
        {
            World.Load();
            At = new Vector3(100f * spot, 0f, 0f);
        }

        public GameObject Place(string prefab, Vector3 offset)
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), At + offset, Quaternion.identity);
            _made.Add(go);
            return go;
        }

        public T Place<T>(string prefab, Vector3 offset) where T : Component => Place(prefab, offset).GetComponent<T>();

        /// <summary>A glass, run until it has scanned and read.</summary>
        public HourglassPiece Glass(string prefab, Vector3 offset)
        {
            var glass = Place<HourglassPiece>(prefab, offset);
            World.Run(1f);
            return glass;
        }

        /// <summary>Runs frames for that long; returns the sound sources that played at this spot.</summary>
        public List<AudioSource> Run(float seconds) =>
            World.Run(seconds).Where(h => Vector3.Distance(h.transform.position, At) < 10f).ToList();

        public void Dispose()
        {
            foreach (var go in _made) if (go != null) Object.DestroyImmediate(go);
        }
    }

    /// <summary>The lines logged while it lives.</summary>
    internal sealed class Log : IDisposable
    {
        public readonly List<string> Lines = new List<string>();

        public Log() { ManualLogSource.Logged += OnLog; }

        private void OnLog(LogLevel level, string source, string text) => Lines.Add(level + ": " + text);

        public void Dispose() => ManualLogSource.Logged -= OnLog;
    }
}
