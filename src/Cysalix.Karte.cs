/*
 * Starts the application and supplies the colours and small controls it is built from. App adds
 * the Fluent theme and, under a classic desktop lifetime, opens Kartenfenster as the main window.
 * Farben holds a light and a dark palette, plus two header colours shared by both. Bauteile builds
 * each control anew from a palette and never changes one after returning it. Schalter and Segmente
 * only report a new value through their callback, so showing that value means building the part
 * again, and every clickable part is wired through Klickbar.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cysalix.Karte;

public sealed class App : Application
{
    public override void Initialize()
    {
        // The theme is added here, before OnFrameworkInitializationCompleted creates the first
        // window.
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a window from this code; any other lifetime gets
        // none.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
            d.MainWindow = new Kartenfenster();
        base.OnFrameworkInitializationCompleted();
    }
}

// ─────────────────────────── Farben ───────────────────────────

public sealed record Farben(
    Color Grund, Color Text, Color Leise, Color SehrLeise, Color Linie, Color Feld,
    Color Gold, Color Orange, Color Gruen, Color SchalterAus, Color Knopf, Color KnopfRand,
    double Wasserzeichen)
{
    /// <summary>
    /// Wasserzeichen is a plain number, not a colour, and is set lower in the dark palette (0.045)
    /// than in the light one (0.07).
    /// </summary>
    public static readonly Farben Hell = new(
        Grund: Color.Parse("#f5f5f5"), Text: Color.Parse("#1d1d1f"),
        Leise: Color.Parse("#6e6e73"), SehrLeise: Color.Parse("#b4b4b8"),
        Linie: Color.Parse("#e3e3e3"), Feld: Color.Parse("#ebebeb"),
        Gold: Color.Parse("#8f6a1f"), Orange: Color.Parse("#a35f00"),
        Gruen: Color.Parse("#218039"), SchalterAus: Color.Parse("#d5d5d5"),
        Knopf: Colors.White, KnopfRand: Color.Parse("#d0d0d0"), Wasserzeichen: 0.07);

    public static readonly Farben Dunkel = new(
        Grund: Color.Parse("#363636"), Text: Color.Parse("#ececec"),
        Leise: Color.Parse("#a0a0a4"), SehrLeise: Color.Parse("#6c6c70"),
        Linie: Color.Parse("#4f4f4f"), Feld: Color.Parse("#454545"),
        Gold: Color.Parse("#d2a138"), Orange: Color.Parse("#ff9f0a"),
        Gruen: Color.Parse("#30d158"), SchalterAus: Color.Parse("#5c5c5c"),
        Knopf: Color.Parse("#4a4a4a"), KnopfRand: Color.Parse("#5a5a5a"),
        Wasserzeichen: 0.045);

    /// Eins ist in allen Geschmaeckern gleich: das Kopfband.
    public static readonly Color Kopfband = Color.FromRgb(34, 41, 70);
    /// <summary>
    /// Schalter takes its two colours as parameters rather than a Farben, so a switch on the header
    /// band can use this instead of a palette's SchalterAus.
    /// </summary>
    public static readonly Color KopfSchalterAus = Color.Parse("#3a3f5c");
}

// ─────────────────────────── Bauteile ───────────────────────────

internal static class Bauteile
{
    /// <summary>
    /// Each call makes a new brush; the default opacity of 1 makes it fully opaque.
    /// </summary>
    public static SolidColorBrush Pinsel(Color c, double deckkraft = 1) => new(c, deckkraft);

    public static TextBlock Text(string text, double groesse, Color farbe,
        FontWeight gewicht = FontWeight.Normal) =>
        new()
        {
            Text = text,
            FontSize = groesse,
            Foreground = Pinsel(farbe),
            FontWeight = gewicht,
            // Nichts wird umgebrochen — was nicht in seine Zeile passt, bekommt ein „…".
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// With the default margins the separator takes 13 + 1 + 14 = 28 pixels of height.
    /// </summary>
    public static Control Trenner(Farben f, double oben = 13, double unten = 14) =>
        new Border
        {
            Height = 1,
            Background = Pinsel(f.Linie),
            Margin = new Thickness(0, oben, 0, unten),
        };

    /// Zwei Bauteile bis an die Raender auseinander: eines links, eines rechts angedockt.
    public static Control Zeile(Control links, Control rechts, double oben = 0)
    {
        // LastChildFill is off so the right part docks against the right edge; with it on, rechts
        // would fill the remaining space and sit directly after links.
        var z = new DockPanel { Margin = new Thickness(0, oben, 0, 0), LastChildFill = false };
        // The dock side and, below, the vertical alignment are set on the caller's own controls.
        DockPanel.SetDock(links, Dock.Left);
        DockPanel.SetDock(rechts, Dock.Right);
        // Beide senkrecht mittig in der Zeile.
        rechts.VerticalAlignment = VerticalAlignment.Center;
        links.VerticalAlignment = VerticalAlignment.Center;
        z.Children.Add(links);
        z.Children.Add(rechts);
        return z;
    }

    private static void Klickbar(Control c, Action klick)
    {
        // Linke Taste, und ueber der Karte losgelassen, wo sie angesetzt wurde: gedrueckt
        // halten und aus der Flaeche ziehen laesst sich abbrechen.
        c.Cursor = new Cursor(StandardCursorType.Hand);
        // Each call adds another handler, so wiring the same control twice runs the action twice
        // per click. A press on a chip that is dragged off and released elsewhere fails
        // IsPointerOver and does nothing. A right-button release fails the button test.
        c.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left && c.IsPointerOver)
                klick();
        };
    }

    public static Control Schalter(bool an, Color gold, Color aus, Action<bool> umgelegt)
    {
        // The knob is 18 pixels plus a 2-pixel margin on each side, which is exactly the 22-pixel
        // track height. In the 37-pixel track it sits 15 pixels further right when on, and its
        // side is fixed when built.
        var knopf = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            Background = Brushes.White,
            HorizontalAlignment = an ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(2), BoxShadow = BoxShadows.Parse("0 1 2 0 #40000000"),
        };
        var leiste = new Border
        {
            Width = 37, Height = 22, CornerRadius = new CornerRadius(11),
            Background = Pinsel(an ? gold : aus),
            Child = knopf,
        };
        // The state captured at build time is inverted. A second click on a switch that was not
        // rebuilt reports the same value again.
        Klickbar(leiste, () => umgelegt(!an));
        return leiste;
    }

    public static Control Segmente(Farben f, string[] namen, int gewaehlt, Action<int> wahl)
    {
        // One row with one column per name, so all segments get equal width.
        var grid = new UniformGrid { Rows = 1, Columns = namen.Length };
        for (int i = 0; i < namen.Length; i++)
        {
            // The loop variable is shared across iterations, so a lambda capturing i would see its
            // final value. With three names, every segment would then call wahl(3).
            int i2 = i;
            // A gewaehlt outside the range highlights no segment and leaves all of them clickable.
            bool an = i == gewaehlt;
            var seg = new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(0, 4),
                Background = an ? Pinsel(f.Gold) : Brushes.Transparent,
                Child = new TextBlock
                {
                    Text = namen[i],
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontWeight = an ? FontWeight.Bold : FontWeight.Normal,
                    Foreground = Pinsel(an ? Colors.White : f.Text),
                },
            };
            // The chosen segment gets no handler and no hand cursor, so clicking it does not
            // report the current choice again.
            if (!an) Klickbar(seg, () => wahl(i2));
            grid.Children.Add(seg);
        }
        // The field-coloured frame with 2 pixels of padding forms the track that the gold segment
        // sits in.
        return new Border { Background = Pinsel(f.Feld), CornerRadius = new CornerRadius(6), Padding = new Thickness(2), Child = grid };
    }

    /// Ein Chip: bietet er mehr, traegt er einen kleinen Pfeil.
    public static Border Chip(Farben f, string text, bool an, bool mehr)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11,
            FontWeight = an ? FontWeight.Bold : FontWeight.Normal,
            Foreground = Pinsel(an ? Colors.White : f.Text),
        });
        // The arrow is nudged up by 2 pixels and faded to 0.7. The right padding then drops from 8
        // to 6 so it sits closer to the edge.
        if (mehr)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "⌄", FontSize = 9, Margin = new Thickness(3, -2, 0, 0),
                Opacity = 0.7,
                Foreground = Pinsel(an ? Colors.White : f.Text),
            });
        }

        // The chip comes back as a Border without a click handler; a caller that wants one adds it
        // through BeiKlick.
        return new Border
        {
            Background = an ? Pinsel(f.Gold) : Brushes.Transparent,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 4, mehr ? 6 : 8, 4),
            Child = panel,
        };
    }

    /// Ein Bauteil auf einen Klick verdrahten. Fuer alles, was die Maske selbst baut
    /// (Chips), ohne jedes Mal erst in ein eigenes Bauteil zu wandern.
    public static void BeiKlick(Control c, Action klick) => Klickbar(c, klick);

    public static Control Knopf(Farben f, string text, Action klick)
    {
        // Unlike chips and segments, the button looks the same in every state and always gets its
        // click wired.
        var b = new Border
        {
            Background = Pinsel(f.Knopf), BorderThickness = new Thickness(1),
            BorderBrush = Pinsel(f.KnopfRand), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 2),
            Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = Pinsel(f.Text) },
        };
        Klickbar(b, klick);
        return b;
    }

    public static Control Warnung(Farben f, string text, double oben = 8)
    {
        var zeile = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, oben, 0, 0),
            Spacing = 9,
        };
        // An 11-pixel square with a 5.5 corner radius draws a full circle around the exclamation
        // mark.
        zeile.Children.Add(new Border
        {
            Width = 11, Height = 11, CornerRadius = new CornerRadius(5.5),
            BorderBrush = Pinsel(f.Orange), BorderThickness = new Thickness(1.3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "!", FontSize = 8, FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Pinsel(f.Orange),
            },
        });
        // Only this text wraps, at 268 pixels, while the icon stays vertically centred beside it.
        zeile.Children.Add(new TextBlock
        {
            Text = text, FontSize = 10.5, FontWeight = FontWeight.SemiBold,
            Foreground = Pinsel(f.Orange), TextWrapping = TextWrapping.Wrap, MaxWidth = 268,
        });
        return zeile;
    }
}
