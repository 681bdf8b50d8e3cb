// Job 1, reading the tuner through the installed stand-in, and the rules the card rests on.
using Xunit;
using static Cysalix.Karte.Tests.Hilfen;

namespace Cysalix.Karte.Tests;

public class TunerTests
{
    [Fact]
    public void LesenGibtStimmungenAusgabenUndMessungNurBeimErkennen()
    {
        Frisch();
        var s = Lies();
        // The defaults give six tunings in this order, ending with "off".
        Assert.Equal(new[] { "432", "528", "174", "396", "639", "off" }, s.Stimmungen.Select(t => t.Id));
        Assert.Equal(2, s.Ausgaben.Count);
        // The defaults give two outputs with exactly one active.
        Assert.Single(s.Ausgaben, a => a.Aktiv);
        Assert.Null(s.Messung);

        Rufe("start", "studio");
        Rufe("erkennen", "an");
        Assert.Equal(437.5, Lies().Messung!.A4);
    }

    [Fact]
    public async Task LesenFaelltBeiFehlendenUndUnlesbarenWertenZurueck()
    {
        // faktor=abc falls back to 0 and rate=-5 to null, while absent keys fall back to 440,
        // "studio" and "432".
        File.WriteAllText(Frisch(), "laeuft=1\nfaktor=abc\nrate=-5\n");
        var bekannt = new[] { new Stimmung("x", 1, 1, "") };
        var s = await Tuner.Lesen(bekannt);
        Assert.True(s.Laeuft);
        Assert.Equal((0.0, 440.0, null, "studio", "432"), (s.Faktor, s.A4, s.Rate, s.Engine, s.Preset));
        // Known tunings passed in come back as the same list instance.
        Assert.Same(bekannt, s.Stimmungen);
    }

    [Fact]
    public void ParserLassenKurzeZeilenFallen()
    {
        // "kurz|1" has too few fields and is dropped; the other four come back as 528, 396, 639,
        // off, with off last although it came first.
        var st = Tuner.StimmungenLesen("off|440|1|a\n639|639|1.0|b\n528|528|1|c\nkurz|1\n396|396|1|d\n");
        Assert.Equal(new[] { "528", "396", "639", "off" }, st.Select(t => t.Id));

        // The second output line has only three fields and is dropped; the first is active through
        // its fourth field 1 despite the trailing \r.
        var au = Tuner.AusgabenLesen("1\ta\tA\t1\r\n2\tb\tB\n");
        Assert.True(Assert.Single(au).Aktiv);

        // Without an a4 value ErkanntLesen gives null; a4 alone leaves cents at 0 and not sure.
        Assert.Null(Tuner.ErkanntLesen("cents=3 sicher=1"));
        var m = Tuner.ErkanntLesen("a4=437.5")!;
        Assert.Equal((437.5, 0.0, false), (m.A4, m.Cents, m.Sicher));
    }

    /// <summary>
    /// Each row's hz divided by its faktor gives the named pitch, as 432 / 0.981818 ≈ 440.000 Hz
    /// for A4; with faktor 0 Bezug is null.
    /// </summary>
    [Theory]
    [InlineData("432", 432, 0.981818, "A4 = 440.000 Hz")]
    [InlineData("528", 528, 1.009074, "C5 = 523.251 Hz")]
    [InlineData("174", 174, 0.996484, "F3 = 174.614 Hz")]
    [InlineData("x", 440, 0, null)]
    public void BezugNenntDenNaechstenTon(string id, double hz, double faktor, string? bezug) =>
        Assert.Equal(bezug, new Stimmung(id, hz, faktor, "").Bezug);

    [Fact]
    public void StimmtUmUndWirksamerFaktor()
    {
        // StimmtUm needs the engine running, no bypass and a factor other than 1.
        var an = new Stand { Laeuft = true, Faktor = 0.98 };
        Assert.True(an.StimmtUm);
        Assert.False((an with { Bypass = true }).StimmtUm);
        Assert.False((an with { Faktor = 1 }).StimmtUm);
        Assert.False((an with { Laeuft = false }).StimmtUm);

        var gemessen = an with { Messung = new Erkannt(466, 100, true, 0.9, 1200) };
        Assert.Equal(0.98, gemessen.WirksamerFaktor);
        // With Auto on, this measurement halves the factor from 0.98 to 0.49; bypass keeps 0.98.
        Assert.Equal(0.49, (gemessen with { Auto = true }).WirksamerFaktor, 9);
        Assert.Equal(0.98, (gemessen with { Auto = true, Bypass = true }).WirksamerFaktor);
    }

    [Fact]
    public void CentRundetUndPrueftDenFaktor()
    {
        // Cent rounds to one decimal, writes ± for a value rounding to zero and a true minus sign
        // for negatives.
        Assert.Equal("+4.3 ct", Tuner.Cent(4.26));
        Assert.Equal("±0.0 ct", Tuner.Cent(-0.04));
        Assert.Equal("−12.3 ct", Tuner.Cent(-12.34));
        // A factor of 2 is 1200 cents, one octave; 0, NaN and infinity give 0 instead of an
        // invalid logarithm.
        Assert.Equal(1200, Tuner.CentAusFaktor(2), 9);
        foreach (var f in new[] { 0, double.NaN, double.PositiveInfinity })
            Assert.Equal(0, Tuner.CentAusFaktor(f));
    }
}
