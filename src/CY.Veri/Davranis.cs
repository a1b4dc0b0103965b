/*
 * Registers sector behaviour against entity names: save and delete hooks, computed columns, row
 * colours, list and document conditions, startup and demo actions, and tests. Uygulama reads the
 * hooks back during Ac, Bul, Listele, Kaydet and Sil. Hooks kept in lists run in registration
 * order, while single-slot entries such as row colours are replaced by a later registration.
 * TestKosucu runs the registered tests, each against the Uygulama its factory returns.
 */
using System.IO;

namespace CY.Veri;

/// <summary>Sektörün kaydettiği davranışlar: kancalar, sanal sütunlar, renkler, testler.</summary>
public class Davranis
{
    /// <summary>
    /// Computed fields per entity, filled in order on rows that Bul and Listele return. A later
    /// entry can read a value set by an earlier one.
    /// </summary>
    internal readonly Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesapla)>> Sanallar = new();
    /// <summary>
    /// Before-save hooks form a chain: each receives the merged record and returns the record that
    /// the next hook and the write will use.
    /// </summary>
    internal readonly Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> Onceler = new();
    internal readonly Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> Sonralar = new();
    internal readonly Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler = new();
    internal readonly Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, string> IslemAdlari { get; } = new();
    public List<Action<Uygulama>> Baslangiclar { get; } = new();
    public List<Action<Uygulama>> Demolar { get; } = new();
    public List<(string Ad, Action<Uygulama> Govde)> Testler { get; } = new();
    /// <summary>
    /// Holds one shared instance per type, created on the first Ek call for that type.
    /// </summary>
    private readonly Dictionary<Type, object> ekler = new();

    /// <summary>Arayüz ve belge katmanlarının kendi kayıtları için yer.</summary>
    public T Ek<T>() where T : new() => (T)(ekler.TryGetValue(typeof(T), out var e) ? e : ekler[typeof(T)] = new T());

    private static void Ekle<T>(Dictionary<string, List<T>> d, string varlik, T f)
    {
        // Creates the entity's list on first registration so several hooks can pile up.
        if (!d.TryGetValue(varlik, out var l)) d[varlik] = l = new();
        l.Add(f);
    }

    /// <summary>
    /// An entity with nothing registered yields an empty sequence, so callers can loop without
    /// checking.
    /// </summary>
    internal static IEnumerable<T> Al<T>(Dictionary<string, List<T>> d, string varlik) => d.TryGetValue(varlik, out var l) ? l : [];

    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesapla) => Ekle(Sanallar, varlik, (alan, hesapla));
    public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> islem) => Ekle(Onceler, varlik, islem);
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> islem) => Ekle(Sonralar, varlik, islem);
    public void SilOnce(string varlik, Action<Kayit, Uygulama> islem) => Ekle(SilOnceler, varlik, islem);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> islem) => Ekle(SilSonralar, varlik, islem);
    /// <summary>
    /// Single slot: registering again for the same entity replaces the earlier colour function.
    /// </summary>
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> renk) => SatirRenkleri[varlik] = renk;
    public void ListeKosul(string varlik, Func<Uygulama, Kosul?> kosul) => ListeKosullari[varlik] = kosul;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[belge] = kosul;
    public void IslemAdi(string islem, string ad) => IslemAdlari[islem] = ad;
    public void Baslangic(Action<Uygulama> islem) => Baslangiclar.Add(islem);
    public void Demo(Action<Uygulama> islem) => Demolar.Add(islem);
    public void Test(string ad, Action<Uygulama> govde) => Testler.Add((ad, govde));
}

/// <summary>app.Dogrula'nın tutmayan iddiası.</summary>
public sealed class DogrulamaHatasi(string mesaj) : Exception(mesaj);

/// <summary>Kayıtlı testleri, her biri taze bir veritabanında (yönetici oturumuyla) çalıştırır.</summary>
public static class TestKosucu
{
    public sealed record Sonuc(string Ad, string? Hata)
    {
        public bool Gecti => Hata is null;
    }

    public static List<Sonuc> Calistir(Davranis d, Func<Uygulama> yeniUygulama)
    {
        var sonuclar = new List<Sonuc>();
        foreach (var (ad, govde) in d.Testler)
        {
            // Each test gets its own app from the factory, disposed before the next test starts.
            using var app = yeniUygulama();
            // Assertion and business-rule failures keep just their message. Any other exception is
            // prefixed with its type name, as in "NullReferenceException: …".
            try { govde(app); sonuclar.Add(new(ad, null)); }
            catch (Exception e) { sonuclar.Add(new(ad, (e is DogrulamaHatasi or Hata ? "" : e.GetType().Name + ": ") + e.Message)); }
        }
        return sonuclar;
    }

    /// <summary>Her test için bir satır, sonda "N passed, N failed"; başarısız sayısını döner.</summary>
    public static int Yazdir(IReadOnlyList<Sonuc> sonuclar, TextWriter cikti)
    {
        foreach (var s in sonuclar) cikti.WriteLine((s.Gecti ? "GEÇTİ  " : "KALDI  ") + s.Ad + (s.Gecti ? "" : " — " + s.Hata));
        int kalan = sonuclar.Count(s => !s.Gecti);
        cikti.WriteLine($"{sonuclar.Count - kalan} passed, {kalan} failed");
        // The failed count is both printed and returned.
        return kalan;
    }
}
