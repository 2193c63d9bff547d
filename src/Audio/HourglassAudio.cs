using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace Hourglass.Audio
{
    // ------------------------------------------------------------------ DSP

    struct Rng
    {
        public Rng(int seed)
        {
            // xorshift never leaves an all-zero state, so a mixed seed of zero is replaced by 1.
            _s = unchecked((uint)(seed * unchecked((int)0x9E3779B1) ^ unchecked((int)0x9E3779B9)));
            if (_s == 0) _s = 1;
            for (int i = 0; i < 4; i++) NextU();   // wash the seed out
        }

        // xorshift32
        public uint NextU() { _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5; return _s; }

        /// <summary>
        /// This uses the top 24 bits scaled by 2^-24, so Value lies in [0, 1) and never reaches 1.
        /// </summary>
        public float Value()              => (NextU() >> 8) * (1f / 16777216f);
        public float Signed()             => Value() * 2f - 1f;
        public float Range(float a, float b) => a + (b - a) * Value();

        /// <summary>1 +/- amount</summary>
        public float Vary(float amount)   => 1f + amount * Signed();

        uint _s;
    }

    /// <summary>RBJ cookbook biquad. Type 0 low-pass, 1 high-pass, 2 band-pass (0 dB peak).</summary>
    struct Biquad
    {
        public void Lowpass (float f, float q, int sr) => Calc(0, f, q, sr);
        public void Highpass(float f, float q, int sr) => Calc(1, f, q, sr);
        public void Bandpass(float f, float q, int sr) => Calc(2, f, q, sr);

        void Calc(int type, float f, float q, int sr)
        {
            // Clamping f to [10, 0.45·sr] and q to at least 0.1 keeps the coefficients finite and
            // the filter stable. At 44100 Hz the upper bound is 19845 Hz.
            f = Math.Max(10f, Math.Min(f, sr * 0.45f));
            q = Math.Max(0.1f, q);
            double w0 = 2.0 * Math.PI * f / sr;
            double cs = Math.Cos(w0);
            double a  = Math.Sin(w0) / (2.0 * q);
            double a0 = 1.0 + a, b0, b1, b2;
            switch (type)
            {
                case 0: { b0 = (1 - cs) * 0.5; b1 = 1 - cs; b2 = b0; break; }
                case 1: { b0 = (1 + cs) * 0.5; b1 = -(1 + cs); b2 = b0; break; }
                default: { b0 = a; b1 = 0; b2 = -a; break; }
            }
            // Coefficients are pre-divided by a0, so Process needs no division.
            _b0 = (float)(b0 / a0); _b1 = (float)(b1 / a0); _b2 = (float)(b2 / a0);
            _a1 = (float)(-2 * cs / a0); _a2 = (float)((1 - a) / a0);
        }

        public float Process(float x)
        {
            // This is transposed direct form II. _z1 and _z2 carry state from sample to sample, so
            // one Biquad must process a single stream.
            float y = _b0 * x + _z1;
            _z1 = _b1 * x - _a1 * y + _z2;
            _z2 = _b2 * x - _a2 * y;
            return y;
        }

        float _b0, _b1, _b2, _a1, _a2, _z1, _z2;
    }

    struct OnePole
    {
        public OnePole(float f, int sr)
        {
            // The coefficient for cutoff f is about 0.0043 at 30 Hz and 44100 Hz.
            _a = (float)(1.0 - Math.Exp(-2.0 * Math.PI * f / sr));
            _y = 0f;
        }

        public float LP(float x) { _y += _a * (x - _y); return _y; }
        /// <summary>
        /// LP and HP share one state, so a given instance should be used for only one of them.
        /// </summary>
        public float HP(float x) { _y += _a * (x - _y); return x - _y; }

        float _a, _y;
    }

    /// <summary>
    /// Two-pole resonator: rings at f, decays with time constant tauSeconds, input gain
    /// amp * sin(w).
    /// </summary>
    struct Resonator
    {
        public void Set(float f, float tauSeconds, float amp, int sr)
        {
            f = Math.Max(20f, Math.Min(f, sr * 0.45f));
            // e is the per-sample decay, so the ring falls to 1/e after tauSeconds. Tau is floored
            // at 0.1 ms.
            double e = Math.Exp(-1.0 / (Math.Max(1e-4f, tauSeconds) * sr));
            double w = 2.0 * Math.PI * f / sr;
            _c1 = (float)(2.0 * e * Math.Cos(w));
            _c2 = (float)(-e * e);
            // Scaling by sin(w) makes the impulse response amp·e^n·sin((n+1)w). Its peak is
            // therefore near amp at any frequency.
            _g  = (float)(amp * Math.Sin(w));
        }

        public float Process(float x)
        {
            float y = _c1 * _y1 + _c2 * _y2 + _g * x;
            _y2 = _y1; _y1 = y;
            return y;
        }

        float _c1, _c2, _g, _y1, _y2;
    }

    /// <summary>Normal-modal partial: frequency, decay time, amplitude.</summary>
    struct Mode
    {
        /// <summary>
        /// Tau is given in milliseconds and stored in seconds.
        /// </summary>
        public Mode(float f, float tauMs, float amp) { F = f; Tau = tauMs * 0.001f; Amp = amp; }
        public float F, Tau, Amp;
    }

    static class Dsp
    {
        public const float TwoPi = (float)(2 * Math.PI);

        public static float Exp(float x) => (float)Math.Exp(x);
        public static float Sin(float x) => (float)Math.Sin(x);

        /// <summary>
        /// This is smoothstep: 0 at or below 0 and 1 at or above 1.
        /// </summary>
        public static float Smooth(float x) { x = x < 0f ? 0f : x > 1f ? 1f : x; return x * x * (3f - 2f * x); }

        public static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>Linear attack, exponential tail.</summary>
        public static float AD(float t, float attack, float tau)
        {
            if (t < 0f) return 0f;
            if (t < attack) return t / attack;
            return Exp(-(t - attack) / tau);
        }

        /// <summary>Gamma-shaped swell, zero at both ends, peak at `peak`.</summary>
        public static float Swell(float x, float peak, float shape)
        {
            if (x <= 0f) return 0f;
            float a = x / peak;
            // The curve equals 1 at x = peak. A larger shape narrows it.
            return (float)(Math.Pow(a, shape) * Math.Exp(shape * (1f - a)));
        }

        public static float Peak(float[] b)
        {
            float p = 0f;
            for (int i = 0; i < b.Length; i++) { float v = Math.Abs(b[i]); if (v > p) p = v; }
            return p;
        }

        public static float[] Normalize(float[] b, float target)
        {
            // Clean first: a NaN or infinity anywhere in the buffer yields a NaN scale and
            // the whole clip goes silent when written.
            for (int i = 0; i < b.Length; i++)
                if (float.IsNaN(b[i]) || float.IsInfinity(b[i])) b[i] = 0f;
            float p = Peak(b);
            // A silent buffer is returned unscaled rather than given a huge gain.
            if (p < 1e-9f) return b;
            float g = target / p;
            for (int i = 0; i < b.Length; i++) b[i] *= g;
            return b;
        }

        public static void Mix(float[] dst, float[] src, int offset, float gain)
        {
            for (int i = 0; i < src.Length; i++)
            {
                int d = offset + i;
                // Samples that land before dst are skipped, and mixing stops at its end, so a
                // negative offset trims the head of src.
                if (d < 0) continue;
                if (d >= dst.Length) break;
                dst[d] += src[i] * gain;
            }
        }

        /// <summary>Adds src starting at `offset`, wrapping at the end of dst.</summary>
        public static void MixWrapped(float[] dst, float[] src, int offset, float gain)
        {
            int n = dst.Length;
            // The double modulo maps negative offsets into range. For example, -1 with n = 100
            // gives 99. dst must not be empty.
            int o = ((offset % n) + n) % n;
            for (int i = 0; i < src.Length; i++) dst[(o + i) % n] += src[i] * gain;
        }

        /// <summary>Raised-cosine fades so no clip starts or ends on a step.</summary>
        public static void Fades(float[] b, int sr, float inMs, float outMs)
        {
            // Fade lengths are capped at a quarter and a half of the buffer so the two fades never
            // overlap. At 44100 Hz, 0.3 ms is 13 samples and 25 ms is 1102.
            int inN  = Math.Min(b.Length / 4, (int)(inMs  * 0.001f * sr));
            int outN = Math.Min(b.Length / 2, (int)(outMs * 0.001f * sr));
            for (int i = 0; i < inN; i++)  b[i] *= 0.5f - 0.5f * (float)Math.Cos(Math.PI * i / inN);
            // i = 0 scales by 0, so the first and last samples are always zero.
            for (int i = 0; i < outN; i++) b[b.Length - 1 - i] *= 0.5f - 0.5f * (float)Math.Cos(Math.PI * i / outN);
        }

        public static void DcBlock(float[] b, int sr, float f = 30f)
        {
            var hp = new OnePole(f, sr);
            for (int i = 0; i < b.Length; i++) b[i] = hp.HP(b[i]);
        }

        /// <summary>
        /// Highpass for looped material: the filter runs over the buffer once to settle, so
        /// the pass that is kept starts in the state the loop's end leaves it in.
        /// </summary>
        public static void DcBlockLoop(float[] b, int sr, float f = 30f)
        {
            var hp = new OnePole(f, sr);
            // This pass only settles the filter state. Its output is discarded.
            for (int i = 0; i < b.Length; i++) hp.HP(b[i]);
            for (int i = 0; i < b.Length; i++) b[i] = hp.HP(b[i]);
        }

        /// <summary>
        /// Crossfades the material past loopLen into the start of the loop body, so the
        /// stitch point is continuous.
        /// </summary>
        public static float[] FoldLoop(float[] longBuf, int loopLen)
        {
            // run is the tail beyond the loop, so longBuf must be at least loopLen long. The
            // sin/cos weights square-sum to 1, so the crossfade keeps the level.
            int run = longBuf.Length - loopLen;
            var o = new float[loopLen];
            for (int i = 0; i < loopLen; i++)
            {
                if (i < run)
                {
                    // The half-sample offset keeps t strictly between 0 and 1.
                    float t = (i + 0.5f) / run;
                    o[i] = longBuf[i] * (float)Math.Sin(t * Math.PI * 0.5)
                         + longBuf[loopLen + i] * (float)Math.Cos(t * Math.PI * 0.5);
                }
                else o[i] = longBuf[i];
            }
            return o;
        }

        /// <summary>
        /// One knock: a raised-cosine contact impulse into a bank of resonators, mixed
        /// with low-passed noise from the contact.
        /// </summary>
        public static float[] Knock(int sr, float seconds, float contactMs,
                                    Mode[] modes, float noise, ref Rng rng, float noiseLp = 6000f)
        {
            // A knock is at least 8 samples long.
            int n = Math.Max(8, (int)(seconds * sr));
            var o = new float[n];
            var res = new Resonator[modes.Length];
            for (int i = 0; i < modes.Length; i++) res[i].Set(modes[i].F, modes[i].Tau, modes[i].Amp, sr);

            // The contact lasts at least one sample. 0.5 ms at 44100 Hz is 22 samples.
            int cN = Math.Max(1, (int)(contactMs * 0.001f * sr));
            // A half-sine over cN samples sums to about 2cN/π. Multiplying by π/(2cN) makes the
            // impulse's total about 1 whatever the contact length.
            float wc = (float)Math.PI / (2f * cN);
            var bp = new Biquad();
            bp.Lowpass(noiseLp, 0.7f, sr);

            for (int t = 0; t < n; t++)
            {
                float cos = 0f, nz = 0f;
                if (t < cN)
                {
                    cos = Sin((float)Math.PI * (t + 0.5f) / cN);
                    nz  = rng.Signed() * cos;
                }
                float pre = (cos + noise * 2f * nz) * wc;

                float v = 0f;
                for (int i = 0; i < res.Length; i++) v += res[i].Process(pre);
                // Contact noise is also heard directly through the low-pass, besides exciting the
                // resonators.
                o[t] = v + noise * 0.3f * bp.Process(nz);
            }
            // Level is fixed afterwards, by the composed clip.
            return Normalize(o, 1f);
        }

        /// <summary>Per-knock detune: frequency by spread, amplitude by 15%.</summary>
        public static Mode[] Detune(Mode[] modes, float scale, float spread, ref Rng rng)
        {
            var o = new Mode[modes.Length];
            for (int i = 0; i < modes.Length; i++)
            {
                o[i] = modes[i];
                // Each mode draws from rng twice, so changing the mode count or order changes
                // every later draw.
                o[i].F   *= scale * rng.Vary(spread);
                o[i].Amp *= rng.Vary(0.15f);
            }
            return o;
        }
    }

    // --------------------------------------------------------------- cues

    /// <summary>
    /// Two cues, synthesized once and shared by every station: the turn of the glass,
    /// and a chime.
    /// </summary>
    internal static class Sounds
    {
        public enum Id { Turn, Chime }

        public static void Play(Id id, Vector3 at)
        {
            // 0.8 is used when the config entry is not bound.
            float vol = Cfg.Volume != null ? Cfg.Volume.Value : 0.8f;
            if (vol <= 0f) return;
            // Only when there is a camera: during character creation and the menu there
            // is none, and a spatial source with no listener in range is not heard.
            if (Utils.GetMainCamera() == null) return;
            try
            {
                var clip = Clip(id);
                if (clip == null) return;

                GameObject go = new GameObject("Hourglass_Sound_" + id) { transform = { position = at } };
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 1f;                 // 3D, like every station cue
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 1.5f;
                src.maxDistance = id == Id.Chime ? 30f : 16f;   // the chime carries further
                src.dopplerLevel = 0f;                 // never pitch-shifted by movement
                src.volume = Mathf.Clamp01(vol) * (id == Id.Chime ? 0.7f : 0.9f);
                src.outputAudioMixerGroup = Group;
                src.Play();
                // Each play owns a fresh object, removed 0.2 s after the clip ends.
                UnityEngine.Object.Destroy(go, clip.length + 0.2f);
            }
            catch (Exception e)
            {
                // A sound must never take a station down with it.
                HourglassPlugin.Log?.LogDebug("sound " + id + ": " + e.Message);
            }
        }

        // --------------------------------------------------------- plumbing

        /// <summary>The "SFX" group under "Master", found lazily and searched for at most
        /// every two seconds: AudioMan has not necessarily woken up when this is first
        /// asked.</summary>
        static AudioMixerGroup Group
        {
            get
            {
                // Once found, the group is cached for good. Until then the search repeats at most
                // every 2 s, and sources get a null group meanwhile.
                if (_group != null || Time.realtimeSinceStartup < _nextGroupSearch) return _group;
                _nextGroupSearch = Time.realtimeSinceStartup + 2f;
                var am = AudioMan.instance;
                if (am != null && am.m_masterMixer != null)
                {
                    AudioMixerGroup[] groups = am.m_masterMixer.FindMatchingGroups("Master");
                    foreach (AudioMixerGroup g in groups)
                        if (g != null && g.name == "SFX") { _group = g; break; }
                }
                return _group;
            }
        }

        static AudioClip Clip(Id id)
        {
            // Clips are synthesized on first request and cached. Any Id other than Turn gets the
            // chime.
            if (id != Id.Turn)
                return _chime != null ? _chime : _chime = Make("Hourglass_Chime", Chime());
            return _turn != null ? _turn : _turn = Make("Hourglass_Turn", Turn());
        }

        static AudioClip Make(string name, float[] data)
        {
            // Order matters. DC block first, then fades so the filter cannot reintroduce a step at
            // either end, then normalize last so 0.8 is the written peak.
            Dsp.DcBlock(data, Rate, 30f);
            Dsp.Fades(data, Rate, 0.3f, 25f);
            data = Dsp.Normalize(data, 0.8f);
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            SetData(clip, data);
            return clip;
        }

        /// <summary>AudioClip.SetData(float[], int), bound through reflection.</summary>
        static void SetData(AudioClip clip, float[] data)
        {
            // The lookup is done once and cached. A missing method throws, and Play catches it.
            if (_setData == null)
                _setData = typeof(AudioClip).GetMethod("SetData",
                    BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(float[]), typeof(int) }, null);
            if (_setData == null) throw new MissingMethodException("AudioClip.SetData(float[], int)");
            _setData.Invoke(clip, new object[] { data, 0 });
        }

        // --------------------------------------------------------- clips

        static int N(float seconds) => Math.Max(1, (int)(seconds * Rate));

        /// <summary>Where the turn's settling hiss begins, in seconds.</summary>
        public const float TurnSeconds = 0.9f;

        static float[] Turn()
        {
            // The fixed seed makes the turn identical on every run. The order of all rng draws
            // below shapes it.
            var rng = new Rng(4711);
            int total = N(1.3499999f);
            var o = new float[total];

            // Sand: short high-passed grains scattered over the first part, densest mid-way.
            var grainHp = new Biquad();
            grainHp.Highpass(4000f, 0.7f, Rate);
            for (int g = 0; g < 220; g++)
            {
                float pos = rng.Value();
                // Grains start between 0.15 and 0.75 s. sin(pos·π) makes the middle ones loudest.
                int start = N(0.15f + 0.6f * pos);
                float amp = 0.05f * Dsp.Sin(pos * (float)Math.PI) * rng.Value();
                // A grain is 1.2 ms, 52 samples at 44100 Hz.
                int len = N(0.0012f);
                // Grains that would run past the end are cut short.
                for (int s = 0; s < len && start + s < total; s++)
                    o[start + s] += amp * grainHp.Process(rng.Signed()) * Dsp.Sin((float)Math.PI * s / len);
            }

            // The strike on the rim.
            var strike  = new Mode[] { new Mode(880, 30, 1.0f), new Mode(2030, 14, 0.55f),
                                       new Mode(3600,  8, 0.30f), new Mode(5200,  4, 0.15f) };
            // The rim strike comes 20 ms in, at gain 0.35.
            Dsp.Mix(o, Dsp.Knock(Rate, 0.15f, 0.5f, Dsp.Detune(strike, 1f, 0.03f, ref rng),
                                 0.4f, ref rng, 6000f), N(0.02f), 0.35f);

            // The glass coming down: a knock and a smaller one just after it.
            var hollow = new Mode[] { new Mode(260, 45, 1.0f), new Mode(600, 25, 0.8f),
                                      new Mode(1060, 15, 0.6f), new Mode(1750, 9, 0.45f),
                                      new Mode(880, 30, 0.5f), new Mode(2030, 14, 0.35f) };
            // The main knock lands at 0.88 s and the echo 16 ms later. The echo is tuned 5% higher
            // and mixed at 0.22.
            Dsp.Mix(o, Dsp.Knock(Rate, 0.3f, 0.8f, Dsp.Detune(hollow, 1f, 0.03f, ref rng),
                                 0.35f, ref rng, 6000f), N(0.88f), 1f);
            Dsp.Mix(o, Dsp.Knock(Rate, 0.2f, 0.6f, Dsp.Detune(hollow, 1.05f, 0.03f, ref rng),
                                 0.3f, ref rng, 6000f), N(0.89599997f), 0.22f);

            // Settling hiss, fading in after the knock and fluttered by slow noise.
            var hiss = new Biquad();
            hiss.Bandpass(6000f, 0.7f, Rate);
            var flutter = new OnePole(90f, Rate);
            for (int t = N(TurnSeconds); t < total; t++)
            {
                // The hiss swells in over 90 ms from TurnSeconds, up to 0.1.
                float env = Dsp.Smooth((t / (float)Rate - TurnSeconds) / 0.09f) * 0.1f;
                // Noise low-passed at 90 Hz and rectified gives a slow, always-positive flutter.
                float mod = Math.Abs(flutter.LP(rng.Signed())) * 6f;
                o[t] += env * (0.5f + mod) * hiss.Process(rng.Signed());
            }
            return o;
        }

        // -------------------------------------------------------------- chime
        //
        // Two struck glass tones, B5 and then G5, each with three upper partials.
        const int Rate = 44100;

        static AudioClip _turn, _chime;
        static AudioMixerGroup _group;
        static float _nextGroupSearch;
        static MethodInfo _setData;

        static float[] Chime()
        {
            // The chime is 3 s long.
            int n = N(3f);
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate, v = 0f;
                // Each tuple is (start in s, fundamental in Hz, amplitude). Partials at ×2, ×2.76
                // and ×5.4 decay progressively faster.
                foreach (var p in new[] { (0f, 988f, 1.0f), (0.38f, 784f, 0.80f) })
                {
                    float tn = t - p.Item1;
                    if (tn < 0) continue;
                    // A 4 ms linear attack avoids a click at each onset.
                    float env = Mathf.Clamp01(tn / 0.004f);
                    v += p.Item3 * env * (Mathf.Sin(Dsp.TwoPi * p.Item2 * tn) * Mathf.Exp(-tn * 1.7f)
                        + 0.5f * Mathf.Sin(Dsp.TwoPi * p.Item2 * 2f * tn) * Mathf.Exp(-tn * 2.7f)
                        + 0.32f * Mathf.Sin(Dsp.TwoPi * p.Item2 * 2.76f * tn) * Mathf.Exp(-tn * 3.9f)
                        + 0.12f * Mathf.Sin(Dsp.TwoPi * p.Item2 * 5.4f * tn) * Mathf.Exp(-tn * 7f));
                }
                // The last 0.4 s ramp linearly to zero at 3 s.
                o[i] = v * Mathf.Clamp01((3f - t) / 0.4f);
            }
            return o;
        }
    }
}
