/*
 * Renders the status card to image files without a screen, and tests whether the bundled typeface
 * loads. Both public methods first start the app on the headless platform with Skia, then place
 * content in an offscreen window, let layout run, and render it into a bitmap at twice the size.
 * Zeichnen picks the theme variant before drawing a card built from a fixed sample state.
 * Schriftprobe draws the same text in two font families and compares the encoded image bytes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace Cysalix.Karte;

/// Zeichnet die Karte in Bilder — ohne Bildschirm. Nutzt Avalonias
/// Headless-Betrieb; so lässt sich jede Stimmung in Hell und Dunkel ansehen,
/// auch auf einem nackten Gerät, ohne je ein Fenster aufs Bild zu bekommen.
internal static class Vorschau
{
    // vier Probestimmungen, mit ihrer Verschiebung
    const string Probeliste =
        "off|440|1.000000|Internationaler Kammerton\n" +
        "432|432|0.981818|Mailänder Empfehlung, 1881\n" +
        "528|528|1.009074|MI · Transformation, „Liebesfrequenz“\n" +
        "174|174|0.996484|Grundlage, Schmerzlinderung\n";

    /// <summary>
    /// With the tuner off, detection is off and there is no measurement, so the card shows its idle
    /// state.
    /// </summary>
    static Stand Probestand(bool an) => new()
    {
        Laeuft = an, Bypass = false, Autostart = true, Leiste = true, Auto = true,
        Erkennen = an, Engine = "studio", LatenzMs = 240,
        Preset = "432", Faktor = 0.981818, A4 = 432, Rate = 48000,
        Stimmungen = Tuner.StimmungenLesen(Probeliste),
        Ausgaben = new[]
        {
            new Ausgabe("47", "alsa_output.pci-0000_00_1f.3.analog-stereo",
                        "Eingebautes Audio Analog Stereo", true),
        },
        Messung = an ? new Erkannt(437.5, -9.9, true, 0.87, -9.9) : null,
    };

    /// <summary>
    /// Turning off headless drawing sends rendering through Skia, so the bitmaps hold real pixels.
    /// </summary>
    static void Starten() => Programm
        .Aufbau(AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }))
        .SetupWithoutStarting();

    /// Zeichnet Inhalt in ein Bitmap — Breite und Höhe sind die der Karte.
    static RenderTargetBitmap Zeichne(Control inhalt, double b, double h)
    {
        var fenster = new Window
        {
            Width = b, Height = h,
            Content = inhalt,
        };
        // Showing the window and then running the queued dispatcher jobs lets layout finish before
        // the render captures the window.
        fenster.Show();                                              // Layout läuft
        Dispatcher.UIThread.RunJobs();
        // 192 DPI is twice the default 96, so the pixel size is doubled; a 340×821 card becomes
        // 680×1642 pixels.
        var bitmap = new RenderTargetBitmap(new PixelSize((int)(b * 2), (int)(h * 2)),
                                            new Avalonia.Vector(192, 192));
        bitmap.Render(fenster);
        fenster.Close();
        return bitmap;
    }

    public static int Zeichnen(string datei, string art, bool an)
    {
        Starten();
        // Any value of art other than "dunkel" gives the light theme, and it is set before the
        // card is built and rendered.
        Application.Current!.RequestedThemeVariant =
            art == "dunkel" ? ThemeVariant.Dark : ThemeVariant.Light;
        using var bild = Zeichne(new Karte(Probestand(an)), Kartenfenster.Breite, Kartenfenster.Hoehe);
        bild.Save(datei);
        Console.WriteLine($"{datei}: {bild.PixelSize.Width}×{bild.PixelSize.Height}, {art}, {(an ? "an" : "aus")}");
        return 0;
    }

    /// Wird Inter geladen? Zeichnet einmal mit der mitgelieferten Schrift und
    /// einmal mit DejaVu Sans, das jedes Linux hat — stimmen die Bilder nicht
    /// überein, kommt die Schrift aus avares://. Misst die Schriftsuche, nicht
    /// nur, dass die Datei irgendwo liegt.
    public static int Schriftprobe()
    {
        byte[] Pixel(string familie)
        {
            var t = new TextBlock
            {
                Text = "CYSALIX Tuner · Ausgewogen 432 Hz",
                FontSize = 20, FontFamily = new FontFamily(familie),
                Foreground = Brushes.Black,
            };
            using var b = Zeichne(new Border { Background = Brushes.White, Child = t },
                                  400, 40);
            using var ms = new MemoryStream();
            b.Save(ms);
            return ms.ToArray();
        }
        Starten();
        var inter = Pixel(Programm.Inter);
        var dejavu = Pixel("DejaVu Sans");
        // Identical encoded bytes mean the Inter request drew exactly like DejaVu Sans, which is
        // reported with exit code 1.
        var gleich = inter.AsSpan().SequenceEqual(dejavu);
        Console.WriteLine(gleich
            ? "Schrift: GLEICH — Inter nicht geladen"
            : $"Schrift: verschieden ({inter.Length} / {dejavu.Length} Bytes) — Inter geladen");
        return gleich ? 1 : 0;
    }
}
