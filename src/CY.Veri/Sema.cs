/*
 * Reads the application schema from a sema.json embedded in an assembly and builds Sema,
 * VarlikTanim and AlanTanim objects from it. Each table lists its fields with type, options,
 * defaults and numbering, plus read and write role lists and an optional child line table. The
 * menu, page, report, document and setting sections are optional and stay empty when missing.
 * AlanTanim also decides how a field is stored: its SQLite column type and the normalised value
 * written for it.
 */
using System.Reflection;
using System.Text.Json.Nodes;

namespace CY.Veri;

/// <summary>Bir alanın tanımı (sema.json).</summary>
public sealed class AlanTanim
{
    public string Ad { get; init; } = "";
    public string Etiket { get; init; } = "";
    /// <summary>metin, uzun, sayi, para, tarih, zaman, secim, coklu, fk, bayrak</summary>
    public string Tur { get; init; } = "metin";
    /// <summary>
    /// Maps value to label in schema order; Goster uses it to show labels.
    /// </summary>
    public OrderedDictionary<string, string>? Secenekler { get; init; }
    /// <summary>
    /// Maps value to colour, filled only for options given a third element.
    /// </summary>
    public Dictionary<string, string>? Renkler { get; init; }
    /// <summary>
    /// Target table of an fk field; Goster shows that table's display name for the value.
    /// </summary>
    public string? Hedef { get; init; }
    public bool Zorunlu { get; init; }
    public bool Hesap { get; init; }
    /// <summary>
    /// Prefix for a serial number that Kaydet fills on insert when the field is empty.
    /// </summary>
    public string? Numara { get; init; }
    public string? Genislik { get; init; }
    /// <summary>
    /// Kept as text; Kaydet copies it into new records before input and hooks are applied.
    /// </summary>
    public string? Varsayilan { get; init; }
    /// <summary>
    /// Name of the owning table, set by Coz.
    /// </summary>
    public string Varlik { get; init; } = "";

    /// <summary>
    /// Column type used when SemaKur adds the field: numbers and money get NUMERIC, keys and flags
    /// INTEGER, and everything else TEXT.
    /// </summary>
    internal string SqlTuru => Tur switch { "sayi" or "para" => "NUMERIC", "fk" or "bayrak" => "INTEGER", _ => "TEXT" };

    /// <summary>Veritabanına yazılacak biçim.</summary>
    internal object? Yazilacak(object? d)
    {
        // Null, DBNull and blank text are stored as NULL whatever the field type.
        if (d is null or DBNull || d is string s0 && string.IsNullOrWhiteSpace(s0)) return null;
        // Flags become 1 or 0, and an fk of 0 or "0" counts as empty and is stored as NULL.
        // Numbers are written as double. Dates are normalised to invariant text, but text that
        // does not parse is stored as given.
        return Tur switch
        {
            "bayrak" => Cevir.Bool(d) ? 1L : 0L,
            "fk" => Cevir.Bos(d) ? null : Cevir.Tam(d),
            "sayi" or "para" => (double)Cevir.Ondalik(d),
            "tarih" => Tr.Coz(d)?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? Cevir.Metin(d),
            "zaman" => Tr.Coz(d)?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? Cevir.Metin(d),
            _ => Cevir.Metin(d),
        };
    }
}

/// <summary>Bir tablonun tanımı.</summary>
public sealed class VarlikTanim
{
    public string Ad { get; init; } = "";
    public string Baslik { get; init; } = "";
    public string Tekil { get; init; } = "";
    public string? Gorunum { get; init; }
    /// <summary>
    /// Roles allowed to read; Oturum.Izin also lets Yaz roles read.
    /// </summary>
    public string[] Oku { get; init; } = [];
    /// <summary>
    /// Roles allowed to write; Oturum.Izin lets them perform any action on the table.
    /// </summary>
    public string[] Yaz { get; init; } = [];
    /// <summary>
    /// The child line table and its column pointing at this table's id; Kaydet, Kalemler and Sil
    /// use the two together.
    /// </summary>
    public string? KalemTablo { get; init; }
    public string? KalemAnahtar { get; init; }
    public List<AlanTanim> Alanlar { get; init; } = new();

    public bool AlanVar(string ad) => Alanlar.Any(a => a.Ad == ad);
    /// <summary>
    /// Unknown field names throw Hata, whereas AlanVar only answers whether the field exists.
    /// </summary>
    public AlanTanim Alan(string ad) => Alanlar.FirstOrDefault(a => a.Ad == ad) ?? throw new Hata($"{Ad}.{ad} alanı tanımlı değil.");
}

/// <summary>Uygulamanın şeması: tablolar, menü, sayfa/rapor/belge başlıkları, ayarlar.</summary>
public sealed class Sema
{
    /// <summary>
    /// Keeps JSON order, so SemaKur creates tables in that order.
    /// </summary>
    public OrderedDictionary<string, VarlikTanim> Tablolar { get; } = new();
    public List<(string Grup, List<string> Ogeler)> Menu { get; } = new();
    public Dictionary<string, string> Sayfalar { get; } = new();
    public Dictionary<string, string> Raporlar { get; } = new();
    public Dictionary<string, (string Baslik, string Tablo)> Belgeler { get; } = new();
    public List<(string Ad, string Etiket, string? Varsayilan)> Ayarlar { get; } = new();

    public VarlikTanim Tablo(string ad) => Tablolar.TryGetValue(ad, out var t) ? t : throw new Hata($"\"{ad}\" tablosu tanımlı değil.");

    /// <summary>Derlemeye gömülü sema.json'u okur.</summary>
    public static Sema Yukle(Assembly derleme)
    {
        // Takes the first resource whose name ends in sema.json; if there is none, First throws.
        var ad = derleme.GetManifestResourceNames().First(n => n.EndsWith("sema.json", StringComparison.Ordinal));
        using var akis = derleme.GetManifestResourceStream(ad)!;
        return Coz(JsonNode.Parse(akis)!);
    }

    /// <summary>
    /// A missing node gives an empty array, and each element is cast to string.
    /// </summary>
    private static string[] Dizi(JsonNode? n) => n?.AsArray().Select(x => (string)x!).ToArray() ?? [];

    public static Sema Coz(JsonNode kok)
    {
        var s = new Sema();
        foreach (var (ad, t) in kok["tablolar"]!.AsObject())
        {
            var alanlar = new List<AlanTanim>();
            foreach (var a in t!["alanlar"]!.AsArray())
            {
                OrderedDictionary<string, string>? secenekler = null;
                Dictionary<string, string>? renkler = null;
                // Each option is an array of a value, an optional label and an optional colour. An
                // option given as ["taslak"] alone uses "taslak" as its label too.
                if (a!["secenekler"] is JsonArray sec)
                {
                    secenekler = new();
                    renkler = new();
                    foreach (var o in sec)
                    {
                        var p = Dizi(o);
                        secenekler[p[0]] = p.Length > 1 ? p[1] : p[0];
                        if (p.Length > 2) renkler[p[0]] = p[2];
                    }
                }
                // The label defaults to the field name and the type to metin. Varsayilan goes
                // through ToString, so numeric or boolean defaults become text.
                alanlar.Add(new AlanTanim
                {
                    Ad = (string)a["ad"]!, Etiket = (string?)a["etiket"] ?? (string)a["ad"]!, Tur = (string?)a["tur"] ?? "metin",
                    Secenekler = secenekler, Renkler = renkler, Hedef = (string?)a["hedef"],
                    Zorunlu = (bool?)a["zorunlu"] ?? false, Hesap = (bool?)a["hesap"] ?? false,
                    Numara = (string?)a["numara"], Genislik = (string?)a["genislik"], Varsayilan = a["varsayilan"]?.ToString(), Varlik = ad,
                });
            }
            // Titles fall back to the table name, oku and yaz default to empty role lists, and
            // kalemler supplies the child table and key together.
            s.Tablolar[ad] = new VarlikTanim
            {
                Ad = ad, Baslik = (string?)t["baslik"] ?? ad, Tekil = (string?)t["tekil"] ?? ad, Gorunum = (string?)t["gorunum"],
                Oku = Dizi(t["oku"]), Yaz = Dizi(t["yaz"]),
                KalemTablo = (string?)t["kalemler"]?["tablo"], KalemAnahtar = (string?)t["kalemler"]?["anahtar"], Alanlar = alanlar,
            };
        }
        // A missing section leaves its collection empty.
        foreach (var g in kok["menu"]?.AsArray() ?? new JsonArray()) s.Menu.Add(((string)g!["grup"]!, Dizi(g["ogeler"]).ToList()));
        foreach (var (k, v) in kok["sayfalar"]?.AsObject() ?? new JsonObject()) s.Sayfalar[k] = (string)v!;
        foreach (var (k, v) in kok["raporlar"]?.AsObject() ?? new JsonObject()) s.Raporlar[k] = (string)v!;
        foreach (var (k, v) in kok["belgeler"]?.AsObject() ?? new JsonObject()) s.Belgeler[k] = ((string)v!["baslik"]!, (string)v["tablo"]!);
        // A setting's default may be absent; Uygulama.Ayar falls back to it when nothing is
        // stored.
        foreach (var a in kok["ayarlar"]?.AsArray() ?? new JsonArray()) s.Ayarlar.Add(((string)a!["ad"]!, (string)a["etiket"]!, (string?)a["varsayilan"]));
        return s;
    }
}
