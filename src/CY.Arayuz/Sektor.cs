/*
 * Defines the extension point for one sector. A subclass supplies its Marka, registers behaviours
 * into a Davranis, and may list screen scenarios. UygulamaAc and TestleriCalistir each build a new
 * Davranis by calling Davranislar, so registrations run once for every application opened. The
 * ArayuzUzantilari methods store UI registrations in Davranis extension objects fetched with Ek.
 * SayfaBaglami carries the string parameters that a page or report is opened with.
 */
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ürünün markası: giriş ekranı, pencere başlığı, veritabanı klasörü.</summary>
public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    /// <summary>
    /// The default brand colour; it becomes the theme accent and the login panel background.
    /// </summary>
    public string Renk { get; init; } = "#0f766e";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    /// <summary>
    /// Each entry has the form "icon|text", as the login window reads it.
    /// </summary>
    public string[] GirisMaddeleri { get; init; } = [];
}

/// <summary>Ekran görüntüsü senaryosu: "s:" sayfa, "v:" kayıt ekranı, "r:" rapor.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametre);

/// <summary>Sektör eklentisi: marka, davranışlar, senaryolar. Şema derlemedeki sema.json'dur.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    /// <summary>
    /// Falls back to the slogan when a sector does not override it.
    /// </summary>
    public virtual string GirisBasligi => Marka.Slogan;
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "";
    public abstract void Davranislar(Davranis d);
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];

    /// <summary>Programın uygulama fabrikası: davranışlar, şema, yeni veritabanında Başlangıç kancaları;
    /// demo istenirse Demo kancaları; kullanıcı verilirse oturum açılır.</summary>
    public Uygulama UygulamaAc(string yol, bool demo = false, Kayit? kullanici = null)
    {
        // A new Davranis per call, so every opened application has its own registrations.
        var d = new Davranis();
        Davranislar(d);
        var app = Uygulama.Ac(yol, Sema.Yukle(GetType().Assembly), d);
        // Demo data is added only when Uygulama.Ac reports the database as Yeni, so reopening an
        // existing demo file adds nothing again.
        if (demo && app.Yeni)
        {
            app.AyarYaz("firma_adi", DemoFirmaAdi);
            foreach (var f in d.Demolar) f(app);
        }
        if (kullanici is not null) app.Kimlik.Giris(kullanici);
        return app;
    }

    /// <summary>
    /// A new record on each access, so no test can change one shared instance.
    /// </summary>
    public static Kayit TestYoneticisi => new() { ["id"] = 0L, ["ad_soyad"] = "Test yöneticisi", ["rol"] = "yonetici" };

    /// <summary>Kayıtlı testler: her biri taze bir bellek veritabanında, yönetici oturumuyla.</summary>
    public List<TestKosucu.Sonuc> TestleriCalistir()
    {
        var d = new Davranis();
        Davranislar(d);
        // The factory runs once per test, so each test gets its own ":memory:" database with the
        // test administrator signed in.
        return TestKosucu.Calistir(d, () => UygulamaAc(":memory:", kullanici: TestYoneticisi));
    }
}

/// <summary>Arayüz kayıtları (detay panelleri, pano, raporlar, sayfalar); temsilciler object döner.</summary>
public sealed class ArayuzKayitlari
{
    public Dictionary<string, Func<Kayit, Uygulama, object?>> DetayEkler { get; } = new();
    /// <summary>
    /// A list rather than a dictionary: several panels may share a Sira, and none replaces another.
    /// </summary>
    public List<(int Sira, Func<Uygulama, object?> Olustur)> Panolar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new();
}

public static class ArayuzUzantilari
{
    /// <summary>
    /// These registrations use a dictionary indexer, so a later one for the same key replaces the
    /// earlier one; only PanoOzel appends.
    /// </summary>
    public static void BelgeYaz(this Davranis d, string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => d.Ek<BelgeKayitlari>()[belge] = yaz;
    public static void DetayEk(this Davranis d, string varlik, Func<Kayit, Uygulama, object?> olustur) => d.Ek<ArayuzKayitlari>().DetayEkler[varlik] = olustur;
    public static void PanoOzel(this Davranis d, int sira, Func<Uygulama, object?> olustur) => d.Ek<ArayuzKayitlari>().Panolar.Add((sira, olustur));
    public static void Rapor(this Davranis d, string ad, Func<Uygulama, SayfaBaglami, object> olustur) => d.Ek<ArayuzKayitlari>().Raporlar[ad] = olustur;
    public static void Sayfa(this Davranis d, string ad, Func<Uygulama, SayfaBaglami, object> olustur) => d.Ek<ArayuzKayitlari>().Sayfalar[ad] = olustur;
}

/// <summary>Sayfa/rapor bağlamı: açıldığı kayıt ve parametreler; Yenile sayfayı yeniden çizer.</summary>
public sealed class SayfaBaglami
{
    public SayfaBaglami(string? varlik = null, long? id = null, Action<SayfaBaglami>? yenile = null)
    {
        Varlik = varlik;
        Id = id;
        yenileyici = yenile;
    }

    private readonly Action<SayfaBaglami>? yenileyici;
    public string? Varlik { get; }
    public long? Id { get; }
    /// <summary>
    /// Ordinal comparer, so parameter names are case-sensitive.
    /// </summary>
    public Dictionary<string, string> Parametreler { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing parameter gives null.
    /// </summary>
    public object? Al(string ad) => Parametreler.TryGetValue(ad, out var d) ? d : null;

    public SayfaBaglami Parametre(string ad, string? deger)
    {
        // A null or empty value removes the parameter, so an empty value is never stored.
        if (string.IsNullOrEmpty(deger)) Parametreler.Remove(ad);
        else Parametreler[ad] = deger;
        return this;
    }

    /// <summary>
    /// Does nothing when no refresher was passed to the constructor.
    /// </summary>
    public void Yenile() => yenileyici?.Invoke(this);

    /// <summary>Anonim nesnenin özelliklerini parametre yapar.</summary>
    public SayfaBaglami Doldur(object? parametreler)
    {
        // Each public property becomes a parameter through Parametre, e.g. new { ay = 3 } sets
        // "ay" to Cevir.Metin(3); a property whose text is empty is removed rather than stored.
        if (parametreler is not null)
            foreach (var p in parametreler.GetType().GetProperties())
                Parametre(p.Name, Cevir.Metin(p.GetValue(parametreler)));
        return this;
    }
}
