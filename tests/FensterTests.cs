// Jobs 5 and 6: the card window and the Über window against the installed stand-ins.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static Cysalix.Karte.Tests.Hilfen;

namespace Cysalix.Karte.Tests;

public class FensterTests
{
    [AvaloniaFact]
    public async Task FensterSchaltetErkennenEinUndBeendenStoppt()
    {
        Frisch();
        Rufe("start", "studio");
        var w = new Kartenfenster();
        w.Show();
        // Once shown, the window switches detection on by itself; Warten awaits rather than
        // blocks, so the dispatcher keeps running meanwhile.
        await Warten(() => Lies().Erkennen);

        // Clicking "Beenden" hides the window and must leave the tuner stopped, which a fresh read
        // confirms.
        Klick(Text(w, "Beenden"));
        await Warten(() => !w.IsVisible);
        Assert.False(Lies().Laeuft);
        // Closing switches off the detection that the window switched on.
        await Warten(() => !Lies().Erkennen);
    }

    [AvaloniaFact]
    public async Task UeberZeigtDieAngabenDerLeisteOderDenHinweis()
    {
        // Shows a new Über window, waits until its text has replaced the placeholder "…", closes
        // it and returns what was shown.
        async Task<string> Gezeigt()
        {
            var w = new Ueberfenster();
            w.Show();
            var t = Finde<SelectableTextBlock>(w, _ => true);
            await Warten(() => t.Text != "…");
            w.Close();
            return t.Text!;
        }

        Assert.Contains("Version 1.0.0", await Gezeigt());
        const string leiste = "/usr/bin/cysalix-leiste";
        // With the installed program moved aside, the window shows its hint instead; finally puts
        // it back so later tests still find it.
        File.Move(leiste, leiste + ".weg");
        try { Assert.StartsWith("Die Angaben liefert cysalix-leiste --info-text", await Gezeigt()); }
        finally { File.Move(leiste + ".weg", leiste); }
    }
}
