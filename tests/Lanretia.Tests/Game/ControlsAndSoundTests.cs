/*
 * Tests input sampling and sound. Controls.Sample turns the held Godot actions into a Buttons
 * mask. Latch keeps a short special press for one sample, Left and Right together cancel, and
 * disabling clears the mask and any latched press. The sound test reads Sfx's private _streams by
 * reflection, checks that each stream is 16-bit mono PCM at 22 050 Hz and not silent, then checks
 * that Volume maps to the master bus in decibels.
 */
using Godot;
using Lanretia.Core.Sim;
using Lanretia.Game;
using Lanretia.Game.Audio;
using Xunit;

namespace Lanretia.Tests.Game;

public class ControlsAndSoundTests
{
    [Fact]
    public void Controls_make_the_button_mask_latch_short_presses_cancel_both_turns_and_stay_quiet_while_off()
    {
        new Pilot().Step();                                // a tree of our own for the input state
        Controls.RegisterDefaults();
        Controls.Enabled = true;
        Input.ActionPress(Controls.Thrust);
        Input.ActionPress(Controls.Fire);
        Assert.Equal(Buttons.Thrust | Buttons.Weapon, Controls.Sample());
        Input.ActionRelease(Controls.Fire);

        Input.ActionPress(Controls.Special);
        // The latched press shows up in exactly one sample, then is gone.
        Controls.Latch();
        Input.ActionRelease(Controls.Special);             // released before the tick samples
        Assert.Equal(Buttons.Thrust | Buttons.Special, Controls.Sample());
        Assert.Equal(Buttons.Thrust, Controls.Sample());

        Input.ActionPress(Controls.Left);
        Input.ActionPress(Controls.Right);
        // Left and Right held together cancel, leaving only Thrust.
        Assert.Equal(Buttons.Thrust, Controls.Sample());

        Controls.Latch();
        Controls.Enabled = false;
        Assert.Equal(0, Controls.Sample());
        Controls.Enabled = true;
        Input.ActionRelease(Controls.Left);
        Input.ActionRelease(Controls.Right);
        Input.ActionRelease(Controls.Thrust);
        Assert.Equal(0, Controls.Sample());                // nothing latched while off survives
        // Left disabled so later tests in the same process read no input.
        Controls.Enabled = false;
    }

    [Fact]
    public void Every_sound_renders_16_bit_pcm_and_the_volume_is_the_master_bus()
    {
        var p = new Pilot();
        p.Step();
        var sfx = p.One<Sfx>();
        var streams = (Dictionary<string, AudioStream>)typeof(Sfx).GetField("_streams", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(sfx)!;
        Assert.True(streams.Count >= 29);
        foreach (var (name, stream) in streams)
        {
            var wav = Assert.IsType<AudioStreamWav>(stream);
            Assert.Equal((AudioStreamWav.FormatEnum.Format16Bits, 22050, false), (wav.Format, wav.MixRate, wav.Stereo));
            Assert.True(wav.Data.Length > 400 && wav.Data.Length % 2 == 0, name);
            // At least one sample above 1000 in magnitude shows the sound is not silent.
            Assert.Contains(Enumerable.Range(0, wav.Data.Length / 2), i => Math.Abs(BitConverter.ToInt16(wav.Data, i * 2)) > 1000);
        }
        sfx.Play("win");
        Assert.Contains(p.All<AudioStreamPlayer>(), a => a.Stream == streams["win"] && a.Playing);

        Sfx.Volume = 0.25f;
        // A linear volume of 0.25 is 20·log10(0.25) ≈ -12.04 dB and reads back as 0.25. Zero maps
        // to the -80 dB floor.
        Assert.Equal(-12.04f, AudioServer.GetBusVolumeDb(0), 1);
        Assert.Equal(0.25f, Sfx.Volume, 3);
        Sfx.Volume = 0;
        Assert.Equal(-80f, AudioServer.GetBusVolumeDb(0), 1);
    }
}
