/*
 * Tests recording from a video capture device. Clip makes a 3-second 640×360 video with ffmpeg,
 * and STUB_CAMERA_FILE points the device layer at it. With the variable unset, no device is
 * listed. The tests check the listing text and link, a recording whose picture is scaled to the
 * output size, and that an unknown link fails without leaving a file. Dispose clears the variable
 * after each test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using ScreenRec;
using Xunit;

public class DeviceTests : IDisposable
{
    /// <summary>640×360 at 30 fps: the left half red, the right half blue.</summary>
    static string Clip()
    {
        string path = Media.TempFile("camera.mp4");
        // drawbox paints the right 320 columns blue over the red, so a flipped or cropped picture
        // would swap or lose a colour.
        Media.Run("ffmpeg", "-v error -y -f lavfi -i color=c=red:s=640x360:r=30:d=3 -vf \"drawbox=x=320:y=0:w=320:h=360:color=blue:t=fill\" -c:v libx264 -pix_fmt yuv420p \"" + path + "\"");
        return path;
    }

    public void Dispose() { Environment.SetEnvironmentVariable("STUB_CAMERA_FILE", null); }

    [Fact]
    public void The_device_listing_names_each_device_and_its_link()
    {
        // This runs before the variable is set, so the list must be empty.
        Assert.Empty(DeviceCapturer.List());
        Environment.SetEnvironmentVariable("STUB_CAMERA_FILE", Clip());
        DeviceCapturer.VideoDevice d = DeviceCapturer.List().Single();
        Assert.Equal("模拟采集卡 (Stub Camera)", d.ToString());
        Assert.StartsWith(@"\\?\usb#", d.Link);
    }

    [Fact]
    public void Recording_from_the_device_gives_its_picture_scaled_to_the_output()
    {
        Environment.SetEnvironmentVariable("STUB_CAMERA_FILE", Clip());
        using (var s = new Session())
        {
            string path = Media.TempFile("device.mp4");
            s.Record(new RecordOptions
            {
                OutputPath = path, CaptureDeviceLink = DeviceCapturer.List().Single().Link,
                SourceRect = new Rectangle(0, 0, 1920, 1080), Quality = "low", Fps = 30
            }, 3000);
            Assert.Equal(path, s.Completed);
            Assert.Equal("Device", s.Engine.CaptureMode);
            Assert.Equal("1280\n720", Media.Probe(path, "v", "width,height").Replace("\r", ""));
            // About 3 s at 30 fps is 90 frames, and 70–100 allows for start and stop timing.
            Assert.InRange(int.Parse(Media.Probe(path, "v", "nb_read_frames")), 70, 100);
            // At 1.5 s, the centres of the left and right halves of the 1280×720 output must be
            // red and blue, within a tolerance of 40.
            Media.Near(Color.Red, Media.Pixel(path, 1.5, 320, 360, 1280, 720), 40);
            Media.Near(Color.Blue, Media.Pixel(path, 1.5, 960, 360, 1280, 720), 40);
        }
    }

    [Fact]
    public void An_unknown_link_fails_and_leaves_no_file()
    {
        Environment.SetEnvironmentVariable("STUB_CAMERA_FILE", Clip());
        using (var s = new Session())
        {
            string path = Media.TempFile("nodevice.mp4");
            s.Engine.Start(new RecordOptions { OutputPath = path, CaptureDeviceLink = @"\\?\usb#no-such-device", SourceRect = new Rectangle(0, 0, 1920, 1080) });
            s.Wait();
            Assert.StartsWith("打开采集设备失败：打开设备失败 (0x80070002)", s.Failed);
            // After the failure, no file may be left at the output path.
            Assert.False(File.Exists(path));
        }
    }
}
