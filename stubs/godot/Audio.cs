// Stand-in for the Godot engine's audio: streams are real data, players keep what they are given
// and play nothing (there is no audio device), the server keeps the bus volumes.
namespace Godot;

public partial class AudioStream : Resource { }

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum { Format8Bits, Format16Bits, ImaAdpcm, Qoa }
    public FormatEnum Format { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }
    public byte[] Data { get; set; } = [];
}

public partial class AudioStreamPlayer : Node
{
    public AudioStream? Stream { get; set; }
    public float VolumeDb { get; set; }
    public bool Playing { get; private set; }
    public void Play(float fromPosition = 0f) => Playing = Stream != null;
}

public partial class AudioStreamPlayer2D : Node2D
{
    public AudioStream? Stream { get; set; }
    public float VolumeDb { get; set; }
    public float MaxDistance { get; set; } = 2000f;
    public float Attenuation { get; set; } = 1f;
    public float PanningStrength { get; set; } = 1f;
    public void Play(float fromPosition = 0f) { }
}

public static class AudioServer
{
    private static readonly float[] BusVolumes = new float[1];
    public static float GetBusVolumeDb(int busIdx) => BusVolumes[busIdx];
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => BusVolumes[busIdx] = volumeDb;
}
