/*
 * Builds the whole card in code from a Stand snapshot and rebuilds it only when a string key over
 * the theme and the shown state changes. Every user action becomes one or more string-array
 * commands handed to the Handeln delegate. The card never changes its own state; it waits for the
 * next Zeigen call to show the result. Rebuilds are held back while a flyout menu is open or the
 * slider is moving, because replacing Content would throw those away. The flyout's Closed handler
 * and the slider's quiet timer release the hold, and a theme change clears the key to force a
 * rebuild in the other palette.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Cysalix.Karte;

/// <summary>Die eigentliche Karte, ohne Fenster drumherum.</summary>
public sealed class Karte : UserControl
{
    /// <summary>
    /// The latest snapshot. Every block builder reads from it, and Zeigen replaces it even when the
    /// rebuild is held back.
    /// </summary>
    private Stand stand;

    /// <summary>Der Schlüssel dessen, was die gezeigten Bauteile widerspiegeln.
    /// Nur wenn er sich ändert, wird neu aufgebaut.</summary>
    private string? gezeigt = null;

    /// <summary>Ob gerade eine Liste offen hängt. Während sie hängt, wird nichts
    /// verworfen — sonst klappt die eben geklappte Liste zurück.</summary>
    private bool menueOffen;

    /// <summary>Die zuletzt gewählte Vorgabe, von der Karte gemerkt, damit der
    /// Umschalter zurück zur Vorgabe sie wieder wählt.</summary>
    private string letzteVorgabe = "432";

    /// <summary>Ob gerade am Regler gezogen wird. Während das läuft, baut nichts
    /// die Karte neu, sonst stiehlt der Neubau dem Finger den Regler.</summary>
    private bool schiebt;

    /// <summary>Der beim Ziehen angezeigte Wert. Er geht erst an den Kern, wenn
    /// der Regler zur Ruhe gekommen ist.</summary>
    private double reglerWert;

    /// <summary>Der Moment, mit dem der Zug am Regler zu Ende ist: jede Bewegung
    /// startet die Uhr neu. Was ihn erreicht, wird abgeschickt.</summary>
    private readonly DispatcherTimer reglerRuhe = new DispatcherTimer
    { Interval = TimeSpan.FromMilliseconds(300) };

    /// <summary>Schickt eine Folge von Befehlen an den Kern.</summary>
    public Func<IReadOnlyList<string[]>, Task>? Handeln { get; set; }

    /// <summary>Wird ausgelöst, wenn das „Über"-Fenster geöffnet werden soll.</summary>
    public event Action? UeberGewuenscht;

    /// <summary>Wird ausgelöst, wenn die Oberfläche geschlossen werden soll.</summary>
    public event Action? BeendenGewuenscht;

    public Karte(Stand anfang)
    {
        stand = anfang;
        // Was über den Fensterplatz hinausragt, wird gekappt.
        ClipToBounds = true;

        // Skin wechseln: neu aufgebautes Erscheinungsbild
        ActualThemeVariantChanged += (_, _) => { gezeigt = null; Aufbauen(); };

        // Solange der Regler gezogen wird, läuft die Uhr; hört der Finger auf,
        // kommt der Wert beim Kern an.
        reglerRuhe.Tick += (_, _) =>
        {
            // Stopping first makes the tick fire once per drag. Clearing schiebt lets the next
            // Zeigen rebuild again. Invariant culture keeps the dot as decimal separator, so 432.5
            // is sent as "432.5" and not as "432,5" on a German system.
            reglerRuhe.Stop();
            schiebt = false;
            Befehl("a4", reglerWert.ToString("0.0", CultureInfo.InvariantCulture));
        };

        // gezeigt is still null here, so the key cannot match and the first build always runs.
        Aufbauen();
    }

    /// <summary>Zeigt einen neuen Zustand. Steht darin nichts Gezeigtes anders,
    /// wird nichts neu aufgebaut.</summary>
    public void Zeigen(Stand neu)
    {
        // Stored before the hold check, so the build that the flyout close or the timer triggers
        // later uses the newest state.
        stand = neu;
        // The preset is remembered only in preset mode, so switching back from free A4 in
        // ModusGewaehlt restores the last preset the core reported.
        if (!neu.Frei) letzteVorgabe = neu.Preset;
        // Solange eine Liste hängt oder am Regler gezogen wird, bleibt alles
        // stehen: der Aufbau würfe sie weg.
        if (!menueOffen && !schiebt) Aufbauen();
    }

    /// <summary>
    /// A single command is wrapped as a sequence of one.
    /// </summary>
    private void Befehl(params string[] a) => Befehle(a);

    /// <summary>Schickt die Folge von Befehlen als Ganzes an den Kern.</summary>
    private void Befehle(params string[][] folge) => Handeln?.Invoke(folge);

    // ── Erscheinungsbild ────────────────────────────────────────────────────

    private Farben F => ActualThemeVariant == ThemeVariant.Dark ? Farben.Dunkel : Farben.Hell;

    /// <summary>Die Version der Karte für die Fußzeile.</summary>
    private static string Fassung
    {
        get
        {
            Version? v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "v?" : $"v{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Der Schlüssel des Gezeigten: Skin und alles, was der Aufbau liest.
    /// Die Stimmungen zählen nur als Zahl.</summary>
    private string Schluessel(Farben f) => string.Join("|", new object?[]
    {
        f.Grund, stand.Laeuft, stand.Bypass, stand.Autostart, stand.Leiste, stand.Auto,
        stand.Engine, stand.LatenzMs, stand.Preset, stand.Faktor, stand.A4, stand.Rate,
        stand.Messung, string.Join(",", stand.Ausgaben), stand.Stimmungen.Count,
    });

    private void Aufbauen()
    {
        Farben f = F;
        // The key joins the palette's ground colour and every Stand field the blocks read.
        // Ausgaben are joined by their string forms. Stimmungen count only by number, so a changed
        // label with the same count of tunings does not rebuild.
        string schluessel = Schluessel(f);
        // An equal key means nothing shown has changed. The existing controls are kept, together
        // with their pointer and focus state.
        if (schluessel == gezeigt) return;
        gezeigt = schluessel;
        Background = Bauteile.Pinsel(f.Grund);

        // Regler: Füllung und Griff statt Windows-Blau
        Resources["SliderTrackValueFill"] = Bauteile.Pinsel(f.Gold);
        Resources["SliderTrackValueFillPointerOver"] = Bauteile.Pinsel(f.Gold);
        Resources["SliderTrackValueFillPressed"] = Bauteile.Pinsel(f.Gold);
        Resources["SliderThumbBackground"] = Bauteile.Pinsel(f.Gold);
        Resources["SliderThumbBackgroundPointerOver"] = Bauteile.Pinsel(f.Gold);
        Resources["SliderThumbBackgroundPressed"] = Bauteile.Pinsel(f.Gold);

        // The Grid puts all children in one cell, layered in order: watermark at the back, then
        // content, then footer on top. The footer's bottom alignment pins it to the lower edge
        // whatever the content height.
        var wurzel = new Grid();
        wurzel.Children.Add(Wasserzeichen(f));

        var karteInhalt = new StackPanel();
        karteInhalt.Children.Add(Kopf(f));
        var kartenkoerper = new StackPanel { Margin = new Thickness(26, 0) };
        kartenkoerper.Children.Add(Bauteile.Trenner(f, 13, 14));
        // Index 1 marks free A4 and index 0 marks presets. ModusGewaehlt receives the clicked
        // index.
        kartenkoerper.Children.Add(Bauteile.Segmente(f, new[] { "Vorgabe", "Freier A4" },
            stand.Frei ? 1 : 0, ModusGewaehlt));
        // Only one of the two blocks is built. Both are 78 high, so the blocks below do not shift
        // when the mode switches.
        kartenkoerper.Children.Add(stand.Frei ? FreierA4(f) : Vorgabe(f));
        kartenkoerper.Children.Add(Bauteile.Trenner(f, 13, 14));
        kartenkoerper.Children.Add(Quellstimmung(f));
        kartenkoerper.Children.Add(Bauteile.Trenner(f, 10, 14));
        kartenkoerper.Children.Add(Stufe(f));
        kartenkoerper.Children.Add(Bauteile.Trenner(f, 22, 14));
        kartenkoerper.Children.Add(Messwerte(f));
        karteInhalt.Children.Add(kartenkoerper);

        wurzel.Children.Add(karteInhalt);
        wurzel.Children.Add(Fuss(f));
        Content = wurzel;
    }

    /// <summary>
    /// Loads a file from the Bilder folder of this assembly's avares resources. A new Bitmap is
    /// created on each call.
    /// </summary>
    private static Bitmap Bild(string name)
    {
        using var strom = AssetLoader.Open(
            new Uri($"avares://{Assembly.GetExecutingAssembly().GetName().Name}/Bilder/" + name));
        return new Bitmap(strom);
    }

    /// <summary>Das Markenzeichen als blasses Wasserzeichen hinter der Karte.</summary>
    private static Control Wasserzeichen(Farben f)
    {
        var bereich = new Canvas { IsHitTestVisible = false }; // Hintergrundbild ohne Schaltfunktion
        var bild = new Image { Source = Bild("cysalix-marke-gross.png"), Width = 460, Opacity = f.Wasserzeichen };
        // Fixed canvas position 60/440 with width 460 lets the mark run past the card's edge. The
        // ClipToBounds set in the constructor cuts off the overflow.
        Canvas.SetLeft(bild, 60);
        Canvas.SetTop(bild, 440);
        bereich.Children.Add(bild);
        return bereich;
    }

    private Control Kopf(Farben f)
    {
        // One flag drives both the header switch and the "aktiv"/"aus" text.
        bool an = stand.StimmtUm;
        var zeile = new DockPanel { Margin = new Thickness(13, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };

        var zeichen = new Image { Source = Bild("cysalix-marke.png"), Height = 27, Margin = new Thickness(0, 0, 10, 0) };
        // Both docked children must come before the text. DockPanel lets its last child fill the
        // remaining middle space.
        DockPanel.SetDock(zeichen, Dock.Left);
        zeile.Children.Add(zeichen);

        // The band has a fixed colour, so the off state uses the fixed Farben.KopfSchalterAus
        // rather than a theme colour, and the texts are white in both themes.
        Control schalter = Bauteile.Schalter(an, f.Gold, Farben.KopfSchalterAus, Einschalten);
        DockPanel.SetDock(schalter, Dock.Right);
        zeile.Children.Add(schalter);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = "CYSALIX Tuner", FontWeight = FontWeight.Bold, FontSize = 13.5,
            Foreground = Bauteile.Pinsel(Colors.White, 0.97),
        });
        text.Children.Add(new TextBlock
        {
            Text = an ? "aktiv" : "aus", FontSize = 10,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = Bauteile.Pinsel(Colors.White, 0.72),
        });
        zeile.Children.Add(text);

        return new Border
        {
            Margin = new Thickness(10, 0), Height = 55,
            Background = Bauteile.Pinsel(Farben.Kopfband),
            Child = zeile,
        };
    }

    private void Einschalten(bool an)
    {
        // Switching off only sends bypass on; no stop command is sent.
        if (!an) { Befehl("bypass", "an"); return; }
        // Ist der Tuner noch nicht gelaufen, startet es ihn statt des Durchgangs
        var folge = new List<string[]>();
        // When nothing runs yet, four commands go out: start with the current engine, standard,
        // bypass off, apply. A running tuner gets only the last two.
        if (!stand.Laeuft)
        {
            folge.Add(new[] { "start", stand.Engine });
            folge.Add(new[] { "standard" });   // wirkliche Grundstellung, nicht die letzte Vorgabe
        }
        folge.Add(new[] { "bypass", "aus" });
        folge.Add(new[] { "anwenden" });
        // Sent as one sequence, so the core receives the steps together and in this order.
        Befehle(folge.ToArray());
    }

    private void ModusGewaehlt(int i)
    {
        // Clamped to the slider's 400–470 range, so the first value matches what the slider will
        // show. For example, an A4 of 480 is sent as "470.0".
        if (i == 1)                                    // freier A4 übernimmt den stehenden Kammerton
            Befehl("a4", Math.Clamp(stand.A4, 400.0, 470.0).ToString("0.0", CultureInfo.InvariantCulture));
        else                                           // zurück zur letzten Vorgabe, die die Karte
            Befehl("preset", letzteVorgabe);           // selbst gemerkt hat
    }

    // ── Blöcke ──────────────────────────────────────────────────────────────

    private Control Vorgabe(Farben f)
    {
        var grund = new StackPanel { Height = 78 };
        var reihen = new StackPanel { Orientation = Orientation.Horizontal };

        // Highlighted tunings become individual chips in list order. All others are gathered
        // behind a single overflow chip with a menu.
        var oben = stand.Stimmungen.Where(s => s.Hervorgehoben).ToList();
        var unten = stand.Stimmungen.Where(s => !s.Hervorgehoben).ToList();

        foreach (Stimmung s in oben)
        {
            Border chip = Bauteile.Chip(f, s.Beschriftung, s.Id == stand.Preset, mehr: false);
            // The active chip gets no click handler, so clicking it sends nothing.
            if (s.Id != stand.Preset) Bauteile.BeiKlick(chip, () => Befehl("preset", s.Id));
            reihen.Children.Add(chip);
        }

        // If the active preset sits among the menu entries, the overflow chip shows its label and
        // is marked as chosen. Otherwise it reads "weitere".
        Stimmung? unterAktiv = unten.FirstOrDefault(s => s.Id == stand.Preset);
        // When every tuning is highlighted, no overflow chip is built.
        if (unten.Count > 0)
        {
            Border chip = Bauteile.Chip(f, unterAktiv?.Beschriftung ?? "weitere",
                                        an: unterAktiv is not null, mehr: true);
            var menue = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            foreach (Stimmung s in unten)
            {
                var nimm = new MenuItem
                {
                    Header = s.Beschriftung + "   " + s.Stichwort,
                    FontWeight = s.Id == stand.Preset ? FontWeight.Bold : FontWeight.Normal,
                };
                // Menu entries, the bold active one included, each send their preset id.
                nimm.Click += (_, _) => Befehl("preset", s.Id);
                menue.Items.Add(nimm);
            }
            // Without this, a Zeigen arriving while the menu is open would rebuild the card and
            // close the menu with its chip.
            MenueBeobachten(menue);
            Bauteile.BeiKlick(chip, () => menue.ShowAt(chip));
            reihen.Children.Add(chip);
        }

        grund.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 15, 0, 0),
            Background = Bauteile.Pinsel(f.Feld), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2),
            Child = reihen,
        });

        // Looked up over all tunings. If Preset matches none, the keyword is empty and "Keine
        // Verschiebung" is shown.
        Stimmung? aktiv = stand.Stimmungen.FirstOrDefault(s => s.Id == stand.Preset);
        grund.Children.Add(new TextBlock
        {
            Text = aktiv?.Stichwort ?? "", FontSize = 10.5,
            Foreground = Bauteile.Pinsel(f.Leise),
            Margin = new Thickness(0, 7, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // Any non-null Bezug is shown behind "Bezug:".
        grund.Children.Add(new TextBlock
        {
            Text = aktiv?.Bezug is { } b ? "Bezug: " + b : "Keine Verschiebung",
            FontSize = 10.5,
            Foreground = Bauteile.Pinsel(f.SehrLeise),
            Margin = new Thickness(0, 7, 0, 0),
        });

        return grund;
    }

    private Control FreierA4(Farben f)
    {
        var grund = new StackPanel { Height = 78 };
        // Kept in a variable so the slider handler can update the shown value in place, without a
        // rebuild.
        var wert = Bauteile.Text(stand.A4.ToString("0.0", CultureInfo.InvariantCulture) + " Hz",
                                 10.5, f.Leise);
        grund.Children.Add(Bauteile.Zeile(Bauteile.Text("Kammerton A4", 10.5, f.Text), wert, 17));

        // Snapping to 0.1 steps between 400 and 470 Hz.
        var regler = new Slider
        {
            Minimum = 400, Maximum = 470, SmallChange = 0.1, LargeChange = 1,
            Value = Math.Clamp(stand.A4, 400, 470),
            IsSnapToTickEnabled = true, TickFrequency = 0.1,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Während des Ziehens läuft nur die Anzeige; der Kern wird erst beim
        // Loslassen gefragt, wenn die Uhr ausläuft.
        regler.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property, so only Value changes pass. The Value set
            // in the initializer comes before this handler is attached, so building the slider
            // starts no timer.
            if (e.Property != RangeBase.ValueProperty) return;
            // Holds back Zeigen rebuilds until the timer ticks.
            schiebt = true;
            // Rounded to one decimal, for example 432.46 becomes 432.5, matching the "0.0" format
            // used when sending.
            reglerWert = Math.Round(regler.Value, 1);
            wert.Text = reglerWert.ToString("0.0", CultureInfo.InvariantCulture) + " Hz";
            // Restarting resets the 300 ms interval. Only a pause of 300 ms without a change
            // reaches the Tick handler and the core. Keyboard changes count the same as dragging.
            reglerRuhe.Stop();
            reglerRuhe.Start();
        };
        grund.Children.Add(regler);
        return grund;
    }

    /// <summary>Merkt, wann eine Liste aufgeklappt ist und wann sie wieder zu
    /// ist. Beim Zuklappen wird der liegengebliebene Aufbau nachgeholt.</summary>
    private void MenueBeobachten(FlyoutBase m)
    {
        // Opened and Closed set and clear the shared flag that Zeigen checks.
        m.Opened += (_, _) => menueOffen = true;
        m.Closed += (_, _) =>
        {
            menueOffen = false;
            // Posted rather than called directly, so the rebuild runs after the Closed handling,
            // not inside it. If the key is unchanged, Aufbauen returns at once.
            Dispatcher.UIThread.Post(Aufbauen);
        };
    }

    private Control Quellstimmung(Farben f)
    {
        var block = new StackPanel();
        var grund = new StackPanel { MinHeight = 28 };
        // Three cases: retuning off, a measurement present, or retuning without a measurement yet.
        if (!stand.StimmtUm)
        {
            grund.Children.Add(new TextBlock
            {
                Text = "Quellstimmung wird gemessen, sobald die Umstimmung läuft.",
                FontSize = 10.5, Foreground = Bauteile.Pinsel(f.SehrLeise), TextWrapping = TextWrapping.Wrap,
            });
        }
        else if (stand.Messung is { } m)
        {
            grund.Children.Add(Bauteile.Zeile(Bauteile.Text("Quellstimmung", 10.5, f.Leise),
                Bauteile.Text(m.A4.ToString("0.0", CultureInfo.InvariantCulture) + " Hz", 10.5,
                              m.Sicher ? f.Gruen : f.Leise), 0));
            grund.Children.Add(Bauteile.Zeile(Bauteile.Text("Sicherheit", 10.5, f.Leise),
                Bauteile.Text((m.Vertrauen * 100).ToString("0", CultureInfo.InvariantCulture) + " %",
                              10.5, f.Leise), 2));
        }
        else
        {
            grund.Children.Add(Bauteile.Text("hört zu …", 10.5, f.SehrLeise));
        }

        block.Children.Add(grund);
        block.Children.Add(Bauteile.Zeile(Bauteile.Text("Als Bezug verwenden", 10.5, f.Text),
                                          Bauteile.Schalter(stand.Auto, f.Gold, f.SchalterAus,
                                              an => Befehl("auto", an ? "an" : "aus")), 12));

        // MinHeight keeps room for this row whether the correction or the fixed-reference note is
        // shown.
        var unter = new StackPanel { MinHeight = 30, Margin = new Thickness(0, 10, 0, 0) };
        if (stand.Auto)
        {
            unter.Children.Add(Bauteile.Zeile(Bauteile.Text("Korrektur", 10.5, f.Leise),
                Bauteile.Text(Tuner.Cent(stand.Messung?.Korrektur ?? 0), 10.5, f.Leise), 0));
            // The warning needs retuning on and a measurement present that is flagged unsure. A
            // missing measurement shows no warning.
            if (stand.StimmtUm && stand.Messung is { Sicher: false })
            {
                unter.Children.Add(new TextBlock
                {
                    Text = "zu unsicher — 440,0 Hz angenommen",
                    FontSize = 10.5, Foreground = Bauteile.Pinsel(f.Orange),
                    Margin = new Thickness(0, 4, 0, 0),
                });
            }
        }
        else
        {
            unter.Children.Add(Bauteile.Text("Bezug fest auf A4 = 440 Hz", 10.5, f.SehrLeise));
        }

        block.Children.Add(unter);
        return block;
    }

    private Control Stufe(Farben f)
    {
        // An unknown Engine gives IndexOf −1, which Max turns into 0, so "Schnell" is marked. The
        // segment labels, Stufen and Untertitel are matched by index.
        int i = Math.Max(0, Array.IndexOf(Stufen, stand.Engine));
        var block = new StackPanel();
        block.Children.Add(Bauteile.Segmente(f, new[] { "Schnell", "Ausgewogen", "Studio" }, i,
                                             k => Befehl("stufe", Stufen[k])));
        block.Children.Add(Bauteile.Zeile(Bauteile.Text(Untertitel[i], 10.5, f.Leise),
            Bauteile.Text(stand.Laeuft ? $"~{stand.LatenzMs} ms" : "—", 10.5, f.Leise), 7));

        // MinHeight keeps the same space when there is no warning, so the card does not jump
        // between levels.
        var warn = new StackPanel { MinHeight = 22 };
        if (Stufen[i] == "studio")
            warn.Children.Add(Bauteile.Warnung(f, "Bei Video hörbar versetzt zum Bild.", oben: 8));
        block.Children.Add(warn);
        return block;
    }

    private Control Messwerte(Farben f)
    {
        var block = new StackPanel();
        // One factor feeds both rows, so the cents and the factor always agree.
        double wirksam = stand.WirksamerFaktor;
        block.Children.Add(Bauteile.Zeile(Bauteile.Text("Verschiebung", 10.5, f.Leise),
                                          Bauteile.Text(Tuner.Cent(Tuner.CentAusFaktor(wirksam)),
                                                        10.5, f.Text), 0));
        block.Children.Add(Bauteile.Zeile(Bauteile.Text("Faktor", 10.5, f.Leise),
                                          Bauteile.Text("×" + wirksam.ToString("0.000000",
                                                        CultureInfo.InvariantCulture), 10.5, f.Text), 6));
        block.Children.Add(Bauteile.Zeile(Bauteile.Text("Ausgabe", 10.5, f.Leise),
                                          AusgabeWahl(f), 6));
        if (stand.Rate is int rate)   // ohne bekannte Rate keine Zeile
            block.Children.Add(Bauteile.Zeile(Bauteile.Text("Samplerate", 10.5, f.Leise),
                                              Bauteile.Text($"{rate} Hz", 10.5, f.Text), 6));
        return block;
    }

    /// <summary>Zeigt die aktive Ausgabe; gibt es Ausgaben, öffnet ein Klick auf
    /// den Wert die Liste zur Auswahl.</summary>
    private Control AusgabeWahl(Farben f)
    {
        // The first output marked active is named. If none is active, a dash is shown.
        var s = stand.Ausgaben.FirstOrDefault(a => a.Aktiv);
        var zeile = new StackPanel { Orientation = Orientation.Horizontal };
        var name = Bauteile.Text(s?.Beschreibung ?? "—", 10.5, f.Text);
        name.MaxWidth = 190;
        zeile.Children.Add(name);
        // Ohne Ausgaben keine Auswahl, also auch kein Pfeil
        if (stand.Ausgaben.Count == 0) return zeile;
        zeile.Children.Add(new TextBlock { Text = "⌄", FontSize = 9, Margin = new Thickness(4, -2, 0, 0),
                                           Foreground = Bauteile.Pinsel(f.Leise) });
        var menue = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        foreach (var a in stand.Ausgaben)
        {
            var nimm = new MenuItem
            {
                Header = a.Beschreibung,
                FontWeight = a.Aktiv ? FontWeight.Bold : FontWeight.Normal,
            };
            // The menu shows Beschreibung but sends Name.
            nimm.Click += (_, _) => Befehl("ausgabe", a.Name);
            menue.Items.Add(nimm);
        }
        MenueBeobachten(menue);

        // Der ganze Wert ist die Schalterfläche, nicht nur das kleine Dreieck.
        var flaeche = new Border { Background = Brushes.Transparent, Child = zeile };
        // A transparent background, rather than none, is what lets the empty parts of the border
        // receive the click.
        Bauteile.BeiKlick(flaeche, () => menue.ShowAt(flaeche));
        return flaeche;
    }

    private Control Fuss(Farben f)
    {
        var fuss = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom,
                                    Margin = new Thickness(26, 0, 26, 12) };
        fuss.Children.Add(Bauteile.Trenner(f, 0, 16));
        fuss.Children.Add(Bauteile.Zeile(Bauteile.Text("Beim Anmelden starten", 10.5, f.Text),
                                         Bauteile.Schalter(stand.Autostart, f.Gold, f.SchalterAus,
                                             an => Befehl("autostart", an ? "an" : "aus")), 0));
        fuss.Children.Add(Bauteile.Zeile(Bauteile.Text("Symbol beim Anmelden zeigen", 10.5, f.Text),
                                         Bauteile.Schalter(stand.Leiste, f.Gold, f.SchalterAus,
                                             an => Befehl("leiste-autostart", an ? "an" : "aus")), 10));

        var unten = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The buttons only raise events; the host decides what opening "Über" or quitting does.
        unten.Children.Add(Bauteile.Knopf(f, "Über", () => UeberGewuenscht?.Invoke()));
        unten.Children.Add(Bauteile.Knopf(f, "Beenden", () => BeendenGewuenscht?.Invoke()));
        // The version is followed by a fixed " · Linux" label.
        fuss.Children.Add(Bauteile.Zeile(Bauteile.Text(Fassung + " · Linux", 9, f.SehrLeise), unten, 18));
        return fuss;
    }

    /// <summary>
    /// The order must match the segment labels in Stufe and the Untertitel entries.
    /// </summary>
    private static readonly string[] Stufen = { "schnell", "ausgewogen", "studio" };
    private static readonly string[] Untertitel =
    {
        "kürzeste Verzögerung, für Video",
        "Mitte aus Verzögerung und Genauigkeit",
        "beste Genauigkeit, nicht für Video"
    };
}
