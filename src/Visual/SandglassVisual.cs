using System;
using BepInEx;
using UnityEngine;

namespace Hourglass.Visual
{
    /// <summary>
    /// The hourglass's sand, animated by the model alone: three dynamic meshes
    /// for the surfaces, one stretched cylinder for the stream, and a rotation
    /// plus a small lift for the flip. Nothing here touches the game.
    /// </summary>
    public class SandglassVisual : MonoBehaviour
    {
        [SerializeField] private Transform _flip;       // the flipping root
        [SerializeField] private Transform _stream;
        [SerializeField] private MeshFilter _topU, _topL, _pile;
        /// <summary>
        /// The top bulb is shown with 1 - _progress and the pile with _progress, so the sand total
        /// always stays at one glass.
        /// </summary>
        [SerializeField] private float _progress;       // 0 = all in the top bulb, 1 = all in the pile
        [SerializeField] private bool _running;         // sand runs through the throat
        [SerializeField] private Vector3 _pivot;
        [SerializeField] private float _lift;           // how high the flip raises it (metres)

        private DynamicLathe _dTopU, _dTopL, _dPile;
        private MeshRenderer _rTopU, _rTopL, _rPile, _rStream;
        private Vector2[] _fillPts, _pilePts;
        private bool _inited;
        private float _pileTop; // local height of the top of the pile

        /// <summary>
        /// A value of -1 is never a valid level, so the first ApplySand always rebuilds every mesh.
        /// </summary>
        private float _shownU = -1f, _shownL = -1f, _shownPile = -1f, _shownDip = -1f;
        private float _flipT = -1f;
        private float _flipDur = 1f;

        /// <summary>True while the glass rotation plays.</summary>
        public bool IsFlipping => _flipT >= 0f;

        /// <summary>True when the sand level was last set with the stream shown.</summary>
        public bool IsRunning => _running;

        /// <summary>Last level, 0..1.</summary>
        public float Progress => _progress;

        // --- Public surface ------------------------------------------------

        /// <summary>Show the sand. <paramref name="running"/> also draws it moving down the neck.</summary>
        public void SetProgress(float progress, bool running = false)
        {
            if (float.IsNaN(progress)) progress = 0f;
            _running = running;
            // During a flip Update owns the sand. Only the running flag is kept, and it is used
            // again after the flip.
            if (IsFlipping) return; // the stream follows the flag as soon as the flip ends.
            _progress = Mathf.Clamp01(progress);
            if (!EnsureInit()) return;
            // The crater dip grows over the first 1/8 of progress, up to 7 mm. Example: at
            // progress 0.0625 the dip is 3.5 mm.
            ApplySand(1f - _progress, 0f, _progress, _running ? 0.007f * Mathf.Clamp01(_progress * 8f) : 0f, _running);
        }

        /// <summary>Play the glass rotation: a half turn with a small lift, sand reshaping meanwhile.</summary>
        public void PlayFlip(float duration)
        {
            if (!EnsureInit()) return;
            // Durations are kept at 0.15 s or more, and NaN counts as 1 s. This keeps the
            // per-frame step finite.
            _flipDur = Mathf.Max(0.15f, float.IsNaN(duration) ? 1f : duration);
            _flipT = 0f;
            // The flip animates from the level at its start, so later SetProgress calls cannot
            // move it.
            _flipP0 = _progress;
        }

        internal void Setup(Transform flip, MeshFilter topU, MeshFilter topL, MeshFilter pile, Transform stream, float lift)
        {
            _flip = flip;
            _pivot = flip.localPosition;
            _lift = lift;
            _topU = topU;
            _topL = topL;
            _pile = pile;
            _stream = stream;
            // This forces new meshes for the new transforms the next time EnsureInit runs. The old
            // ones are made by code, so they are destroyed here.
            if (_dTopU != null) Destroy(_dTopU.Mesh);
            if (_dTopL != null) Destroy(_dTopL.Mesh);
            if (_dPile != null) Destroy(_dPile.Mesh);
            _inited = false;
            SetProgress(0f, false);
        }

        // --- Unity ---------------------------------------------------------

        private float _flipP0;

        private void Awake()
        {
            // For pieces that carry the script in the prefab (not the placed clone).
            if (_flip != null && EnsureInit()) ApplySand(1f - _progress, 0f, _progress, 0f, false);
        }

        private bool EnsureInit()
        {
            if (_inited) return true;
            // Until every part is set, nothing is drawn and every public call returns early.
            if (_flip == null || _topU == null || _topL == null || _pile == null || _stream == null) return false;

            _fillPts = new Vector2[SandShape.FillCount];
            _pilePts = new Vector2[SandShape.PileCount];
            _dTopU = new DynamicLathe("Hourglass_SandTop", SandShape.FillCount, 20, 3f, 2f);
            _dTopL = new DynamicLathe("Hourglass_SandTopLower", SandShape.FillCount, 20, 3f, 2f);
            _dPile = new DynamicLathe("Hourglass_SandPile", SandShape.PileCount, 20, 3f, 2f);
            _topU.sharedMesh = _dTopU.Mesh;
            _topL.sharedMesh = _dTopL.Mesh;
            _pile.sharedMesh = _dPile.Mesh;

            _rTopU = _topU.GetComponent<MeshRenderer>();
            _rTopL = _topL.GetComponent<MeshRenderer>();
            _rPile = _pile.GetComponent<MeshRenderer>();
            _rStream = _stream.GetComponent<MeshRenderer>();
            // The new meshes are empty, so every level has to be written again.
            _shownU = _shownL = _shownPile = _shownDip = -1f;
            _inited = true;
            return true;
        }

        private void OnDestroy()
        {
            // The meshes are made by code and are not assets, so they must be destroyed by hand.
            if (_dTopU != null) Destroy(_dTopU.Mesh);
            if (_dTopL != null) Destroy(_dTopL.Mesh);
            if (_dPile != null) Destroy(_dPile.Mesh);
        }

        private void Update()
        {
            if (_flipT < 0f || !EnsureInit()) return;

            _flipT += Time.deltaTime / _flipDur;
            if (_flipT >= 1f)
            {
                // The end of the flip puts the glass back upright with a full top bulb. The
                // rotation has swapped which physical bulb is on top.
                _flipT = -1f;
                _flip.localRotation = Quaternion.identity;
                _flip.localPosition = _pivot;
                // Setting this to 0 means a new cycle starts from a full top bulb.
                _progress = 0f;
                ApplySand(1f, 0f, 0f, 0f, false);
                return;
            }

            float t = _flipT; float e = t * t * (3f - 2f * t); // smoothstep
            _flip.localRotation = Quaternion.Euler(180f * e, 0f, 0f);
            _flip.localPosition = _pivot + new Vector3(0f, _lift * Mathf.Sin(Mathf.PI * t), 0f);

            // While turning, the sand moves over into the bulb that ends up on top.
            float beg = Mathf.Clamp01((t - 0.30f) / 0.5f); beg = beg * beg * (3f - 2f * beg);
            // Between 30% and 80% of the flip, the top and pile drain into the lower neck fill,
            // which becomes the new top after the turn.
            ApplySand((1f - _flipP0) * (1f - beg), beg, _flipP0 * (1f - beg), 0f, false);
        }

        /// <summary>
        /// Crossing 0 or 1 always counts as a change, so empty and full states show even when the
        /// step is below eps.
        /// </summary>
        private static bool Changed(float v, float shown, float eps)
            => Mathf.Abs(v - shown) > eps || (v <= 0f) != (shown <= 0f) || (v >= 1f) != (shown >= 1f);

        private void ApplySand(float upper, float lowerNeck, float pile, float dip, bool stream)
        {
            // Each mesh is rebuilt only when its level or dip moved enough to show.
            if (Changed(upper, _shownU, 0.0008f) || Mathf.Abs(dip - _shownDip) > 0.0002f)
            {
                bool on = SandShape.FillProfile(_fillPts, upper, dip);
                if (on) _dTopU.Write(_fillPts);
                if (_rTopU != null) _rTopU.enabled = on;
                _shownU = upper;
                _shownDip = dip;
            }
            if (Changed(lowerNeck, _shownL, 0.0008f))
            {
                bool on = SandShape.FillProfile(_fillPts, lowerNeck, 0f);
                if (on) _dTopL.Write(_fillPts);
                if (_rTopL != null) _rTopL.enabled = on;
                _shownL = lowerNeck;
            }
            if (Changed(pile, _shownPile, 0.0008f))
            {
                bool on = SandShape.PileProfile(_pilePts, pile, out _pileTop);
                // With no pile, _pileTop is the floor, so the stream runs the whole bulb.
                if (on) _dPile.Write(_pilePts); else _pileTop = -(SandShape.H - SandShape.Glass);
                if (_rPile != null) _rPile.enabled = on;
                _shownPile = pile;
            }

            // The stream is hidden when the top bulb is nearly empty or the pile nearly full.
            bool streaming = stream && upper > 0.002f && pile < 0.998f;
            if (_rStream != null)
            {
                _rStream.enabled = streaming;
                if (streaming)
                {
                    // The stream runs from the throat down to the top of the pile, at least 2 mm long.
                    float len = Mathf.Max(0.002f, -0.0015f - _pileTop);
                    _stream.localScale = new Vector3(1f, len, 1f);
                }
            }
        }
    }
}
