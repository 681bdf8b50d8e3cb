/*
 * Runs the tuner's command-line programs as child processes and turns their text output into an
 * immutable Stand record. Lesen starts the zustand, ausgaben, erkannt and, when needed, liste
 * calls at once. It then parses their output with the readers below: key=value lines,
 * pipe-separated rows, tab-separated rows and space-separated pairs, with numbers read in
 * invariant culture. A program that cannot be started or runs past the timeout yields an empty
 * string, so the parsers fall back to their defaults. Cent and CentAusFaktor derive and format
 * cent offsets for display.
 */
using System.Globalization;
using System.Text;

namespace Cysalix.Karte;

/// <summary>Der Stand des Tuners, wie ihn cysalix-tuner mit <c>zustand</c> ausgibt.</summary>
public sealed record Stand
{
    public bool Laeuft { get; init; }
    public bool Bypass { get; init; }
    public bool Autostart { get; init; }
    public bool Leiste { get; init; }
    public bool Auto { get; init; }
    public bool Erkennen { get; init; }
    public string Engine { get; init; } = "studio";
    public int LatenzMs { get; init; }

    /// <summary>432, 528, ein anderer Name oder <c>frei</c>.</summary>
    public string Preset { get; init; } = "432";

    /// <summary>Das Verhältnis, auf das umgestimmt wird.</summary>
    public double Faktor { get; init; } = 1.0;

    /// <summary>Der Kammerton in Hertz.</summary>
    public double A4 { get; init; } = 440.0;
    /// <summary>
    /// Null when the rate key is missing, unparsable or not positive, as set in Lesen.
    /// </summary>
    public int? Rate { get; init; }

    /// <summary>
    /// Both lists start empty, so callers can enumerate a freshly built Stand without null checks.
    /// </summary>
    public IReadOnlyList<Stimmung> Stimmungen { get; init; } = Array.Empty<Stimmung>();
    public IReadOnlyList<Ausgabe> Ausgaben { get; init; } = Array.Empty<Ausgabe>();

    /// <summary>Was gerade erkannt wird — <see langword="null"/>, wenn nichts erkannt ist.</summary>
    public Erkannt? Messung { get; init; }

    /// <summary>Ist eine Verstimmung wirklich zu hören — der Tuner läuft, steht nicht im Bypass und der Faktor ist nicht 1?</summary>
    public bool StimmtUm => Laeuft && !Bypass && Math.Abs(Faktor - 1.0) > 1e-9;

    public bool Frei => Preset == "frei";

    /// <summary>
    /// Das Verhältnis, das zählt — mit der Korrektur der Messung, wenn die automatische
    /// Feinstimmung an ist, umgestimmt wird und eine Messung vorliegt; sonst das
    /// eingestellte. Ein Wert nur für die Anzeige — er schaltet nichts.
    /// </summary>
    public double WirksamerFaktor
        => (Auto && StimmtUm && Messung is { } m) ? Faktor / Math.Pow(2.0, m.Korrektur / 1200.0) : Faktor;
}

/// <summary>Aufrufe an die Programme des Tuners und das Lesen ihrer Ausgaben.</summary>
public static class Tuner
{
    // Im Flatpak liegen die Programme unter /app/bin, sonst unter /usr/bin.
    private static readonly string Wurzel =
        Environment.GetEnvironmentVariable("FLATPAK_ID") is { Length: > 0 } && File.Exists("/.flatpak-info")
            ? "/app/bin"
            : "/usr/bin";

    /// <summary>
    /// Both paths rest on Wurzel, which is fixed once when the class is first used; Flatpak is
    /// assumed only when FLATPAK_ID is non-empty and /.flatpak-info exists.
    /// </summary>
    private static readonly string Werkzeug = Wurzel + "/cysalix-tuner";

    /// <summary>Die Leiste läuft aus demselben Ordner; hier ist sie der Weg zu ihren Angaben.</summary>
    private static readonly string Leiste = Wurzel + "/cysalix-leiste";

    /// <summary>Ruft das Werkzeug mit den Befehlen auf und gibt seine Ausgabe zurück.</summary>
    public static Task<string> Ruf(params string[] argumente) => Starte(Werkzeug, argumente);

    /// <summary>Was die Leiste von sich angibt — ihr eigener Befehl.</summary>
    public static Task<string> LeistenInfo() => Starte(Leiste, "--info-text");

    /// <summary>
    /// A failed start, a null process and a run longer than 15 seconds all give an empty string;
    /// otherwise only the standard output of the finished process is returned.
    /// </summary>
    private static async Task<string> Starte(string programm, params string[] argumente)
    {
        // ArgumentList, nicht Arguments — die Argumente laufen ohne Shell, ohne Anführung.
        var si = new System.Diagnostics.ProcessStartInfo(programm)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var a in argumente) si.ArgumentList.Add(a);
        try
        {
            using var proz = System.Diagnostics.Process.Start(si);
            if (proz is null) return "";
            var aus = proz.StandardOutput.ReadToEndAsync();
            // Standard error is drained too, though its text is discarded, so the child does not
            // stall on a full pipe while stdout is awaited.
            _ = proz.StandardError.ReadToEndAsync();
            var fertig = proz.WaitForExitAsync();
            // Ein Aufruf, der hängt, wird nicht für immer erwartet, sondern fünfzehn Sekunden.
            if (await Task.WhenAny(fertig, Task.Delay(TimeSpan.FromSeconds(15))) != fertig)
            {
                // Kill can throw if the process ended between the timeout and this call; that is
                // ignored and any output is dropped.
                try { proz.Kill(entireProcessTree: true); } catch { }
                return "";
            }
            return await aus;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The reason goes to standard error and the caller carries on with empty output.
            Console.Error.WriteLine($"{programm} liess sich nicht starten: {e.Message}");
            return "";
        }
    }

    /// <summary>Eine Zahl mit Punkt als Dezimalzeichen; 0, wenn sie sich nicht lesen lässt.</summary>
    private static double Zahl(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var z) ? z : 0;

    /// <summary>Der Zustand, aus mehreren Aufrufen, die nebeneinander laufen.</summary>
    /// <remarks>
    /// Die Liste der Stimmungen wird nur gefragt, wenn <paramref name="bekannt"/> leer ist.
    /// </remarks>
    public static async Task<Stand> Lesen(IReadOnlyList<Stimmung>? bekannt)
    {
        // All calls start before any await, so the processes run in parallel; the tuning list is
        // requested only when no non-empty known list was passed, and that list is reused at the
        // end.
        var zustand = Ruf("zustand");
        var ausgaben = Ruf("ausgaben");
        var erkannt = Ruf("erkannt");
        var liste = bekannt is { Count: > 0 } ? null : Ruf("liste");

        // D returns the value for a key, or the given fallback when the key is absent.
        Dictionary<string, string> w = new();
        string D(string k, string sonst = "") => w.TryGetValue(k, out var v) ? v : sonst;

        var z = await zustand;
        foreach (var zeile in z.Split('\n'))
        {
            // Only lines with a key before '=' count; "faktor=0.981818" gives key faktor and value
            // 0.981818, with any trailing carriage return trimmed. A repeated key keeps its last
            // value.
            var i = zeile.IndexOf('=');
            if (i > 0) w[zeile[..i]] = zeile[(i + 1)..].Trim();
        }
        // Flags are true only for the exact value 1. Faktor and A4 fall back to 1.0 and 440.0 only
        // when the key is absent; a present but unreadable value reads as 0.
        return new Stand
        {
            Laeuft = D("laeuft") == "1",
            Bypass = D("bypass") == "1",
            Autostart = D("autostart") == "1",
            Leiste = D("leiste") == "1",
            Auto = D("auto") == "1",
            Erkennen = D("erkennen") == "1",
            Engine = D("engine", "studio"),
            LatenzMs = (int)Zahl(D("latenz_ms", "0")),
            Preset = D("preset", "432"),
            Faktor = w.ContainsKey("faktor") ? Zahl(D("faktor")) : 1.0,
            A4 = w.ContainsKey("a4") ? Zahl(D("a4")) : 440.0,
            Rate = int.TryParse(D("rate"), out var rate) && rate > 0 ? rate : null,
            Stimmungen = liste is null ? bekannt! : StimmungenLesen(await liste),
            Ausgaben = AusgabenLesen(await ausgaben),
            Messung = ErkanntLesen(await erkannt),
        };
    }

    /// <summary>
    /// Die Tabelle des Kerns — Zeilen mit durch <c>|</c> getrennten Spalten — in die
    /// Einträge der Auswahl: 432 und 528 zuerst, dann die übrigen, <c>off</c> zuletzt,
    /// innerhalb gleichen Rangs nach Hertz.
    /// </summary>
    public static IReadOnlyList<Stimmung> StimmungenLesen(string text)
    {
        // With ids off, 440 and 432 the result is 432, 440, off; rows of equal rank are then
        // ordered by the Hz column.
        static int Rang(Stimmung s) => s.Id switch { "432" => 0, "528" => 1, "off" => 3, _ => 2 };
        var roh = new List<Stimmung>();
        foreach (var zeile in text.Split('\n'))
        {
            var f = zeile.Split('|');
            // Shorter rows are dropped, including the empty piece after a final newline.
            if (f.Length < 4) continue;   // eine Spalte mehr stört nicht
            roh.Add(new Stimmung(f[0], Zahl(f[1]), Zahl(f[2]), f[3].Trim()));
        }
        return roh.OrderBy(Rang).ThenBy(s => s.Hz).ToList();
    }

    /// <summary>
    /// Die Tonausgänge des Kerns — vier durch Tabulatoren getrennte Spalten, die letzte
    /// 1 oder 0 — in die Einträge der Auswahl.
    /// </summary>
    public static IReadOnlyList<Ausgabe> AusgabenLesen(string text)
        => text.Split('\n')
               .Select(z => z.Split('\t'))
               .Where(f => f.Length >= 4)
               .Select(f => new Ausgabe(f[0], f[1], f[2], f[3].Trim() == "1"))
               .ToList();

    /// <summary>Schlüssel-Wert-Paare des Kerns in die Messung; <see langword="null"/> ohne <c>a4</c>.</summary>
    public static Erkannt? ErkanntLesen(string text)
    {
        Dictionary<string, string> w = new();
        string D(string k) => w.TryGetValue(k, out var v) ? v : "0";
        // Splitting on spaces as well as tabs and newlines means a value cannot contain a space;
        // missing keys read as "0", so sicher is false and the numbers are 0.
        foreach (var feld in text.Split([' ', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            var i = feld.IndexOf('=');
            if (i > 0) w[feld[..i]] = feld[(i + 1)..];
        }
        return w.ContainsKey("a4")
            ? new Erkannt(Zahl(D("a4")), Zahl(D("cents")), D("sicher") == "1", Zahl(D("vertrauen")), Zahl(D("korrektur")))
            : null;
    }

    /// <summary>
    /// Eine Verstimmung in Cent als Text, auf eine Stelle gerundet, mit Zeichen:
    /// +100 ct ist ein Halbton nach oben, −1200 ct eine Oktave nach unten.
    /// </summary>
    public static string Cent(double wert)
    {
        // Rounds to tenths: 4.26 becomes 42.6, then 43, then 4.3, shown as "+4.3 ct"; −0.04 rounds
        // to zero and shows "±0.0 ct". Math.Round sends exact midpoints to the even neighbour.
        var r = Math.Round(wert * 10) / 10;
        var zeichen = r > 0 ? "+" : r < 0 ? "−" : "±";
        return $"{zeichen}{Math.Abs(r).ToString("0.0", CultureInfo.InvariantCulture)} ct";
    }

    /// <summary>Cent aus einem Verhältnis: 1200 · log2(f); 0 für ungültige Werte.</summary>
    public static double CentAusFaktor(double f) =>
        f > 0 && double.IsFinite(f) ? 1200.0 * Math.Log2(f) : 0;
}
