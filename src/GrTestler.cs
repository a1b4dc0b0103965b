/*
 * Registers five business-rule tests for the Veri module through a Davranis instance; each test
 * builds its own doctor and patient, writes records through app.Kaydet, and checks the derived
 * fields, balances and thrown Hata errors with app.Dogrula. Each test is self-contained, using the
 * private helpers at the bottom to create people, find procedure ids by code, build dates relative
 * to today, book appointments and read installments. The currency test changes two settings and
 * puts them back in a finally block, so later tests see the values that were there before.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace ObvoTra;

/// <summary>Veri modülü iş kuralı testleri.</summary>
public static class GrTestler
{
    /// <summary>
    /// Registers every test on d; each lambda receives the app it should run against.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        d.Test("Seansta yapılan kalem borca yazılır, paket indirimi kalemlere oransal dağılır, plansız işlem ücretlendirilmemiş eklenir", app =>
        {
            var (hekim, hasta) = Kisiler(app, "Plan");
            long mua = Islem(app, "MUA"), pan = Islem(app, "PAN");
            // Package plan: line prices add up to 2500 but the package price is 2000, so each
            // line's share is 2000 × price / 2500, giving 1500 → 1200 and 1000 → 800.
            long pid = app.Kaydet("tedavi_plani", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["tarih"] = Tr.Bugun(), ["doviz"] = "TRY",
                ["durum"] = "kabul", ["paket_mi"] = 1, ["paket_fiyati"] = 2000 }, null,
                new[] { new Kayit { ["islem_id"] = mua, ["dis_no"] = "tum_agiz", ["adet"] = 1, ["birim_fiyat"] = 1500 },
                        new Kayit { ["islem_id"] = pan, ["dis_no"] = "tum_agiz", ["adet"] = 1, ["birim_fiyat"] = 1000 } });
            var kalemler = app.Kalemler("tedavi_plani", pid);
            app.Dogrula(Math.Abs(kalemler[0].Ondalik("kalem_payi") - 1200m) < 0.01m && Math.Abs(kalemler[1].Ondalik("kalem_payi") - 800m) < 0.01m,
                "Paket fiyatı kalemlere 1200 / 800 dağılmalı, bulunan: " + kalemler[0].Metin("kalem_payi") + " / " + kalemler[1].Metin("kalem_payi"));
            // A planned line that has not been performed must not add to the patient's debt yet,
            // so the balance starts at zero.
            app.Dogrula(Math.Abs(ClinicBilling.HastaBakiye(app, hasta)) < 0.01m, "Seans öncesi bakiye 0 olmalı (plan kalemi yapılmadan borca yazılmaz).");
            // Seansta tamamlanan plan kalemi.
            long sid = app.Kaydet("seans", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["tarih"] = Tr.Simdi() }, null,
                new[] { new Kayit { ["plan_kalem_id"] = kalemler[0].Id, ["islem_id"] = mua, ["tamamlandi"] = 1 } });
            // Completing the first line should add its share of 1200, not its 1500 list price, and
            // 1200 / 2000 makes the plan 60% complete with status "devam".
            decimal bak = ClinicBilling.HastaBakiye(app, hasta);
            var p = app.Bul("tedavi_plani", pid);
            app.Dogrula(Math.Abs(bak - 1200m) < 0.01m, "Seans sonrası bakiye 1200 olmalı, bulunan: " + Cevir.Metin(bak));
            app.Dogrula(p.Metin("durum") == "devam" && Math.Abs(p.Ondalik("tamamlanma_yuzdesi") - 60m) < 0.1m,
                "Plan \"Tedavide\" ve %60 tamamlanmış olmalı, bulunan: " + p.Metin("durum") + " %" + p.Metin("tamamlanma_yuzdesi"));
            app.Dogrula(app.Kalemler("tedavi_plani", pid)[0].Metin("durum") == "yapildi", "Plan kalemi \"yapıldı\" olmalı.");
            // Deleting the session must undo both the debt and the line status; the next assertion
            // checks both together.
            app.Sil("seans", sid);
            app.Dogrula(Math.Abs(ClinicBilling.HastaBakiye(app, hasta)) < 0.01m && app.Kalemler("tedavi_plani", pid)[0].Metin("durum") == "planlandi",
                "Seans silinince borç ve kalem durumu geri alınmalı.");
            // Plansız işlem: dişçi listede olmayan bir şey de yapabilir.
            app.Kaydet("seans", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["tarih"] = Tr.Simdi() }, null,
                new[] { new Kayit { ["islem_id"] = Islem(app, "KON"), ["tamamlandi"] = 1 } });
            // Counts performed lines marked unbilled across this patient's plans. The session
            // above names a procedure but no plan line, so exactly one such line should appear,
            // and the balance is expected to go from 0 to 800.
            var pasif = app.Db.DegerTam("SELECT COUNT(*) FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` WHERE p.`hasta_id` = ? AND pk.`ucretlendirilmemis` = 1 AND pk.`durum` = ?", hasta, "yapildi");
            app.Dogrula(pasif == 1 && Math.Abs(ClinicBilling.HastaBakiye(app, hasta) - 800m) < 0.01m,
                "Plansız işlem (paketsiz plana) ücretlendirilmemiş, yapılmış kalem olarak eklenip liste fiyatıyla borca yazılmalı.");
        });

        // Consent test: completion fails without a signed form, the stored text and its SHA-256
        // digest are checked, and a signed form can only be revoked, with a reason.
        d.Test("Onamı gereken işlem imzalı onam olmadan tamamlanamaz; imzalı onam SHA-256 ile doğrulanır ve değiştirilemez", app =>
        {
            var (hekim, hasta) = Kisiler(app, "Onam");
            long kd1 = Islem(app, "KD1");
            long pid = app.Kaydet("tedavi_plani", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["tarih"] = Tr.Bugun(), ["durum"] = "kabul" },
                null, new[] { new Kayit { ["islem_id"] = kd1, ["dis_no"] = "16", ["yuzeyler"] = "O" } });
            var pk = app.Kalemler("tedavi_plani", pid)[0];
            // Local function so the same completing session can be tried before and after consent;
            // the first call must throw Hata and save nothing that blocks the second call.
            long CompleteSession() => app.Kaydet("seans", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["tarih"] = Tr.Simdi() }, null,
                new[] { new Kayit { ["plan_kalem_id"] = pk.Id, ["islem_id"] = kd1, ["tamamlandi"] = 1 } });
            // Onamsız seans tamamlanamaz.
            app.Dogrula(HataVar(() => CompleteSession()), "Onamsız dolgu seansta tamamlanmamalıydı.");
            // Onam imzala.
            long sablon = app.Db.DegerTam("SELECT `id` FROM `onam_sablon` WHERE `kod` = 'GENEL' AND `dil` = 'tr'");
            // The signature time is set one hour in the past, and the status is written directly
            // as signed.
            long oid = app.Kaydet("onam", new Kayit { ["hasta_id"] = hasta, ["sablon_id"] = sablon, ["tedavi_plani_id"] = pid, ["hekim_id"] = hekim,
                ["imzalayan_ad"] = "Test Hasta Onam", ["imza_zamani"] = Saat.Simdi.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss", Inv), ["durum"] = "imzalandi" });
            var onam = app.Bul("onam", oid);
            // The snapshot text must contain the signer name and tooth 16 from the plan line, and
            // ClinicBilling.OnamDogru must accept the stored digest.
            app.Dogrula(!Cevir.Bos(onam["sha256"]) && ClinicBilling.OnamDogru(onam)
                && onam.Metin("metin_anlik").Contains("Test Hasta Onam") && onam.Metin("metin_anlik").Contains("16"),
                "İmza anındaki metin hasta adı ve dişle doldurulmalı, SHA-256 özeti doğrulanmalı.");
            // Artık tamamlanabilir.
            CompleteSession();
            app.Dogrula(app.Kalemler("tedavi_plani", pid)[0].Metin("durum") == "yapildi", "Onam alındıktan sonra işlem tamamlanmalı.");
            // Önceki kayıt geriye dönük değiştirilemez.
            app.Dogrula(HataVar(() => app.Kaydet("onam", new Kayit { ["imzalayan_ad"] = "Başka Biri" }, oid)), "İmzalı onam değiştirilememeli.");
            // Revoking without geri_alma_nedeni must fail, while the next line succeeds with a
            // reason; even after revocation, deletion must still throw.
            app.Dogrula(HataVar(() => app.Kaydet("onam", new Kayit { ["durum"] = "geri_alindi" }, oid)), "Gerekçesiz geri alma engellenmeli.");
            app.Kaydet("onam", new Kayit { ["durum"] = "geri_alindi", ["geri_alma_nedeni"] = "Hasta onamını geri çekti" }, oid);
            app.Dogrula(app.Bul("onam", oid).Metin("durum") == "geri_alindi" && HataVar(() => app.Sil("onam", oid)),
                "Gerekçeli geri alma yapılmalı, imzalı onam silinememeli.");
        });

        // Appointment test: overlap is checked per doctor and per unit, and a surgical appointment
        // tied to a plan needs its deposit first.
        d.Test("Aynı hekim / ünitede çakışan randevu engellenir; cerrahi randevu kapora alınmadan verilmez", app =>
        {
            var (hekim, hasta) = Kisiler(app, "Randevu");
            var (hekim2, hasta2) = Kisiler(app, "Randevu 2");
            // 45 days ahead, so the appointments are in the future.
            string gun = Gun(45);
            // 10:00 plus 60 minutes must store an end of 11:00:00 on the same day.
            long r = Randevu(app, hekim, hasta, gun, "10:00", "u4", 60);
            app.Dogrula(app.Bul("randevu", r).Metin("bitis") == gun + " 11:00:00", "Bitiş = başlangıç + süre olmalı.");
            // Same doctor at 10:30 falls inside 10:00–11:00; the next check uses a different
            // doctor but the same unit u4 at 10:45.
            app.Dogrula(HataVar(() => Randevu(app, hekim, hasta2, gun, "10:30", "u3")), "Aynı hekimde çakışan randevu engellenmeli.");
            app.Dogrula(HataVar(() => Randevu(app, hekim2, hasta2, gun, "10:45", "u4")), "Aynı ünitede çakışan randevu engellenmeli.");
            // Starting exactly at 11:00 touches the earlier end, which must not count as overlap;
            // no assertion is needed because a thrown Hata would fail the test.
            Randevu(app, hekim, hasta2, gun, "11:00", "u4", 30); // bitişik olanı çakışma değil.
            // Kapora gerektiren cerrahi: alınmadan verilmez.
            long pid = app.Kaydet("tedavi_plani", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["tarih"] = Tr.Bugun(), ["durum"] = "kabul", ["kapora_orani"] = 20 }, null,
                new[] { new Kayit { ["islem_id"] = Islem(app, "IMO"), ["dis_no"] = "36", ["birim_fiyat"] = 26000 } });
            app.Dogrula(HataVar(() => Randevu(app, hekim, hasta, gun, "14:00", "u4", 60, "cerrahi", pid)),
                "Kapora alınmadan cerrahi randevu verilmemeli.");
            // Deposit rate 20% of 26000 is 5200, the amount paid here before the same surgical
            // booking is retried.
            app.Kaydet("tahsilat", new Kayit { ["hasta_id"] = hasta, ["tedavi_plani_id"] = pid, ["tarih"] = Tr.Bugun(), ["tur"] = "kapora", ["odeme_yontemi"] = "nakit", ["doviz"] = "TRY", ["tutar"] = 5200 });
            long cerrahiRandevu = Randevu(app, hekim, hasta, gun, "14:00", "u4", 60, "cerrahi", pid);
            app.Dogrula(cerrahiRandevu > 0, "Kapora (%20) tahsil edildikten sonra cerrahi randevu verilmeli.");
        });

        // Currency test: a EUR plan paid in TRY is converted by the rate policy setting, and the
        // amount goes to installments in due-date order.
        d.Test("Dövizli planda TRY tahsilat kur politikasına göre çevrilir ve taksitlere en eski vadeden düşer", app =>
        {
            var (hekim, hasta) = Kisiler(app, "Döviz");
            // Politikayı açık yaz; testler ayarla bağlı kalmasın.
            string kurEur = app.Ayar("sektor_kur_eur"), pol = app.Ayar("sektor_kur_politikasi");
            // The daily EUR rate is fixed to 50 and the policy to daily so the expected 300 € does
            // not depend on stored settings.
            app.AyarYaz("sektor_kur_eur", "50");
            app.AyarYaz("sektor_kur_politikasi", "gunluk");
            try
            {
                // 1.000 €, 200 € peşinat + 4 × 200 € taksit; vadeler geçmişte.
                long pid = app.Kaydet("tedavi_plani", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["tarih"] = Gun(-50), ["doviz"] = "EUR", ["kur"] = 48,
                    ["durum"] = "kabul", ["kabul_tarihi"] = Gun(-50), ["pesinat"] = 200, ["taksit_sayisi"] = 4, ["ilk_taksit"] = Gun(-20) },
                    null, new[] { new Kayit { ["islem_id"] = Islem(app, "ZRK"), ["dis_no"] = "11", ["adet"] = 4, ["birim_fiyat"] = 250 } });
                // Down payment 200 plus four installments of 200 must make five rows totalling
                // 1000 €.
                var taksitler = Taksitler(app, pid);
                app.Dogrula(taksitler.Count == 5 && Math.Abs(taksitler.Sum(x => x.Ondalik("tutar")) - 1000m) < 0.01m,
                    "Peşinat + 4 taksit toplamı 1000 € olmalı.");
                // Günlük kurla: 15.000 ₺ / 50 = 300 €.
                long tid = app.Kaydet("tahsilat", new Kayit { ["hasta_id"] = hasta, ["tedavi_plani_id"] = pid, ["tarih"] = Tr.Bugun(), ["tur"] = "taksit",
                    ["odeme_yontemi"] = "nakit", ["doviz"] = "TRY", ["tutar"] = 15000 });
                var t = app.Bul("tahsilat", tid);
                // 15000 TRY at the daily rate 50 is 300 €; tutar_try keeps the 15000 paid.
                app.Dogrula(Math.Abs(t.Ondalik("plan_karsiligi") - 300m) < 0.01m && Math.Abs(t.Ondalik("tutar_try") - 15000m) < 0.01m,
                    "15.000 ₺ günlük kurla (50) 300 € sayılmalı, bulunan: " + t.Metin("plan_karsiligi"));
                taksitler = Taksitler(app, pid);
                // Rows are ordered by due date, so index 0 is the down payment; 300 € covers its
                // 200 and leaves 100 on the first installment, whose past due date keeps it
                // "gecikti", and nothing reaches the second.
                app.Dogrula(taksitler[0].Metin("durum") == "odendi" && Math.Abs(taksitler[1].Ondalik("odenen") - 100m) < 0.01m && taksitler[1].Metin("durum") == "gecikti"
                    && Math.Abs(taksitler[2].Ondalik("odenen")) < 0.01m,
                    "Ödeme önce peşinata, kalan 100 € vadesi geçmiş 1. taksite düşmeli.");
                // Plan kuru politikası: 4.800 ₺ / 48 = 100 € → 300 + 100 = 400 € toplam; 1. taksit kapanmalı.
                app.AyarYaz("sektor_kur_politikasi", "plan");
                // Under the plan policy the plan's own rate 48 applies: 4800 / 48 = 100 €, closing
                // the first installment and bringing the collected total to 300 + 100 = 400 €.
                app.Kaydet("tahsilat", new Kayit { ["hasta_id"] = hasta, ["tedavi_plani_id"] = pid, ["tarih"] = Tr.Bugun(), ["tur"] = "taksit",
                    ["odeme_yontemi"] = "nakit", ["doviz"] = "TRY", ["tutar"] = 4800 });
                taksitler = Taksitler(app, pid);
                var plan = app.Bul("tedavi_plani", pid);
                app.Dogrula(taksitler[1].Metin("durum") == "odendi" && Math.Abs(plan.Ondalik("tahsil_edilen") - 400m) < 0.01m,
                    "Plan kuru politikasında 4.800 ₺ = 100 € olmalı; 1. taksit kapanmalı.");
            }
            finally
            {
                // Restores the saved values; if a setting was empty, a fixed default is written
                // instead of the empty string.
                app.AyarYaz("sektor_kur_eur", string.IsNullOrEmpty(kurEur) ? "50.4" : kurEur);
                app.AyarYaz("sektor_kur_politikasi", string.IsNullOrEmpty(pol) ? "gunluk" : pol);
            }
        });

        d.Test("Hakediş: işlem grubuna göre oran, lab ve malzeme düşümü; onaylanan dönemin kaynakları kilitlenir", app =>
        {
            var (hekim, hasta) = Kisiler(app, "Hakediş");
            // Per-group rates override the doctor's general 30% for prosthetic and surgical work.
            app.Kaydet("hekim", new Kayit { ["oran_protez"] = 40, ["oran_cerrahi"] = 50 }, hekim); // protez %40, cerrahi %50
            long restorasyon = Islem(app, "ZRK"), cerrahi = Islem(app, "CEK");
            long pid = app.Kaydet("tedavi_plani", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["tarih"] = "2020-01-10", ["durum"] = "kabul" }, null,
                new[] { new Kayit { ["islem_id"] = restorasyon, ["dis_no"] = "11", ["birim_fiyat"] = 12000 },
                        new Kayit { ["islem_id"] = cerrahi, ["dis_no"] = "18", ["birim_fiyat"] = 2500 } });
            var pk = app.Kalemler("tedavi_plani", pid);
            // Session dated inside the January 2020 period; it sets acil_gerekce so both lines can
            // complete without a signed consent.
            long sid = app.Kaydet("seans", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["tarih"] = "2020-01-15 10:00:00", ["acil_gerekce"] = "Test: onam istisnası" }, null,
                new[] { new Kayit { ["plan_kalem_id"] = pk[0].Id, ["islem_id"] = restorasyon, ["tamamlandi"] = 1 },
                        new Kayit { ["plan_kalem_id"] = pk[1].Id, ["islem_id"] = cerrahi, ["tamamlandi"] = 1 } });
            var hekimRow = app.Db.Satir("SELECT * FROM `hekim` WHERE `id` = ?", hekim);
            var hakedisKalemleri = ClinicBilling.HakedisHesapla(app, hekimRow, "2020-01-01", "2020-01-31");
            // Sums net per row times its rate: (12000 − 3500 lab) × 40% = 3400 plus (2500 − 100
            // material) × 50% = 1200 gives 4600, using the deductions the message names.
            decimal hak = hakedisKalemleri.Sum(s => ClinicBilling.SatirNet(s) * s.Ondalik("oran") / 100m);
            app.Dogrula(hakedisKalemleri.Count == 2 && Math.Abs(hak - 4600m) < 0.01m,
                "Hakediş (12000−3500 lab)×%40 + (2500−100 malzeme)×%50 = 4600 olmalı, bulunan: " + Cevir.Metin(hak));
            // Saving the computed rows as an approved record is what locks their sources; the next
            // checks depend on this order.
            long hid = app.Kaydet("hakedis", new Kayit { ["hekim_id"] = hekim, ["donem_bas"] = "2020-01-01", ["donem_bit"] = "2020-01-31", ["durum"] = "onaylandi" }, null, hakedisKalemleri);
            var h = app.Bul("hakedis", hid);
            app.Dogrula(Math.Abs(h.Ondalik("odenecek") - 4600m) < 0.01m && h.Metin("calisma_sekli") == "yuzdeli", "Ödenecek 4600 olmalı, bulunan: " + h.Metin("odenecek"));
            // Aynı kaynaklar ikinci kez hesaplanamaz.
            app.Dogrula(ClinicBilling.HakedisHesapla(app, hekimRow, "2020-01-01", "2020-01-31").Count == 0, "Hakedişe giren kaynaklar ikinci kez hesaplanmamalı.");
            // Onaylı hakediş kilitli.
            app.Dogrula(HataVar(() => app.Kaydet("seans", new Kayit { ["sikayet"] = "Sonradan değişiklik" }, sid))
                && HataVar(() => app.Sil("seans", sid)), "Onaylı hakedişteki seans değiştirilememeli ve silinememeli.");
            // An approved record must not go back to draft.
            app.Dogrula(HataVar(() => app.Kaydet("hakedis", new Kayit { ["durum"] = "taslak" }, hid)), "Onaylanmış hakediş taslağa döndürülememeli.");
        });
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns true only when fn throws Hata; any other exception passes through and fails the
    /// test.
    /// </summary>
    private static bool HataVar(Action fn)
    {
        try { fn(); }
        catch (Hata) { return true; }
        return false;
    }

    /// <summary>
    /// Creates one doctor and one patient; ek makes names distinct between tests.
    /// </summary>
    private static (long hekim, long hasta) Kisiler(Uygulama app, string ek)
    {
        // Working days cover all seven and hours cover 00:00–23:59, with a 30% percentage-based
        // commission and lab and material deductions on.
        long h = app.Kaydet("hekim", new Kayit
        {
            ["ad_soyad"] = "Test Hekimi " + ek, ["calisma_gunleri"] = "pzt,sal,car,per,cum,cmt,paz",
            ["mesai_bas"] = "00:00", ["mesai_bit"] = "23:59", ["calisma_sekli"] = "yuzdeli",
            ["hakedis_bazi"] = "tamamlanan_islem", ["hakedis_orani"] = 30,
            ["lab_dusulsun"] = 1, ["malzeme_dusulsun"] = 1, ["pos_dusulsun"] = 0, ["aktif"] = 1,
        }, null, null, KaydetSecenek.SessizSecenek);
        long s = app.Kaydet("hasta", new Kayit { ["ad"] = "Test", ["soyad"] = "Hasta " + ek, ["telefon"] = "05321112233", ["hasta_turu"] = "yerel", ["durum"] = "aktif" },
            null, null, KaydetSecenek.SessizSecenek);
        return (h, s);
    }

    /// <summary>
    /// Looks up a procedure id by its code.
    /// </summary>
    private static long Islem(Uygulama app, string kod)
        => app.Db.DegerTam("SELECT `id` FROM `islem` WHERE `kod` = ?", kod);

    /// <summary>
    /// Today shifted by n days, formatted as yyyy-MM-dd with the invariant culture.
    /// </summary>
    private static string Gun(int n) => Saat.Bugun.AddDays(n).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Books an appointment starting at gun and saat with seconds ":00" appended; the defaults give
    /// a 30-minute check-up.
    /// </summary>
    private static long Randevu(Uygulama app, long hekim, long hasta, string gun, string saat, string unite,
        int sure = 30, string tur = "kontrol", long? planId = null)
    {
        var ek = new Kayit
        {
            ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["unite"] = unite,
            ["baslangic"] = gun + " " + saat + ":00", ["sure_dk"] = sure, ["tur"] = tur, ["durum"] = "planlandi",
        };
        // The plan link is set only when given, so plain appointments carry no tedavi_plani_id.
        if (planId != null) ek["tedavi_plani_id"] = planId;
        return app.Kaydet("randevu", ek);
    }

    /// <summary>
    /// Ordered by due date, then sira, so index 0 is the earliest due.
    /// </summary>
    private static List<Kayit> Taksitler(Uygulama app, long pid) => app.Db.Satirlar(
        "SELECT * FROM `taksit` WHERE `tedavi_plani_id` = ? ORDER BY `vade`, `sira`", pid);
}
