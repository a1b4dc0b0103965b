using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CY.Veri;

namespace ObvoTra;

/// <summary>Yolculuk programının bir adımı: ucus, transfer, otel, seans.</summary>
public sealed record YolculukOlayi(DateTime Zaman, string Tur, string Metin);

/// <summary>Klinik kuralları: bakiye, risk, randevu, plan, seans, onam, tahsilat, hakediş, talep ve yolculuk.</summary>
public static class ClinicBilling
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ============================================================ biçim ve küçük yardımcılar

    public static string Metin(object? deger) => Cevir.Metin(deger).Trim();

    public static bool Rakam(object? deger)
    {
        var m = Metin(deger);
        // At most 9 digits, so int.Parse in SemaJson cannot overflow.
        return m.Length is > 0 and <= 9 && m.All(char.IsAsciiDigit);
    }

    public static string Gun(object? zaman) => Tr.Coz(zaman)?.ToString("yyyy-MM-dd", Inv) ?? "";

    /// <summary>
    /// Needs a DateTime or at least 16 characters ("yyyy-MM-dd HH:mm"), so a date-only value gives
    /// "" rather than 00:00.
    /// </summary>
    public static string SaatDk(object? zaman)
        => zaman is DateTime || Metin(zaman).Length >= 16 ? Tr.Coz(zaman)?.ToString("HH:mm", Inv) ?? "" : "";

    private static string Zaman(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string Para(object? tutar, object? doviz)
    {
        var d = Metin(doviz);
        return Tr.ParaBicim(tutar, d switch { "" or "TRY" => "₺", "EUR" => "€", "GBP" => "£", "USD" => "$", _ => d });
    }

    public static decimal Yuvarla(decimal deger, int basamak = 2) => Math.Round(deger, basamak, MidpointRounding.AwayFromZero);

    public static int? Yas(object? dogumTarihi)
    {
        if (Alan.TarihCoz(Metin(dogumTarihi)) is not string s) return null;
        var d = DateTime.ParseExact(s, "yyyy-MM-dd", Inv);
        int yas = Saat.Bugun.Year - d.Year;
        // One less when this year's birthday has not yet come.
        return Saat.Bugun < d.AddYears(yas) ? yas - 1 : yas;
    }

    public static string? WhatsappLink(object? telefon, string mesaj)
    {
        // Digits only. A leading 00 is dropped, an 11-digit 0… becomes 90…, and a 10-digit 5… gets
        // 90 in front. Fewer than 10 digits gives null.
        var r = new string(Metin(telefon).Where(char.IsAsciiDigit).ToArray());
        if (r.StartsWith("00")) r = r[2..];
        if (r.Length == 11 && r[0] == '0') r = "90" + r[1..];
        else if (r.Length == 10 && r[0] == '5') r = "90" + r;
        return r.Length < 10 ? null : "https://wa.me/" + r + "?text=" + Uri.EscapeDataString(mesaj);
    }

    public static readonly IReadOnlyDictionary<string, string> Ulkeler = new Dictionary<string, string>
    {
        ["TR"] = "Türkiye", ["GB"] = "Birleşik Krallık", ["IE"] = "İrlanda", ["DE"] = "Almanya", ["NL"] = "Hollanda", ["BE"] = "Belçika",
        ["FR"] = "Fransa", ["AT"] = "Avusturya", ["CH"] = "İsviçre", ["DK"] = "Danimarka", ["SE"] = "İsveç", ["NO"] = "Norveç",
        ["IT"] = "İtalya", ["ES"] = "İspanya", ["US"] = "ABD", ["CA"] = "Kanada", ["AU"] = "Avustralya", ["RU"] = "Rusya",
        ["UA"] = "Ukrayna", ["AZ"] = "Azerbaycan", ["KZ"] = "Kazakistan", ["GE"] = "Gürcistan", ["IL"] = "İsrail",
        ["SA"] = "Suudi Arabistan", ["AE"] = "Birleşik Arap Emirlikleri", ["IQ"] = "Irak", ["KW"] = "Kuveyt", ["QA"] = "Katar",
        ["LY"] = "Libya", ["DZ"] = "Cezayir",
    };

    public static readonly IReadOnlyDictionary<string, string> Diller = new Dictionary<string, string>
    {
        ["tr"] = "Türkçe", ["en"] = "İngilizce", ["de"] = "Almanca", ["nl"] = "Felemenkçe", ["ru"] = "Rusça", ["fr"] = "Fransızca", ["ar"] = "Arapça",
    };

    public static Kayit? Satir(Uygulama app, string tablo, long id)
    {
        // The table name goes straight into the SQL, so only lowercase letters and underscores are
        // accepted. An id of 0 or less returns null without a query.
        if (!Regex.IsMatch(tablo, "^[a-z_]+$")) throw new ArgumentException("Geçersiz tablo adı: " + tablo);
        return id <= 0 ? null : app.Db.Satir($"SELECT * FROM `{tablo}` WHERE `id` = ?", id);
    }

    /// <summary>Kayıtta bu kaydetmede değişen alanlar (birleşik kayıt ile saklı satır karşılaştırılır).</summary>
    private static IEnumerable<string> Degisen(Kayit k, Kayit eski) => k.Alanlar.Where(a => a != "id" && !Ayni(k[a], eski[a]));

    /// <summary>
    /// Numeric values count as equal by value, so 5 and 5.00 are unchanged. The value on the left
    /// must not be empty.
    /// </summary>
    private static bool Ayni(object? a, object? b)
        => Metin(a) == Metin(b) || (a is decimal or double or long or int || b is decimal or double or long or int) && Cevir.Ondalik(a) == Cevir.Ondalik(b) && Metin(a).Length > 0;

    private static decimal Kur(Uygulama app, string doviz)
    {
        if (doviz is "" or "TRY") return 1;
        var kur = Cevir.Ondalik(app.Ayar("sektor_kur_" + doviz.ToLowerInvariant()));
        // Throws when the rate is missing or not positive.
        return kur > 0 ? kur : throw new Hata(doviz + " kuru tanımlı değil (Ayarlar).");
    }

    // ============================================================ kimlik

    public static bool Yonetici(Uygulama app) => app.Kimlik.Rol == "yonetici";

    public static long? KullaniciHekimId(Uygulama app)
    {
        if (app.Kimlik.Id == 0) return null;
        var id = app.Db.DegerTam("SELECT `id` FROM `hekim` WHERE `kullanici_id` = ? ORDER BY `id` LIMIT 1", app.Kimlik.Id);
        return id == 0 ? null : id;
    }

    /// <summary>
    /// Non-admins are limited to their own doctor id. Users without one get 0, so they see no rows
    /// instead of all.
    /// </summary>
    public static Kosul? HakedisKosul(Uygulama app)
        => Yonetici(app) ? null : new Kosul { ["hekim_id"] = KullaniciHekimId(app) ?? 0L };

    // ============================================================ diş şeması

    public static readonly IReadOnlyList<string> Yuzeyler = ["M", "O", "D", "B", "L"];

    public static bool GecerliYuzey(string? yuzey) => yuzey is not null && Yuzeyler.Contains(yuzey.Trim());

    private static string? YuzeyMetni(object? deger)
    {
        // Accepts a list or comma text. Only known surfaces are kept (case-sensitive), without
        // duplicates and sorted, so "O,D,O,X" gives "D,O". An empty result is null.
        var parcalar = deger is System.Collections.IEnumerable e and not string ? e.Cast<object?>().Select(Metin) : Metin(deger).Split(',');
        var l = parcalar.Select(p => p.Trim()).Where(GecerliYuzey).Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList();
        return l.Count == 0 ? null : string.Join(",", l);
    }

    /// <summary>
    /// Keys 11–18 through 41–48 and 51–55 through 81–85; each key is also its label.
    /// </summary>
    private static readonly IReadOnlyList<KeyValuePair<string, string>> Disler = new[] { 10, 20, 30, 40 }.SelectMany(q => Enumerable.Range(q + 1, 8))
        .Concat(new[] { 50, 60, 70, 80 }.SelectMany(q => Enumerable.Range(q + 1, 5))).Select(n => KeyValuePair.Create(n.ToString(Inv), n.ToString(Inv))).ToList();

    private static readonly IReadOnlyList<KeyValuePair<string, string>> Bolgeler =
        [KeyValuePair.Create("tum_agiz", "Tüm ağız"), KeyValuePair.Create("ust_cene", "Üst çene"), KeyValuePair.Create("alt_cene", "Alt çene")];

    /// <summary>Diş anahtarları (kalıcı ve süt dişleri); true ise bölgeler de (tüm ağız, çeneler).</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> DisSecenekleri(bool bolgelerDahil) => bolgelerDahil ? Disler.Concat(Bolgeler).ToList() : Disler;

    public static readonly IReadOnlyList<KeyValuePair<string, string>> SemaDurumlari = new[]
    {
        ("curuk", "Çürük"), ("dolgu", "Dolgulu"), ("kanal", "Kanal tedavili"), ("kron", "Kron"), ("kopru", "Köprü"), ("implant", "İmplant"),
        ("implant_kron", "İmplant üstü kron"), ("veneer", "Lamina / veneer"), ("protez", "Protez"), ("eksik", "Eksik"), ("gomulu", "Gömülü"), ("saglam", "Sağlam"),
    }.Select(x => KeyValuePair.Create(x.Item1, x.Item2)).ToList();

    public static string SemaDurumAdi(string? durum)
        => string.IsNullOrEmpty(durum) ? "" : SemaDurumlari.FirstOrDefault(x => x.Key == durum).Value ?? durum;

    /// <summary>hasta.dis_semasi: [{"dis":"16","durum":"dolgu"},…] (düz {"16":"dolgu"} de okunur).</summary>
    public static Dictionary<string, string> Sema(Kayit hasta)
    {
        var sema = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // Reads the array form or a flat object. Any malformed entry clears the whole map
            // rather than returning part of it.
            using var j = JsonDocument.Parse(hasta.Metin("dis_semasi") is { Length: > 0 } m ? m : "[]");
            if (j.RootElement.ValueKind == JsonValueKind.Array)
                foreach (var e in j.RootElement.EnumerateArray()) sema[e.GetProperty("dis").GetString()!] = e.GetProperty("durum").GetString()!;
            else foreach (var p in j.RootElement.EnumerateObject()) sema[p.Name] = p.Value.GetString()!;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException) { sema.Clear(); }
        return sema;
    }

    /// <summary>
    /// Numeric keys sort by number, others after them in ordinal order. An empty chart gives null.
    /// </summary>
    public static string? SemaJson(IReadOnlyDictionary<string, string> sema)
        => sema.Count == 0 ? null : JsonSerializer.Serialize(sema.OrderBy(x => Rakam(x.Key) ? int.Parse(x.Key, Inv) : int.MaxValue).ThenBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => new Dictionary<string, string> { ["dis"] = x.Key, ["durum"] = x.Value }));

    // ============================================================ hasta

    private static readonly (string Alan, string Etiket)[] RiskBayraklari =
    {
        ("kalp_hastaligi", "Kalp hastalığı"), ("hipertansiyon", "Hipertansiyon"), ("diyabet", "Kontrolsüz diyabet"), ("kanama_bozuklugu", "Kanama bozukluğu"),
        ("kan_sulandirici", "Kan sulandırıcı"), ("bifosfonat", "Bifosfonat"), ("gebelik", "Gebelik"), ("hepatit_hiv", "Hepatit / HIV"),
        ("epilepsi", "Epilepsi"), ("astim", "Astım"), ("radyoterapi", "Radyoterapi"), ("sigara", "Sigara"),
    };

    public static string AnamnezRisk(Kayit anamnez)
    {
        var l = RiskBayraklari.Where(r => anamnez.Bool(r.Alan)).Select(r => r.Etiket).ToList();
        if (Metin(anamnez["alerji"]).Length > 0) l.Add("Alerji: " + Metin(anamnez["alerji"]));
        if (Metin(anamnez["diger_hastalik"]).Length > 0) l.Add(Metin(anamnez["diger_hastalik"]));
        return string.Join(", ", l);
    }

    public static void HastaRiskYenile(Uygulama app, long hastaId)
    {
        if (hastaId <= 0) return;
        // The latest record wins by date, then id. With none, both fields are cleared.
        var son = app.Db.Satir("SELECT * FROM `anamnez` WHERE `hasta_id` = ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", hastaId);
        app.Db.Guncelle("hasta", new Kayit { ["risk_ozeti"] = son?["risk"], ["anamnez_tarihi"] = son?["tarih"] }, hastaId);
    }

    /// <summary>Seansta yapılmış plan kalemlerinin net payı (₺) − tahsilatlar (iadeler eksi tutulur).</summary>
    public static decimal HastaBakiye(Uygulama app, long hastaId)
    {
        // Only done lines count. Foreign-currency lines are multiplied by the plan's stored rate.
        // Refunds are stored with a negative tutar_try, so they raise the balance.
        var borc = app.Db.DegerOndalik("SELECT COALESCE(SUM(pk.`kalem_payi` * CASE WHEN COALESCE(p.`doviz`, 'TRY') IN ('', 'TRY') THEN 1 ELSE p.`kur` END), 0) " +
            "FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` WHERE p.`hasta_id` = ? AND pk.`durum` = 'yapildi'", hastaId);
        return Yuvarla(borc - app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar_try`), 0) FROM `tahsilat` WHERE `hasta_id` = ?", hastaId));
    }

    /// <summary>
    /// Accepted or ongoing plans win over offers and drafts; the newest in each group is used.
    /// </summary>
    public static Kayit? HastaAktifPlan(Uygulama app, long hastaId)
        => app.Db.Satir("SELECT * FROM `tedavi_plani` WHERE `hasta_id` = ? AND `durum` IN ('devam','kabul') ORDER BY `id` DESC LIMIT 1", hastaId)
           ?? app.Db.Satir("SELECT * FROM `tedavi_plani` WHERE `hasta_id` = ? AND `durum` IN ('sunuldu','taslak') ORDER BY `id` DESC LIMIT 1", hastaId);

    public static decimal IslemFiyat(Kayit islem, string doviz, decimal kur)
    {
        if (doviz is "" or "TRY") return islem.Ondalik("fiyat_try");
        var f = islem.Ondalik("fiyat_" + doviz.ToLowerInvariant());
        // The currency price wins. Otherwise the TRY price is divided by the rate, so 1000 at 35
        // gives 28.57. Without either it is 0.
        return f > 0 ? f : kur > 0 ? Yuvarla(islem.Ondalik("fiyat_try") / kur) : 0;
    }

    // ============================================================ randevu

    public static Kayit RandevuOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (Cevir.Bos(k["hasta_id"]) || Cevir.Bos(k["hekim_id"])) throw new Hata("Randevu için hasta ve hekim seçin.");
        var bas = Tr.Coz(k["baslangic"]) ?? throw new Hata("Randevunun başlangıç zamanını girin.");
        // The duration comes from the end time when it is later than the start, else 30 minutes.
        // The end is then rebuilt from the duration, so sure_dk wins over bitis.
        if (Cevir.Bos(k["sure_dk"])) k["sure_dk"] = Tr.Coz(k["bitis"]) is DateTime b0 && b0 > bas ? (long)(b0 - bas).TotalMinutes : 30L;
        var bit = bas.AddMinutes(k.Tam("sure_dk"));
        k["baslangic"] = Zaman(bas);
        k["bitis"] = Zaman(bit);
        string unite = Metin(k["unite"]);
        // Cancelled and no-show appointments skip the clash check.
        if (k.Metin("durum") is not ("iptal" or "gelmedi"))
        {
            // Slots overlap when each starts before the other ends, so back-to-back slots do not
            // clash. The unit only counts when it is non-empty.
            var cakisan = app.Db.Satir("SELECT * FROM `randevu` WHERE `id` <> ? AND `durum` NOT IN ('iptal','gelmedi') AND `baslangic` < ? AND `bitis` > ? " +
                "AND (`hekim_id` = ? OR (? <> '' AND `unite` = ?)) ORDER BY `baslangic` LIMIT 1", k.Id, Zaman(bit), Zaman(bas), k.Tam("hekim_id"), unite, unite);
            if (cakisan is not null)
                throw new Hata((cakisan.Tam("hekim_id") == k.Tam("hekim_id") ? "Hekimin " : "Ünite " + unite + " ")
                    + SaatDk(cakisan["baslangic"]) + "–" + SaatDk(cakisan["bitis"]) + (cakisan.Tam("hekim_id") == k.Tam("hekim_id") ? " arasında başka randevusu var." : " arasında dolu."));
        }
        // Only an admin may newly set kapora_onayi; keeping an existing one is allowed.
        if (k.Bool("kapora_onayi") && !(eski?.Bool("kapora_onayi") ?? false) && !Yonetici(app))
            throw new Hata("Kapora şartını yalnızca yönetici kaldırabilir.");
        var uyarilar = new List<string>();
        var hasta = Satir(app, "hasta", k.Tam("hasta_id"));
        // The deposit is checked for a new surgical appointment, or when type, plan or start
        // changed. Other edits do not recheck it.
        if (k.Metin("tur") == "cerrahi" && (eski is null || Degisen(k, eski).Any(a => a is "tur" or "tedavi_plani_id" or "baslangic")))
        {
            var plan = Cevir.Bos(k["tedavi_plani_id"]) ? HastaAktifPlan(app, k.Tam("hasta_id")) : Satir(app, "tedavi_plani", k.Tam("tedavi_plani_id"));
            if (plan is not null && plan.Ondalik("kapora_orani") > 0)
            {
                // Example: total 10000 at 30 gives 3000 required. The 0.005 tolerance absorbs
                // rounding.
                var gereken = Yuvarla(plan.Ondalik("genel_toplam") * plan.Ondalik("kapora_orani") / 100);
                var alinan = app.Db.DegerOndalik("SELECT COALESCE(SUM(`plan_karsiligi`), 0) FROM `tahsilat` WHERE `tedavi_plani_id` = ?", plan.Tam("id"));
                if (alinan < gereken - 0.005m)
                {
                    if (!k.Bool("kapora_onayi")) throw new Hata("Kapora alınmadan cerrahi randevu verilemez (gereken " + Para(gereken, plan["doviz"]) + ", alınan " + Para(alinan, plan["doviz"]) + ").");
                    uyarilar.Add("Kapora şartı yönetici onayıyla kaldırıldı");
                }
            }
        }
        if (hasta is not null)
        {
            // Inserted at the front so the risk warning is shown first.
            if (!Cevir.Bos(hasta["risk_ozeti"])) uyarilar.Insert(0, "Riskli anamnez");
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `tedavi_plani` WHERE `hasta_id` = ? AND `odeme_geride` = 1", hasta.Tam("id")) > 0) uyarilar.Add("Ödeme geride");
            if (hasta.Metin("hasta_turu") == "turist") uyarilar.Add("Turist hasta");
            var lab = app.Db.Satir("SELECT * FROM `lab_is` WHERE `hasta_id` = ? AND `gelis_tarihi` IS NULL AND COALESCE(`asama`, '') NOT IN ('iptal','takildi') ORDER BY `istenen_teslim` LIMIT 1", hasta.Tam("id"));
            if (lab is not null) uyarilar.Add("Lab işi gelmedi" + (Cevir.Bos(lab["istenen_teslim"]) ? "" : " (istenen teslim " + Tr.TarihBicim(lab["istenen_teslim"]) + ")"));
        }
        var hekim = Satir(app, "hekim", k.Tam("hekim_id"));
        if (hekim is not null)
        {
            // Working hours compare as HH:mm text, and only when set as 5 characters. An
            // appointment that crosses midnight counts as outside hours.
            if (Metin(hekim["mesai_bas"]).Length == 5 && string.CompareOrdinal(SaatDk(k["baslangic"]), hekim.Metin("mesai_bas")) < 0
                || Metin(hekim["mesai_bit"]).Length == 5 && (bit.Date > bas.Date || string.CompareOrdinal(SaatDk(k["bitis"]), hekim.Metin("mesai_bit")) > 0))
                uyarilar.Add("Mesai dışında");
            var gunler = hekim.Metin("calisma_gunleri").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // An empty day list means no restriction. The array is indexed by Tr.IsoGun minus one,
            // with pzt first.
            if (gunler.Length > 0 && !gunler.Contains(new[] { "pzt", "sal", "car", "per", "cum", "cmt", "paz" }[Tr.IsoGun(bas) - 1])) uyarilar.Add("Hekimin çalışma günü değil");
        }
        k["uyarilar"] = uyarilar.Count == 0 ? null : string.Join(" · ", uyarilar);
        return k;
    }

    // ============================================================ tedavi planı

    /// <summary>Satır tutarları, net paylar (paket/genel indirim oransal dağılır) ve plan toplamları.</summary>
    private static void PlanHesapla(Kayit p, List<Kayit> satirlar)
    {
        decimal kur = Metin(p["doviz"]) is "" or "TRY" ? 1 : p.Ondalik("kur");
        decimal brut = 0, ara = 0, brutP = 0, araP = 0, plansiz = 0;
        var planli = new List<Kayit>();
        foreach (var s in satirlar)
        {
            var liste = s.Ondalik("adet") * s.Ondalik("birim_fiyat");
            s["tutar"] = Yuvarla(liste * (1 - s.Ondalik("indirim") / 100));
            // Reset first so cancelled lines end with a share of 0.
            s["kalem_payi"] = 0m;
            if (s.Metin("durum") == "iptal") continue;
            brut += liste;
            ara += s.Ondalik("tutar");
            // Unbilled lines keep their full amount as share and stay out of the package and
            // general discount.
            if (s.Bool("ucretlendirilmemis")) { plansiz += s.Ondalik("tutar"); s["kalem_payi"] = s.Ondalik("tutar"); continue; }
            brutP += liste;
            araP += s.Ondalik("tutar");
            planli.Add(s);
        }
        // A package price replaces the line sum when set. Otherwise the percent discount is
        // applied first, then the fixed amount, floored at 0.
        var genelP = p.Bool("paket_mi") && p.Ondalik("paket_fiyati") > 0 ? p.Ondalik("paket_fiyati")
            : Math.Max(0, Yuvarla(araP * (1 - p.Ondalik("indirim_orani") / 100) - p.Ondalik("indirim_tutari")));
        decimal dagitilan = 0;
        for (int i = 0; i < planli.Count; i++)
        {
            var pay = i == planli.Count - 1 ? genelP - dagitilan
                : Yuvarla(araP > 0 ? planli[i].Ondalik("tutar") * genelP / araP : genelP / planli.Count);
            planli[i]["kalem_payi"] = pay;
            dagitilan += pay;
        }
        p["brut_toplam"] = brut;
        p["ara_toplam"] = ara;
        p["genel_toplam"] = genelP + plansiz;
        p["genel_toplam_try"] = Yuvarla((genelP + plansiz) * kur);
        // The discount is measured against the gross of planned lines only. Example: gross 1000,
        // net 850 gives 15.
        p["toplam_indirim_yuzdesi"] = brutP > 0 ? Yuvarla((brutP - genelP) / brutP * 100) : 0m;
    }

    public static Kayit PlanOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        if (Cevir.Bos(k["hasta_id"]) && Cevir.Bos(k["talep_id"])) throw new Hata("Plan için hasta ya da talep seçin.");
        if (Cevir.Bos(k["tarih"])) k["tarih"] = Tr.Bugun();
        if (Cevir.Bos(k["durum"])) k["durum"] = "taslak";
        if (Cevir.Bos(k["doviz"])) k["doviz"] = "TRY";
        if (Cevir.Bos(k["dil"]))
            k["dil"] = Satir(app, "hasta", k.Tam("hasta_id"))?.MetinVeyaNull("dil") ?? Satir(app, "talep", k.Tam("talep_id"))?.MetinVeyaNull("dil") ?? "tr";
        if (Cevir.Bos(k["gecerlilik_tarihi"])) k["gecerlilik_tarihi"] = Tr.TarihEkle(k.Metin("tarih"), 30);
        string durum = k.Metin("durum"), doviz = k.Metin("doviz");
        if (doviz == "TRY") k["kur"] = 1m;
        else if (Cevir.Bos(k["kur"]) || eski?.Metin("durum") == "taslak" && durum != "taslak" && Metin(eski["kur"]) == Metin(k["kur"])) k["kur"] = Kur(app, doviz);
        if (durum is "kabul" or "devam" or "tamamlandi")
        {
            if (Cevir.Bos(k["hasta_id"])) throw new Hata("Kabul edilen planın hastası olmalı.");
            if (Cevir.Bos(k["kabul_tarihi"])) k["kabul_tarihi"] = Tr.Bugun();
        }
        var saklanan = eski is null ? new List<Kayit>() : app.Kalemler("tedavi_plani", eski.Id);
        var satirlar = kalemler ?? saklanan;
        if (kalemler is not null)
        {
            // A stored line missing from the submitted list is a removal. It is refused once the
            // line is in progress, done or used by a session.
            var kalan = kalemler.Where(s => s.Id > 0).Select(s => s.Id).ToHashSet();
            foreach (var s in saklanan.Where(s => !kalan.Contains(s.Id)))
                if (s.Metin("durum") is "yapildi" or "yapiliyor" || app.Db.DegerTam("SELECT COUNT(*) FROM `seans_kalem` WHERE `plan_kalem_id` = ?", s.Id) > 0)
                    throw new Hata("Yapılmış kalem plandan çıkarılamaz.");
            for (int i = 0; i < kalemler.Count; i++)
            {
                var s = kalemler[i];
                var islem = Satir(app, "islem", s.Tam("islem_id")) ?? throw new Hata("Plan kaleminde işlem seçin.");
                if (Cevir.Bos(s["adet"])) s["adet"] = 1;
                if (Cevir.Bos(s["ziyaret_no"])) s["ziyaret_no"] = 1;
                s["indirim"] = Math.Clamp(s.Ondalik("indirim"), 0, 100);
                s["sira"] = i + 1;
                if (Cevir.Bos(s["birim_fiyat"])) s["birim_fiyat"] = IslemFiyat(islem, doviz, k.Ondalik("kur"));
                s["yuzeyler"] = YuzeyMetni(s["yuzeyler"]);
                if (Metin(s["dis_no"]).Length == 0) s["dis_no"] = null;
                var onceki = saklanan.FirstOrDefault(x => x.Id == s.Id && s.Id > 0);
                // Lines already started or done keep their stored status. Editable lines can only
                // be planned or cancelled, never set to done here.
                bool degisebilir = onceki is null || onceki.Metin("durum") is "planlandi" or "iptal";
                if (onceki is not null && !degisebilir) s["durum"] = onceki["durum"];
                else s["durum"] = s.Metin("durum") == "iptal" ? "iptal" : "planlandi";
                if (s.Metin("durum") == "iptal" && onceki is not null && app.Db.DegerTam("SELECT COUNT(*) FROM `seans_kalem` WHERE `plan_kalem_id` = ?", s.Id) > 0)
                    throw new Hata("Yapılmış kalem plandan çıkarılamaz.");
                // These two always come from the stored line (null for new lines), so the
                // submitted values are ignored.
                s["ucretlendirilmemis"] = onceki?["ucretlendirilmemis"];
                s["yapilma_tarihi"] = onceki?["yapilma_tarihi"];
            }
        }
        PlanHesapla(k, satirlar);
        var indirim = k.Ondalik("toplam_indirim_yuzdesi");
        // Approval carries over only for an admin, or when the plan was approved before and the
        // discount has not grown (0.005 tolerance). Otherwise the user's own limit applies.
        // Example: limit 10 and discount 15 gives onay_bekliyor.
        bool onayli = Yonetici(app) || eski?.Metin("onay_durumu") == "onaylandi" && indirim <= eski.Ondalik("toplam_indirim_yuzdesi") + 0.005m;
        bool yetkili = onayli || indirim <= (app.Kimlik.Kullanici?.Ondalik("indirim_yetkisi") ?? 0) + 0.005m;
        // null means no discount, or a discount within the user's own limit without a prior
        // approval.
        k["onay_durumu"] = indirim <= 0.005m ? null : !yetkili ? "onay_bekliyor" : onayli ? "onaylandi" : null;
        return k;
    }

    public static void PlanYenile(Uygulama app, long planId)
    {
        var p = Satir(app, "tedavi_plani", planId);
        if (p is null) return;
        var satirlar = app.Kalemler("tedavi_plani", planId);
        PlanHesapla(p, satirlar);
        // Amounts and shares are written back because stored values go stale when other lines
        // change.
        foreach (var s in satirlar) app.Db.Guncelle("plan_kalem", new Kayit { ["tutar"] = s["tutar"], ["kalem_payi"] = s["kalem_payi"] }, s.Id);
        var gecerli = satirlar.Where(s => s.Metin("durum") != "iptal").ToList();
        decimal genel = p.Ondalik("genel_toplam");
        decimal yapilan = gecerli.Where(s => s.Metin("durum") == "yapildi").Sum(s => s.Ondalik("kalem_payi"));
        // Completion is the value share of done lines. With a zero total it falls back to the
        // count, so 3 of 4 done gives 75.
        decimal tamam = genel > 0 ? Yuvarla(yapilan / genel * 100) : gecerli.Count > 0 ? Yuvarla(gecerli.Count(s => s.Metin("durum") == "yapildi") * 100m / gecerli.Count) : 0;
        decimal tahsil = app.Db.DegerOndalik("SELECT COALESCE(SUM(`plan_karsiligi`), 0) FROM `tahsilat` WHERE `tedavi_plani_id` = ?", planId);
        decimal odeme = genel > 0 ? Yuvarla(tahsil / genel * 100) : 0;
        string durum = p.Metin("durum");
        // Only accepted, ongoing or completed plans have their status derived. Drafts, offers and
        // other states are left as they are.
        if (durum is "kabul" or "devam" or "tamamlandi")
            durum = gecerli.Count > 0 && gecerli.All(s => s.Metin("durum") == "yapildi") ? "tamamlandi"
                : gecerli.Any(s => s.Metin("durum") is "yapildi" or "yapiliyor") ? "devam" : "kabul";
        if (durum is "kabul" or "devam" or "tamamlandi") TaksitYenile(app, p, genel, tahsil);
        // odeme_geride is set when completion exceeds the payment percentage by more than half a
        // point.
        app.Db.Guncelle("tedavi_plani", new Kayit
        {
            ["brut_toplam"] = p["brut_toplam"], ["ara_toplam"] = p["ara_toplam"], ["genel_toplam"] = genel, ["genel_toplam_try"] = p["genel_toplam_try"],
            ["toplam_indirim_yuzdesi"] = p["toplam_indirim_yuzdesi"], ["yapilan_tutar"] = yapilan, ["tamamlanma_yuzdesi"] = tamam,
            ["tahsil_edilen"] = tahsil, ["odeme_yuzdesi"] = odeme, ["odeme_geride"] = tamam - odeme > 0.5m ? 1 : 0, ["durum"] = durum,
        }, planId);
    }

    /// <summary>Peşinat ve taksitleri üretir (ödeme yoksa koşullar değişince yeniden), tahsilatı en eski vadeden dağıtır.</summary>
    private static void TaksitYenile(Uygulama app, Kayit p, decimal genel, decimal tahsil)
    {
        long planId = p.Tam("id");
        decimal pesinat = p.Ondalik("pesinat");
        int n = (int)p.Tam("taksit_sayisi");
        var taksitler = app.Db.Satirlar("SELECT * FROM `taksit` WHERE `tedavi_plani_id` = ? ORDER BY `vade`, `sira`", planId);
        // The schedule matches when its count is n plus one for a down payment, and its sum equals
        // the plan total (or only the down payment when n is 0), within 0.01.
        bool uyumlu = taksitler.Count == (pesinat > 0 ? 1 : 0) + n && Math.Abs(taksitler.Sum(t => t.Ondalik("tutar")) - (n > 0 ? genel : pesinat)) < 0.01m;
        // Installments are rebuilt only while none has any payment. After the first payment the
        // schedule stays even if the plan changes.
        if (!uyumlu && taksitler.All(t => t.Ondalik("odenen") == 0) && (pesinat > 0 || n > 0))
        {
            app.Db.Sorgu("DELETE FROM `taksit` WHERE `tedavi_plani_id` = ?", planId);
            string kabul = Gun(p["kabul_tarihi"]) is { Length: > 0 } kt ? kt : Tr.Bugun();
            string ilk = Gun(p["ilk_taksit"]) is { Length: > 0 } it ? it : Tr.TarihEkle(kabul, 1, "month");
            void Ekle(int sira, string vade, decimal tutar) => app.Db.Ekle("taksit", new Kayit
            {
                ["tedavi_plani_id"] = planId, ["hasta_id"] = p["hasta_id"], ["sira"] = sira, ["vade"] = vade, ["tutar"] = tutar,
                ["odenen"] = 0, ["kalan"] = tutar, ["doviz"] = p["doviz"], ["durum"] = "bekliyor",
            });
            // The down payment has sira 0 and falls due on the acceptance day.
            if (pesinat > 0) Ekle(0, kabul, pesinat);
            decimal taksit = n > 0 ? Yuvarla((genel - pesinat) / n) : 0;
            // Equal rounded installments, with the last taking the remainder. Example: total 1000,
            // no down payment, n 3 gives 333.33, 333.33, 333.34.
            for (int i = 1; i <= n; i++) Ekle(i, Tr.TarihEkle(ilk, i - 1, "month"), i == n ? genel - pesinat - taksit * (n - 1) : taksit);
            taksitler = app.Db.Satirlar("SELECT * FROM `taksit` WHERE `tedavi_plani_id` = ? ORDER BY `vade`, `sira`", planId);
        }
        decimal kalanTahsil = tahsil;
        foreach (var t in taksitler)
        {
            // Collections fill installments oldest due date first, each capped at its amount. A
            // negative total clamps to 0; any excess is left unassigned.
            decimal tutar = t.Ondalik("tutar"), odenen = Math.Clamp(kalanTahsil, 0, tutar);
            kalanTahsil -= odenen;
            // Overdue outranks partial. Due dates compare as yyyy-MM-dd text.
            string durum = tutar - odenen <= 0.005m ? "odendi" : string.CompareOrdinal(t.Metin("vade"), Tr.Bugun()) < 0 ? "gecikti" : odenen > 0 ? "kismi" : "bekliyor";
            app.Db.Guncelle("taksit", new Kayit { ["odenen"] = odenen, ["kalan"] = tutar - odenen, ["durum"] = durum }, t.Id);
        }
    }

    public static void PlanSilOnce(Kayit plan, Uygulama app)
    {
        long id = plan.Id;
        // Any started or done line, session link, payment or consent blocks deletion.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `plan_kalem` WHERE `tedavi_plani_id` = ? AND `durum` IN ('yapildi','yapiliyor')", id)
            + app.Db.DegerTam("SELECT COUNT(*) FROM `seans_kalem` WHERE `plan_kalem_id` IN (SELECT `id` FROM `plan_kalem` WHERE `tedavi_plani_id` = ?)", id)
            + app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `tedavi_plani_id` = ?", id)
            + app.Db.DegerTam("SELECT COUNT(*) FROM `onam` WHERE `tedavi_plani_id` = ?", id) > 0)
            throw new Hata("Seansı, tahsilatı ya da onamı olan plan silinemez; iptal edin.");
        app.Db.Sorgu("DELETE FROM `taksit` WHERE `tedavi_plani_id` = ?", id);
        // Appointments are unlinked rather than deleted.
        app.Db.Sorgu("UPDATE `randevu` SET `tedavi_plani_id` = NULL WHERE `tedavi_plani_id` = ?", id);
    }

    // ============================================================ seans

    public static bool SeansKilitli(Uygulama app, Kayit seans)
        => app.Db.DegerTam("SELECT COUNT(*) FROM `seans_kalem` sk JOIN `hakedis` h ON h.`id` = sk.`hakedis_id` WHERE sk.`seans_id` = ? AND h.`durum` IN ('onaylandi','odendi')", seans.Id) > 0;

    public static Kayit SeansOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // A locked session rejects any field change or line list. Saving it unchanged still
        // passes.
        if (eski is not null && SeansKilitli(app, eski) && (kalemler is not null || Degisen(k, eski).Any()))
            throw new Hata("Seans kaydı onaylı hakedişte; klinik alanlar değiştirilemez.");
        if (Cevir.Bos(k["hasta_id"]) || Cevir.Bos(k["hekim_id"])) throw new Hata("Seans için hasta ve hekim seçin.");
        var tarih = Tr.Coz(k["tarih"]) ?? Saat.Simdi;
        k["tarih"] = Zaman(tarih);
        if (kalemler is null) return k;
        foreach (var s in kalemler)
        {
            if (!Cevir.Bos(s["plan_kalem_id"]))
            {
                var pk = app.Db.Satir("SELECT pk.*, p.`hasta_id` AS p_hasta FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` WHERE pk.`id` = ?", s.Tam("plan_kalem_id"));
                if (pk is null || pk.Tam("p_hasta") != k.Tam("hasta_id")) throw new Hata("Plan kalemi bu hastanın planında değil.");
                if (pk.Metin("durum") == "iptal") throw new Hata("İptal edilmiş plan kalemi seansa eklenemez.");
                // A plan line may be completed in one session only. This session is excluded so it
                // can be saved again.
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `seans_kalem` WHERE `plan_kalem_id` = ? AND `tamamlandi` = 1 AND `seans_id` <> ?", pk.Tam("id"), k.Id) > 0)
                    throw new Hata("Plan kalemi başka bir seansta tamamlanmış.");
                foreach (var a in new[] { "islem_id", "dis_no", "yuzeyler" }) if (Cevir.Bos(s[a])) s[a] = pk[a];
            }
            var islem = Satir(app, "islem", s.Tam("islem_id")) ?? throw new Hata("Seans işleminde işlem seçin.");
            if (Cevir.Bos(s["pay_orani"])) s["pay_orani"] = 100;
            s["tamamlandi"] = s.Bool("tamamlandi") ? 1 : 0;
            s["yuzeyler"] = YuzeyMetni(s["yuzeyler"]);
            if (Metin(s["dis_no"]).Length == 0) s["dis_no"] = null;
            foreach (var a in new[] { "implant_cap", "implant_boy" }) s[a] = Metin(s[a]).Length == 0 ? null : Cevir.Ondalik(s[a]);
            if (s.Bool("tamamlandi"))
            {
                s["garanti_bitis"] = islem.Tam("garanti_yil") > 0 ? tarih.Date.AddYears((int)islem.Tam("garanti_yil")).ToString("yyyy-MM-dd", Inv) : null;
                s["kontrol_tarihi"] = islem.Tam("kontrol_ay") > 0 ? tarih.Date.AddMonths((int)islem.Tam("kontrol_ay")).ToString("yyyy-MM-dd", Inv) : null;
            }
            // Without a matching signed consent, an emergency reason is required. onam_istisnasi
            // is then set, and SeansSonra logs it.
            if (!Cevir.Bos(islem["onam_sablon_id"]) && !OnamVar(app, k.Tam("hasta_id"), islem.Tam("onam_sablon_id"), k.Metin("tarih")))
            {
                if (Metin(k["acil_gerekce"]).Length == 0)
                    throw new Hata(islem.Metin("ad") + (Cevir.Bos(s["dis_no"]) ? "" : " (" + s.Metin("dis_no") + ")") + ": imzalı onam yok. Onam alın ya da acil gerekçe yazın.");
                k["onam_istisnasi"] = 1;
            }
        }
        return k;
    }

    /// <summary>Plan kaleminin durumu, ona bağlı seans işlemlerinden (haric seans dışında).</summary>
    private static void PlanKalemDurumYenile(Uygulama app, long planKalemId, long haricSeans)
    {
        // haricSeans is left out so a session being deleted no longer counts. The first completed
        // line by date gives yapilma_tarihi.
        var r = app.Db.Satirlar("SELECT sk.`tamamlandi`, s.`tarih` FROM `seans_kalem` sk JOIN `seans` s ON s.`id` = sk.`seans_id` " +
            "WHERE sk.`plan_kalem_id` = ? AND sk.`seans_id` <> ? ORDER BY s.`tarih`", planKalemId, haricSeans);
        var bitti = r.FirstOrDefault(x => x.Bool("tamamlandi"));
        app.Db.Guncelle("plan_kalem", new Kayit
        {
            ["durum"] = bitti is not null ? "yapildi" : r.Count > 0 ? "yapiliyor" : "planlandi",
            ["yapilma_tarihi"] = bitti is null ? null : Gun(bitti["tarih"]),
        }, planKalemId);
    }

    public static void SeansSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        long hastaId = k.Tam("hasta_id");
        var satirlar = app.Kalemler("seans", k.Id);
        var planlar = new HashSet<long>();
        // Session lines without a plan line get an unbilled line on the newest accepted
        // non-package plan. If none exists, a TRY plan is created for them.
        foreach (var s in satirlar.Where(s => Cevir.Bos(s["plan_kalem_id"])))
        {
            var plan = app.Db.Satir("SELECT * FROM `tedavi_plani` WHERE `hasta_id` = ? AND `durum` IN ('kabul','devam') AND COALESCE(`paket_mi`, 0) = 0 ORDER BY `id` DESC LIMIT 1", hastaId);
            if (plan is null)
            {
                long yeni = app.Kaydet("tedavi_plani", new Kayit { ["hasta_id"] = hastaId, ["hekim_id"] = k["hekim_id"], ["tarih"] = Gun(k["tarih"]),
                    ["doviz"] = "TRY", ["plan_adi"] = "Plansız işlemler", ["durum"] = "kabul" }, secenek: KaydetSecenek.SessizSecenek);
                plan = Satir(app, "tedavi_plani", yeni)!;
            }
            var islem = Satir(app, "islem", s.Tam("islem_id"))!;
            long pkId = app.Db.Ekle("plan_kalem", new Kayit
            {
                ["tedavi_plani_id"] = plan.Tam("id"), ["islem_id"] = s["islem_id"], ["dis_no"] = s["dis_no"], ["yuzeyler"] = s["yuzeyler"], ["adet"] = 1,
                ["birim_fiyat"] = IslemFiyat(islem, Metin(plan["doviz"]), plan.Ondalik("kur")), ["indirim"] = 0, ["ucretlendirilmemis"] = 1,
                ["ziyaret_no"] = app.Db.DegerTam("SELECT COALESCE(MAX(`ziyaret_no`), 0) + 1 FROM `plan_kalem` WHERE `tedavi_plani_id` = ?", plan.Tam("id")),
                ["sira"] = app.Db.DegerTam("SELECT COUNT(*) + 1 FROM `plan_kalem` WHERE `tedavi_plani_id` = ?", plan.Tam("id")), ["durum"] = "planlandi",
            });
            app.Db.Guncelle("seans_kalem", new Kayit { ["plan_kalem_id"] = pkId }, s.Id);
            s["plan_kalem_id"] = pkId;
        }
        // Lines of this session and every started or done line of the patient are refreshed, so
        // lines removed from the session fall back.
        foreach (var pk in satirlar.Select(s => s.Tam("plan_kalem_id")).Concat(app.Db.KolonTam("SELECT pk.`id` FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` " +
            "WHERE p.`hasta_id` = ? AND pk.`durum` IN ('yapildi','yapiliyor')", hastaId)).Distinct())
        {
            PlanKalemDurumYenile(app, pk, 0);
            // The plan id is read before the delete below so that plan's totals are still
            // refreshed.
            planlar.Add(app.Db.DegerTam("SELECT `tedavi_plani_id` FROM `plan_kalem` WHERE `id` = ?", pk));
            // An unbilled line no session refers to any more is deleted.
            app.Db.Sorgu("DELETE FROM `plan_kalem` WHERE `id` = ? AND `ucretlendirilmemis` = 1 AND `id` NOT IN (SELECT `plan_kalem_id` FROM `seans_kalem` WHERE `plan_kalem_id` IS NOT NULL)", pk);
        }
        foreach (var p in planlar) PlanYenile(app, p);
        var hasta = Satir(app, "hasta", hastaId);
        if (hasta is not null)
        {
            var sema = Sema(hasta);
            var disler = DisSecenekleri(false).Select(x => x.Key).ToHashSet();
            // Only completed lines on a real tooth key (not a region) update the chart, and only
            // with a result other than "yok".
            foreach (var s in satirlar.Where(s => s.Bool("tamamlandi") && disler.Contains(s.Metin("dis_no"))))
                if (Satir(app, "islem", s.Tam("islem_id"))?.Metin("sonuc_durumu") is { Length: > 0 } sonuc && sonuc != "yok") sema[s.Metin("dis_no")] = sonuc;
            // The earliest future control date from completed lines wins. If there is none, the
            // stored one is kept.
            var kontrol = app.Db.DegerMetin("SELECT MIN(sk.`kontrol_tarihi`) FROM `seans_kalem` sk JOIN `seans` s ON s.`id` = sk.`seans_id` " +
                "WHERE s.`hasta_id` = ? AND sk.`tamamlandi` = 1 AND sk.`kontrol_tarihi` >= ?", hastaId, Tr.Bugun());
            app.Db.Guncelle("hasta", new Kayit { ["dis_semasi"] = SemaJson(sema), ["sonraki_kontrol"] = kontrol ?? hasta["sonraki_kontrol"] }, hastaId);
        }
        if (!Cevir.Bos(k["randevu_id"])) app.Db.Guncelle("randevu", new Kayit { ["durum"] = "tamamlandi" }, k.Tam("randevu_id"));
        // Logged only when the exception is newly set.
        if (k.Bool("onam_istisnasi") && !(eski?.Bool("onam_istisnasi") ?? false))
            app.KayitEkle("onam_istisnasi", "seans", k.Id, "Onamsız tamamlama: " + k.Metin("acil_gerekce"));
    }

    public static void SeansSilOnce(Kayit seans, Uygulama app)
    {
        if (SeansKilitli(app, seans)) throw new Hata("Onaylı hakedişteki seans silinemez.");
        // Any link to a payout, even a draft, blocks deletion.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `seans_kalem` WHERE `seans_id` = ? AND `hakedis_id` IS NOT NULL", seans.Id) > 0)
            throw new Hata("Hakedişe giren seans silinemez; önce taslak hakedişi silin.");
        var planlar = new HashSet<long>();
        foreach (var s in app.Kalemler("seans", seans.Id).Where(s => !Cevir.Bos(s["plan_kalem_id"])))
        {
            var pk = Satir(app, "plan_kalem", s.Tam("plan_kalem_id"));
            if (pk is null) continue;
            planlar.Add(pk.Tam("tedavi_plani_id"));
            // An unbilled line used only by this session is unlinked, then deleted. Otherwise its
            // status is recomputed without this session.
            if (pk.Bool("ucretlendirilmemis") && app.Db.DegerTam("SELECT COUNT(*) FROM `seans_kalem` WHERE `plan_kalem_id` = ? AND `seans_id` <> ?", pk.Tam("id"), seans.Id) == 0)
            {
                app.Db.Guncelle("seans_kalem", new Kayit { ["plan_kalem_id"] = null }, s.Id);
                app.Db.Sorgu("DELETE FROM `plan_kalem` WHERE `id` = ?", pk.Tam("id"));
            }
            else PlanKalemDurumYenile(app, pk.Tam("id"), seans.Id);
        }
        foreach (var p in planlar) PlanYenile(app, p);
    }

    // ============================================================ onam

    public static bool ImzaGecerli(object? veri)
        => veri is string s && s.StartsWith("data:image/png;base64,", StringComparison.Ordinal) && s.Length > "data:image/png;base64,".Length;

    /// <summary>
    /// Consent matches by template kod, so any version or language of that template counts, if
    /// signed at or before the given time (text comparison).
    /// </summary>
    public static bool OnamVar(Uygulama app, long hastaId, long sablonId, string zaman)
        => app.Db.DegerTam("SELECT COUNT(*) FROM `onam` WHERE `hasta_id` = ? AND `durum` = 'imzalandi' AND `imza_zamani` <= ? " +
            "AND `sablon_id` IN (SELECT `id` FROM `onam_sablon` WHERE `kod` = (SELECT `kod` FROM `onam_sablon` WHERE `id` = ?))", hastaId, zaman, sablonId) > 0;

    public static string OnamKapsam(Uygulama app, Kayit? plan, Kayit sablon)
    {
        if (plan is null) return "";
        bool en = sablon.Metin("dil") == "en";
        return string.Join(", ", app.Db.Satirlar("SELECT pk.`dis_no`, i.`ad`, i.`ad_en` FROM `plan_kalem` pk JOIN `islem` i ON i.`id` = pk.`islem_id` " +
                "JOIN `onam_sablon` s ON s.`id` = i.`onam_sablon_id` WHERE pk.`tedavi_plani_id` = ? AND pk.`durum` <> 'iptal' AND s.`kod` = ? ORDER BY pk.`sira`, pk.`id`",
                plan.Tam("id"), sablon.Metin("kod"))
            .Select(r => (Rakam(r["dis_no"]) ? r.Metin("dis_no") + " " : "") + (en && !Cevir.Bos(r["ad_en"]) ? r.Metin("ad_en") : r.Metin("ad"))));
    }

    public static string OnamMetni(Uygulama app, Kayit sablon, Kayit hasta, Kayit? hekim, string kapsam)
    {
        var disler = kapsam.Split(", ").Select(x => x.Split(' ')[0]).Where(Rakam).Distinct().ToList();
        return sablon.Metin("icerik")
            .Replace("{hasta}", (hasta.Metin("ad") + " " + hasta.Metin("soyad")).Trim())
            .Replace("{hekim}", hekim is null ? "—" : (app.Goster("hekim", "unvan", hekim["unvan"]) + " " + hekim.Metin("ad_soyad")).Trim())
            .Replace("{islemler}", kapsam.Length == 0 ? "—" : kapsam)
            .Replace("{disler}", disler.Count == 0 ? "—" : string.Join(", ", disler))
            .Replace("{klinik}", app.Ayar("firma_adi") ?? "")
            .Replace("{tarih}", Saat.Bugun.ToString("dd.MM.yyyy", Inv));
    }

    private static readonly string[] OzetAlanlari = { "hasta_id", "sablon_id", "sablon_surum", "dil", "metin_anlik", "imzalayan_ad", "veli_ad_soyad",
        "tercuman_ad_soyad", "hekim_id", "imza_zamani", "imza_hasta", "imza_veli", "imza_tercuman", "imza_hekim" };

    /// <summary>İmza anında sabitlenen alanların SHA-256 özeti (küçük harf hex).</summary>
    private static string Ozet(Kayit o)
    {
        // Ids and the template version hash as integers and imza_zamani in one fixed format, so
        // reloaded values reproduce the same text. Changing this list, its order or any format
        // makes every stored sha256 stop matching.
        string Deger(string a) => a.EndsWith("_id") || a == "sablon_surum" ? o.Tam(a).ToString(Inv)
            : a == "imza_zamani" ? (Tr.Coz(o[a]) is DateTime t ? Zaman(t) : "") : o.Metin(a);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", OzetAlanlari.Select(a => a + "=" + Deger(a))))));
    }

    public static bool OnamDogru(Kayit onam) => !Cevir.Bos(onam["sha256"]) && string.Equals(onam.Metin("sha256"), Ozet(onam), StringComparison.OrdinalIgnoreCase);

    public static Kayit OnamOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A signed or revoked consent may be saved unchanged. The only allowed edit moves a signed
        // one to geri_alindi, touching only durum and the reason.
        if (eski is not null && eski.Metin("durum") is "imzalandi" or "geri_alindi")
        {
            var degisen = Degisen(k, eski).ToList();
            if (degisen.Count == 0) return k;
            if (eski.Metin("durum") == "geri_alindi" || degisen.Any(a => a is not ("durum" or "geri_alma_nedeni")) || k.Metin("durum") != "geri_alindi")
                throw new Hata("İmzalı onam değiştirilemez; gerekirse gerekçesiyle geri alın.");
            if (Metin(k["geri_alma_nedeni"]).Length == 0) throw new Hata("Onamı geri almak için gerekçe yazın.");
            k["geri_alma_zamani"] = Tr.Simdi();
            return k;
        }
        if (Cevir.Bos(k["hasta_id"]) || Cevir.Bos(k["sablon_id"])) throw new Hata("Onam için hasta ve şablon seçin.");
        if (Cevir.Bos(k["durum"])) k["durum"] = "bekliyor";
        if (k.Metin("durum") == "geri_alindi") throw new Hata("İmzalanmamış onam geri alınamaz.");
        var sablon = Satir(app, "onam_sablon", k.Tam("sablon_id")) ?? throw new Hata("Onam şablonu bulunamadı.");
        var hasta = Satir(app, "hasta", k.Tam("hasta_id")) ?? throw new Hata("Hasta bulunamadı.");
        var plan = Satir(app, "tedavi_plani", k.Tam("tedavi_plani_id"));
        if (plan is not null && plan.Tam("hasta_id") != hasta.Tam("id")) throw new Hata("Tedavi planı bu hastanın değil.");
        k["dil"] = sablon["dil"];
        k["sablon_surum"] = sablon.Tam("surum") > 0 ? sablon.Tam("surum") : 1;
        if (k.Metin("durum") != "imzalandi") return k;
        if (Metin(k["imzalayan_ad"]).Length == 0) k["imzalayan_ad"] = (hasta.Metin("ad") + " " + hasta.Metin("soyad")).Trim();
        // The signing time is normalised before hashing so Ozet on the stored row later yields the
        // same digest.
        k["imza_zamani"] = Zaman(Tr.Coz(k["imza_zamani"]) ?? Saat.Simdi);
        k["metin_anlik"] = OnamMetni(app, sablon, hasta, Satir(app, "hekim", k.Tam("hekim_id")), OnamKapsam(app, plan, sablon));
        // Once one consent is signed, the patient's other pending consents with the same template
        // kod are deleted.
        foreach (var bekleyen in app.Db.KolonTam("SELECT o.`id` FROM `onam` o JOIN `onam_sablon` s ON s.`id` = o.`sablon_id` " +
            "WHERE o.`hasta_id` = ? AND o.`durum` = 'bekliyor' AND s.`kod` = ? AND o.`id` <> ?", hasta.Tam("id"), sablon.Metin("kod"), eski?.Id ?? 0)) app.Sil("onam", bekleyen);
        // The digest is computed last, after every hashed field has been set.
        k["sha256"] = Ozet(k);
        return k;
    }

    // ============================================================ tahsilat

    public static Kayit TahsilatOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Once a payment is in a payout, only its document fields and description may change.
        if (eski is not null && !Cevir.Bos(eski["hakedis_id"]) && Degisen(k, eski).Any(a => a is not ("belge_durumu" or "belge_no" or "aciklama")))
            throw new Hata("Hakedişe giren tahsilat değiştirilemez; iade kaydı girin.");
        if (Cevir.Bos(k["hasta_id"])) throw new Hata("Tahsilat için hasta seçin.");
        if (k.Ondalik("tutar") <= 0) throw new Hata("Tutar sıfırdan büyük olmalı; iade için türü \"İade\" seçin.");
        if (Cevir.Bos(k["tarih"])) k["tarih"] = Tr.Bugun();
        if (Cevir.Bos(k["belge_durumu"])) k["belge_durumu"] = "kesilmedi";
        var plan = Satir(app, "tedavi_plani", k.Tam("tedavi_plani_id"));
        if (plan is not null && plan.Tam("hasta_id") != k.Tam("hasta_id")) throw new Hata("Seçilen plan bu hastanın değil.");
        if (Cevir.Bos(k["doviz"])) k["doviz"] = plan?.MetinVeyaNull("doviz") ?? "TRY";
        string doviz = k.Metin("doviz");
        if (doviz == "TRY") k["kur"] = 1m;
        else if (Cevir.Bos(k["kur"])) k["kur"] = Kur(app, doviz);
        int isaret = k.Metin("tur") == "iade" ? -1 : 1;
        // Refunds are entered as positive and signed here. Example: 100 at rate 35 gives 3500, or
        // -3500 for a refund.
        k["tutar_try"] = isaret * Yuvarla(k.Ondalik("tutar") * k.Ondalik("kur"));
        // plan_karsiligi is recomputed only when an amount-related field changes, so other edits
        // keep the earlier conversion.
        if (eski is null || Degisen(k, eski).Any(a => a is "tutar" or "doviz" or "kur" or "tur" or "tedavi_plani_id"))
        {
            string planDoviz = plan?.Metin("doviz") is { Length: > 0 } pd ? pd : "TRY";
            // Same currency gives the signed amount, and a TRY plan gives tutar_try. Otherwise
            // tutar_try is divided by the plan rate under the "plan" policy, else by the current
            // settings rate.
            k["plan_karsiligi"] = plan is null ? null
                : doviz == planDoviz ? isaret * k.Ondalik("tutar")
                : planDoviz == "TRY" ? k.Ondalik("tutar_try")
                : Yuvarla(k.Ondalik("tutar_try") / (app.Ayar("sektor_kur_politikasi") == "plan" && plan.Ondalik("kur") > 0 ? plan.Ondalik("kur") : Kur(app, planDoviz)));
        }
        return k;
    }

    public static void TahsilatSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        if (!Cevir.Bos(k["tedavi_plani_id"])) PlanYenile(app, k.Tam("tedavi_plani_id"));
        // When the payment moves to another plan, the old plan is refreshed as well.
        if (eski is not null && !Cevir.Bos(eski["tedavi_plani_id"]) && eski.Tam("tedavi_plani_id") != k.Tam("tedavi_plani_id")) PlanYenile(app, eski.Tam("tedavi_plani_id"));
    }

    // ============================================================ hakediş

    public static decimal SatirNet(Kayit satir) => satir.Ondalik("brut") - satir.Ondalik("lab") - satir.Ondalik("malzeme") - satir.Ondalik("pos");

    /// <summary>
    /// ucretli pays the fixed amount. ucretli_arti_prim adds a share of net above the threshold.
    /// Anything else pays the line total, and the advance is deducted in every case. Example: 20000
    /// fixed, net 50000, threshold 30000, rate 20 gives 24000.
    /// </summary>
    public static decimal HakedisOdenecek(Kayit h) => Yuvarla(h.Metin("calisma_sekli") switch
    {
        "ucretli" => h.Ondalik("sabit_ucret"),
        "ucretli_arti_prim" => h.Ondalik("sabit_ucret") + Math.Max(0, h.Ondalik("net_toplam") - h.Ondalik("prim_esigi")) * h.Ondalik("prim_orani") / 100,
        _ => h.Ondalik("hakedis_toplam"),
    } - h.Ondalik("avans_mahsup"));

    /// <summary>Hekimin dönem hakediş satırları: işlem bazında tamamlanan seans işlemleri ya da tahsilat bazında plan tahsilatları;
    /// hakedişe girmiş kaynaklar alınmaz.</summary>
    public static List<Kayit> HakedisHesapla(Uygulama app, Kayit? hekim, string bas, string bit)
    {
        var sonuc = new List<Kayit>();
        if (hekim is null) return sonuc;
        long hid = hekim.Tam("id");
        bool labD = hekim.Bool("lab_dusulsun"), malzD = hekim.Bool("malzeme_dusulsun");
        // Payment basis: unassigned payments on plans of this doctor. Plan lab and material costs
        // are scaled by the payment's share of the plan total. Example: 2000 of 10000 with lab
        // 1500 deducts 300. Refunds give negative rows.
        if (hekim.Metin("hakedis_bazi") == "tahsilat")
        {
            foreach (var t in app.Db.Satirlar("SELECT t.*, p.`genel_toplam_try`, p.`plan_no` FROM `tahsilat` t JOIN `tedavi_plani` p ON p.`id` = t.`tedavi_plani_id` " +
                "WHERE p.`hekim_id` = ? AND t.`tarih` >= ? AND t.`tarih` <= ? AND t.`hakedis_id` IS NULL ORDER BY t.`tarih`, t.`id`", hid, bas, bit))
            {
                var maliyet = app.Db.Satir("SELECT COALESCE(SUM(COALESCE(i.`lab_maliyeti`, 0) * pk.`adet`), 0) AS lab, COALESCE(SUM(COALESCE(i.`malzeme_maliyeti`, 0) * pk.`adet`), 0) AS malzeme " +
                    "FROM `plan_kalem` pk JOIN `islem` i ON i.`id` = pk.`islem_id` WHERE pk.`tedavi_plani_id` = ? AND pk.`durum` <> 'iptal'", t.Tam("tedavi_plani_id"))!;
                decimal brut = t.Ondalik("tutar_try"), oran = t.Ondalik("genel_toplam_try") > 0 ? brut / t.Ondalik("genel_toplam_try") : 0;
                sonuc.Add(new Kayit
                {
                    ["tarih"] = t["tarih"], ["hasta_id"] = t["hasta_id"], ["tahsilat_id"] = t.Tam("id"),
                    ["aciklama"] = "Tahsilat " + t.Metin("makbuz_no") + " · " + t.Metin("plan_no") + (t.Metin("tur") == "iade" ? " (iade)" : ""),
                    ["brut"] = brut, ["lab"] = labD ? Yuvarla(maliyet.Ondalik("lab") * oran) : 0m, ["malzeme"] = malzD ? Yuvarla(maliyet.Ondalik("malzeme") * oran) : 0m,
                    ["pos"] = 0m, ["oran"] = hekim.Ondalik("hakedis_orani"),
                });
            }
            return sonuc;
        }
        // Session dates carry a time, so the range is widened to whole days. A line's own doctor
        // overrides the session's, and hakedis_disi items are left out.
        foreach (var s in app.Db.Satirlar("SELECT sk.*, s.`tarih` AS s_tarih, s.`hasta_id` AS s_hasta, pk.`kalem_payi`, pk.`adet`, p.`kur` AS p_kur, p.`doviz` AS p_doviz, " +
            "p.`plan_no`, i.`ad` AS i_ad, i.`hakedis_grubu`, i.`lab_maliyeti`, i.`malzeme_maliyeti`, i.`fiyat_try` FROM `seans_kalem` sk JOIN `seans` s ON s.`id` = sk.`seans_id` " +
            "JOIN `islem` i ON i.`id` = sk.`islem_id` LEFT JOIN `plan_kalem` pk ON pk.`id` = sk.`plan_kalem_id` LEFT JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` " +
            "WHERE sk.`tamamlandi` = 1 AND s.`tarih` >= ? AND s.`tarih` <= ? AND COALESCE(sk.`hekim_id`, s.`hekim_id`) = ? AND sk.`hakedis_id` IS NULL " +
            "AND COALESCE(i.`hakedis_grubu`, '') <> 'hakedis_disi' ORDER BY s.`tarih`, sk.`id`", bas + " 00:00:00", bit + " 23:59:59", hid))
        {
            decimal pay = (Cevir.Bos(s["pay_orani"]) ? 100 : s.Ondalik("pay_orani")) / 100, adet = Cevir.Bos(s["adet"]) ? 1 : s.Ondalik("adet");
            decimal kur = Metin(s["p_doviz"]) is "" or "TRY" ? 1 : s.Ondalik("p_kur");
            // Plan lines are valued at their net share converted at the plan rate. Lines without a
            // plan line use the procedure's TRY list price.
            decimal baz = Cevir.Bos(s["plan_kalem_id"]) ? s.Ondalik("fiyat_try") : s.Ondalik("kalem_payi") * kur;
            string grup = s.Metin("hakedis_grubu");
            // A group rate applies only when it is positive; otherwise the general rate is used.
            decimal oran = grup == "protez" && hekim.Ondalik("oran_protez") > 0 ? hekim.Ondalik("oran_protez")
                : grup == "cerrahi" && hekim.Ondalik("oran_cerrahi") > 0 ? hekim.Ondalik("oran_cerrahi") : hekim.Ondalik("hakedis_orani");
            sonuc.Add(new Kayit
            {
                ["tarih"] = Gun(s["s_tarih"]), ["hasta_id"] = s["s_hasta"], ["seans_kalem_id"] = s.Tam("id"),
                ["aciklama"] = s.Metin("i_ad") + (Cevir.Bos(s["dis_no"]) ? "" : " · " + s.Metin("dis_no")) + (Cevir.Bos(s["plan_no"]) ? "" : " · " + s.Metin("plan_no")),
                ["brut"] = Yuvarla(baz * pay), ["lab"] = labD ? Yuvarla(s.Ondalik("lab_maliyeti") * adet * pay) : 0m,
                ["malzeme"] = malzD ? Yuvarla(s.Ondalik("malzeme_maliyeti") * adet * pay) : 0m, ["pos"] = 0m, ["oran"] = oran,
            });
        }
        return sonuc;
    }

    public static Kayit HakedisOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var hekim = Satir(app, "hekim", k.Tam("hekim_id")) ?? throw new Hata("Hakediş için hekim seçin.");
        if (Gun(k["donem_bas"]).Length == 0 || Gun(k["donem_bit"]).Length == 0 || string.CompareOrdinal(Gun(k["donem_bas"]), Gun(k["donem_bit"])) > 0)
            throw new Hata("Dönem başı ve sonunu doğru girin.");
        if (Cevir.Bos(k["durum"])) k["durum"] = "taslak";
        if (Cevir.Bos(k["calisma_sekli"])) k["calisma_sekli"] = hekim["calisma_sekli"];
        if (Cevir.Bos(k["baz"])) k["baz"] = hekim["hakedis_bazi"];
        if (Cevir.Bos(k["sabit_ucret"])) k["sabit_ucret"] = hekim["sabit_ucret"];
        string yeni = k.Metin("durum"), onceki = eski?.Metin("durum") ?? "";
        // When a user is attached and is not an admin, they may only move their own payout from
        // hekim_onayinda to onaylandi or back to taslak. Only durum and not may change.
        if (app.Kimlik.Kullanici is not null && !Yonetici(app) && (eski is null || eski.Tam("hekim_id") != KullaniciHekimId(app) || kalemler is not null
            || Degisen(k, eski).Any(a => a is not ("durum" or "not")) || (onceki, yeni) is not (("hekim_onayinda", "onaylandi") or ("hekim_onayinda", "taslak"))))
            throw new Hata(eski is null ? "Hakediş taslağını yalnızca yönetici oluşturur." : "Bu işlem için yetkiniz yok ya da hakediş uygun durumda değil.");
        // After approval the only move is onaylandi to odendi, with no other change.
        if (onceki is "onaylandi" or "odendi")
        {
            if (kalemler is not null || Degisen(k, eski!).Any(a => a != "durum") || yeni != onceki && !(onceki == "onaylandi" && yeni == "odendi"))
                throw new Hata("Onaylanmış hakediş değiştirilemez.");
        }
        else if (eski is not null && yeni != onceki && (onceki, yeni) is not (("taslak", "hekim_onayinda") or ("hekim_onayinda", "onaylandi") or ("hekim_onayinda", "taslak")))
            throw new Hata("Geçersiz hakediş durumu geçişi.");
        if (yeni == "onaylandi" && onceki != "onaylandi") k["onay_zamani"] = Tr.Simdi();
        var satirlar = kalemler ?? (eski is null ? new List<Kayit>() : app.Kalemler("hakedis", eski.Id));
        foreach (var s in kalemler ?? [])
        {
            foreach (var (alan, tablo) in new[] { ("seans_kalem_id", "seans_kalem"), ("tahsilat_id", "tahsilat") })
                if (!Cevir.Bos(s[alan]) && app.Db.DegerTam($"SELECT COALESCE(`hakedis_id`, 0) FROM `{tablo}` WHERE `id` = ?", s.Tam(alan)) is var h && h != 0 && h != k.Id)
                    throw new Hata("Kaynak kayıt başka bir hakedişte: " + s.Metin("aciklama"));
            s["net"] = SatirNet(s);
            s["hakedis"] = Yuvarla(SatirNet(s) * s.Ondalik("oran") / 100);
        }
        foreach (var (toplam, alan) in new[] { ("brut_toplam", "brut"), ("lab_toplam", "lab"), ("malzeme_toplam", "malzeme"), ("pos_toplam", "pos"), ("net_toplam", "net"), ("hakedis_toplam", "hakedis") })
            k[toplam] = satirlar.Sum(s => s.Ondalik(alan));
        k["odenecek"] = HakedisOdenecek(new Kayit
        {
            ["calisma_sekli"] = k["calisma_sekli"], ["sabit_ucret"] = k["sabit_ucret"], ["net_toplam"] = k["net_toplam"], ["prim_esigi"] = hekim["prim_esigi"],
            ["prim_orani"] = hekim["hakedis_orani"], ["hakedis_toplam"] = k["hakedis_toplam"], ["avans_mahsup"] = k["avans_mahsup"],
        });
        return k;
    }

    /// <summary>Satırların kaynaklarını (seans işlemi, tahsilat) bu hakedişe bağlar; satırdan çıkanları çözer.</summary>
    public static void HakedisSonra(Kayit k, Uygulama app)
    {
        var satirlar = app.Kalemler("hakedis", k.Id);
        foreach (var (alan, tablo) in new[] { ("seans_kalem_id", "seans_kalem"), ("tahsilat_id", "tahsilat") })
        {
            // All links are cleared first, then reset from the current lines, so removed lines
            // release their sources.
            app.Db.Sorgu($"UPDATE `{tablo}` SET `hakedis_id` = NULL WHERE `hakedis_id` = ?", k.Id);
            foreach (var s in satirlar.Where(s => !Cevir.Bos(s[alan]))) app.Db.Sorgu($"UPDATE `{tablo}` SET `hakedis_id` = ? WHERE `id` = ?", k.Id, s.Tam(alan));
        }
    }

    public static void HakedisSilOnce(Kayit h, Uygulama app)
    {
        if (h.Metin("durum") is "onaylandi" or "odendi") throw new Hata("Onaylanmış hakediş silinemez.");
        app.Db.Sorgu("UPDATE `seans_kalem` SET `hakedis_id` = NULL WHERE `hakedis_id` = ?", h.Id);
        app.Db.Sorgu("UPDATE `tahsilat` SET `hakedis_id` = NULL WHERE `hakedis_id` = ?", h.Id);
    }

    // ============================================================ talep ve yolculuk

    private static bool Kapali(string asama) => asama is "kabul" or "kapora" or "geldi" or "kayip";

    public static Kayit TalepOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (Cevir.Bos(k["tarih"])) k["tarih"] = Tr.Bugun();
        // Defaults to the first option defined for asama.
        if (Cevir.Bos(k["asama"])) k["asama"] = app.Varlik("talep").Alan("asama").Secenekler?.Keys.FirstOrDefault();
        if (Cevir.Bos(k["doviz"])) k["doviz"] = "EUR";
        // Closed stages clear the follow-up date; open ones default it to two days after the lead
        // date.
        if (Kapali(k.Metin("asama"))) k["sonraki_takip"] = null;
        else if (Cevir.Bos(k["sonraki_takip"])) k["sonraki_takip"] = Tr.TarihEkle(k.Metin("tarih"), 2);
        var varis = Tr.Coz(k["varis_zamani"]);
        var donus = Tr.Coz(k["donus_zamani"]);
        // A missing return compares false here, so it passes.
        if (varis is not null && donus < varis) throw new Hata("Dönüş zamanı varıştan önce olamaz.");
        if (!Cevir.Bos(k["otel_id"]))
        {
            if (Cevir.Bos(k["otel_giris"]) && varis is not null) k["otel_giris"] = Gun(varis);
            if (Cevir.Bos(k["otel_cikis"]) && donus is not null) k["otel_cikis"] = Gun(donus);
        }
        if (!Cevir.Bos(k["otel_giris"]) && !Cevir.Bos(k["otel_cikis"]) && string.CompareOrdinal(Gun(k["otel_cikis"]), Gun(k["otel_giris"])) < 0)
            throw new Hata("Otel çıkışı girişten önce olamaz.");
        return k;
    }

    /// <summary>Talep kabul (ya da sonrası) aşamasına geçince hasta kartını oluşturup bağlar.</summary>
    public static void TalepSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        static bool Acik(Kayit? t) => t?.Metin("asama") is "kabul" or "kapora" or "geldi";
        // Runs only on the move into kabul, kapora or geldi, and only when no patient is linked
        // yet.
        if (!Acik(k) || Acik(eski) || !Cevir.Bos(k["hasta_id"])) return;
        // The last word becomes the surname and the rest the first name. A single word is kept
        // whole as ad, with soyad null.
        var ad = Metin(k["ad_soyad"]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string ulke = k.Metin("ulke").ToUpperInvariant();
        long hid = app.Kaydet("hasta", new Kayit
        {
            ["ad"] = ad.Length > 1 ? string.Join(" ", ad[..^1]) : k.Metin("ad_soyad"), ["soyad"] = ad.Length > 1 ? ad[^1] : null,
            ["telefon"] = k["telefon"], ["uyruk"] = ulke.Length == 0 ? null : ulke, ["dil"] = k["dil"], ["hasta_turu"] = ulke is "" or "TR" ? "yerel" : "turist",
            ["araci_firma_id"] = k["araci_firma_id"], ["sorumlu_hekim_id"] = k["hekim_id"], ["durum"] = "aktif",
        }, secenek: new KaydetSecenek { Denetim = false });
        app.Db.Guncelle("talep", new Kayit { ["hasta_id"] = hid }, k.Id);
        // Plans made for the lead without a patient are attached to the new patient.
        app.Db.Sorgu("UPDATE `tedavi_plani` SET `hasta_id` = ? WHERE `talep_id` = ? AND `hasta_id` IS NULL", hid, k.Id);
        k["hasta_id"] = hid;
    }

    public static (List<YolculukOlayi> Olaylar, List<string> Uyarilar) Yolculuk(Uygulama app, Kayit talep)
    {
        var olaylar = new List<YolculukOlayi>();
        var uyarilar = new List<string>();
        var varis = Tr.Coz(talep["varis_zamani"]);
        var donus = Tr.Coz(talep["donus_zamani"]);
        string Firma(string alan) => Cevir.Bos(talep[alan]) ? "" : " · " + app.GorunumAdi("cari_firma", talep.Tam(alan));
        var giris = Tr.Coz(talep["otel_giris"]);
        var cikis = Tr.Coz(talep["otel_cikis"]);
        bool otel = !Cevir.Bos(talep["otel_id"]);
        if (varis is DateTime v)
        {
            olaylar.Add(new(v, "ucus", ("Varış uçuşu " + talep.Metin("varis_ucus_no")).Trim() + (Cevir.Bos(talep["varis_havalimani"]) ? "" : " · " + talep.Metin("varis_havalimani"))));
            olaylar.Add(new(v.AddMinutes(30), "transfer", "Havalimanı → otel transferi (iniş + 30 dk)" + Firma("transfer_firma_id")));
            if (!Cevir.Bos(talep["hasta_id"]))
                foreach (var r in app.Db.Satirlar("SELECT * FROM `randevu` WHERE `hasta_id` = ? AND `durum` NOT IN ('iptal','gelmedi') AND `baslangic` >= ? AND `baslangic` <= ? ORDER BY `baslangic`",
                    talep.Tam("hasta_id"), Zaman(v.Date), Zaman(donus ?? v.AddDays(30))))
                {
                    var z = Tr.Coz(r["baslangic"])!.Value;
                    olaylar.Add(new(z, "seans", "Seans · " + app.Goster("randevu", "tur", r["tur"]) + " · " + app.GorunumAdi("hekim", r.Tam("hekim_id"))));
                    // Warns when a session starts less than 90 minutes after landing.
                    if (z < v.AddMinutes(90)) uyarilar.Add("İlk seans varıştan önce/çok yakın: " + z.ToString("dd.MM HH:mm", Inv));
                    // Warns when a session starts within the 3 hours before departure, when the
                    // airport transfer leaves.
                    if (donus is DateTime d0 && z > d0.AddHours(-3)) uyarilar.Add("Seans dönüş transferinden sonra: " + z.ToString("dd.MM HH:mm", Inv));
                    if (donus is DateTime d1 && r.Metin("tur") == "cerrahi" && z.Date >= d1.Date)
                        uyarilar.Add("Cerrahi (" + z.ToString("dd.MM", Inv) + ") sonrası dönüş en erken ertesi gün olmalı");
                }
        }
        // Check-in is 14:00 on the day, or one hour after landing if that is later on the same
        // day.
        if (otel && giris is DateTime g)
            olaylar.Add(new(varis is DateTime v2 && v2.Date == g.Date && v2.AddHours(1) > g.AddHours(14) ? v2.AddHours(1) : g.AddHours(14), "otel", "Otel girişi" + Firma("otel_id")));
        // Check-out is at 12:00 on the day.
        if (otel && cikis is DateTime c) olaylar.Add(new(c.AddHours(12), "otel", "Otel çıkışı"));
        if (donus is DateTime d)
        {
            olaylar.Add(new(d.AddHours(-3), "transfer", "Otel → havalimanı transferi (kalkış − 3 saat)" + Firma("transfer_firma_id")));
            olaylar.Add(new(d, "ucus", ("Dönüş uçuşu " + talep.Metin("donus_ucus_no")).Trim()));
        }
        if (otel)
        {
            if (giris is null || cikis is null) uyarilar.Add("Otel giriş / çıkış tarihleri eksik");
            else
            {
                if (varis is DateTime v3 && giris.Value.Date > v3.Date) uyarilar.Add("Otel girişi varış gününden sonra");
                if (donus is DateTime d2 && cikis.Value.Date < d2.Date) uyarilar.Add("Otel çıkışı dönüş gününden önce");
            }
        }
        // Events are added by type, so they are sorted by time only at the end.
        return (olaylar.OrderBy(o => o.Zaman).ToList(), uyarilar);
    }
}
