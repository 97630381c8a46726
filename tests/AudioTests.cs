/*
 * Records short clips through the engine while known tones play on the system-sound and microphone
 * sources, then checks the file's audio: its codec, its length against the video, each tone's
 * pitch and level, mixing with clipping, the removal of paused audio, and the warning when one
 * source fails. Two tests drive AudioCapturer directly: one lists and opens a device, the other
 * checks conversion to 48 kHz stereo. Each test picks its WAVs through STUB_LOOPBACK_WAV and
 * STUB_MIC_WAV, and Dispose clears both after every test so no setting carries into the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using ScreenRec;
using Xunit;

public class AudioTests : IDisposable
{
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("STUB_LOOPBACK_WAV", null);
        Environment.SetEnvironmentVariable("STUB_MIC_WAV", null);
    }

    static void Loopback(string wav) { Environment.SetEnvironmentVariable("STUB_LOOPBACK_WAV", wav); }
    static void Mic(string wav) { Environment.SetEnvironmentVariable("STUB_MIC_WAV", wav); }

    /// <summary>
    /// Every test records a 640×360 region at low quality and 30 fps. Only the file name and the
    /// two audio switches change.
    /// </summary>
    static RecordOptions Options(string name, bool system, bool mic)
    {
        return new RecordOptions
        {
            OutputPath = Media.TempFile(name), SourceRect = new Rectangle(0, 0, 640, 360), Quality = "low", Fps = 30,
            CaptureSystemAudio = system, CaptureMicrophone = mic
        };
    }

    [Fact]
    public void System_sound_is_recorded_at_its_pitch_and_loudness_in_step_with_the_video()
    {
        // 44.1 kHz 单声道 float，440 Hz，幅度 0.5（AudioCapturer 要重采样到 48 kHz 立体声）
        Loopback(Sound.Wav("tone440.wav", "sine=f=440:r=44100:d=20,volume=4", "pcm_f32le"));
        using (var s = new Session())
        {
            RecordOptions o = Options("system.mp4", true, false);
            s.Engine.Start(o);
            Thread.Sleep(1500);
            // The level is read in the middle of the recording, and a tone of amplitude 0.5 is
            // expected to read between 0.3 and 0.7.
            float level = s.Engine.AudioLevel;
            Thread.Sleep(1500);
            s.Engine.Stop();
            s.Wait();
            Assert.InRange(level, 0.3f, 0.7f);                 // 电平条跟着声音走
            Assert.Equal("aac", Media.Probe(o.OutputPath, "a", "codec_name"));
            double video = double.Parse(Media.Probe(o.OutputPath, "v", "duration"), System.Globalization.CultureInfo.InvariantCulture);
            double audio = double.Parse(Media.Probe(o.OutputPath, "a", "duration"), System.Globalization.CultureInfo.InvariantCulture);
            // The audio and video durations must agree within 0.3 s, so the track neither lags
            // behind the picture nor runs past it.
            Assert.InRange(audio - video, -0.3, 0.3);
            float[] x = Sound.Track(o.OutputPath);
            // If the 44.1 kHz source were played at the wrong rate, its energy would move away
            // from 440 Hz. So 440 Hz must keep about 0.5, and 600 Hz must stay near zero.
            Assert.InRange(Sound.Amplitude(x, 440, 0.5, 2.5), 0.42, 0.58);
            Assert.InRange(Sound.Amplitude(x, 600, 0.5, 2.5, true), 0, 0.05);

            // 同一个引擎接着录一段不带声音的：电平条是 0，不沿用上一段已停的混音器
            s.Engine.Start(Options("after_sound.mp4", false, false));
            Thread.Sleep(1000);
            // The second recording has no audio sources, so the level must be exactly 0 and not
            // the last value from the previous recording.
            Assert.Equal(0f, s.Engine.AudioLevel);
            s.Engine.Stop();
            s.Wait();
            // The second file completing shows that the same engine can record again after a
            // recording with sound.
            Assert.EndsWith("after_sound.mp4", s.Completed);
        }
    }

    [Fact]
    public void Microphone_is_heard_in_the_track()
    {
        // pan=stereo copies the mono tone into both channels as 16-bit 48 kHz samples.
        Mic(Sound.Wav("tone1000.wav", "sine=f=1000:r=48000:d=20,volume=4,pan=stereo|c0=c0|c1=c0", "pcm_s16le"));
        using (var s = new Session())
        {
            RecordOptions o = Options("mic.mp4", false, true);
            s.Record(o, 2500);
            Assert.Empty(s.Warnings);
            Assert.InRange(Sound.Amplitude(Sound.Track(o.OutputPath), 1000, 0.5, 2.0), 0.42, 0.58);
        }
    }

    [Fact]
    public void Both_sources_are_mixed_and_clipped_at_full_scale()
    {
        // Both tones are louder than in the other tests so that their sum goes past full scale.
        Loopback(Sound.Wav("loud440.wav", "sine=f=440:r=44100:d=20,volume=5", "pcm_f32le"));
        Mic(Sound.Wav("loud1000.wav", "sine=f=1000:r=48000:d=20,volume=5,pan=stereo|c0=c0|c1=c0", "pcm_s16le"));
        using (var s = new Session())
        {
            RecordOptions o = Options("both.mp4", true, true);
            s.Record(o, 2500);
            float[] x = Sound.Track(o.OutputPath);
            Assert.InRange(Sound.Amplitude(x, 440, 0.5, 2.0), 0.4, 0.7);
            Assert.InRange(Sound.Amplitude(x, 1000, 0.5, 2.0), 0.4, 0.7);
            // 两路 0.625 相加的峰值 1.25 被削到满幅
            float peak = x.Skip(24000).Take(48000).Max(v => Math.Abs(v));
            // Skip(24000).Take(48000) looks at the stretch from 0.5 s to 1.5 s, at the 48000
            // samples per second the pause test also uses. A peak near 1.0 shows the sum was
            // clipped at full scale and not left above it.
            Assert.InRange(peak, 0.9f, 1.1f);
        }
    }

    [Fact]
    public void A_chosen_device_is_listed_by_name_and_opened_by_its_id()
    {
        Mic(Sound.Wav("tone1000.wav", "sine=f=1000:r=48000:d=20,volume=4,pan=stereo|c0=c0|c1=c0", "pcm_s16le"));
        List<AudioDeviceInfo> outputs = AudioDevices.List(false), mics = AudioDevices.List(true);
        // Exactly one output device and one input device are listed, each shown by its display
        // text.
        Assert.Equal(new[] { "模拟扬声器 (Stub Speakers)" }, outputs.Select(d => d.ToString()));
        Assert.Equal(new[] { "模拟麦克风 (Stub Microphone)" }, mics.Select(d => d.ToString()));

        var got = new List<float>();
        // Only the first frames*2 floats of each buffer are taken, a left and a right value for
        // each frame.
        var cap = new AudioCapturer(mics[0], false, (buf, frames) => { lock (got) got.AddRange(buf.Take(frames * 2)); });
        Assert.True(cap.Start(), cap.Error);
        Thread.Sleep(500);
        cap.Dispose();
        // DeviceName still gives the chosen device's name after Dispose.
        Assert.Equal("模拟麦克风 (Stub Microphone)", cap.DeviceName);
        Assert.InRange(got.Max(), 0.45f, 0.55f);

        // An id that matches no device makes Start return false and set Error instead of throwing.
        var missing = new AudioCapturer(new AudioDeviceInfo { Id = "{no-such-device}", Name = "x" }, false, null);
        Assert.False(missing.Start());
        Assert.Equal("无法打开音频设备", missing.Error);
        missing.Dispose();
    }

    [Fact]
    public void Paused_audio_is_not_in_the_file()
    {
        // 2.5~3.7 秒是 1000 Hz，正好落在暂停里；前后都是 440 Hz。
        Loopback(Sound.Wav("marked.wav", "aevalsrc='0.5*sin(2*PI*if(between(t,2.5,3.7),1000,440)*t)|0.5*sin(2*PI*if(between(t,2.5,3.7),1000,440)*t)':s=48000:d=20", "pcm_s16le"));
        using (var s = new Session())
        {
            RecordOptions o = Options("pause_audio.mp4", true, false);
            s.RecordWithPause(o);
            float[] x = Sound.Track(o.OutputPath);
            // The file holds only the time that was not paused, counted at 48000 samples per
            // second.
            Assert.InRange(x.Length / 48000.0, 3.5, 4.6);
            // No 1000 Hz anywhere in the file means nothing from the paused span was kept.
            Assert.InRange(Sound.Amplitude(x, 1000, 0, x.Length / 48000.0, true), 0, 0.05);
            // From 2.5 s on, the file must still be 440 Hz, so the audio after the pause follows
            // straight on from the audio before it.
            Assert.InRange(Sound.Amplitude(x, 440, 2.5, 3.5), 0.4, 0.6);
        }
    }

    [Fact]
    public void A_source_that_cannot_start_warns_and_the_other_goes_on()
    {
        Loopback(Sound.Wav("tone440.wav", "sine=f=440:r=44100:d=20,volume=4", "pcm_f32le"));
        // A path that does not exist makes the microphone fail to start.
        Mic("/nonexistent/mic.wav");
        using (var s = new Session())
        {
            RecordOptions o = Options("one_source.mp4", true, true);
            s.Record(o, 2500);
            Assert.NotNull(s.Completed);
            // The recording still completes, the failure shows up as a warning with the microphone
            // prefix, and the system tone is intact.
            Assert.Contains(s.Warnings, w => w.StartsWith("麦克风不可用："));
            Assert.InRange(Sound.Amplitude(Sound.Track(o.OutputPath), 440, 0.5, 2.0), 0.42, 0.58);
        }
    }

    [Fact]
    public void Capturer_converts_mono_float_and_16_bit_stereo_to_continuous_48k_stereo()
    {
        Loopback(Sound.Wav("tone440.wav", "sine=f=440:r=44100:d=20,volume=4", "pcm_f32le"));
        // aevalsrc gives a constant 0.5 on the left and -0.25 on the right, so each channel can be
        // checked sample by sample.
        Mic(Sound.Wav("dc.wav", "aevalsrc=0.5|-0.25:s=48000:d=20", "pcm_s16le"));
        var loop = new List<float>();
        var mic = new List<float>();
        // A null device opens the default one. The tones each capturer receives show that true
        // selects the system-sound source and false the microphone.
        var a = new AudioCapturer(null, true, (buf, frames) => { lock (loop) loop.AddRange(buf.Take(frames * 2)); });
        var b = new AudioCapturer(null, false, (buf, frames) => { lock (mic) mic.AddRange(buf.Take(frames * 2)); });
        Assert.True(a.Start(), a.Error);
        Assert.True(b.Start(), b.Error);
        Thread.Sleep(1000);
        a.Dispose(); b.Dispose();

        // 16 位按 32768 缩放，左右声道各自保留
        Assert.All(Enumerable.Range(0, mic.Count / 2), i => { Assert.Equal(0.5f, mic[i * 2]); Assert.Equal(-0.25f, mic[i * 2 + 1]); });
        // 单声道复制到两边；重采样跨包连续：相邻样本的差不超过 440 Hz 正弦的最大斜率
        float maxStep = 0;
        // The loop starts at frame 1 so that each frame can be compared with the one before it.
        for (int i = 1; i < loop.Count / 2; i++)
        {
            Assert.Equal(loop[i * 2], loop[i * 2 + 1]);
            maxStep = Math.Max(maxStep, Math.Abs(loop[i * 2] - loop[i * 2 - 2]));
        }
        // A 440 Hz sine of amplitude 0.5 at 48 kHz changes by at most 0.5·2π·440/48000 ≈ 0.029 per
        // sample. A step above 0.032 would be a jump at a packet boundary, and the lower bound
        // shows the tone is actually there.
        Assert.InRange(maxStep, 0.02f, 0.032f);
        // One second at 48 kHz is 48000 frames, and the range allows for start-up and the timing
        // of the sleep.
        Assert.InRange(loop.Count / 2, 40000, 52000);          // 约 1 秒的 48 kHz 帧
    }
}
