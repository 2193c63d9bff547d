// What code makes: the synthesized clips, and the model's colliders against its meshes.
using System;
using System.Linq;
using Hourglass.Audio;
using Hourglass.Gameplay;
using Hourglass.Visual;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Hourglass.Tests
{
    /// <summary>
    /// Checks what code builds at run time: the clips played by Sounds.Play, and the collider boxes
    /// from HourglassModel.Colliders measured against the meshes that HourglassModel.Create shows.
    /// Each case calls World.Load first and destroys the objects it makes, so nothing is left in
    /// the scene for later cases.
    /// </summary>
    public class MadeTests
    {
        [Theory]
        [InlineData("Turn", 1.35f)]
        [InlineData("Chime", 3f)]
        public void Clip_HasItsLength_IsMadeOnce_PeaksAtEightTenths_AndStartsAndEndsSilent(string name, float seconds)
        {
            World.Load();
            var id = Enum.Parse<Sounds.Id>(name);
            // Each clip id gets its own spot, ten meters apart along z, so the AudioSource search
            // finds only the two players of this case.
            var at = new Vector3(-500f, 0f, (int)id * 10f);
            Sounds.Play(id, at);
            Sounds.Play(id, at);
            var played = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => a.transform.position == at).ToList();
            // The players are destroyed before the asserts, so a failing case leaves none behind.
            foreach (var p in played) Object.DestroyImmediate(p.gameObject);
            Assert.Equal(2, played.Count);
            var clip = played[0].clip;
            Assert.Same(clip, played[1].clip); // made once

            Assert.Equal(("Hourglass_" + name, 1, 44100), (clip.name, clip.channels, clip.frequency));
            // At 44100 Hz, 1.35 s is 59535 samples and 3 s is 132300.
            Assert.Equal(seconds, clip.length, 3);
            var data = new float[clip.samples];
            clip.GetData(data, 0);
            Assert.Equal(0.8f, data.Max(Math.Abs), 5);
            Assert.Equal((0f, 0f), (data[0], data[data.Length - 1]));
        }

        [Theory]
        [InlineData("piece_hourglass_wood")]
        [InlineData("piece_hourglass_wood_wall")]
        public void Colliders_FitTheModel(string prefab)
        {
            World.Load();
            var v = Variant.Get(prefab);
            var model = HourglassModel.Create(v);
            Bounds shown = default, boxes = default;
            try
            {
                bool first = true;
                foreach (var mf in model.GetComponentsInChildren<MeshFilter>())
                {
                    // Only enabled renderers count, so hidden meshes do not widen the shown
                    // bounds.
                    if (mf.sharedMesh == null || !mf.GetComponent<MeshRenderer>().enabled) continue;
                    foreach (var p in mf.sharedMesh.vertices)
                    {
                        // Each vertex goes to world space through its own MeshFilter's transform
                        // before the bounds grow.
                        var w = mf.transform.localToWorldMatrix.MultiplyPoint3x4(p);
                        if (first) shown = new Bounds(w, Vector3.zero); else shown.Encapsulate(w);
                        first = false;
                    }
                }
            }
            finally { Object.DestroyImmediate(model); }

            var list = HourglassModel.Colliders(v);
            Assert.Equal(v.Wall ? 2 : 1, list.Count);
            // Starting from the first box keeps a default Bounds, centred on the origin, out of
            // the union.
            boxes = list[0];
            foreach (var b in list) boxes.Encapsulate(b);
            // No box sticks out of the model, and together they reach its top, bottom and sides.
            Assert.All(list, b => Assert.True(Inside(b, shown, 0.01f), b.ToString()));
            Assert.InRange(shown.max.y - boxes.max.y, -0.01f, 0.01f);
            Assert.InRange(shown.min.y - boxes.min.y, -0.01f, 0.01f);
            Assert.InRange(shown.max.z - boxes.max.z, -0.01f, 0.01f);
            // Across x the boxes may be up to 0.04 narrower than the model, but never wider.
            Assert.InRange(shown.size.x - boxes.size.x, 0f, 0.04f);
            // A standing glass must have its boxes start at y 0; the wall variant, with its two
            // boxes, is not held to that.
            if (!v.Wall) Assert.Equal(0f, boxes.min.y);
        }

        /// <summary>
        /// Every face of b may lie at most slack outside outer.
        /// </summary>
        private static bool Inside(Bounds b, Bounds outer, float slack) =>
            b.min.x >= outer.min.x - slack && b.min.y >= outer.min.y - slack && b.min.z >= outer.min.z - slack &&
            b.max.x <= outer.max.x + slack && b.max.y <= outer.max.y + slack && b.max.z <= outer.max.z + slack;
    }
}
