using System;
using System.Collections.Generic;
using Godot;

namespace Lanretia.Game.Audio;

/// <summary>
/// Every sound in the game comes from here. A sound with a matching file under res://assets/sfx is
/// loaded from it; otherwise it is synthesized at startup. A sound definition is a short list of oscillator
/// and filtered-noise insertions; slides/envelopes/modulation are expressed as ramps so the
/// same recipe reads cleanly in code and sounds bigger than its sample count suggests.
/// Positional sounds come out of a small pool of 2D players so a busy battle can't spawn
/// hundreds of nodes; identical sounds inside a short window are capped so a 40-bolt volley
/// is a few clips, not forty summed into a wall of noise.
/// </summary>
public partial class Sfx : Node
{
    private const int Rate = 22050;
    private readonly Dictionary<string, AudioStream> _streams = new();
    private readonly List<AudioStreamPlayer2D> _players2D = new();
    private readonly List<AudioStreamPlayer> _playersUi = new();
    private int _next2D, _nextUi;
    private readonly Dictionary<string, (ulong Tick, int Count)> _budget = new();

    /// <summary>Master output gain as a linear multiplier so the volume dial reads 0-100%.</summary>
    public static float Volume
    {
        get => Mathf.DbToLinear(AudioServer.GetBusVolumeDb(0));
        // Clamped to 0.0001 (-80 dB) so zero doesn't become negative infinity dB on the master
        // bus.
        set => AudioServer.SetBusVolumeDb(0, Mathf.LinearToDb(Math.Max(0.0001f, value)));
    }

    public override void _Ready()
    {
        foreach (var (name, recipe) in Recipes)
        {
            AudioStream? s = null;
            foreach (var ext in new[] { "wav", "ogg" })
            {
                var p = $"res://assets/sfx/{name}.{ext}";
                if (ResourceLoader.Exists(p)) { s = GD.Load<AudioStream>(p); break; }
            }
            // A bundled wav wins over ogg, and either one wins over synthesis; the recipe is
            // rendered only when no file exists.
            _streams[name] = s ?? Render(recipe);
        }
        // A fixed pool of 24 positional and 6 UI players, created once here, is reused for every
        // play.
        for (int i = 0; i < 24; i++)
        {
            var p = new AudioStreamPlayer2D { MaxDistance = 5000f, Attenuation = 1.2f, PanningStrength = 0.8f };
            AddChild(p);
            _players2D.Add(p);
        }
        for (int i = 0; i < 6; i++)
        {
            var p = new AudioStreamPlayer();
            AddChild(p);
            _playersUi.Add(p);
        }
    }

    /// <summary>At most three copies of the same sound per 50ms; the rest (e.g. a forty-ship volley) are dropped so they can't phase-cancel into noise.</summary>
    private bool Allow(string name)
    {
        ulong now = Time.GetTicksMsec();
        var (tick, count) = _budget.TryGetValue(name, out var b) ? b : (0UL, 0);
        // The window is fixed from its first play, not sliding: a play 51ms later resets the
        // count.
        if (now - tick > 50) { tick = now; count = 0; }
        count++;
        _budget[name] = (tick, count);
        // The count still rises on rejected calls, but the window start doesn't move, so it resets
        // on time.
        return count <= 3;
    }

    public void PlayAt(string name, Vector2 pos, float volume = 1f, float range = 5000f)
    {
        // Unknown names are ignored silently, and a sound dropped by the budget still counts
        // towards it.
        if (!_streams.TryGetValue(name, out var s) || !Allow(name)) return;
        // Round-robin: the 25th concurrent sound steals the oldest player and cuts it off.
        var p = _players2D[_next2D++ % _players2D.Count];
        p.Stream = s;
        p.MaxDistance = range;
        p.GlobalPosition = pos;
        // Linear volume to dB; a volume of 0 gives negative infinity, which is silence.
        p.VolumeDb = Mathf.LinearToDb(volume);
        p.Play();
    }

    public void Play(string name, float volume = 1f)
    {
        if (!_streams.TryGetValue(name, out var s) || !Allow(name)) return;
        var p = _playersUi[_nextUi++ % _playersUi.Count];
        p.Stream = s;
        p.VolumeDb = Mathf.LinearToDb(volume);
        p.Play();
    }

    // ---- synthesis ------------------------------------------------------------------------

    private static AudioStreamWav Render(Action<Buf> recipe)
    {
        var b = new Buf();
        recipe(b);
        // Render takes only the touched length; with no insertions Len stays zero and the stream
        // has no data.
        var data = new byte[b.Len * 2];
        for (int i = 0; i < b.Len; i++)
        {
            // Soft-knee limit keeps the summed insertions from clipping
            short v = (short)(Math.Tanh(b.S[i] * 1.2) * 32000);
            // Little-endian 16-bit PCM, low byte first, which is what Format16Bits expects.
            data[i * 2] = (byte)(v & 0xFF); data[i * 2 + 1] = (byte)((v >> 8) & 0xFF);
        }
        return new AudioStreamWav { Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = Rate, Stereo = false, Data = data };
    }

    private sealed class Buf
    {
        /// <summary>
        /// The buffer is fixed at two seconds, so anything scheduled past it is cut; the longest
        /// recipe ("boom") ends at 1.8s.
        /// </summary>
        public float[] S = new float[Rate * 2];
        public int Len;
        /// <summary>
        /// The fixed seed makes the synthesized noise the same on every run, though noise in
        /// recipes later in the table depends on how much earlier ones drew.
        /// </summary>
        private static readonly Random Rng = new(12345);
        /// <summary>
        /// Len only grows and is clamped to the buffer, so overlapping insertions never shorten a
        /// sound.
        /// </summary>
        private void Touch(int end) { if (end > Len) Len = Math.Min(end, S.Length); }
        /// <summary>
        /// Exponential interpolation from a to b over t in 0..1; both ends are floored at 1e-4 so a
        /// zero endpoint can't divide by zero. Example: Ramp(1100, 380, 0.5) is about 647, the
        /// geometric mean.
        /// </summary>
        private static double Ramp(double a, double b, double t) => a * Math.Pow(Math.Max(b, 1e-4) / Math.Max(a, 1e-4), t);

        /// <summary>One oscillator insertion with an exponential pitch slide and an exponential fade-out.</summary>
        public void Osc(string type, double f0, double f1, double t0, double dur, double v0 = 0.3)
        {
            int start = (int)(t0 * Rate), len = (int)(dur * Rate);
            double ph = 0;
            for (int i = 0; i < len && start + i < S.Length; i++)
            {
                double t = (double)i / len;
                // A slide target below 20 Hz is raised to 20 so the ramp stays audible and
                // positive.
                double f = f0 == f1 ? f0 : Ramp(f0, Math.Max(20, f1), t);
                // Phase is accumulated rather than computed from f*t, so the pitch slide stays
                // continuous with no clicks.
                ph += f / Rate;
                double phase = ph - Math.Floor(ph);
                double v = type switch
                {
                    "square" => phase < 0.5 ? 1 : -1,
                    "sawtooth" => 2 * phase - 1,
                    "triangle" => 1 - 4 * Math.Abs(phase - 0.5),
                    _ => Math.Sin(2 * Math.PI * phase),
                };
                // The amplitude decays from v0 towards 1e-3 over the insertion, so every
                // oscillator ends near silence.
                S[start + i] += (float)(v * Ramp(v0, 1e-3, t));
            }
            Touch(start + len);
        }

        /// <summary>Filtered noise with a cutoff sweep; the biquad is recomputed per sample so the sweep is smooth.</summary>
        public void Hiss(string filter, double f0, double f1, double t0, double dur, double v0 = 0.4, double q = 1)
        {
            int start = (int)(t0 * Rate), len = (int)(dur * Rate);
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (int i = 0; i < len && start + i < S.Length; i++)
            {
                double t = (double)i / len;
                // The cutoff is capped at 0.45 of the sample rate (about 9.9 kHz) to stay below
                // Nyquist, where the coefficients degenerate.
                double f = Math.Min(Rate * 0.45, Ramp(f0, Math.Max(30, f1), t));
                // Biquad coefficients in the common cookbook form; al is the bandwidth term from
                // q, so a larger q means a narrower band.
                double w = 2 * Math.PI * f / Rate, cs = Math.Cos(w), al = Math.Sin(w) / (2 * q);
                double b0, b1, b2;
                switch (filter)
                {
                    case "highpass": b0 = (1 + cs) / 2; b1 = -(1 + cs); b2 = b0; break;
                    case "bandpass": b0 = al; b1 = 0; b2 = -al; break;
                    default: b0 = (1 - cs) / 2; b1 = 1 - cs; b2 = b0; break;
                }
                double a0 = 1 + al, a1 = -2 * cs, a2 = 1 - al;
                double x0 = Rng.NextDouble() * 2 - 1;
                // Normalised by a0 so the recurrence stays a direct-form difference equation.
                double y = (b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2) / a0;
                x2 = x1; x1 = x0; y2 = y1; y1 = y;
                S[start + i] += (float)(y * Ramp(v0, 1e-3, t));
            }
            Touch(start + len);
        }
    }

    private static readonly (string, Action<Buf>)[] Recipes =
    {
        ("bolt", b => b.Osc("square", 1100, 380, 0, 0.07, 0.12)),
        ("cannon", b => { b.Osc("sine", 130, 40, 0, 0.35, 0.6); b.Hiss("lowpass", 900, 120, 0, 0.3, 0.5); }),
        ("flak", b => { for (int i = 0; i < 4; i++) b.Hiss("bandpass", 2400, 900, i * 0.025, 0.06, 0.35, 2); }),
        ("scatter", b => { b.Hiss("bandpass", 3000, 900, 0, 0.12, 0.5, 1.5); b.Osc("square", 300, 90, 0, 0.08, 0.1); }),
        ("missile", b => { b.Osc("sawtooth", 180, 700, 0, 0.22, 0.12); b.Hiss("highpass", 2000, 4000, 0, 0.25, 0.15); }),
        ("launch", b => { b.Osc("triangle", 420, 160, 0, 0.22, 0.25); }),
        ("arc", b => { b.Hiss("bandpass", 5000, 2500, 0, 0.1, 0.5, 4); b.Osc("square", 90, 60, 0, 0.1, 0.12); }),
        ("pod", b => { b.Osc("sine", 500, 900, 0, 0.12, 0.25); b.Osc("sine", 900, 500, 0.1, 0.12, 0.2); }),
        ("lance", b => { b.Osc("sawtooth", 2200, 300, 0, 0.16, 0.12); b.Osc("sine", 1400, 200, 0, 0.18, 0.2); }),
        ("mine", b => { b.Osc("sine", 260, 140, 0, 0.15, 0.3); }),
        ("shield", b => { b.Osc("sine", 400, 1300, 0, 0.3, 0.2); b.Osc("triangle", 405, 1310, 0, 0.3, 0.15); }),
        ("needle", b => { b.Osc("sine", 2600, 1800, 0, 0.05, 0.12); }),
        ("zap", b => { b.Osc("sine", 1700, 1200, 0, 0.04, 0.06); }),
        ("blast", b => { b.Hiss("lowpass", 2200, 200, 0, 0.28, 0.5); }),
        ("bigblast", b => { b.Hiss("lowpass", 1600, 90, 0, 0.6, 0.8); b.Osc("sine", 90, 35, 0, 0.5, 0.5); }),
        ("boom", b => { b.Hiss("lowpass", 1800, 60, 0, 1.8, 0.9); b.Osc("sine", 70, 25, 0, 1.4, 0.8); b.Hiss("bandpass", 600, 200, 0.15, 1.0, 0.4); }),
        ("hit", b => { b.Hiss("bandpass", 1600, 500, 0, 0.1, 0.6, 1.2); b.Osc("square", 160, 60, 0, 0.06, 0.15); }),
        ("bump", b => { b.Osc("sine", 110, 50, 0, 0.15, 0.4); }),
        ("thud", b => { b.Osc("sine", 70, 30, 0, 0.3, 0.7); b.Hiss("lowpass", 500, 80, 0, 0.3, 0.4); }),
        ("warp", b => { b.Osc("sawtooth", 90, 1600, 0, 0.6, 0.1); b.Osc("sine", 180, 2400, 0, 0.6, 0.12); }),
        ("arrive", b => { b.Osc("sine", 1600, 400, 0, 0.25, 0.2); b.Hiss("highpass", 3000, 800, 0, 0.2, 0.2); }),
        ("wave", b => { b.Osc("sine", 120, 35, 0, 0.5, 0.6); b.Hiss("bandpass", 400, 2500, 0, 0.45, 0.4, 0.7); }),
        ("blink", b => { b.Osc("sine", 300, 2200, 0, 0.09, 0.25); b.Osc("sine", 2200, 300, 0.09, 0.1, 0.2); }),
        ("burn", b => { b.Hiss("lowpass", 300, 2500, 0, 0.35, 0.5); }),
        ("leech", b => { for (int i = 0; i < 3; i++) b.Osc("sine", 600 + i * 200, 900 + i * 200, i * 0.07, 0.1, 0.2); }),
        ("cloak", b => { b.Osc("sine", 900, 150, 0, 0.4, 0.2); b.Osc("triangle", 450, 75, 0, 0.4, 0.15); }),
        ("ui", b => b.Osc("square", 700, 700, 0, 0.04, 0.05)),
        ("win", b => { double[] n = { 523, 659, 784, 1046 }; for (int i = 0; i < 4; i++) b.Osc("triangle", n[i], n[i], i * 0.14, 0.35, 0.25); }),
        ("lose", b => { double[] n = { 392, 330, 262, 196 }; for (int i = 0; i < 4; i++) b.Osc("triangle", n[i], n[i] * 0.98, i * 0.18, 0.4, 0.22); }),
    };
}
