/*
 * End-to-end checks of the clinic rules through the public Uygulama calls, each asserting what
 * stored rows or rendered documents look like after a save, update or delete. DemoOrtami opens one
 * in-memory database with demo data. xUnit's class fixture shares that database across the
 * DemoTestleri facts, which only read rows and render documents from it. IsTestleri instead opens
 * a fresh in-memory database for each fact, so every fact starts from the loaded catalog alone and
 * builds its own patients, dentists and plans. Rule failures are detected by the Hata exception
 * type, and any other exception still fails the test.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using ObvoTra;
using Xunit;

namespace ObvoTra.Tests;

/// <summary>Demo veritabanı: bir kez yüklenir, demo ve belge testleri paylaşır.</summary>
public sealed class DemoOrtami : IDisposable
{
    public ObvoTraSektoru Sektor { get; } = new();
    public Uygulama App { get; }
    /// <summary>
    /// Opened once for the whole DemoTestleri class with demo: true and signed in as the test
    /// administrator; Dispose closes it after the last fact.
    /// </summary>
    public DemoOrtami() => App = Sektor.UygulamaAc(":memory:", demo: true, kullanici: ArayuzSektoru.TestYoneticisi);
    public void Dispose() => App.Dispose();
}

public sealed class DemoTestleri(DemoOrtami demo) : IClassFixture<DemoOrtami>
{
    private Uygulama App => demo.App;
    /// <summary>
    /// Newest matching row: sorted by id descending with a limit of 1, and Single throws if nothing
    /// matches, so a document test fails loudly when the demo data lacks the case.
    /// </summary>
    private Kayit Ilk(string varlik, Kosul kosul) => App.Listele(varlik, kosul, "id DESC", 1).Single();

    [Fact]
    public void Demo_yuklenir_ve_dokuz_ekran_senaryosu_kaydini_bulur()
        => Assert.Equal(9, demo.Sektor.EkranSenaryolari(App).Count());

    [Fact]
    public void Alti_belge_kaydin_temel_degerini_gosterir()
    {
        // A presented plan that already has a patient; the quote must show its grand total
        // formatted in the plan's own currency.
        var plan = Ilk("tedavi_plani", new Kosul { ["durum"] = "sunuldu", ["hasta_id !="] = null });
        Assert.Contains(ClinicBilling.Para(plan["genel_toplam"], plan["doviz"]), BelgeServisi.Html(App, "teklif", plan.Id));
        // Only a signed consent renders, and its page must carry the integrity-verified line.
        Assert.Contains("Bütünlük doğrulandı", BelgeServisi.Html(App, "onam-formu", Ilk("onam", new Kosul { ["durum"] = "imzalandi" }).Id));
        // Raw SQL joins a session line to its session to get both the lot number and the patient
        // id, because the implant document is keyed by patient.
        var implant = App.Db.Satir("SELECT sk.`lot_no`, s.`hasta_id` FROM `seans_kalem` sk JOIN `seans` s ON s.`id` = sk.`seans_id` WHERE sk.`lot_no` LIKE 'SW2K%'")!;
        Assert.Contains(implant.Metin("lot_no"), BelgeServisi.Html(App, "implant-pasaportu", implant.Tam("hasta_id")));
        var hakedis = Ilk("hakedis", new Kosul { ["odenecek >"] = 0 });
        Assert.Contains(Tr.Yaziyla(hakedis.Ondalik("odenecek")), BelgeServisi.Html(App, "hakedis-dokumu", hakedis.Id));
        var talep = Ilk("talep", new Kosul { ["asama"] = "kapora", ["varis_zamani !="] = null });
        // The spaces and middle dot around the flight number pin it to its place in the itinerary
        // line, not to a match elsewhere.
        Assert.Contains(" " + talep.Metin("varis_ucus_no") + " · ", BelgeServisi.Html(App, "yolculuk-programi", talep.Id));
        var tahsilat = Ilk("tahsilat", new Kosul { ["tur"] = "iade" });
        // Refunds are stored negative, as the refund test in KuralTestleri shows, so the absolute
        // value is what gets spelled out.
        Assert.Contains(Tr.Yaziyla(Math.Abs(tahsilat.Ondalik("tutar_try"))), BelgeServisi.Html(App, "makbuz", tahsilat.Id));
        // A consent that is still pending must not render as a consent form.
        Assert.Throws<Hata>(() => BelgeServisi.Html(App, "onam-formu", Ilk("onam", new Kosul { ["durum"] = "bekliyor" }).Id));
    }
}

public sealed class IsTestleri : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each fact, so each fact gets its own in-memory database with
    /// only the catalog loaded.
    /// </summary>
    private readonly Uygulama app = new ObvoTraSektoru().UygulamaAc(":memory:", kullanici: ArayuzSektoru.TestYoneticisi);
    public void Dispose() => app.Dispose();

    private long Hasta() => app.Kaydet("hasta", new Kayit { ["ad"] = "Ece", ["soyad"] = "Tan", ["telefon"] = "05321112233" });
    private long Hekim() => app.Kaydet("hekim", new Kayit { ["ad_soyad"] = "Dt. Test", ["calisma_sekli"] = "yuzdeli", ["hakedis_orani"] = 30 });
    /// <summary>
    /// Finds a catalog procedure by its code.
    /// </summary>
    private long Islem(string kod) => app.Db.DegerTam("SELECT `id` FROM `islem` WHERE `kod` = ?", kod);
    private static string Gun(int n) => Tr.TarihEkle(Tr.Bugun(), n);
    /// <summary>
    /// Returns true only when the action throws Hata; other exceptions propagate and fail the test.
    /// </summary>
    private static bool HataVar(Action a) { try { a(); return false; } catch (Hata) { return true; } }

    [Fact]
    public void Ilk_acilista_katalog_bir_kez_yuklenir()
    {
        // A temp file is used instead of :memory: because the check opens the same database twice.
        var yol = Path.Combine(Path.GetTempPath(), "obvotra-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            using (var ilk = new ObvoTraSektoru().UygulamaAc(yol))
            {
                Assert.Equal(13, ilk.Db.DegerTam("SELECT COUNT(*) FROM `onam_sablon`"));
                Assert.Equal(35, ilk.Db.DegerTam("SELECT COUNT(*) FROM `islem`"));
                // No procedure points at a template whose language is other than tr.
                Assert.Equal(0, ilk.Db.DegerTam("SELECT COUNT(*) FROM `islem` i JOIN `onam_sablon` s ON s.`id` = i.`onam_sablon_id` WHERE s.`dil` <> 'tr'"));
                Assert.Equal(new object?[] { "GENEL", "IMPLANT", "PROTEZ" }, ilk.Db.Kolon("SELECT s.`kod` FROM `islem` i JOIN `onam_sablon` s ON s.`id` = i.`onam_sablon_id` WHERE i.`kod` IN ('KD1','IMS','ZRK') ORDER BY s.`kod`"));
            }
            using var ikinci = new ObvoTraSektoru().UygulamaAc(yol);
            // 48 is exactly 13 + 35, so the second open finds the rows and does not load the
            // catalog again.
            Assert.Equal(48, ikinci.Db.DegerTam("SELECT (SELECT COUNT(*) FROM `islem`) + (SELECT COUNT(*) FROM `onam_sablon`)"));
        }
        finally { File.Delete(yol); }
    }

    [Fact]
    public void Riskli_anamnez_hastanin_risk_ozetini_doldurur_silinince_temizler()
    {
        long h = Hasta();
        // A blood-thinner flag plus an allergy; the patient's risk summary joins them in that
        // order with a comma.
        long a = app.Kaydet("anamnez", new Kayit { ["hasta_id"] = h, ["tarih"] = Tr.Bugun(), ["kan_sulandirici"] = 1, ["alerji"] = "Lateks" });
        Assert.Equal("Kan sulandırıcı, Alerji: Lateks", app.Bul("hasta", h)!.Metin("risk_ozeti"));
        Assert.Equal(Tr.Bugun(), app.Bul("hasta", h)!.Metin("anamnez_tarihi"));
        app.Sil("anamnez", a);
        // Deleting the only anamnez clears the summary again.
        Assert.True(Cevir.Bos(app.Bul("hasta", h)!["risk_ozeti"]));
    }

    [Fact]
    public void Kabule_gecen_talep_hastayi_olusturur_ve_baglar()
    {
        long t = app.Kaydet("talep", new Kayit { ["ad_soyad"] = "John Paul Smith", ["telefon"] = "+447700900123", ["ulke"] = "GB", ["dil"] = "en", ["asama"] = "teklif" });
        // The plan is tied to the talep only, because no patient exists yet.
        long plan = app.Kaydet("tedavi_plani", new Kayit { ["talep_id"] = t, ["hekim_id"] = Hekim() }, null, new[] { new Kayit { ["islem_id"] = Islem("MUA") } });
        Assert.True(Cevir.Bos(app.Bul("talep", t)!["hasta_id"]));
        // Moving the talep to kabul is the step that creates the patient.
        app.Kaydet("talep", new Kayit { ["asama"] = "kabul" }, t);
        var h = app.Bul("hasta", app.Bul("talep", t)!.Tam("hasta_id"))!;
        // Here John Paul Smith gives ad John Paul and soyad Smith; the country code becomes uyruk
        // and the patient type is turist.
        Assert.Equal(("John Paul", "Smith", "turist", "GB"), (h.Metin("ad"), h.Metin("soyad"), h.Metin("hasta_turu"), h.Metin("uyruk")));
        // The existing plan is relinked to the new patient, and the talep's follow-up date is
        // cleared.
        Assert.Equal(h.Id, app.Bul("tedavi_plani", plan)!.Tam("hasta_id"));
        Assert.True(Cevir.Bos(app.Bul("talep", t)!["sonraki_takip"]));
    }

    [Fact]
    public void Lab_isi_revizyonu_sayar_ve_gelen_olcuyu_provaya_gecirir()
    {
        long h = Hasta();
        long l = app.Kaydet("lab_is", new Kayit { ["hasta_id"] = h, ["asama"] = "olcu_gonderildi" });
        // Trace: olcu_gonderildi to revizyon counts 1, revizyon to revizyon is not counted, and
        // altyapi_prova to revizyon counts 2, which gives the expected 2.
        foreach (var a in new[] { "revizyon", "revizyon", "altyapi_prova", "revizyon" }) app.Kaydet("lab_is", new Kayit { ["asama"] = a }, l);
        Assert.Equal(2, app.Bul("lab_is", l)!.Tam("revizyon_sayisi"));
        // The requested delivery date is two days past while the job is still at olcu_gonderildi,
        // so gecikme reads back as the long 1.
        long l2 = app.Kaydet("lab_is", new Kayit { ["hasta_id"] = h, ["asama"] = "olcu_gonderildi", ["istenen_teslim"] = Gun(-2) });
        Assert.Equal(1L, app.Bul("lab_is", l2)!["gecikme"]);
        // Recording only an arrival date moves the stage on to altyapi_prova.
        app.Kaydet("lab_is", new Kayit { ["gelis_tarihi"] = Tr.Bugun() }, l2);
        Assert.Equal("altyapi_prova", app.Bul("lab_is", l2)!.Metin("asama"));
    }

    [Fact]
    public void Onam_sablonunun_icerigi_degisince_surumu_artar_kodu_duzelir()
    {
        // The code has padding and a double space and comes back as KVKK_EK; the following change
        // to ad alone keeps surum at 1.
        long s = app.Kaydet("onam_sablon", new Kayit { ["kod"] = " kvkk  ek ", ["ad"] = "Ek", ["icerik"] = "A" });
        app.Kaydet("onam_sablon", new Kayit { ["ad"] = "Ek metin" }, s);
        Assert.Equal(("KVKK_EK", 1L), (app.Bul("onam_sablon", s)!.Metin("kod"), app.Bul("onam_sablon", s)!.Tam("surum")));
        // A change to icerik bumps surum to 2.
        app.Kaydet("onam_sablon", new Kayit { ["icerik"] = "B" }, s);
        Assert.Equal(2, app.Bul("onam_sablon", s)!.Tam("surum"));
    }

    [Fact]
    public void Kullanilan_kayitlar_silinemez()
    {
        long firma = app.Kaydet("cari_firma", new Kayit { ["unvan"] = "Aracı" });
        long h = app.Kaydet("hasta", new Kayit { ["ad"] = "Ece", ["soyad"] = "Tan", ["araci_firma_id"] = firma });
        long hekim = app.Kaydet("hekim", new Kayit { ["ad_soyad"] = "Dt. Tahsilat", ["calisma_sekli"] = "yuzdeli", ["hakedis_bazi"] = "tahsilat", ["hakedis_orani"] = 30 });
        long plan = app.Kaydet("tedavi_plani", new Kayit { ["hasta_id"] = h, ["hekim_id"] = hekim, ["durum"] = "kabul" }, null, new[] { new Kayit { ["islem_id"] = Islem("DTS") } });
        // The dentist's hakedis base is tahsilat, so this 1000 payment drives the calculation
        // below.
        long t = app.Kaydet("tahsilat", new Kayit { ["hasta_id"] = h, ["tedavi_plani_id"] = plan, ["tutar"] = 1000 });
        // From the start of the month to today, one line comes back with brut equal to the full
        // 1000.
        var satirlar = ClinicBilling.HakedisHesapla(app, app.Bul("hekim", hekim), Tr.AyBasi(), Tr.Bugun());
        Assert.Equal(1000m, Assert.Single(satirlar).Ondalik("brut"));
        // The computed lines are saved as the hakedis's lines, which ties the payment to it.
        app.Kaydet("hakedis", new Kayit { ["hekim_id"] = hekim, ["donem_bas"] = Tr.AyBasi(), ["donem_bit"] = Tr.Bugun() }, null, satirlar);
        long sablon = app.Db.DegerTam("SELECT `id` FROM `onam_sablon` WHERE `kod` = 'KVKK' AND `dil` = 'tr'");
        app.Kaydet("onam", new Kayit { ["hasta_id"] = h, ["sablon_id"] = sablon });
        // Each delete below targets a record that is referenced elsewhere and must raise Hata; the
        // string is the assert's label.
        Assert.True(HataVar(() => app.Sil("hasta", h)), "kaydı olan hasta");
        Assert.True(HataVar(() => app.Sil("islem", Islem("DTS"))), "planda kullanılan işlem");
        Assert.True(HataVar(() => app.Sil("onam_sablon", sablon)), "onamda kullanılan şablon");
        Assert.True(HataVar(() => app.Sil("cari_firma", firma)), "kullanılan firma");
        Assert.True(HataVar(() => app.Sil("tahsilat", t)), "hakedişteki tahsilat");
        // The refused delete leaves the payment in place.
        Assert.NotNull(app.Bul("tahsilat", t));
    }

    [Fact]
    public void Yolculuk_programi_ve_kural_uyarilari()
    {
        long otel = app.Kaydet("cari_firma", new Kayit { ["unvan"] = "Lara Otel" });
        long t = app.Kaydet("talep", new Kayit { ["ad_soyad"] = "Anna Berg", ["ulke"] = "SE", ["asama"] = "kapora", ["otel_id"] = otel,
            ["varis_zamani"] = Gun(10) + " 10:00", ["varis_ucus_no"] = "SK1781", ["donus_zamani"] = Gun(15) + " 18:00", ["donus_ucus_no"] = "SK1782" });
        var talep = app.Bul("talep", t)!;
        // Hotel check-in and check-out are filled from the arrival and return dates.
        Assert.Equal((Gun(10), Gun(15)), (talep.Metin("otel_giris"), talep.Metin("otel_cikis")));
        // Surgery at 09:00 on the return day, the same day as the 18:00 flight.
        app.Kaydet("randevu", new Kayit { ["hasta_id"] = talep["hasta_id"], ["hekim_id"] = Hekim(), ["baslangic"] = Gun(15) + " 09:00", ["sure_dk"] = 60, ["tur"] = "cerrahi" });
        var (olaylar, uyarilar) = ClinicBilling.Yolculuk(app, talep);
        // Seven events in time order, with the session between the two hotel entries.
        Assert.Equal(new[] { "ucus", "transfer", "otel", "seans", "otel", "transfer", "ucus" }, olaylar.Select(o => o.Tur));
        Assert.Equal("Varış uçuşu SK1781", olaylar[0].Metin);
        // The return transfer is at 15:00, three hours before the 18:00 flight.
        Assert.Equal(DateTime.Parse(Gun(15) + " 15:00"), olaylar[5].Zaman);
        // Exactly one warning comes back, and it is about the surgery.
        var cerrahi = Assert.Single(uyarilar);
        Assert.StartsWith("Cerrahi (", cerrahi);
    }

    [Fact]
    public void Hakedis_is_akisi_ve_itiraz()
    {
        long h = app.Kaydet("hakedis", new Kayit { ["hekim_id"] = Hekim(), ["donem_bas"] = Tr.AyBasi(), ["donem_bit"] = Tr.Bugun() });
        // Jumping from taslak straight to onaylandi is refused.
        Assert.True(HataVar(() => app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi" }, h)));
        app.Kaydet("hakedis", new Kayit { ["durum"] = "hekim_onayinda" }, h);
        // An objection sends the hakedis back to taslak, and the note is stored with it.
        app.Kaydet("hakedis", new Kayit { ["durum"] = "taslak", ["not"] = "Hekim itirazı: eksik seans" }, h);
        Assert.Equal(("taslak", "Hekim itirazı: eksik seans"), (app.Bul("hakedis", h)!.Metin("durum"), app.Bul("hakedis", h)!.Metin("not")));
        // The full path then runs through dentist approval, approval and payment in that order;
        // onay_zamani gets set, and a paid hakedis cannot be deleted.
        foreach (var d in new[] { "hekim_onayinda", "onaylandi", "odendi" }) app.Kaydet("hakedis", new Kayit { ["durum"] = d }, h);
        var son = app.Bul("hakedis", h)!;
        Assert.Equal("odendi", son.Metin("durum"));
        Assert.False(Cevir.Bos(son["onay_zamani"]));
        Assert.True(HataVar(() => app.Sil("hakedis", h)));
    }

    [Fact]
    public void Yapilan_isi_odenmeyen_plan_odeme_geride_isaretlenir()
    {
        long hasta = Hasta(), hekim = Hekim();
        long p = app.Kaydet("tedavi_plani", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["durum"] = "kabul" }, null,
            new[] { new Kayit { ["islem_id"] = Islem("KON") }, new Kayit { ["islem_id"] = Islem("PAN") } });
        Assert.False(app.Bul("tedavi_plani", p)!.Bool("odeme_geride"));
        // Completing the first plan line in a session while nothing is paid flags the plan as
        // behind on payment.
        app.Kaydet("seans", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim }, null,
            new[] { new Kayit { ["plan_kalem_id"] = app.Kalemler("tedavi_plani", p)[0].Id, ["tamamlandi"] = 1 } });
        Assert.True(app.Bul("tedavi_plani", p)!.Bool("odeme_geride"));
        // A payment of 800 for the plan clears the flag.
        app.Kaydet("tahsilat", new Kayit { ["hasta_id"] = hasta, ["tedavi_plani_id"] = p, ["tutar"] = 800 });
        Assert.False(app.Bul("tedavi_plani", p)!.Bool("odeme_geride"));
    }
}
