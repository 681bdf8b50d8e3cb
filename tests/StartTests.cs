// Jobs 7 and 8: the starts without a window, and a second start handing over to the first.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Reflection;
using Xunit;
using static Cysalix.Karte.Tests.Hilfen;

namespace Cysalix.Karte.Tests;

public class StartTests
{
    [Fact]
    public void VorschauUndSchriftprobe()
    {
        var png = Path.Combine(Ordner, "karte.png");
        Assert.Equal(0, Starte("--kartenvorschau", png, "dunkel", "an"));
        // Bytes 16 to 24 of a PNG hold the IHDR width and height as big-endian 32-bit integers, so
        // the image must be 680 by 1642 pixels.
        var kopf = File.ReadAllBytes(png)[16..24];
        Assert.Equal((680, 1642), (BinaryPrimitives.ReadInt32BigEndian(kopf),
                                   BinaryPrimitives.ReadInt32BigEndian(kopf.AsSpan(4))));
        Assert.Equal(0, Starte("--schriftprobe"));
    }

    [Fact]
    public async Task ZweiterStartEndetSofort()
    {
        var vorher = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // A fresh runtime directory keeps the socket apart from any running copy; finally restores
        // the old value.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Directory.CreateTempSubdirectory().FullName);
        try
        {
            var programm = typeof(Karte).Assembly;
            // TuerOeffnen is called by reflection to play the first instance, which holds the
            // bound socket.
            using var erste = (Socket)programm.GetType("Cysalix.Karte.Programm")!
                .GetMethod("TuerOeffnen", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
            Assert.True(erste.IsBound);
            var zweite = Task.Run(() => programm.EntryPoint!.Invoke(null, new object[] { Array.Empty<string>() }));
            // The second start must end within five seconds with exit code 0; Accept then takes
            // the connection it made to the first.
            Assert.Same(zweite, await Task.WhenAny(zweite, Task.Delay(TimeSpan.FromSeconds(5))));
            Assert.Equal(0, await zweite);
            using var angekommen = erste.Accept();
        }
        finally { Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", vorher); }
    }
}
