/*
 * Builds the WPF element trees that pages show. The static methods in Ui return finished stacks,
 * cards, grids, forms, text blocks, buttons, badges, tables and input fields. Most themed colours
 * are bound through SetResourceReference to keys such as "CardBrush" or "TextBrush", so replacing
 * those resources recolours elements that already exist; other colours are fixed brushes from
 * RenkAraclari.Firca. The builders call one another: Kart uses Yazi for its title, Istatistik
 * wraps a Kart and makes it clickable with Tiklanabilir, and Tablo relies on Yazi, Bos and
 * Tiklanabilir. Several builders overwrite the Margin, Width or alignment of the elements handed
 * to them, so each element should go to only one builder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// A StackPanel subclass with no members of its own; Dikey and Yatay return it.
/// </summary>
public class Yigin : StackPanel { }

/// <summary>
/// Form turns these into fixed widths through Genislik: Ceyrek 160, Kesir 220, Yarim 330 and Tam
/// 680.
/// </summary>
public enum AlanGenisligi { Ceyrek, Kesir, Yarim, Tam }

/// <summary>
/// Secim adds an item with an empty Deger for its "no choice" entry, so an empty Deger stands for
/// that entry.
/// </summary>
public sealed record SecimOgesi(string Deger, string Etiket, string? Aciklama = null, string? Grup = null)
{
    /// <summary>
    /// This is the item's displayed text. With a Grup the group is appended after a separator, so
    /// Etiket "Kasa" with Grup "Nakit" gives "Kasa  ·  Nakit". Without a Grup it is Etiket alone.
    /// </summary>
    public override string ToString() => Grup is null ? Etiket : Etiket + "  ·  " + Grup;
}

/// <summary>Tablo sütunu; "Başlık" ya da "Başlık:sag" metninden de oluşur.</summary>
public sealed class TabloSutunu
{
    /// <summary>
    /// Uzunluk parses genislik only when Tablo builds the grid. An unparsable width therefore
    /// throws at that point, not here. Zayifla makes the column's data cells muted and wrapping.
    /// </summary>
    public TabloSutunu(string baslik, bool sag = false, string genislik = "Auto", double minGenislik = 0, bool zayifla = false)
    {
        Baslik = baslik; Sag = sag; Genislik = genislik; MinGenislik = minGenislik; Zayifla = zayifla;
    }

    public string Baslik { get; }
    public bool Sag { get; }
    public string Genislik { get; }
    public double MinGenislik { get; }
    public bool Zayifla { get; }

    /// <summary>
    /// "Tutar:sag" becomes Baslik "Tutar" with right alignment. The suffix test is ordinal and
    /// case-sensitive, so ":SAG" stays in the title. Any other string keeps the defaults of Auto
    /// width and left alignment.
    /// </summary>
    public static implicit operator TabloSutunu(string tanim)
        => tanim.EndsWith(":sag", StringComparison.Ordinal) ? new(tanim[..^4], true) : new(tanim);
}

/// <summary>Sayfa sonucu: içerik ve alt başlık.</summary>
public sealed class SayfaIcerigi(UIElement icerik, string? baslik = null)
{
    public UIElement Icerik { get; } = icerik;
    public string? Baslik { get; } = baslik;
    /// <summary>
    /// Init-only, so it can be set only in an object initializer when the page result is created.
    /// </summary>
    public string? AltBaslik { get; init; }
}

/// <summary>WPF parça fabrikası: dosyaların kullandığı bütün kartlar, yazılar, düğmeler, tablolar ve girdiler.</summary>
public static class Ui
{
    /// <summary>
    /// Stores a dynamic resource reference instead of a brush, so a later change to the resource
    /// under that key updates e. Returns e so calls can be chained.
    /// </summary>
    internal static T Firca<T>(T e, DependencyProperty p, string anahtar) where T : FrameworkElement
    {
        e.SetResourceReference(p, anahtar);
        return e;
    }

    // ---- yerleşim
    private static Yigin Yigin(Orientation yon, double aralik, UIElement?[] ogeler)
    {
        // Null entries are skipped. Every item after the first gets the spacing added to its
        // existing top margin (vertical) or left margin (horizontal). With spacing 8 and three
        // items, the second and third each gain 8. Items that are not FrameworkElements get no
        // spacing.
        var y = new Yigin { Orientation = yon };
        foreach (var o in ogeler.Where(o => o is not null))
        {
            if (y.Children.Count > 0 && o is FrameworkElement fe)
                fe.Margin = yon == Orientation.Vertical ? new Thickness(fe.Margin.Left, fe.Margin.Top + aralik, fe.Margin.Right, fe.Margin.Bottom)
                    : new Thickness(fe.Margin.Left + aralik, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
            y.Children.Add(o);
        }
        // Horizontal stacks centre every child vertically. This overrides any VerticalAlignment
        // the caller set before.
        if (yon == Orientation.Horizontal) foreach (FrameworkElement fe in y.Children.OfType<FrameworkElement>()) fe.VerticalAlignment = VerticalAlignment.Center;
        return y;
    }

    public static Yigin Dikey(double aralik, params UIElement?[] ogeler) => Yigin(Orientation.Vertical, aralik, ogeler);
    public static Yigin Yatay(double aralik, params UIElement?[] ogeler) => Yigin(Orientation.Horizontal, aralik, ogeler);

    /// <summary>
    /// The header row exists only when a title or a top-right element is given. If only sagUst is
    /// given, Yazi(null) still adds an empty title block.
    /// </summary>
    public static FrameworkElement Kart(UIElement icerik, string? baslik = null, UIElement? sagUst = null)
    {
        var ic = new DockPanel();
        if (baslik is not null || sagUst is not null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(ust, Dock.Top);
            // sagUst is docked right before the title is added. The title is then the last child,
            // so it fills the space left over.
            if (sagUst is not null) { DockPanel.SetDock(sagUst, Dock.Right); ust.Children.Add(sagUst); }
            ust.Children.Add(Yazi(baslik, boyut: 15, kalin: true));
            ic.Children.Add(ust);
        }
        // icerik is added last, so it fills the area under the header, because DockPanel fills its
        // last child by default.
        ic.Children.Add(icerik);
        var b = new Border { Child = ic, Padding = new Thickness(16), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        Firca(b, Border.BackgroundProperty, "CardBrush");
        return Firca(b, Border.BorderBrushProperty, "LineBrush");
    }

    public static FrameworkElement Bolum(string baslik, UIElement icerik) => Kart(icerik, baslik);

    /// <summary>
    /// A column count of 0 or less is raised to 1. Each element's margin is replaced by right and
    /// bottom spacing, so the last column and last row also carry trailing space. MinWidth is
    /// always overwritten, even with 0.
    /// </summary>
    public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik = 12, double minGenislik = 0)
    {
        var g = new UniformGrid { Columns = Math.Max(sutun, 1) };
        foreach (var o in ogeler)
        {
            if (o is FrameworkElement fe) { fe.Margin = new Thickness(0, 0, aralik, aralik); fe.MinWidth = minGenislik; }
            g.Children.Add(o);
        }
        return g;
    }

    /// <summary>
    /// Vertical scrolling is disabled, so only wide content scrolls, sideways.
    /// </summary>
    public static ScrollViewer YatayKaydirici(UIElement icerik)
        => new() { Content = icerik, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };

    internal static double Genislik(AlanGenisligi g) => g switch { AlanGenisligi.Ceyrek => 160, AlanGenisligi.Kesir => 220, AlanGenisligi.Yarim => 330, _ => 680 };

    /// <summary>
    /// The WrapPanel places fields left to right and wraps when a row is full. Each field gets a
    /// fixed width plus a 12 right margin, so two Yarim fields take 2 × (330 + 12) = 684.
    /// </summary>
    public static FrameworkElement Form(params (UIElement Girdi, AlanGenisligi Genislik)[] alanlar)
    {
        var p = new WrapPanel();
        foreach (var (girdi, g) in alanlar)
        {
            if (girdi is FrameworkElement fe) { fe.Width = Genislik(g); fe.Margin = new Thickness(0, 0, 12, 10); }
            p.Children.Add(girdi);
        }
        return p;
    }

    /// <summary>
    /// The label column sizes to its widest label and the value column takes the remaining width.
    /// Each pair adds one auto-height row, and both cells use the row index just added (Count - 1).
    /// </summary>
    public static FrameworkElement TanimListesi(params (string Etiket, object? Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var (etiket, deger) in satirlar)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(etiket, soluk: true);
            e.Margin = new Thickness(0, 3, 16, 3);
            // A value that is already an element is placed as it is. Anything else is shown as
            // wrapping text made by Cevir.Metin.
            var d = deger as UIElement ?? Yazi(Cevir.Metin(deger), sar: true);
            if (d is FrameworkElement fe) fe.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(e, g.RowDefinitions.Count - 1);
            Grid.SetRow(d, g.RowDefinitions.Count - 1);
            Grid.SetColumn(d, 1);
            g.Children.Add(e);
            g.Children.Add(d);
        }
        return g;
    }

    // ---- yazı
    public static TextBlock Yazi(string? metin, bool soluk = false, double boyut = 13, bool kalin = false, bool sar = false,
        bool bold = false, bool iptal = false)
    {
        // kalin and bold have the same effect, SemiBold. Without sar the text stays on one line
        // and ends with an ellipsis; with sar it wraps and is not trimmed. A null text becomes
        // empty.
        var t = new TextBlock { Text = metin ?? "", FontSize = boyut, FontWeight = kalin || bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = sar ? TextTrimming.None : TextTrimming.CharacterEllipsis };
        // soluk and iptal both select the muted brush. iptal changes nothing else here.
        return Firca(t, TextBlock.ForegroundProperty, soluk || iptal ? "MutedBrush" : "TextBrush");
    }

    public static TextBlock Kalin(string? metin) => Yazi(metin, kalin: true);
    public static TextBlock Ipucu(string? metin) => Yazi(metin, soluk: true, boyut: 12);
    /// <summary>
    /// Upper-cases the text with the culture from Tr.Kultur, then gives it space above and below as
    /// a small muted heading.
    /// </summary>
    public static TextBlock UstBaslik(string metin) { var t = Yazi(metin.ToUpper(Tr.Kultur), soluk: true, boyut: 11.5, kalin: true); t.Margin = new Thickness(0, 6, 0, 2); return t; }

    /// <summary>Parçalı yazı: metin düz, (metin, true) kalın.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        // Each part becomes one Run. Because params boxes each tuple, only an exact (string, bool)
        // tuple matches the pattern and is SemiBold when true. Other tuple shapes and all other
        // values go through Cevir.Metin at normal weight. Example: ZenginYazi("Toplam: ", ("120",
        // true)) bolds only "120".
        var t = Yazi(null, sar: true);
        foreach (var p in parcalar)
            t.Inlines.Add(p is ValueTuple<string, bool> (var m, var k) ? new Run(m) { FontWeight = k ? FontWeights.SemiBold : FontWeights.Normal } : new Run(Cevir.Metin(p)));
        return t;
    }

    /// <summary>
    /// With no second line this returns a single TextBlock; otherwise it returns a stack with a
    /// smaller muted line under the first.
    /// </summary>
    public static FrameworkElement IkiSatir(string ust, string? alt) => alt is null ? Yazi(ust) : Dikey(1, Yazi(ust), Yazi(alt, soluk: true, boyut: 11.5));

    // ---- düğmeler
    public static Button Buton(string metin, string onem, string? simge, Action tiklandi)
    {
        // With simge null, Yatay drops the icon slot and only the text remains.
        var b = new Button { Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand, BorderThickness = new Thickness(1) };
        var ic = Yatay(6, simge is null ? null : new TextBlock { Text = Tema.Simge(simge), FontFamily = Tema.SimgeYazisi }, new TextBlock { Text = metin });
        b.Content = ic;
        b.Click += (_, _) => tiklandi();
        // onem selects the style. "ana" uses the themed accent with white text. "basari" and
        // "tehlike" use fixed colours. "hayalet" and "baglanti" are transparent with accent text.
        // Any other value, such as "ikincil" from Segment, gets the card style.
        switch (onem)
        {
            case "ana": Firca(b, Control.BackgroundProperty, "AccentBrush"); b.Foreground = Brushes.White; Firca(b, Control.BorderBrushProperty, "AccentBrush"); break;
            // The border reuses the background brush, so no separate outline colour shows.
            case "basari": b.Background = RenkAraclari.Firca("yesil"); b.Foreground = Brushes.White; b.BorderBrush = b.Background; break;
            case "tehlike": b.Background = RenkAraclari.Firca("kirmizi"); b.Foreground = Brushes.White; b.BorderBrush = b.Background; break;
            case "hayalet" or "baglanti": b.Background = Brushes.Transparent; b.BorderBrush = Brushes.Transparent; Firca(b, Control.ForegroundProperty, "AccentBrush"); break;
            default: Firca(b, Control.BackgroundProperty, "CardBrush"); Firca(b, Control.BorderBrushProperty, "LineStrongBrush"); Firca(b, Control.ForegroundProperty, "TextBrush"); break;
        }
        return b;
    }

    public static Button Baglanti(string metin, Action tiklandi)
    {
        // Left alignment keeps the link button as wide as its text instead of stretching it across
        // the parent.
        var b = new Button { Content = new TextBlock { Text = metin, TextDecorations = TextDecorations.Underline }, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left };
        b.Click += (_, _) => tiklandi();
        return Firca(b, Control.ForegroundProperty, "AccentBrush");
    }

    public static Button SimgeButon(string simge, string ipucu, Action tiklandi)
    {
        // The content is the glyph from Tema.Simge, drawn in Tema.SimgeYazisi. The hint text is
        // shown only as a tooltip.
        var b = new Button { Content = Tema.Simge(simge), FontFamily = Tema.SimgeYazisi, ToolTip = ipucu, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(4, 2, 4, 2), Cursor = Cursors.Hand };
        b.Click += (_, _) => tiklandi();
        return b;
    }

    /// <summary>
    /// The action runs on left-button release anywhere over hedef. Hover highlighting is added only
    /// when a brush key is given and hedef is a Border.
    /// </summary>
    public static void Tiklanabilir(FrameworkElement hedef, Action tiklandi, string? vurguFircasi)
    {
        hedef.Cursor = Cursors.Hand;
        hedef.MouseLeftButtonUp += (_, _) => tiklandi();
        if (vurguFircasi is null || hedef is not Border b) return;
        // The border's local value is read once, when this is called, and MouseLeave writes it
        // back. So call this after the border brush is set, as Istatistik does after Kart.
        var eski = b.ReadLocalValue(Border.BorderBrushProperty);
        b.MouseEnter += (_, _) => b.SetResourceReference(Border.BorderBrushProperty, vurguFircasi);
        b.MouseLeave += (_, _) => b.SetValue(Border.BorderBrushProperty, eski);
    }

    // ---- rozet, uyarı, kutucuk
    public static Border Rozet(string metin, string renk, bool kucuk = false)
        => new() { Child = new TextBlock { Text = metin, FontSize = kucuk ? 10.5 : 11.5, Foreground = RenkAraclari.Firca(renk) },
            Background = RenkAraclari.Firca(renk, 0x22), CornerRadius = new CornerRadius(9), Padding = new Thickness(kucuk ? 6 : 8, 1, kucuk ? 6 : 8, 1),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// A value whose text is empty gives an empty text block instead of a badge. The badge colour
    /// comes from the field's Renkler map, keyed by the value's text, and is "gri" when there is no
    /// map or no entry.
    /// </summary>
    public static FrameworkElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger)
    {
        if (Cevir.Metin(deger).Length == 0) return Yazi("");
        var a = app.Varlik(varlik).Alan(alan);
        return Rozet(app.Goster(varlik, alan, deger), a.Renkler?.GetValueOrDefault(Cevir.Metin(deger)) ?? "gri");
    }

    public static FrameworkElement Uyari(string metin, string tur = "uyari")
    {
        // "hata", "bilgi" and "basari" have their own colour and glyph. Any other tur, including
        // the default "uyari", uses sari with the saat glyph.
        var (renk, simge) = tur switch { "hata" => ("kirmizi", "kapat"), "bilgi" => ("mavi", "nokta"), "basari" => ("yesil", "onay"), _ => ("sari", "saat") };
        return new Border { Background = RenkAraclari.Firca(renk, 0x1f), BorderBrush = RenkAraclari.Firca(renk, 0x66), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 7),
            Child = Yatay(8, new TextBlock { Text = Tema.Simge(simge), FontFamily = Tema.SimgeYazisi, Foreground = RenkAraclari.Firca(renk) }, Yazi(metin, sar: true)) };
    }

    /// <summary>
    /// A centred placeholder with a large glyph at 60% opacity above muted text. Tablo shows it for
    /// an empty table.
    /// </summary>
    public static FrameworkElement Bos(string metin, string simge)
    {
        var y = Dikey(6, new TextBlock { Text = Tema.Simge(simge), FontFamily = Tema.SimgeYazisi, FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, Opacity = .6 },
            Yazi(metin, soluk: true));
        y.HorizontalAlignment = HorizontalAlignment.Center;
        y.Margin = new Thickness(0, 16, 0, 16);
        return y;
    }

    /// <summary>
    /// A 30×30 rounded tile: the glyph in the full colour over a light tint of the same colour.
    /// </summary>
    public static FrameworkElement SimgeKarosu(string simge, string renk)
        => new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Background = RenkAraclari.Firca(renk, 0x22),
            Child = new TextBlock { Text = Tema.Simge(simge), FontFamily = Tema.SimgeYazisi, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Foreground = RenkAraclari.Firca(renk) } };

    /// <summary>
    /// The tile docks left and the text stack fills the rest. When ek is null, Yigin drops the
    /// third line.
    /// </summary>
    public static FrameworkElement Istatistik(string baslik, string deger, string tur, string renk, string? ek = null, Action? tiklandi = null)
    {
        var karo = SimgeKarosu(tur, renk);
        DockPanel.SetDock(karo, Dock.Left);
        karo.Margin = new Thickness(0, 0, 12, 0);
        var d = new DockPanel();
        d.Children.Add(karo);
        d.Children.Add(Dikey(2, Yazi(baslik, soluk: true, boyut: 12), Yazi(deger, boyut: 18, kalin: true), ek is null ? null : Yazi(ek, soluk: true, boyut: 11.5)));
        // The cast holds because Kart returns a Border. Padding is then reduced from 16 to 12.
        var k = (Border)Kart(d);
        k.Padding = new Thickness(12);
        if (tiklandi is not null) Tiklanabilir(k, tiklandi, "LineStrongBrush");
        return k;
    }

    /// <summary>
    /// NaN counts as 0, and the ratio is clamped to 0..1.
    /// </summary>
    public static FrameworkElement IlerlemeCubugu(double oran, string renk, double yukseklik)
    {
        oran = Math.Clamp(double.IsNaN(oran) ? 0 : oran, 0, 1);
        var g = new Grid { Height = yukseklik };
        // The two star columns split the width by ratio. For 0.3 they get 0.3* and 0.7*, so the
        // fill covers 30%. At 0 the fill has no width.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - oran, GridUnitType.Star) });
        // A corner radius of half the height gives fully rounded ends. The tinted track spans both
        // columns, and the solid fill stays in column 0.
        var arka = new Border { CornerRadius = new CornerRadius(yukseklik / 2), Background = RenkAraclari.Firca(renk, 0x22) };
        Grid.SetColumnSpan(arka, 2);
        g.Children.Add(arka);
        g.Children.Add(new Border { CornerRadius = new CornerRadius(yukseklik / 2), Background = RenkAraclari.Firca(renk) });
        return g;
    }

    /// <summary>
    /// A 10-pixel coloured dot before a bold name.
    /// </summary>
    public static FrameworkElement RenkliAd(string renk, string ad)
        => Yatay(6, new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = RenkAraclari.Firca(renk) }, Kalin(ad));

    public static FrameworkElement Segment(IEnumerable<(string Etiket, bool Secili, Action Tiklandi)> secenekler)
    {
        var p = new WrapPanel();
        foreach (var (etiket, secili, tiklandi) in secenekler)
        {
            // The selected option uses the "ana" style. The others use "ikincil", which falls to
            // Buton's default card style.
            var b = Buton(etiket, secili ? "ana" : "ikincil", null, tiklandi);
            b.Margin = new Thickness(0, 0, 4, 4);
            p.Children.Add(b);
        }
        return p;
    }

    // ---- tablo
    private static GridLength Uzunluk(string g)
    {
        if (g == "Auto") return GridLength.Auto;
        if (g.EndsWith('*')) return new GridLength(g.Length == 1 ? 1 : double.Parse(g[..^1], System.Globalization.CultureInfo.InvariantCulture), GridUnitType.Star);
        return new GridLength(double.Parse(g, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// With no rows and a placeholder text (bosMetin wins over bos), this returns Bos instead of a
    /// grid. Without a placeholder, only the header row shows. Grid row 0 is the header, rows 1..n
    /// hold data and row n+1 the total.
    /// </summary>
    public static FrameworkElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar,
        object?[]? toplamSatiri = null, Func<int, string?>? satirRengi = null, string? bosMetin = null,
        bool zebra = false, Action<int>? satirTiklandi = null, bool kompakt = false, string? bos = null)
    {
        var s = sutunlar.ToList();
        var rows = satirlar.ToList();
        if (rows.Count == 0 && (bosMetin ?? bos) is { } bm) return Bos(bm, "arsiv");
        var g = new Grid();
        foreach (var c in s) g.ColumnDefinitions.Add(new ColumnDefinition { Width = Uzunluk(c.Genislik), MinWidth = c.MinGenislik });
        var pad = kompakt ? new Thickness(6, 3, 6, 3) : new Thickness(8, 6, 8, 6);
        // Each row first gets a full-width Border that draws the bottom line and background and
        // takes row clicks. Null cells and cells beyond the column count are skipped, and missing
        // cells leave their columns empty.
        void Satir(object?[] hucreler, int r, bool baslik, Brush? arka, Action? tik)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zemin = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Background = arka ?? Brushes.Transparent };
            Firca(zemin, Border.BorderBrushProperty, "LineBrush");
            Grid.SetRow(zemin, r);
            // ColumnSpan must be at least 1, so a table with no columns still gets a valid span.
            Grid.SetColumnSpan(zemin, Math.Max(s.Count, 1));
            g.Children.Add(zemin);
            if (tik is not null) Tiklanabilir(zemin, tik, null);
            for (int i = 0; i < s.Count && i < hucreler.Length; i++)
            {
                if (hucreler[i] is null) continue;
                // Header cells are small, muted and bold. Data cells are muted and wrapping when
                // their column has Zayifla.
                var e = hucreler[i] as UIElement ?? (baslik ? Yazi(Cevir.Metin(hucreler[i]), soluk: true, boyut: 12, kalin: true) : Yazi(Cevir.Metin(hucreler[i]), soluk: s[i].Zayifla, sar: s[i].Zayifla));
                if (e is FrameworkElement fe)
                {
                    fe.Margin = pad;
                    fe.VerticalAlignment = VerticalAlignment.Center;
                    if (s[i].Sag) fe.HorizontalAlignment = HorizontalAlignment.Right;
                    // In clickable rows only buttons and panels keep hit testing. Clicks on text
                    // pass through to the row Border, while buttons inside cells still get their
                    // own clicks.
                    if (tik is not null) fe.IsHitTestVisible = fe is ButtonBase || fe is Panel;
                }
                Grid.SetRow(e, r);
                Grid.SetColumn(e, i);
                g.Children.Add(e);
            }
        }
        Satir(s.Select(c => (object?)c.Baslik).ToArray(), 0, true, null, null);
        for (int r = 0; r < rows.Count; r++)
        {
            // A copy of the index is needed because the loop variable is shared by all iterations.
            // Capturing r would give every handler the final value rows.Count.
            int n = r;
            // satirRengi gets the zero-based data index, and its colour at alpha 0x18 wins over
            // zebra. Zebra tints odd indices, which are the second, fourth and later rows.
            Brush? arka = satirRengi?.Invoke(r) is { } renk ? RenkAraclari.Firca(renk, 0x18) : zebra && r % 2 == 1 ? RenkAraclari.Firca("#94a3b8", 0x12) : null;
            Satir(rows[r], r + 1, false, arka, satirTiklandi is null ? null : () => satirTiklandi(n));
        }
        // The total row follows the last data row, has a fixed grey tint and cannot be clicked.
        if (toplamSatiri is not null) Satir(toplamSatiri, rows.Count + 1, false, RenkAraclari.Firca("#94a3b8", 0x1c), null);
        return g;
    }

    // ---- girdiler
    private static TextBlock Etiket(string? etiket, bool zorunlu)
    {
        // A required field's label ends with " *".
        var t = Yazi((etiket ?? "") + (zorunlu ? " *" : ""), soluk: true, boyut: 12);
        t.Margin = new Thickness(0, 0, 0, 3);
        return t;
    }

    public static MetinAlani Metin(string? etiket, string? deger, string? ipucu, bool zorunlu = false, double minG = 160)
    {
        var m = new MetinAlani { MinWidth = minG };
        if (etiket is not null) m.Children.Add(Etiket(etiket, zorunlu));
        m.Kutu.Text = deger ?? "";
        m.Kutu.ToolTip = ipucu;
        var ipucuYazi = Yazi(ipucu, soluk: true);
        ipucuYazi.IsHitTestVisible = false;
        ipucuYazi.Margin = new Thickness(6, 4, 0, 0);
        // The hint text sits over the text box in the same Grid cell and shows only while the box
        // is empty. Disabled hit testing lets clicks reach the box under it. The hint is also the
        // tooltip.
        ipucuYazi.Visibility = m.Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        m.Kutu.TextChanged += (_, _) => ipucuYazi.Visibility = m.Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var g = new Grid();
        g.Children.Add(m.Kutu);
        g.Children.Add(ipucuYazi);
        m.Children.Add(g);
        return m;
    }

    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosMetin = null)
    {
        var s = new SecimAlani();
        if (etiket is not null) s.Children.Add(Etiket(etiket, false));
        // The empty-value entry, when requested, comes before all options.
        if (bosMetin is not null) s.Kutu.Items.Add(new SecimOgesi("", bosMetin));
        foreach (var o in secenekler) s.Kutu.Items.Add(o);
        s.Children.Add(s.Kutu);
        // The initial selection is set before SelectionChanged is hooked, so setting it here does
        // not call Bildir.
        s.SeciliDeger = secili;
        s.Kutu.SelectionChanged += (_, _) => s.Bildir();
        return s;
    }

    /// <summary>
    /// Each key becomes the stored value and each value the shown text.
    /// </summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<KeyValuePair<string, string>> secenekler, string? secili = null, string? bosMetin = null)
        => Secim(etiket, secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), secili, bosMetin);

    public static SecimAlani AramaliSecim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosMetin)
    {
        var s = Secim(etiket, secenekler, secili, bosMetin);
        // The box becomes editable, and typing selects the first item whose text matches.
        s.Kutu.IsEditable = true;
        s.Kutu.IsTextSearchEnabled = true;
        return s;
    }

    public static TarihAlani Tarih(string? etiket, DateTime? deger = null, bool zorunlu = false)
    {
        var t = new TarihAlani();
        if (etiket is not null) t.Children.Add(Etiket(etiket, zorunlu));
        // A null date leaves the picker empty.
        t.Secici.SelectedDate = deger;
        t.Children.Add(t.Secici);
        return t;
    }

    public static SayiAlani Sayi(string? etiket, decimal? deger, int basamak)
    {
        var s = new SayiAlani { Basamak = basamak };
        if (etiket is not null) s.Children.Add(Etiket(etiket, false));
        s.Deger = deger;
        s.Children.Add(s.Kutu);
        return s;
    }

    /// <summary>
    /// The full name is needed because inside Ui the simple name AlanGirdisi refers to this method,
    /// not the type.
    /// </summary>
    public static AlanKontrolu AlanGirdisi(Uygulama app, AlanTanim alan, object? deger) => CY.Arayuz.AlanGirdisi.Olustur(app, alan, deger);
}
