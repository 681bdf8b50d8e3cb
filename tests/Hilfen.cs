// What the tests share: a headless app, a state file of their own for the stand-in, and a way to
// click a control, wait for the dispatcher and call the tuner off the UI thread.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Cysalix.Karte.Tests.Hilfen))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cysalix.Karte.Tests;

public static class Hilfen
{
    public static readonly string Ordner = Directory.CreateTempSubdirectory("cysalix-karte-tests").FullName;

    [ModuleInitializer]
    internal static void Vorbereiten() => Environment.SetEnvironmentVariable("XDG_STATE_HOME", Ordner);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// The stand-in starts again from its defaults; gives the path of its state file.
    public static string Frisch()
    {
        var datei = Path.Combine(Directory.CreateDirectory(Path.Combine(Ordner, "cysalix-tuner")).FullName, "zustand");
        File.Delete(datei);
        return datei;
    }

    public static string Rufe(params string[] a) => Task.Run(() => Tuner.Ruf(a)).Result;

    public static Stand Lies() => Task.Run(() => Tuner.Lesen(null)).Result;

    /// Awaits rather than sleeps, so the dispatcher's timers run meanwhile.
    public static async Task Warten(Func<bool> bis)
    {
        var uhr = Stopwatch.StartNew();
        while (!bis())
        {
            Assert.True(uhr.Elapsed < TimeSpan.FromSeconds(20), "zu lange gewartet");
            await Task.Delay(20);
        }
    }

    public static T Finde<T>(Visual wo, Func<T, bool> passt) where T : Visual =>
        wo.GetVisualDescendants().OfType<T>().First(passt);

    public static TextBlock Text(Visual wo, string text) => Finde<TextBlock>(wo, t => t.Text == text);

    public static void Klick(Visual c)
    {
        var w = TopLevel.GetTopLevel(c)!;
        Dispatcher.UIThread.RunJobs();
        w.UpdateLayout();
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseMove(p);
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// Runs the built program as a user would and gives its exit code.
    public static int Starte(params string[] argumente)
    {
        var si = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        si.ArgumentList.Add(typeof(Karte).Assembly.Location);
        foreach (var a in argumente) si.ArgumentList.Add(a);
        using var p = Process.Start(si)!;
        Assert.True(p.WaitForExit(60_000), "Programm endet nicht");
        return p.ExitCode;
    }
}
