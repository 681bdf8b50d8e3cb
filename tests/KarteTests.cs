// Jobs 2 to 4: a headless card shows a Stand read from the stand-in and hands its commands on.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using static Cysalix.Karte.Tests.Hilfen;

namespace Cysalix.Karte.Tests;

public class KarteTests
{
    /// <summary>
    /// Each command sequence the card hands on, joined as "command args; command args", in the
    /// order the clicks produced them.
    /// </summary>
    private readonly List<string> folgen = new();
    private Karte karte = null!;
    private Window fenster = null!;

    private void Aufstellen(Stand stand)
    {
        // Handeln is replaced so commands are recorded, not run; the completed task lets the card
        // carry on at once.
        karte = new Karte(stand)
        {
            Handeln = f =>
            {
                folgen.Add(string.Join("; ", f.Select(s => string.Join(" ", s))));
                return Task.CompletedTask;
            },
        };
        // The window takes the card window's size so the layout, and with it each click position,
        // matches the program.
        fenster = new Window { Content = karte, Width = Kartenfenster.Breite, Height = Kartenfenster.Hoehe };
        fenster.Show();
    }

    private static Stand Gelesen() { Frisch(); return Lies(); }

    private void Klick(string text) => Hilfen.Klick(Text(karte, text));

    /// <summary>
    /// Switches are the Border elements exactly 37 wide, counted in visual-tree order, so 0 is the
    /// first of them.
    /// </summary>
    private void Schalter(int nummer) =>
        Hilfen.Klick(karte.GetVisualDescendants().OfType<Border>().Where(b => b.Width == 37).ElementAt(nummer));

    /// Opens the menu under the text kopf and clicks the entry that starts with eintrag.
    private async Task Waehle(string kopf, string eintrag)
    {
        var eintraege = new List<MenuItem>();
        // Menu items exist only once the menu opens, so a class handler collects each MenuItem as
        // it loads; disposing it at the end of the method stops the collecting.
        using var beobachter = Control.LoadedEvent.AddClassHandler<MenuItem>((m, _) => eintraege.Add(m));
        Klick(kopf);
        await Warten(() => eintraege.Count > 0);
        Hilfen.Klick(eintraege.First(m => m.Header is string h && h.StartsWith(eintrag)));
    }

    [AvaloniaFact]
    public void SchalterStartetOderStelltAufDurchgang()
    {
        var stand = Gelesen();
        Aufstellen(stand);
        Schalter(0);
        // While the tuner is stopped, the first switch sends one sequence that starts the engine
        // and applies the defaults.
        Assert.Equal("start studio; standard; bypass aus; anwenden", Assert.Single(folgen));

        // Once the shown Stand says it runs, the same switch only turns bypass on.
        karte.Zeigen(stand with { Laeuft = true });
        Schalter(0);
        Assert.Equal("bypass an", folgen[1]);
    }

    [AvaloniaFact]
    public async Task VorgabenUndFreierA4()
    {
        var stand = Gelesen();
        Aufstellen(stand);
        Klick("528 Hz");
        await Waehle("weitere", "174 Hz");
        Klick("Freier A4");
        Assert.Equal(new[] { "preset 528", "preset 174", "a4 432.0" }, folgen);

        // The free preset brings up the slider; RunJobs lets the card rebuild before the value is
        // set.
        karte.Zeigen(stand with { Preset = "frei", A4 = 432 });
        Dispatcher.UIThread.RunJobs();
        Finde<Slider>(karte, _ => true).Value = 445;
        // The slider's change arrives later, so the test waits for a fourth entry; 445 is sent as
        // "a4 445.0".
        await Warten(() => folgen.Count == 4);
        Assert.Equal("a4 445.0", folgen[3]);

        Klick("Vorgabe");
        Assert.Equal("preset 432", folgen[4]);
    }

    [AvaloniaFact]
    public async Task StufeAusgabeUndSchalter()
    {
        Aufstellen(Gelesen());
        Klick("Schnell");
        // The menu opens under the active output's name, the entry is picked by its display name,
        // and the command carries the device id.
        await Waehle("Eingebautes Audio Analog Stereo", "USB-Kopfhörer");
        Schalter(1);
        Schalter(2);
        Schalter(3);
        Assert.Equal(new[] { "stufe schnell", "ausgabe alsa_output.usb-headset.analog-stereo",
                             "auto an", "autostart an", "leiste-autostart an" }, folgen);
    }
}
