using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using ScreenRec;
using Xunit;

/// <summary>
/// Runs the engine as the main window does and reads the results back with ffprobe / ffmpeg.
/// </summary>
static class Media
{
    public static string Run(string exe, string args, byte[] stdout = null)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            var ms = new MemoryStream();
            var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
            string err = p.StandardError.ReadToEnd();
            copy.Wait();
            p.WaitForExit();
            if (stdout != null) Array.Copy(ms.ToArray(), stdout, Math.Min(stdout.Length, (int)ms.Length));
            return System.Text.Encoding.UTF8.GetString(ms.ToArray()) + err;
        }
    }

    /// <summary>One ffprobe field of the first stream of a kind ("v" or "a").</summary>
    public static string Probe(string path, string kind, string field)
    {
        return Run("ffprobe", "-v error -count_frames -select_streams " + kind + ":0 -show_entries stream=" + field +
            " -of default=nw=1:nk=1 \"" + path + "\"").Trim();
    }

    public static double Duration(string path)
    {
        return double.Parse(Run("ffprobe", "-v error -show_entries format=duration -of default=nw=1:nk=1 \"" + path + "\"").Trim(),
            CultureInfo.InvariantCulture);
    }

    /// <summary>The colour of one pixel of the frame at t seconds.</summary>
    public static Color Pixel(string path, double t, int x, int y, int width, int height)
    {
        var rgb = new byte[width * height * 3];
        Run("ffmpeg", "-v error -ss " + t.ToString(CultureInfo.InvariantCulture) + " -i \"" + path +
            "\" -frames:v 1 -f rawvideo -pix_fmt rgb24 -", rgb);
        int o = (y * width + x) * 3;
        return Color.FromArgb(rgb[o], rgb[o + 1], rgb[o + 2]);
    }

    public static void Near(Color expected, Color actual, int tol = 24)
    {
        Assert.True(Math.Abs(expected.R - actual.R) <= tol && Math.Abs(expected.G - actual.G) <= tol && Math.Abs(expected.B - actual.B) <= tol,
            "expected " + expected + " got " + actual);
    }

    public static string TempFile(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "screenrec_tests");
        Directory.CreateDirectory(dir);
        string p = Path.Combine(dir, name);
        if (File.Exists(p)) File.Delete(p);
        return p;
    }
}

/// <summary>An engine with its events recorded, as the main window wires it.</summary>
sealed class Session : IDisposable
{
    public readonly RecordingEngine Engine = new RecordingEngine();
    public readonly System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
    public string Failed, Completed;
    readonly ManualResetEvent _done = new ManualResetEvent(false);

    public Session()
    {
        Engine.Warning += m => { lock (Warnings) Warnings.Add(m); };
        Engine.Failed += m => { Failed = m; _done.Set(); };
        Engine.Completed += p => { Completed = p; _done.Set(); };
    }

    public void Record(RecordOptions o, int ms)
    {
        Engine.Start(o);
        Thread.Sleep(ms);
        Engine.Stop();
        Wait();
    }

    /// <summary>2 s recording, 2 s paused, 2 s recording.</summary>
    public void RecordWithPause(RecordOptions o)
    {
        Engine.Start(o);
        Thread.Sleep(2000);
        Engine.Pause();
        Thread.Sleep(2000);
        Engine.Resume();
        Thread.Sleep(2000);
        Engine.Stop();
        Wait();
    }

    public void Wait() { Assert.True(_done.WaitOne(30000), "the recording did not end"); _done.Reset(); }

    public void Dispose() { Engine.Dispose(); }
}

/// <summary>Sound for the Core Audio stand-in and measurements of recorded tracks.</summary>
static class Sound
{
    /// <summary>A WAV made by ffmpeg from a lavfi source, e.g. "sine=f=440:r=44100:d=10".</summary>
    public static string Wav(string name, string source, string codec)
    {
        string path = Media.TempFile(name);
        Media.Run("ffmpeg", "-v error -y -f lavfi -i \"" + source + "\" -c:a " + codec + " \"" + path + "\"");
        return path;
    }

    /// <summary>The left channel of the first audio track, as float at 48 kHz.</summary>
    public static float[] Track(string path)
    {
        var raw = new byte[48000 * 4 * 120];
        int n = (int)(Media.Duration(path) * 48000);
        Media.Run("ffmpeg", "-v error -i \"" + path + "\" -map 0:a:0 -af pan=mono|c0=c0 -ar 48000 -f f32le -", raw);
        var x = new float[n];
        Buffer.BlockCopy(raw, 0, x, 0, Math.Min(raw.Length, n * 4));
        return x;
    }

    /// <summary>Amplitude of one frequency between two times: the median (or the largest) over 100 ms windows (Goertzel).</summary>
    public static double Amplitude(float[] x, double f, double from, double to, bool largest = false)
    {
        var found = new System.Collections.Generic.List<double>();
        double w = 2 * Math.PI * f / 48000, c = 2 * Math.Cos(w);
        for (int a = (int)(from * 48000); a + 4800 <= Math.Min(x.Length, (int)(to * 48000)); a += 4800)
        {
            double s1 = 0, s2 = 0;
            for (int i = a; i < a + 4800; i++) { double s0 = x[i] + c * s1 - s2; s2 = s1; s1 = s0; }
            found.Add(2 * Math.Sqrt(Math.Max(0, s1 * s1 + s2 * s2 - c * s1 * s2)) / 4800);
        }
        found.Sort();
        return found.Count == 0 ? 0 : found[largest ? found.Count - 1 : found.Count / 2];
    }
}
