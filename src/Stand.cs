/*
 * Records for tunings, outputs and detected pitch; a tuning derives its label, its highlight flag
 * and its nearest equal-tempered reference note.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Media;

namespace Cysalix.Karte;

public sealed record Stimmung(string Id, double Hz, double Faktor, string Stichwort)
{
    public string Beschriftung => Hz.ToString("0", CultureInfo.InvariantCulture) + " Hz";
    public bool Hervorgehoben => Id is "432" or "528";

    // Der Bezugston der Stimmung: Hz durch den Faktor, auf den nächsten
    // gleichschwebenden Ton über A4 = 440 Hz gerundet. Der Quotient entscheidet.
    public string? Bezug
    {
        get
        {
            // A factor of zero or less gives no reference and avoids dividing by zero.
            if (Faktor <= 0) return null;
            var grund = Hz / Faktor;
            // Halbtöne über a4, gleichschwebend.
            var halb = (int)Math.Round(12 * Math.Log2(grund / 440));
            var namen = new[] { "A", "A#", "B", "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#" };
            // The double modulo keeps negative counts in range, so -1 maps to G#.
            var ziffer = ((halb % 12) + 12) % 12;
            // The offset of 9 makes the octave change at C, since C lies nine semitones below A.
            var oktav = 4 + (int)Math.Floor((halb + 9) / 12.0);
            var wahrer = 440 * Math.Pow(2, halb / 12.0);
            return string.Format(CultureInfo.InvariantCulture, "{0}{1} = {2:0.000} Hz",
                namen[ziffer], oktav, wahrer);
        }
    }
}

public sealed record Ausgabe(string Id, string Name, string Beschreibung, bool Aktiv);

public sealed record Erkannt(double A4, double Cents, bool Sicher, double Vertrauen,
    double Korrektur);
