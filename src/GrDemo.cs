/*
 * Seeds a demo clinic dataset once, and only into a database that has no patients yet. It first
 * loads the catalog and exchange-rate settings. Local helper functions then wrap every insert and
 * update around app.Kaydet with one shared options object. Records are created in dependency
 * order: firms and doctors come first because their returned ids are stored in later rows, then
 * patients, plans, consents, sessions, payments, leads and appointments. Payout records come last
 * because ClinicBilling.HakedisHesapla computes their lines from the sessions and payments that
 * already exist.
 */
using CY.Veri;

namespace ObvoTra;

/// <summary>
/// Demo veritabanı: Lara'daki bir kliniğin birkaç aylık kayıtları. Her şey app.Kaydet ile girilir;
/// plan toplamları, taksitler, borç, onam özeti, hakediş ve yolculuk kuralları kancalarca hesaplanır.
/// Tarihler bugüne göredir.
/// </summary>
public static class GrDemo
{
    public static void Yukle(Uygulama app)
    {
        // The guard checks only the `hasta` table, so if any patient row exists the whole seed is
        // skipped, including the catalog load and the rate settings below.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `hasta`") > 0) return;
        // Islem and Sablon look up ids by code in the `islem` and `onam_sablon` tables, so those
        // rows must exist before the first Kalem or Onam call; the catalog load runs first for
        // that reason.
        GrKatalog.Yukle(app);
        // Settings are written as strings; the rates are read elsewhere.
        app.AyarYaz("sektor_kur_eur", "50.4");
        app.AyarYaz("sektor_kur_gbp", "58.9");
        app.AyarYaz("sektor_kur_politikasi", "gunluk");
        // Every save below goes through K or G, and both pass this same options object, so no
        // seeded record is saved with different options.
        var s = new KaydetSecenek { Sessiz = true, Denetim = false };
        // K inserts, because a null id is passed, and returns the new row id, optionally with line
        // items. G updates an existing row by id without line items.
        long K(string t, Kayit k, List<Kayit>? kalemler = null) => app.Kaydet(t, k, null, kalemler, s);
        void G(string t, long id, Kayit k) => app.Kaydet(t, k, id, null, s);
        // Gun(n) is a date n days from today, so Gun(-150) is 150 days ago and Gun(5) is five days
        // ahead.
        string Gun(int n) => Tr.TarihEkle(Tr.Bugun(), n);
        // Ay(ay, gun) takes the current month's start, shifts it by ay months, then applies the
        // same offset Gun uses. Ay(-1, 0) is the first day of last month, and Ay(-3, 4) is four
        // days past the start of the month three months back.
        string Ay(int ay, int gun) => Tr.TarihEkle(Tr.TarihEkle(Tr.AyBasi(), ay, "month"), gun);
        long Islem(string kod) => app.Db.DegerTam("SELECT `id` FROM `islem` WHERE `kod` = ?", kod);
        // Builds one plan line item. A null tooth or surface is allowed, for example in
        // Kalem("TRF"), and adet defaults to 1; Kalem("OTL", null, null, 7) sets a quantity of 7.
        Kayit Kalem(string kod, string? dis = null, string? yuzey = null, int adet = 1) => new() { ["islem_id"] = Islem(kod), ["dis_no"] = dis, ["yuzeyler"] = yuzey, ["adet"] = adet };

        // ---- cari firmalar
        long lab = K("cari_firma", new Kayit { ["unvan"] = "Antalya Diş Protez Laboratuvarı", ["telefon"] = "02423230101", ["aktif"] = 1 });
        // Only the firms whose ids are referenced later are kept in variables; the last two
        // inserts only add rows to the firm list.
        long otel = K("cari_firma", new Kayit { ["unvan"] = "Lara Sahil Otel", ["telefon"] = "02423495050", ["aktif"] = 1 });
        long transfer = K("cari_firma", new Kayit { ["unvan"] = "Lara VIP Transfer", ["telefon"] = "05324441122", ["aktif"] = 1 });
        // Two intermediaries differ in commission base and rate. This one's yetki_bitis is 300
        // days ahead, while the next one's already lies 30 days in the past.
        long acente = K("cari_firma", new Kayit { ["unvan"] = "DentTravel UK Ltd.", ["telefon"] = "+447700900123", ["aktif"] = 1, ["komisyon_orani"] = 10, ["komisyon_bazi"] = "plan_toplami", ["yetki_bitis"] = Gun(300) });
        K("cari_firma", new Kayit { ["unvan"] = "SmileTour Nederland", ["telefon"] = "+31612345678", ["aktif"] = 1, ["komisyon_orani"] = 8, ["komisyon_bazi"] = "tahsilat", ["yetki_bitis"] = Gun(-30) });
        K("cari_firma", new Kayit { ["unvan"] = "Eski Kuyumcular Lab", ["aktif"] = 0 });

        // ---- hekimler
        const string gunler = "pzt,sal,car,per,cum,cmt,paz";
        // The four doctors use different calisma_sekli and hakedis_bazi combinations, so the
        // payout step at the end computes under several rule sets. Each gets the same seven-day
        // schedule and working hours.
        long h1 = K("hekim", new Kayit { ["ad_soyad"] = "Ayşe Demir", ["unvan"] = "dr_dt", ["renk"] = "#0f766e", ["aktif"] = 1, ["calisma_gunleri"] = gunler, ["mesai_bas"] = "08:00", ["mesai_bit"] = "20:00",
            ["calisma_sekli"] = "yuzdeli", ["hakedis_bazi"] = "tamamlanan_islem", ["hakedis_orani"] = 35, ["oran_cerrahi"] = 45, ["oran_protez"] = 40, ["lab_dusulsun"] = 1, ["malzeme_dusulsun"] = 1, ["iban"] = "TR12 0006 2000 1234 0006 2991 23" });
        long h2 = K("hekim", new Kayit { ["ad_soyad"] = "Mehmet Kaya", ["unvan"] = "uzm_dt", ["renk"] = "#2563eb", ["aktif"] = 1, ["calisma_gunleri"] = gunler, ["mesai_bas"] = "08:00", ["mesai_bit"] = "20:00",
            ["calisma_sekli"] = "ucretli_arti_prim", ["hakedis_bazi"] = "tamamlanan_islem", ["hakedis_orani"] = 20, ["sabit_ucret"] = 60000, ["prim_esigi"] = 20000, ["lab_dusulsun"] = 1, ["iban"] = "TR33 0001 0012 3456 7890 1234 56" });
        long h3 = K("hekim", new Kayit { ["ad_soyad"] = "Zeynep Arslan", ["unvan"] = "dt", ["renk"] = "#7c3aed", ["aktif"] = 1, ["calisma_gunleri"] = gunler, ["mesai_bas"] = "08:00", ["mesai_bit"] = "20:00",
            ["calisma_sekli"] = "yuzdeli", ["hakedis_bazi"] = "tahsilat", ["hakedis_orani"] = 30, ["lab_dusulsun"] = 1, ["malzeme_dusulsun"] = 1, ["pos_dusulsun"] = 1 });
        long h4 = K("hekim", new Kayit { ["ad_soyad"] = "Can Yıldız", ["unvan"] = "dt", ["renk"] = "#ea580c", ["aktif"] = 1, ["calisma_gunleri"] = gunler, ["mesai_bas"] = "08:00", ["mesai_bit"] = "20:00",
            ["calisma_sekli"] = "ucretli", ["hakedis_bazi"] = "tamamlanan_islem", ["sabit_ucret"] = 45000 });

        // ---- hastalar
        long Hasta(string ad, string soyad, string tel, long hekim, Kayit? ek = null)
        {
            // Defaults for a local Turkish-speaking active patient; the loop below copies each
            // field of ek over them, so ek["durum"] = "kara_liste" replaces "aktif".
            var k = new Kayit { ["ad"] = ad, ["soyad"] = soyad, ["telefon"] = tel, ["hasta_turu"] = "yerel", ["uyruk"] = "TR", ["dil"] = "tr", ["durum"] = "aktif", ["sorumlu_hekim_id"] = hekim };
            foreach (var a in ek?.Alanlar ?? []) k[a] = ek![a];
            return K("hasta", k);
        }
        long ali = Hasta("Ali", "Yılmaz", "05321234567", h1, new Kayit { ["tckn"] = "10000000146", ["dogum_tarihi"] = "1978-04-12" });
        long elif = Hasta("Elif", "Şahin", "05339876543", h2, new Kayit { ["tckn"] = "20000000254", ["dogum_tarihi"] = "1965-09-30" });
        long mert = Hasta("Mert", "Çelik", "05354442211", h1, new Kayit { ["dogum_tarihi"] = Gun(-9 * 365) });
        Hasta("Hasan", "Öztürk", "05301112233", h4, new Kayit { ["durum"] = "kara_liste", ["uyari_notu"] = "Ödenmemiş senetler; yeni tedaviye peşin ödeme ile başlanır." });
        long fatma = Hasta("Fatma", "Koç", "05427778899", h4, new Kayit { ["durum"] = "pasif" });
        long emre = Hasta("Emre", "Aydın", "05445556677", h2, new Kayit { ["uyari_notu"] = "Dental fobi: işlem öncesi sakinleştirici konuşma." });
        long selin = Hasta("Selin", "Acar", "05053334455", h1, new Kayit { ["tckn"] = "30000000362" });
        long deniz = Hasta("Deniz", "Kurt", "05061239876", h1);

        // ---- anamnez
        K("anamnez", new Kayit { ["hasta_id"] = ali, ["tarih"] = Gun(-400), ["sigara"] = 1 });
        K("anamnez", new Kayit { ["hasta_id"] = elif, ["tarih"] = Gun(-20), ["kan_sulandirici"] = 1, ["diyabet"] = 1, ["ilaclar"] = "Coumadin 5 mg, metformin" });
        K("anamnez", new Kayit { ["hasta_id"] = selin, ["tarih"] = Gun(-150), ["hipertansiyon"] = 1 });
        K("anamnez", new Kayit { ["hasta_id"] = mert, ["tarih"] = Gun(-60), ["alerji"] = "Penisilin" });
        K("anamnez", new Kayit { ["hasta_id"] = emre, ["tarih"] = Gun(-90) });

        // ---- yardımcılar: onam, seans, randevu, tahsilat
        long Sablon(string kod, string dil = "tr") => app.Db.DegerTam("SELECT `id` FROM `onam_sablon` WHERE `kod` = ? AND `dil` = ?", kod, dil);
        string HekimAd(long h) => app.GorunumAdi("hekim", h);
        // The signer name comes from the patient's display name, and both signature images are
        // generated from names. Fields in ek are copied last, so they can replace the signer, as
        // in the guardian case, or add interpreter fields.
        long Onam(long hasta, string kod, long? plan, long hekim, string zaman, Kayit? ek = null, string dil = "tr")
        {
            var ad = app.GorunumAdi("hasta", hasta);
            var k = new Kayit { ["hasta_id"] = hasta, ["sablon_id"] = Sablon(kod, dil), ["tedavi_plani_id"] = plan, ["hekim_id"] = hekim, ["imzalayan_ad"] = ad,
                ["imza_zamani"] = zaman, ["imza_hasta"] = GrImzaPng.Uret(ad), ["imza_hekim"] = GrImzaPng.Uret(HekimAd(hekim)),
                ["cihaz_bilgisi"] = "GülüşRota masaüstü · demo", ["durum"] = "imzalandi" };
            foreach (var a in ek?.Alanlar ?? []) k[a] = ek![a];
            return K("onam", k);
        }
        // Reads back the saved items of a plan so their Id values can be put into session items;
        // later indexes such as kSelin[2] pick items by the order this call returns them.
        List<Kayit> Kalemler(long plan) => app.Kalemler("tedavi_plani", plan);
        // The params array becomes the session's line items; every seeded session shares the same
        // anesthesia, complaint and anamnez_okundu values.
        long Seans(long hasta, long hekim, string zaman, params Kayit[] kalemler)
            => K("seans", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["tarih"] = zaman, ["anestezi"] = "lokal", ["sikayet"] = "Planlı tedavi", ["anamnez_okundu"] = 1 }, kalemler.ToList());
        Kayit Yap(Kayit pk, Kayit? ek = null)
        {
            // Links the session item to its plan item through plan_kalem_id, copies the procedure
            // id, and marks it done at a 100 share; ek can add fields such as implant lot data.
            var k = new Kayit { ["plan_kalem_id"] = pk.Id, ["islem_id"] = pk["islem_id"], ["tamamlandi"] = 1, ["pay_orani"] = 100 };
            foreach (var a in ek?.Alanlar ?? []) k[a] = ek![a];
            return k;
        }
        long Randevu(long hasta, long hekim, string zaman, string unite, string tur, string durum, int sure = 30, long? plan = null)
            => K("randevu", new Kayit { ["hasta_id"] = hasta, ["hekim_id"] = hekim, ["baslangic"] = zaman, ["sure_dk"] = sure, ["unite"] = unite, ["tur"] = tur, ["durum"] = durum, ["tedavi_plani_id"] = plan });
        // belge_durumu is derived from belgeNo: with no number the payment is marked "kesilmedi",
        // with one it is "kesildi".
        long Tahsilat(long hasta, long? plan, string tarih, string tur, string yontem, string doviz, decimal tutar, string? belgeNo = null)
            => K("tahsilat", new Kayit { ["hasta_id"] = hasta, ["tedavi_plani_id"] = plan, ["tarih"] = tarih, ["tur"] = tur, ["odeme_yontemi"] = yontem, ["doviz"] = doviz, ["tutar"] = tutar,
                ["belge_durumu"] = belgeNo is null ? "kesilmedi" : "kesildi", ["belge_no"] = belgeNo });

        // ---- Selin: dört aydır süren, ödemesi geride kalan plan (hakediş kaynakları da buradan)
        long pSelin = K("tedavi_plani", new Kayit { ["hasta_id"] = selin, ["hekim_id"] = h1, ["tarih"] = Gun(-150), ["plan_adi"] = "Kanal ve kron", ["durum"] = "kabul",
            ["kabul_tarihi"] = Gun(-150), ["pesinat"] = 3000, ["taksit_sayisi"] = 6, ["ilk_taksit"] = Gun(-120) },
            [Kalem("KN3", "36"), Kalem("ZRK", "36"), Kalem("KD2", "46", "M,O"), Kalem("KD1", "47", "O")]);
        // Item 0 and item 1 are done in the two sessions below and item 2 is done today further
        // down; item 3 gets no session.
        var kSelin = Kalemler(pSelin);
        Onam(selin, "ENDO", pSelin, h1, Ay(-3, 4) + " 09:00:00");
        Onam(selin, "PROTEZ", pSelin, h1, Ay(-3, 4) + " 09:05:00");
        Onam(selin, "GENEL", pSelin, h1, Ay(-3, 4) + " 09:10:00");
        Seans(selin, h1, Ay(-3, 4) + " 10:00:00", Yap(kSelin[0]));
        Seans(selin, h1, Ay(-2, 6) + " 10:00:00", Yap(kSelin[1]));
        // Against a six-installment plan only the down payment of 3000 and one installment of 3540
        // are recorded, which leaves the plan behind on payments.
        Tahsilat(selin, pSelin, Gun(-150), "pesinat", "kart", "TRY", 3000, "EA-2025-0412");
        Tahsilat(selin, pSelin, Gun(-118), "taksit", "havale", "TRY", 3540);
        // A lab job with a delivery date and an arrival date a day before it.
        K("lab_is", new Kayit { ["hasta_id"] = selin, ["laboratuvar_id"] = lab, ["asama"] = "takildi", ["istenen_teslim"] = Ay(-2, 2), ["gelis_tarihi"] = Ay(-2, 1) });

        // ---- Ali: kabul edilmiş yerel plan, peşinat + taksit, seanslar, plansız işlem, iade
        long pAli = K("tedavi_plani", new Kayit { ["hasta_id"] = ali, ["hekim_id"] = h1, ["tarih"] = Ay(-1, 0), ["plan_adi"] = "Plan A", ["durum"] = "kabul", ["kabul_tarihi"] = Ay(-1, 0),
            ["pesinat"] = 5000, ["taksit_sayisi"] = 3, ["ilk_taksit"] = Tr.TarihEkle(Ay(-1, 0), 1, "month"), ["kapora_orani"] = 10 },
            [Kalem("DTS", "tum_agiz"), Kalem("KD1", "16", "O"), Kalem("KN1", "26"), Kalem("ZRK", "26")]);
        var kAli = Kalemler(pAli);
        Tahsilat(ali, pAli, Ay(-1, 0), "pesinat", "kart", "TRY", 5000, "EA-2025-0877");
        Onam(ali, "GENEL", pAli, h1, Ay(-1, 2) + " 09:00:00");
        Onam(ali, "ENDO", pAli, h1, Ay(-1, 2) + " 09:02:00");
        Onam(ali, "KVKK", null, h1, Ay(-1, 2) + " 09:04:00");
        // The photo consent is created as signed first, because G needs its id to mark it
        // withdrawn afterwards.
        long fotoAli = Onam(ali, "FOTO", null, h1, Ay(-1, 2) + " 09:06:00");
        G("onam", fotoAli, new Kayit { ["durum"] = "geri_alindi", ["geri_alma_nedeni"] = "Hasta sosyal medya paylaşım iznini geri çekti." });
        // The third item has no plan_kalem_id, so it is a procedure done in a session without a
        // matching plan item.
        Seans(ali, h1, Ay(-1, 2) + " 10:00:00", Yap(kAli[0]), Yap(kAli[1]), new Kayit { ["islem_id"] = Islem("PER"), ["dis_no"] = "16", ["tamamlandi"] = 1, ["pay_orani"] = 100 });
        Seans(ali, h1, Ay(-1, 9) + " 10:00:00", Yap(kAli[2]));
        // The refund is a separate row with tur "iade" and a positive amount of 500, not a
        // negative payment.
        Tahsilat(ali, pAli, Ay(-1, 9), "odeme", "nakit", "TRY", 2500);
        Tahsilat(ali, pAli, Ay(-1, 12), "iade", "nakit", "TRY", 500);
        K("lab_is", new Kayit { ["hasta_id"] = ali, ["laboratuvar_id"] = lab, ["asama"] = "olcu_gonderildi", ["istenen_teslim"] = Gun(-3) });

        // ---- Elif: paket fiyatlı implant planı (Mehmet Kaya), SW2K lotlu implant
        long pElif = K("tedavi_plani", new Kayit { ["hasta_id"] = elif, ["hekim_id"] = h2, ["tarih"] = Ay(-2, 0), ["plan_adi"] = "İmplant paketi", ["durum"] = "kabul", ["kabul_tarihi"] = Ay(-2, 0),
            ["paket_mi"] = 1, ["paket_fiyati"] = 52000, ["kapora_orani"] = 20 }, [Kalem("IMS", "46"), Kalem("IUK", "46"), Kalem("PAN", "tum_agiz")]);
        var kElif = Kalemler(pElif);
        // The deposit is 20% of the package price: 52000 × 20 / 100 = 10400.
        Tahsilat(elif, pElif, Ay(-2, 0), "kapora", "havale", "TRY", 10400, "EA-2025-0650");
        Onam(elif, "IMPLANT", pElif, h2, Ay(-1, 7) + " 09:00:00");
        // Items 2 and 0 are done in one session, with implant lot and UDI data merged into item 0
        // through Yap's ek; item 1 stays open.
        Seans(elif, h2, Ay(-1, 7) + " 10:00:00", Yap(kElif[2]), Yap(kElif[0], new Kayit { ["lot_no"] = "SW2K-24A17", ["seri_udi"] = "(01)07630031725498(17)290630(10)SW2K-24A17", ["implant_marka"] = "Straumann",
            ["implant_model"] = "BLT Roxolid SLActive", ["implant_cap"] = 4.1m, ["implant_boy"] = 10m }));
        K("lab_is", new Kayit { ["hasta_id"] = elif, ["laboratuvar_id"] = lab, ["asama"] = "olcu_gonderildi", ["istenen_teslim"] = Gun(10), ["gelis_tarihi"] = Gun(-1) });

        // ---- Emre: tamamlanmış ve ödenmiş plan; 12 ayda üç kez gelmedi
        long pEmre = K("tedavi_plani", new Kayit { ["hasta_id"] = emre, ["hekim_id"] = h2, ["tarih"] = Gun(-25), ["durum"] = "kabul" }, [Kalem("KON", "tum_agiz"), Kalem("DTS", "tum_agiz")]);
        var kEmre = Kalemler(pEmre);
        Seans(emre, h2, Gun(-25) + " 15:00:00", Yap(kEmre[0]), Yap(kEmre[1]));
        Tahsilat(emre, pEmre, Gun(-25), "odeme", "kart", "TRY", 3300, "EA-2025-0901");
        // Three missed check-ups at 200, 120 and 40 days ago, all within the last 365 days.
        foreach (var g in new[] { -200, -120, -40 }) Randevu(emre, h2, Gun(g) + " 17:00:00", "u2", "kontrol", "gelmedi");

        // ---- Mert (çocuk): taslak plan; Fatma: reddedilen plan; Deniz: sunulmuş plan, bekleyen onam
        long pMert = K("tedavi_plani", new Kayit { ["hasta_id"] = mert, ["hekim_id"] = h1, ["plan_adi"] = "Süt dişleri", ["durum"] = "taslak" }, [Kalem("SDD", "54", "O"), Kalem("FIS", "36"), Kalem("FLR", "tum_agiz")]);
        // The patient here is a child, so ek replaces the signer name and adds guardian name and
        // signature fields.
        Onam(mert, "GENEL", pMert, h1, Gun(-60) + " 11:00:00", new Kayit { ["imzalayan_ad"] = "Mert Çelik", ["veli_ad_soyad"] = "Gül Çelik", ["imza_veli"] = GrImzaPng.Uret("Gül Çelik") });
        // The id of this rejected plan is not kept, since nothing later refers to it.
        K("tedavi_plani", new Kayit { ["hasta_id"] = fatma, ["hekim_id"] = h4, ["plan_adi"] = "Estetik", ["durum"] = "reddedildi", ["indirim_orani"] = 25 }, [Kalem("LAM", "11"), Kalem("LAM", "21"), Kalem("BYZ", "tum_agiz")]);
        long pDeniz = K("tedavi_plani", new Kayit { ["hasta_id"] = deniz, ["hekim_id"] = h1, ["plan_adi"] = "Plan A", ["durum"] = "sunuldu", ["indirim_orani"] = 15 },
            [Kalem("KN1", "37"), Kalem("ZRK", "37"), Kalem("KD1", "15", "D")]);
        // This consent is saved directly rather than through Onam, so it has no signer, signatures
        // or signing time and stays "bekliyor".
        K("onam", new Kayit { ["hasta_id"] = deniz, ["sablon_id"] = Sablon("GENEL"), ["tedavi_plani_id"] = pDeniz, ["hekim_id"] = h1, ["durum"] = "bekliyor" });

        // ---- talepler: sağlık turizmi hattı
        long Talep(string ad, string tel, string ulke, string dil, string kaynak, string ilgi, decimal butce, string asama, int tarih, Kayit? ek = null)
        {
            // The currency is GBP only for country "GB"; every other country gets EUR. Every lead
            // is assigned h1 unless ek overrides hekim_id, as the arriving patient's lead does
            // with h3.
            var k = new Kayit { ["ad_soyad"] = ad, ["telefon"] = tel, ["ulke"] = ulke, ["dil"] = dil, ["kaynak"] = kaynak, ["ilgilenilen"] = ilgi, ["tahmini_butce"] = butce,
                ["doviz"] = ulke == "GB" ? "GBP" : "EUR", ["asama"] = asama, ["tarih"] = Gun(tarih), ["hekim_id"] = h1 };
            foreach (var a in ek?.Alanlar ?? []) k[a] = ek![a];
            return K("talep", k);
        }
        Talep("Olivia Brown", "+447700900456", "GB", "en", "instagram", "lamina,gulus", 6000, "yeni", -2);
        Talep("Lukas Schneider", "+491512345678", "DE", "de", "google", "implant", 9000, "iletisim", -12, new Kayit { ["sonraki_takip"] = Gun(-4) });
        Talep("Sophie Martin", "+33612345678", "FR", "fr", "web", "zirkonyum", 5000, "iletisim", -9, new Kayit { ["sonraki_takip"] = Gun(-1) });
        long tTeklif = Talep("Jan Jansen", "+31687654321", "NL", "nl", "araci", "all_on_4", 12000, "teklif", -15);
        // This offer plan is linked to the lead through talep_id and has no hasta_id.
        K("tedavi_plani", new Kayit { ["talep_id"] = tTeklif, ["hekim_id"] = h1, ["plan_adi"] = "All-on-4 teklifi", ["doviz"] = "EUR", ["durum"] = "sunuldu" }, [Kalem("AO4", "ust_cene"), Kalem("CBCT", "tum_agiz"), Kalem("OTL", null, null, 5)]);
        Talep("Emily Clark", "+447700900789", "GB", "en", "tavsiye", "beyazlatma", 1500, "kayip", -120);
        Talep("Igor Petrov", "+79161234567", "RU", "ru", "fuar", "implant", 7000, "kayip", -90);

        // Gelen turist (klinikte): varış 3 gün önce, SW2K implant, tercümanlı Türkçe onam.
        long tAnna = Talep("Anna de Vries", "+31611223344", "NL", "nl", "araci", "implant", 8000, "geldi", -40, new Kayit { ["otel_id"] = otel, ["transfer_firma_id"] = transfer,
            ["varis_zamani"] = Gun(-3) + " 13:10:00", ["varis_ucus_no"] = "PC1264", ["varis_havalimani"] = "Antalya Havalimanı (AYT)", ["donus_zamani"] = Gun(4) + " 18:30:00", ["donus_ucus_no"] = "PC1265",
            ["police_no"] = "AXA-NL-778812", ["hekim_id"] = h3 });
        // No hasta_id is passed in the lead's fields, yet one is read from the saved lead; the
        // value therefore comes out of the save for this stage. The `!` assumes the lead is found.
        long anna = app.Bul("talep", tAnna)!.Tam("hasta_id");
        // Passport and birth date go onto the patient record created from the lead, through an
        // update.
        G("hasta", anna, new Kayit { ["pasaport_no"] = "NX7781234", ["dogum_tarihi"] = "1971-03-02" });
        long pAnna = K("tedavi_plani", new Kayit { ["hasta_id"] = anna, ["talep_id"] = tAnna, ["hekim_id"] = h3, ["doviz"] = "EUR", ["durum"] = "kabul", ["tarih"] = Gun(-30), ["kapora_orani"] = 20 },
            [Kalem("IMS", "36"), Kalem("IUK", "36"), Kalem("TRF")]);
        Tahsilat(anna, pAnna, Gun(-30), "kapora", "havale", "EUR", 400);
        // In EUR this plan records a deposit of 400 and a payment of 600, then a refund of 50
        // further down.
        Tahsilat(anna, pAnna, Gun(-2), "odeme", "kart", "EUR", 600, "EA-2025-1120");
        Onam(anna, "IMPLANT", pAnna, h3, Gun(-2) + " 09:00:00", new Kayit { ["tercuman_ad_soyad"] = "Eva Bakker", ["imza_tercuman"] = GrImzaPng.Uret("Eva Bakker") });
        // Only the first plan item is done here, with its lot and UDI data; the other items stay
        // open.
        Seans(anna, h3, Gun(-2) + " 10:00:00", Yap(Kalemler(pAnna)[0], new Kayit { ["lot_no"] = "SW2K-25B03", ["seri_udi"] = "(01)07630031725498(17)300131(10)SW2K-25B03",
            ["implant_marka"] = "Straumann", ["implant_model"] = "BLT Roxolid SLActive", ["implant_cap"] = 4.1m, ["implant_boy"] = 10m }));
        Tahsilat(anna, pAnna, Gun(-1), "iade", "kart", "EUR", 50);
        Randevu(anna, h3, Gun(0) + " 16:00:00", "u3", "kontrol", "koltukta");

        // Vitrin turist: kaporası alınmış, 5 gün sonra gelecek; kurallara uygun program.
        long tJames = Talep("James Wilson", "+447700900321", "GB", "en", "araci", "implant,zirkonyum", 9000, "kapora", -30, new Kayit { ["araci_firma_id"] = acente, ["otel_id"] = otel,
            ["transfer_firma_id"] = transfer, ["varis_zamani"] = Gun(5) + " 11:20:00", ["varis_ucus_no"] = "BA2614", ["varis_havalimani"] = "Antalya Havalimanı (AYT)",
            ["donus_zamani"] = Gun(12) + " 16:40:00", ["donus_ucus_no"] = "BA2615", ["refakatci_sayisi"] = 1, ["police_no"] = "BUPA-UK-55410" });
        // The patient id is read back the same way as for the arriving patient above.
        long james = app.Bul("talep", tJames)!.Tam("hasta_id");
        G("hasta", james, new Kayit { ["pasaport_no"] = "GB5521907", ["dogum_tarihi"] = "1969-11-18" });
        long pJames = K("tedavi_plani", new Kayit { ["hasta_id"] = james, ["talep_id"] = tJames, ["hekim_id"] = h1, ["doviz"] = "GBP", ["durum"] = "kabul", ["tarih"] = Gun(-25), ["kapora_orani"] = 20 },
            [Kalem("IMS", "46"), Kalem("IUK", "46"), Kalem("ZRK", "11"), Kalem("ZRK", "21"), Kalem("OTL", null, null, 7)]);
        Tahsilat(james, pJames, Gun(-20), "kapora", "havale", "GBP", 1000, "EA-2025-1101");
        // dil "en" selects the English template; the consent in the next call uses the Turkish
        // default.
        Onam(james, "IMPLANT", pJames, h1, Gun(-20) + " 12:00:00", dil: "en");
        Onam(james, "RIZA", null, h1, Gun(-20) + " 12:02:00");
        Randevu(james, h1, Gun(6) + " 10:00:00", "u1", "muayene", "onaylandi", 30, pJames);
        Randevu(james, h1, Gun(7) + " 10:00:00", "u4", "cerrahi", "onaylandi", 90, pJames);
        Randevu(james, h1, Gun(11) + " 11:00:00", "u1", "kontrol", "planlandi", 30, pJames);

        // Kural ihlali olan ikinci kaporalı talep: dönüş günü cerrahi, otel çıkışı dönüşten önce.
        long tThomas = Talep("Thomas Müller", "+491701234567", "DE", "de", "google", "implant", 6000, "kapora", -20, new Kayit { ["otel_id"] = otel, ["transfer_firma_id"] = transfer,
            ["varis_zamani"] = Gun(2) + " 09:45:00", ["varis_ucus_no"] = "XQ140", ["varis_havalimani"] = "Antalya Havalimanı (AYT)", ["donus_zamani"] = Gun(6) + " 20:15:00", ["donus_ucus_no"] = "XQ141",
            ["otel_giris"] = Gun(2), ["otel_cikis"] = Gun(5) });
        long thomas = app.Bul("talep", tThomas)!.Tam("hasta_id");
        long pThomas = K("tedavi_plani", new Kayit { ["hasta_id"] = thomas, ["talep_id"] = tThomas, ["hekim_id"] = h2, ["doviz"] = "EUR", ["durum"] = "kabul", ["kapora_orani"] = 20 }, [Kalem("IMO", "26")]);
        // A deposit of 110 EUR is recorded against a single-item plan.
        Tahsilat(thomas, pThomas, Gun(-15), "kapora", "havale", "EUR", 110);
        Randevu(thomas, h2, Gun(6) + " 09:00:00", "u4", "cerrahi", "onaylandi", 60, pThomas);
        Talep("Oliver Smith", "+447700900654", "GB", "en", "web", "zirkonyum", 4000, "kabul", -6);

        // ---- bugünün randevuları
        Randevu(ali, h1, Gun(0) + " 09:30:00", "u1", "kontrol", "geldi", 30, pAli);
        Randevu(elif, h2, Gun(0) + " 11:00:00", "u2", "tedavi", "planlandi", 45, pElif);
        Randevu(deniz, h1, Gun(0) + " 14:00:00", "u1", "muayene", "planlandi", 30, pDeniz);
        Randevu(selin, h1, Gun(2) + " 15:00:00", "u1", "tedavi", "planlandi", 60, pSelin);

        // ---- bu ayın işleri (hakediş tahmini boş kalmasın)
        Seans(selin, h1, Gun(0) + " 08:30:00", Yap(kSelin[2]));
        Tahsilat(elif, pElif, Gun(0), "odeme", "kart", "TRY", 20000);

        // ---- hakedişler: ödenmiş, onaylanmış (seansı kilitler), hekim onayında, taslak
        long Hakedis(long hekim, int ay, string durum)
        {
            // bas is the first day of the target month and bit is the day before the next month's
            // first day, that is the month's last day. For ay = -3 the period covers the whole
            // month three months back.
            string bas = Ay(ay, 0), bit = Tr.TarihEkle(Ay(ay + 1, 0), -1);
            // Payout lines are computed from the doctor's row and the period, using the sessions
            // and payments already saved above. This is why every Hakedis call comes after all
            // other seeding.
            var satirlar = ClinicBilling.HakedisHesapla(app, app.Db.Satir("SELECT * FROM `hekim` WHERE `id` = ?", hekim), bas, bit);
            // Every payout starts as "taslak" and is then moved forward one status at a time.
            long id = K("hakedis", new Kayit { ["hekim_id"] = hekim, ["donem_bas"] = bas, ["donem_bit"] = bit, ["durum"] = "taslak" }, satirlar);
            // Take uses the target status's position in the list. For "onaylandi" (index 2) it
            // applies "hekim_onayinda" then "onaylandi". For "taslak" (index 0) it applies
            // nothing. An unknown status gives IndexOf -1, Take(-1) yields nothing, and the record
            // stays "taslak".
            foreach (var d in new[] { "hekim_onayinda", "onaylandi", "odendi" }.Take(Array.IndexOf(new[] { "taslak", "hekim_onayinda", "onaylandi", "odendi" }, durum)))
                G("hakedis", id, new Kayit { ["durum"] = d });
            return id;
        }
        // The month three months back contains the first session of the delayed plan, dated Ay(-3,
        // 4), and this payout is moved through three status updates to "odendi".
        Hakedis(h1, -3, "odendi");
        // The month two months back contains that plan's second session, dated Ay(-2, 6).
        Hakedis(h1, -2, "onaylandi");
        Hakedis(h2, -1, "hekim_onayinda");
        // This doctor is paid a fixed salary and has no seeded sessions; the record stays "taslak"
        // with no updates.
        Hakedis(h4, -1, "taslak");
    }
}
