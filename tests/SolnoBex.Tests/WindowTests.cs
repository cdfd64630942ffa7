using System.Buffers.Binary;
using System.IO.Compression;
using Xunit;

namespace SolnoBex.Tests;

/// <summary>The setup window, drawn by /render-ui in window mode (Windows 8.1 under Xvfb, HOST.md).</summary>
public class WindowTests
{
    /// <summary>Renders the window with Wine started in this locale; returns the PNG's bytes.</summary>
    static byte[] Render(string locale)
    {
        var picture = Path.Combine(Wine.NewFolder(), "window.png");
        var run = Wine.Start(Wine.Installer, ["/render-ui", Wine.Win(picture)], window: true, environment: new() { ["LANG"] = locale, ["LC_ALL"] = locale });
        Assert.Equal(0, run.Code);
        return File.ReadAllBytes(picture);
    }

    /// <summary>Width, height and the unfiltered pixel rows of a PNG.</summary>
    static (int Width, int Height, byte[] Pixels) Read(byte[] png)
    {
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        using var data = new MemoryStream();
        for (var at = 8; at < png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            if (png.AsSpan(at + 4, 4).SequenceEqual("IDAT"u8)) data.Write(png, at + 8, length);
            at += 12 + length;
        }
        data.Position = 0;
        using var pixels = new MemoryStream();
        new ZLibStream(data, CompressionMode.Decompress).CopyTo(pixels);
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)), pixels.ToArray());
    }

    [Fact]
    public void RenderUiDrawsTheWindowInTheSystemLanguage()
    {
        var english = Read(Render("en_US.UTF-8"));
        // The window's client area is 500 x 245; the picture is the window with its frame.
        Assert.InRange(english.Width, 500, 540);
        Assert.InRange(english.Height, 245, 300);
        Assert.True(english.Pixels.Distinct().Count() > 16, "the picture is one colour");

        var german = Read(Render("de_DE.UTF-8"));
        Assert.Equal((english.Width, english.Height), (german.Width, german.Height));
        Assert.NotEqual(english.Pixels, german.Pixels);
    }
}
