/*
 * Shows a scrollable window of selectable text whose contents come from the bar program's info
 * output, fetched once the window has opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cysalix.Karte;

/// <summary>Das Überfenster — was die Leiste mit <c>cysalix-leiste --info-text</c> von sich sagt.</summary>
public sealed class Ueberfenster : Window
{
    public Ueberfenster()
    {
        Title = "Über CYSALIX Tuner";
        Width = 480;
        Height = 540;
        // The palette is chosen from the theme once, at construction, and is not updated
        // afterwards.
        var f = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? Farben.Dunkel : Farben.Hell;
        Background = new SolidColorBrush(f.Grund);
        var text = new SelectableTextBlock
        {
            Text = "…",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(f.Text),
            Margin = new Thickness(18, 14),
        };
        Content = new ScrollViewer { Content = text };
        Opened += async (_, _) =>
        {
            var t = await Tuner.LeistenInfo();
            // Tuner returns an empty string on a failed start or a timeout, so those cases show
            // this hint in place of the "…" placeholder.
            text.Text = string.IsNullOrWhiteSpace(t)
                ? "Die Angaben liefert cysalix-leiste --info-text — es antwortet nicht. "
                + "Ist das Paket vollständig installiert?"
                : t;
        };
    }
}
