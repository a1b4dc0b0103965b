/*
 * Narrower rule checks: formatting helpers, SQL parameter and condition errors, document escaping,
 * and the save-rule branches that depend on the signed-in role. Each instance gets its own
 * in-memory database signed in as the test administrator. Kullanici swaps the identity mid-test to
 * user 7 with a role and a discount limit, so every line after that call runs under that role. A
 * fresh database reads an EUR rate of 50.4, which the plan and refund numbers below rely on.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using ObvoTra;
using Xunit;

namespace ObvoTra.Tests;

/// <summary>İşlerin dayandığı kurallar, dallar ve hata yolları.</summary>
public sealed class KuralTestleri : IDisposable
{
    private readonly Uygulama app = new ObvoTraSektoru().UygulamaAc(":memory:", kullanici: ArayuzSektoru.TestYoneticisi);
    public void Dispose() => app.Dispose();

    private long Islem(string kod) => app.Db.DegerTam("SELECT `id` FROM `islem` WHERE `kod` = ?", kod);
    private static string Gun(int n) => Tr.TarihEkle(Tr.Bugun(), n);
    /// <summary>
    /// Replaces the current identity with user 7; the hakedis test links a dentist to kullanici_id
    /// 7 so that this user owns it.
    /// </summary>
    private void Kullanici(string rol, decimal indirim = 0) => app.Kimlik.Giris(new Kayit { ["id"] = 7L, ["rol"] = rol, ["indirim_yetkisi"] = indirim });

    [Fact]
    public void Bicimler_ve_donusumler()
    {
        // Each of these counts as empty, including the string 0, numeric zeros and false; 0,5 is
        // not empty, and 4,1 parses as 4.1.
        Assert.All(new object?[] { null, "", " ", "0", 0L, 0m, false }, d => Assert.True(Cevir.Bos(d)));
        Assert.False(Cevir.Bos("0,5"));
        Assert.Equal(4.1m, Cevir.Ondalik("4,1"));
        Assert.Equal("dört bin altı yüz Türk lirası", Tr.Yaziyla(4600m));
        // The fraction of 1001.5 is spelled as kuruş.
        Assert.Equal("bin bir Türk lirası elli kuruş", Tr.Yaziyla(1001.5m));
        Assert.Equal("1.234,50 €", ClinicBilling.Para(1234.5m, "EUR"));
        // SaatDk gives hour and minute, or an empty string when the value has no time; Gun keeps
        // only the date.
        Assert.Equal(("10:05", "", "2026-03-04"), (ClinicBilling.SaatDk("2026-03-04 10:05:00"), ClinicBilling.SaatDk("2026-03-04"), ClinicBilling.Gun("2026-03-04 10:05")));
        // 0532 111 22 33 loses its spaces and leading 0 and gains 90; the message text is
        // percent-encoded.
        Assert.Equal("https://wa.me/905321112233?text=Merhaba%20Ece", ClinicBilling.WhatsappLink("0532 111 22 33", "Merhaba Ece"));
        Assert.Null(ClinicBilling.WhatsappLink("12345", "x"));
        var sema = ClinicBilling.Sema(new Kayit { ["dis_semasi"] = ClinicBilling.SemaJson(new Dictionary<string, string> { ["21"] = "kron", ["16"] = "dolgu" }) });
        Assert.Equal(new[] { "16", "21" }, sema.Keys.Order());
        // An empty chart is stored as null.
        Assert.Null(ClinicBilling.SemaJson(new Dictionary<string, string>()));
    }

    [Fact]
    public void Sql_parametreleri_ve_kosul_hatalari()
    {
        // The ? inside the string literal stays as text, and only the bare ? takes the parameter
        // c.
        Assert.Equal("a?b|c", app.Db.DegerMetin("SELECT 'a?b|' || ?", "c"));
        // LIKE is not accepted as an operator in a Kosul key, and a patient with only ad set is
        // refused.
        Assert.Throws<Hata>(() => app.Listele("hasta", new Kosul { ["ad LIKE"] = "x" }, "id"));
        Assert.Throws<Hata>(() => app.Kaydet("hasta", new Kayit { ["ad"] = "Ece" }));
    }

    [Fact]
    public void Belge_metni_kalin_yazar_kullanici_metnini_kacirir()
    {
        var b = new BelgeYazici();
        // The ** markup becomes bold, while Kacis keeps the user text literal: its asterisks stay
        // and its angle brackets become entities.
        b.Paragraf("**Toplam:** " + BelgeBicim.Kacis("*indirim* <%10>"));
        // The null line is skipped, so the two remaining paragraphs sit next to each other.
        b.Kutu("Başlık", new[] { "bir", null, "iki" });
        var html = b.Sayfa("Teklif", "Klinik");
        Assert.Contains("<b>Toplam:</b> *indirim* &lt;%10&gt;", html);
        Assert.Contains("<p style=\"text-align:left\">bir</p>\n<p style=\"text-align:left\">iki</p>", html);
    }

    [Fact]
    public void Randevu_uyarilari_ve_kapora_onayi()
    {
        long hekim = app.Kaydet("hekim", new Kayit { ["ad_soyad"] = "Dt. Mesai", ["mesai_bas"] = "09:00", ["mesai_bit"] = "17:00", ["calisma_gunleri"] = "pzt" });
        long hasta = app.Kaydet("hasta", new Kayit { ["ad"] = "Tom", ["soyad"] = "Lee", ["hasta_turu"] = "turist" });
        app.Kaydet("anamnez", new Kayit { ["hasta_id"] = hasta, ["tarih"] = Tr.Bugun(), ["epilepsi"] = 1 });
        // Next Tuesday at least 40 days ahead: with Sunday = 0, adding (9 - d) % 7 lands on day 2,
        // so a Thursday (4) adds 5 and a Tuesday adds 0.
        var sali = Saat.Bugun.AddDays(40 + (9 - (int)Saat.Bugun.AddDays(40).DayOfWeek) % 7).ToString("yyyy-MM-dd");
        // 16:45 for 30 minutes runs to 17:15, past the 17:00 end, on a day other than pzt.
        long r = app.Kaydet("randevu", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["baslangic"] = sali + " 16:45", ["sure_dk"] = 30 });
        Assert.Equal("Riskli anamnez · Turist hasta · Mesai dışında · Hekimin çalışma günü değil", app.Bul("randevu", r)!.Metin("uyarilar"));
        // An accepted plan with a 10 percent deposit and nothing paid, so the surgery below runs
        // into the deposit rule.
        long plan = app.Kaydet("tedavi_plani", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["durum"] = "kabul", ["kapora_orani"] = 10 }, null,
            new[] { new Kayit { ["islem_id"] = Islem("CEK"), ["dis_no"] = "38" } });
        var cerrahi = new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["baslangic"] = Gun(41) + " 10:00", ["tur"] = "cerrahi", ["tedavi_plani_id"] = plan, ["kapora_onayi"] = 1 };
        Kullanici("sekreter");
        // A sekreter may not waive the deposit; the copy leaves cerrahi as built for the
        // administrator's save.
        Assert.Throws<Hata>(() => app.Kaydet("randevu", cerrahi.Kopya()));
        Kullanici("yonetici");
        long c = app.Kaydet("randevu", cerrahi);
        Assert.Contains("Kapora şartı yönetici onayıyla kaldırıldı", app.Bul("randevu", c)!.Metin("uyarilar").Split(" · "));
    }

    [Fact]
    public void Plan_indirim_onayi_kur_sabitlemesi_ve_yapilmis_kalem()
    {
        long hasta = app.Kaydet("hasta", new Kayit { ["ad"] = "Ece", ["soyad"] = "Tan" });
        long hekim = app.Kaydet("hekim", new Kayit { ["ad_soyad"] = "Dt. Plan" });
        Kullanici("hekim", 10);
        long p = app.Kaydet("tedavi_plani", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["doviz"] = "EUR", ["indirim_orani"] = 20 }, null,
            new[] { new Kayit { ["islem_id"] = Islem("ZRK"), ["dis_no"] = "11" }, new Kayit { ["islem_id"] = Islem("KON") } });
        var plan = app.Bul("tedavi_plani", p)!;
        // The 20 percent discount is above the user's 10, so the plan waits for approval; the rate
        // reads 50.4 and the EUR total is 220.
        Assert.Equal(("onay_bekliyor", 50.4m, 220m), (plan.Metin("onay_durumu"), plan.Ondalik("kur"), plan.Ondalik("genel_toplam")));
        app.AyarYaz("sektor_kur_eur", "52");
        Kullanici("yonetici");
        app.Kaydet("tedavi_plani", new Kayit { ["durum"] = "sunuldu" }, p);
        app.AyarYaz("sektor_kur_eur", "55");
        app.Kaydet("tedavi_plani", new Kayit { ["durum"] = "kabul" }, p);
        plan = app.Bul("tedavi_plani", p)!;
        // The rate stays 52, the value at presentation, so the TRY total is 220 × 52 = 11440; the
        // administrator's save also approves the discount.
        Assert.Equal(("onaylandi", 52m, 11440m), (plan.Metin("onay_durumu"), plan.Ondalik("kur"), plan.Ondalik("genel_toplam_try")));
        var kalemler = app.Kalemler("tedavi_plani", p);
        app.Kaydet("seans", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim }, null, new[] { new Kayit { ["plan_kalem_id"] = kalemler[1].Id, ["tamamlandi"] = 1 } });
        // Saving the plan with only the first line would drop the completed KON line, and that is
        // refused, as is deleting the plan.
        Assert.Throws<Hata>(() => app.Kaydet("tedavi_plani", new Kayit(), p, new[] { kalemler[0] }));
        Assert.Throws<Hata>(() => app.Sil("tedavi_plani", p));
    }

    [Fact]
    public void Seans_dis_semasini_ve_kontrol_tarihini_gunceller_onam_dilden_bagimsiz_sayilir()
    {
        long hasta = app.Kaydet("hasta", new Kayit { ["ad"] = "Ece", ["soyad"] = "Tan" });
        long hekim = app.Kaydet("hekim", new Kayit { ["ad_soyad"] = "Dt. Seans" });
        long Sablon(string kod, string dil) => app.Db.DegerTam("SELECT `id` FROM `onam_sablon` WHERE `kod` = ? AND `dil` = ?", kod, dil);
        long bekleyen = app.Kaydet("onam", new Kayit { ["hasta_id"] = hasta, ["sablon_id"] = Sablon("GENEL", "tr") });
        long baska = app.Kaydet("onam", new Kayit { ["hasta_id"] = hasta, ["sablon_id"] = Sablon("KVKK", "tr") });
        // Signing GENEL in en must remove the pending GENEL tr consent but keep the KVKK one.
        app.Kaydet("onam", new Kayit { ["hasta_id"] = hasta, ["sablon_id"] = Sablon("GENEL", "en"), ["durum"] = "imzalandi", ["imza_zamani"] = Gun(-1) + " 10:00:00" });
        Assert.Equal((false, true), (app.Bul("onam", bekleyen) is not null, app.Bul("onam", baska) is not null));
        long seans = app.Kaydet("seans", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim }, null, new[]
        {
            new Kayit { ["islem_id"] = Islem("KD1"), ["dis_no"] = "26", ["yuzeyler"] = new[] { "O", "M", "X" }, ["tamamlandi"] = 1 },
            new Kayit { ["islem_id"] = Islem("PER"), ["dis_no"] = "26", ["tamamlandi"] = 1 },
        });
        var h = app.Bul("hasta", hasta)!;
        Assert.Equal("dolgu", ClinicBilling.Sema(h)["26"]);
        Assert.Equal(Tr.TarihEkle(Tr.Bugun(), 12, "month"), h.Metin("sonraki_kontrol"));
        // The surfaces are stored sorted and comma-joined with X dropped, which gives M,O.
        Assert.Equal("M,O", app.Db.DegerMetin("SELECT `yuzeyler` FROM `seans_kalem` WHERE `islem_id` = ?", Islem("KD1")));
        Assert.Equal(3350m, ClinicBilling.HastaBakiye(app, hasta));
        // Resaving with only the KD1 line drops PER; the balance falls by 350 to 3000, and
        // plan_kalem holds one row.
        app.Kaydet("seans", new Kayit(), seans, app.Kalemler("seans", seans).Where(s => s.Tam("islem_id") == Islem("KD1")));
        Assert.Equal((3000m, 1L), (ClinicBilling.HastaBakiye(app, hasta), app.Db.DegerTam("SELECT COUNT(*) FROM `plan_kalem`")));
    }

    [Fact]
    public void Hekim_hakedis_olusturamaz_yalniz_kendisininkini_onaylar_ya_da_itiraz_eder()
    {
        // ben is linked to user 7, the id Kullanici signs in with, so ben belongs to the current
        // user.
        long ben = app.Kaydet("hekim", new Kayit { ["ad_soyad"] = "Dt. Ben", ["kullanici_id"] = 7L }), oteki = app.Kaydet("hekim", new Kayit { ["ad_soyad"] = "Dt. Öteki" });
        Kayit Yeni(long hekim, string durum = "taslak") => new() { ["hekim_id"] = hekim, ["donem_bas"] = Tr.AyBasi(), ["donem_bit"] = Tr.Bugun(), ["durum"] = durum };
        long benim = app.Kaydet("hakedis", Yeni(ben, "hekim_onayinda")), onunki = app.Kaydet("hakedis", Yeni(oteki, "hekim_onayinda")), taslak = app.Kaydet("hakedis", Yeni(ben));
        Kullanici("hekim");
        var odendi = Yeni(ben, "odendi");
        odendi["avans_mahsup"] = -500;
        // A dentist cannot create a hakedis, even one supplied with a status and a negative
        // avans_mahsup.
        Assert.Equal("Hakediş taslağını yalnızca yönetici oluşturur.", Assert.Throws<Hata>(() => app.Kaydet("hakedis", odendi)).Message);
        Assert.Throws<Hata>(() => app.Kaydet("hakedis", new Kayit { ["durum"] = "hekim_onayinda" }, taslak));
        Assert.Throws<Hata>(() => app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi" }, onunki));
        // An approval may not carry avans_mahsup or a lines list, even an empty one; a plain
        // approval of one's own hakedis passes, but paying it does not.
        Assert.Throws<Hata>(() => app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi", ["avans_mahsup"] = -500 }, benim));
        Assert.Throws<Hata>(() => app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi" }, benim, new List<Kayit>()));
        app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi" }, benim);
        Assert.Throws<Hata>(() => app.Kaydet("hakedis", new Kayit { ["durum"] = "odendi" }, benim));
    }

    [Fact]
    public void Iade_eksi_tutulur_hakedisteki_tahsilat_degismez()
    {
        long hasta = app.Kaydet("hasta", new Kayit { ["ad"] = "Ece", ["soyad"] = "Tan" });
        Assert.Throws<Hata>(() => app.Kaydet("tahsilat", new Kayit { ["hasta_id"] = hasta, ["tutar"] = 0 }));
        app.Kaydet("tahsilat", new Kayit { ["hasta_id"] = hasta, ["tutar"] = 1000 });
        // A 10 EUR refund at 50.4 is 504 TRY, stored negative, so the balance is -(1000 - 504) =
        // -496.
        long iade = app.Kaydet("tahsilat", new Kayit { ["hasta_id"] = hasta, ["tur"] = "iade", ["doviz"] = "EUR", ["tutar"] = 10 });
        Assert.Equal(-504m, app.Bul("tahsilat", iade)!.Ondalik("tutar_try"));
        Assert.Equal(-496m, ClinicBilling.HastaBakiye(app, hasta));
        // Marks the refund as part of a hakedis directly in SQL, outside the save rules.
        app.Db.Sorgu("UPDATE `tahsilat` SET `hakedis_id` = 1 WHERE `id` = ?", iade);
        // A save that keeps 10.00 EUR is accepted, but changing the amount is refused.
        app.Kaydet("tahsilat", new Kayit { ["belge_no"] = "IA-1", ["tutar"] = 10.00m, ["doviz"] = "EUR" }, iade);
        Assert.Throws<Hata>(() => app.Kaydet("tahsilat", new Kayit { ["tutar"] = 5 }, iade));
    }
}
