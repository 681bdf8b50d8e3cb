/*
 * Shows the tuner's state on a fixed-size card window, reading it from the service once a second
 * and after every command sequence, and keeps one running instance through a Unix socket. Reads
 * never overlap, and a generation counter lets a command sequence discard any read already in
 * flight. Pitch detection is switched on when the state reports retuning without it. On close it
 * is switched off again if this window started it and the last state is not automatic. A second
 * launch that reaches the listening socket exits at once, and the connection it made brings the
 * first window forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;

namespace Cysalix.Karte;

public sealed class Kartenfenster : Window
{
    public const double Breite = 340, Hoehe = 821;

    private readonly Karte karte;
    private readonly DispatcherTimer takt = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Holds the tunings from the last read, which are passed back into the next read; it is null
    /// until the first read returns.
    /// </summary>
    private IReadOnlyList<Stimmung> stimmungen;
    /// <summary>
    /// Set while a read is awaiting, so a timer tick and a command's read never run at the same
    /// time.
    /// </summary>
    private bool liest;
    /// <summary>
    /// Bumped by each command sequence; a read that sees it change while awaiting drops its result.
    /// </summary>
    private int generation;
    /// <summary>
    /// Only ever set to true, so each window sends the request to start detection at most once.
    /// </summary>
    private bool erkennenVonUns;
    private Stand? letzter;

    public Kartenfenster()
    {
        Title = "CYSALIX Tuner";
        Width = Breite;
        Height = Hoehe;
        // Die Karte füllt ihre Breite; die Höhe hängt am Zustand — Weißraum unten
        // wäre Zugabe.
        CanResize = false;

        karte = new Karte(new Stand()) { Handeln = Ausfuehren };
        karte.UeberGewuenscht += () => new Ueberfenster().Show(this);
        karte.BeendenGewuenscht += async () =>
        {
            // Die Brücke reißt, wenn der Dienst sich von unter ihr wegnimmt —
            // ein Benachrichtigungsfenster wartet nicht, bis die Meldung draußen ist.
            await Tuner.Ruf(["stop"]);
            Close();
        };
        Content = karte;

        takt.Tick += async (_, _) => await Lesen();
        // The first read runs before the timer starts, so the card is filled without waiting a
        // second.
        Opened += async (_, _) => { await Lesen(); takt.Start(); };
        Closing += (_, _) =>
        {
            takt.Stop();
            // Die Messung innerhalb des Fensters geht mit ihm. Sie zu überspringen,
            // weil sie hier steht, ließe sie nach dem Beenden des Dienstes weiterlaufen.
            if (erkennenVonUns && letzter is { Auto: false })
                _ = Tuner.Ruf(["erkennen", "aus"]);
        };
    }

    private async Task Lesen()
    {
        if (liest) return;
        liest = true;
        var vorher = generation;
        try
        {
            var stand = await Tuner.Lesen(stimmungen);
            // Tunings are stored before the generation check, so even a discarded read updates
            // them.
            stimmungen = stand.Stimmungen;
            // Eine Eingabe lief: dieser Stand ist veraltet, der der Eingabe ist schon da.
            if (vorher != generation) return;
            letzter = stand;
            karte.Zeigen(stand);
            // Example: the state says retuning and detection is off, so the flag is set and
            // "erkennen an" is sent without awaiting; later ticks skip this even if detection
            // stays off.
            if (stand.StimmtUm && !stand.Erkennen && !erkennenVonUns)
            {
                erkennenVonUns = true;
                _ = Tuner.Ruf(["erkennen", "an"]);
            }
        }
        finally { liest = false; }
    }

    // Alle Aufrufe in ihrer Reihenfolge, der Dienst hat keine Queue — zwei parallel
    // los überholen einander, und das Ergebnis hängt von Zufälligkeiten.
    private async Task Ausfuehren(IReadOnlyList<string[]> folge)
    {
        // Was jetzt noch beim Erfragen herauskommt, ist von vorher und zeigt den
        // bisherigen Wert neben dem neuen Namen.
        generation++;
        // Each step is awaited before the next one is sent.
        foreach (var schritt in folge) await Tuner.Ruf(schritt);
        // If a timer read is still in flight, this call returns at once and that read is then
        // discarded, so the new state shows on the next tick.
        await Lesen();
    }

    public void NachVorn()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}

internal static class Programm
{
    public const string Inter = "avares://cysalix-karte/Schrift#Inter";

    [STAThread]
    private static int Main(string[] args)
    {
        // The second argument is passed on, the theme defaults to "hell", and the flag is on only
        // for a literal "an"; the single-instance socket is never opened in this mode.
        if (args.Length >= 2 && args[0] == "--kartenvorschau")
            return Vorschau.Zeichnen(args[1], args.Length > 2 ? args[2] : "hell",
                args.Length > 3 && args[3] == "an");

        if (args is ["--schriftprobe", ..])
            return Vorschau.Schriftprobe();

        // Als zweite Instanz endet der Prozess, bevor eine Avalonia-Anwendung aufbaut.
        using var tuer = TuerOeffnen();
        // Null means another instance answered; any other socket, bound or not, lets this process
        // start, and disposing it after the lifetime returns ends the accept loop.
        if (tuer is null) return 0;

        Aufbau(AppBuilder.Configure<App>()
            .UsePlatformDetect())
            .AfterSetup(b => _ = Lauschen(tuer))
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }

    // Der Aufbau allein: die Busbrücke braucht nur den Viewmodel-Teil — Fenster und
    // Menü brauchen eine Lebensdauer.
    public static AppBuilder Aufbau(AppBuilder b) =>
        b.With(new FontManagerOptions { DefaultFamilyName = Inter });

    // Zweiter Kanal.
    //
    // Unter Linux die Unix-Adresse im Laufzeitverzeichnis; ohne es ein abstrakter
    // Name, der den Benutzernamen trägt.
    private static UnixDomainSocketEndPoint Adresse()
    {
        var laufzeit = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // An unset, empty or missing runtime directory falls back to an abstract name, which
        // leaves no file behind.
        return (laufzeit is { Length: > 0 } && Directory.Exists(laufzeit))
            ? new UnixDomainSocketEndPoint(Path.Combine(laufzeit, "cysalix-karte.sock"))
            : new UnixDomainSocketEndPoint("\0fm.cysalix.tuner.karte." + Environment.UserName);
    }

    private static Socket NeuerSocket()
        => new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

    // Ein bestehender Sockel ohne jeden Besitzer ist der Abgang einer niemals wieder
    // geöffneten Sitzung: er wird entfernt und die Bindung einmal wiederholt.
    private static Socket? TuerOeffnen()
    {
        UnixDomainSocketEndPoint endpunkt;
        try { endpunkt = Adresse(); }
        catch (ArgumentException)
        {
            // An endpoint that can't be built gives an unbound socket, so the app runs without the
            // single-instance check.
            return NeuerSocket();
        }
        // At most two bind attempts are made, and the second follows only when a leftover socket
        // file was deleted.
        for (var versuch = 0; versuch < 2; versuch++)
        {
            var sockel = NeuerSocket();
            try
            {
                sockel.Bind(endpunkt);
                sockel.Listen(4);
                return sockel;
            }
            catch (SocketException)
            {
                sockel.Dispose();
            }

            // Antwortet jemand an der Adresse, läuft schon eine Instanz: die holt ihr
            // Fenster nach vorn, dieser Prozess endet.
            using var probe = NeuerSocket();
            try
            {
                // A connection within 2 s means another instance exists and has just been reached;
                // a timeout leaves this process running without listening.
                if (probe.ConnectAsync(endpunkt).Wait(TimeSpan.FromSeconds(2))) return null;
                return NeuerSocket();
            }
            catch (AggregateException)
            {
                var pfad = endpunkt.ToString();
                // A refused connection on the first try removes the leftover file and binds again;
                // an abstract name or a second failure ends with an unbound socket.
                if (versuch == 0 && !pfad.StartsWith('\0') && File.Exists(pfad)) File.Delete(pfad);
                else break;
            }
        }

        return NeuerSocket();
    }

    private static async Task Lauschen(Socket tuer)
    {
        // An unbound socket has nothing to accept.
        if (!tuer.IsBound) return;
        while (true)
        {
            try
            {
                // No data is read: the connection is closed at once, and its arrival alone raises
                // the window.
                using var verbindung = await tuer.AcceptAsync();
            }
            // Geschlossen mit der Anwendung — kein Abgang ins Schweigen.
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { break; }
            // Window calls must run on the UI thread; nothing happens unless the main window is a
            // Kartenfenster.
            Dispatcher.UIThread.Post(() =>
            {
                if (Application.Current?.ApplicationLifetime is
                        IClassicDesktopStyleApplicationLifetime { MainWindow: Kartenfenster f })
                    f.NachVorn();
            });
        }
    }
}
