/*
 * Turns colour names or hex strings into frozen brushes, and fills a resource dictionary with the
 * fixed set of brush keys that views look up by name. Uygula takes the brand colour as the accent
 * and builds the light variants by lowering the alpha of named colours. Simge maps icon names to
 * emoji glyphs meant for the SimgeYazisi font.
 */
using System.Windows;
using System.Windows.Media;

namespace CY.Arayuz;

public static class RenkAraclari
{
    private static readonly Dictionary<string, string> Adlar = new()
    {
        ["kirmizi"] = "#dc2626", ["sari"] = "#ca8a04", ["gri"] = "#6b7280", ["mavi"] = "#2563eb",
        ["yesil"] = "#16a34a", ["turuncu"] = "#ea580c", ["mor"] = "#7c3aed", ["turkuaz"] = "#0d9488",
    };

    /// <summary>"#rrggbb" ya da renk adı (kirmizi, sari, gri, mavi, yesil, turuncu, mor, turkuaz).</summary>
    public static Color Coz(string renk)
    {
        // A known name maps to its hex string; any other string is parsed as given; null falls
        // back to the same value as "gri". An unparsable string such as "xyz" also gives that
        // value.
        try { return (Color)ColorConverter.ConvertFromString(Adlar.GetValueOrDefault(renk ?? "", renk ?? "#6b7280")); }
        catch (FormatException) { return (Color)ColorConverter.ConvertFromString("#6b7280"); }
    }

    /// <summary>
    /// alfa replaces the colour's own alpha: 255 is opaque, and 0x22 is 34/255, about 13% opacity.
    /// </summary>
    internal static SolidColorBrush Firca(string renk, byte alfa = 255)
    {
        var c = Coz(renk);
        var f = new SolidColorBrush(Color.FromArgb(alfa, c.R, c.G, c.B));
        // Freezing makes the brush immutable, so it can be shared across threads and elements.
        f.Freeze();
        return f;
    }
}

/// <summary>Tema: dosyaların adını verdiği fırça anahtarları ve simge adlarının glifleri (Segoe UI Emoji).</summary>
public static class Tema
{
    /// <summary>
    /// Assigning by key overwrites earlier entries, so calling again with another accent replaces
    /// them.
    /// </summary>
    public static void Uygula(ResourceDictionary r, string vurgu)
    {
        r["AccentBrush"] = RenkAraclari.Firca(vurgu);
        r["CardBrush"] = RenkAraclari.Firca("#ffffff");
        r["CardAltBrush"] = RenkAraclari.Firca("#f8fafc");
        r["DangerBrush"] = RenkAraclari.Firca("kirmizi");
        r["DangerLightBrush"] = RenkAraclari.Firca("kirmizi", 0x22);
        r["InfoLightBrush"] = RenkAraclari.Firca("mavi", 0x1c);
        r["LineBrush"] = RenkAraclari.Firca("#e2e8f0");
        r["LineStrongBrush"] = RenkAraclari.Firca("#cbd5e1");
        r["OkBrush"] = RenkAraclari.Firca("yesil");
        r["OkLightBrush"] = RenkAraclari.Firca("yesil", 0x22);
        r["PurpleLightBrush"] = RenkAraclari.Firca("mor", 0x1c);
        r["TextBrush"] = RenkAraclari.Firca("#1e293b");
        r["WarnLightBrush"] = RenkAraclari.Firca("sari", 0x26);
        r["MutedBrush"] = RenkAraclari.Firca("#64748b");
        r["PageBrush"] = RenkAraclari.Firca("#f1f5f9");
    }

    private static readonly Dictionary<string, string> Simgeler = new()
    {
        ["whatsapp"] = "💬", ["ara"] = "🔍", ["indir"] = "⬇", ["dis"] = "🦷", ["takvim"] = "📅", ["sertifika"] = "📜",
        ["para"] = "💵", ["yazdir"] = "🖨", ["onay"] = "✔", ["hesap"] = "🧮", ["cuzdan"] = "👛", ["terazi"] = "⚖",
        ["saat"] = "⏰", ["arac"] = "🚗", ["yatak"] = "🛏", ["ileri"] = "➡", ["geri"] = "⬅", ["ekle"] = "➕",
        ["kullanici"] = "👤", ["giris"] = "🔑", ["kapat"] = "✖", ["sil"] = "🗑", ["duzenle"] = "✏", ["kopyala"] = "📋",
        ["gonder"] = "📤", ["etiket"] = "🏷", ["yuzde"] = "％", ["dunya"] = "🌍", ["artis"] = "📈", ["arsiv"] = "🗄", ["nokta"] = "•",
    };

    /// <summary>
    /// An unknown or null name gives the bullet glyph, the same one "nokta" maps to.
    /// </summary>
    public static string Simge(string? ad) => ad is not null && Simgeler.TryGetValue(ad, out var g) ? g : "•";
    public static readonly FontFamily SimgeYazisi = new("Segoe UI Emoji");
}
