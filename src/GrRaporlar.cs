/*
 * Builds four manager report pages from database queries: overdue balances aged by currency,
 * pending and unpriced treatment items, implant lot/serial tracking, and a tourist-patient list.
 * Each public method takes the application and page context, runs SQL through app.Db, formats
 * values with the Tr and ClinicBilling helpers, and returns a vertical stack of Ui cards. The
 * implant and foreign-patient pages also fill a second list of plain values, which DisaAktar
 * exports with a matching header array. The implant page keeps its search box, headers and export
 * rows in an ImplantFilterState, so its button and Enter-key handlers can filter by the "lot"
 * parameter or export the rows collected in that render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using CY.Belge;

namespace ObvoTra;

/// <summary>Yönetici raporları: açık bakiye (YaşlandırmaTablosu), bekleyen tedavi,
/// implant (UDİ/lot) takip ve yabancı hasta listesi.</summary>
public static class GrRaporlar
{
    // ---- Açık bakiye (YaşlandırmaTablosu) ----
    public static object AcikBakiye(Uygulama app, SayfaBaglami b)
    {
        // Today's date serves both as the cutoff for overdue installments (vade < bugun) and as
        // the reference point for counting days overdue.
        var bugun = Tr.Bugun();
        var satirlar = new List<object[]>();
        var toplam = 0m;
        var kurum = app.Ayar("firma_adi");
        // Only patients who appear in at least one treatment plan are considered; a patient with
        // installments but no plan row never shows up here.
        foreach (var hastaId in app.Db.KolonTam(
            "SELECT DISTINCT `hasta_id` FROM `tedavi_plani` WHERE `hasta_id` IS NOT NULL"))
        {
            var bakiye = ClinicBilling.HastaBakiye(app, hastaId);
            var gecikenler = app.Db.Satirlar(
                "SELECT `vade`, `kalan`, `doviz` FROM `taksit` WHERE `hasta_id` = ? AND `durum` <> 'odendi' AND `vade` < ?",
                hastaId, bugun);
            // A balance up to 0.009 counts as zero, so sub-kuruş leftovers are ignored. A patient
            // is skipped only when both conditions hold, so a zero balance with one overdue
            // installment is still listed.
            if (bakiye <= 0.009m && gecikenler.Count == 0) continue;     // yalnız borçlular
            // Maps a currency code to four aging buckets (0–30, 31–60, 61–90, 90+ days), so
            // amounts in different currencies are never added together.
            var kova = new Dictionary<string, decimal[]>();
            foreach (var r in gecikenler)
            {
                // Math.Abs yields a positive day count whatever sign GunFarki returns for a past
                // due date.
                var g = Math.Abs(Tr.GunFarki(r["vade"], bugun));
                // An empty currency on an installment is treated as TRY.
                var doviz = Cevir.Bos(r["doviz"]) ? "TRY" : r.Metin("doviz");
                if (!kova.ContainsKey(doviz)) kova[doviz] = new decimal[] { 0, 0, 0, 0 };
                // Example: an installment 45 days overdue goes to index 1 (31–60), one 30 days
                // overdue to index 0, and one 91 days overdue to index 3. The remaining amount
                // (kalen) is what gets added.
                kova[doviz][g <= 30 ? 0 : g <= 60 ? 1 : g <= 90 ? 2 : 3] += r.Ondalik("kalan");
            }
            // Joins the non-zero totals of every currency in bucket i with " + ". For example, a
            // TRY amount and a EUR amount become two formatted amounts. The cell is an empty
            // string when no currency has anything in that bucket.
            string Kova(int i) => string.Join(" + ", kova.Where(d => d.Value[i] != 0).Select(d => ClinicBilling.Para(d.Value[i], d.Key)));
            var hasta = ClinicBilling.Satir(app, "hasta", hastaId);
            // The WhatsApp link is built only when the patient row exists. The message uses the
            // firma_adi setting, or the generic "kliniğimiz" when that setting is empty.
            var wa = hasta == null ? null : ClinicBilling.WhatsappLink(hasta["telefon"],
                $"Sayın {hasta.Metin("ad")} {hasta.Metin("soyad")}, {(string.IsNullOrEmpty(kurum) ? "kliniğimiz" : kurum)} nezdinde vadesi geçmiş ödemeniz bulunmaktadır. Bilgi için bize ulaşabilirsiniz.");
            toplam += Math.Max(0m, bakiye);        // aşırı tahsilat (eksi bakiye) toplama katılmaz
            satirlar.Add(new object[] {
                Ui.Baglanti(app.GorunumAdi("hasta", hastaId), () => Gezgin.Ac("hasta", hastaId)),
                Ui.Kalin(Tr.ParaBicim(bakiye, "₺")),
                Kova(0), Kova(1), Kova(2), Kova(3),
                wa == null ? null : Ui.Buton("WhatsApp", "baglanti", "whatsapp", () => Ileti.Baglanti(wa))
            });
        }
        // Each data row and the total row must have exactly seven cells, matching these seven
        // columns. The total row fills only the balance column.
        var tablo = Ui.Tablo(
            new[] { new TabloSutunu("Hasta", false, "2*"), new TabloSutunu("Bakiye (₺)", true, "Auto"),
                    new TabloSutunu("0–30 gün", true, "Auto"), new TabloSutunu("31–60", true, "Auto"),
                    new TabloSutunu("61–90", true, "Auto"), new TabloSutunu("90+", true, "Auto"),
                    new TabloSutunu("", false, "Auto") },
            satirlar,
            bos: "Açık bakiye ya da geciken taksit yok.",
            toplamSatiri: new object[] { Ui.Kalin("Toplam"), Ui.Kalin(Tr.ParaBicim(toplam, "₺")), null, null, null, null, null });
        return Ui.Dikey(12,
            Ui.Kart(tablo),
            Ui.Ipucu("Bakiye: seansta yapılmış plan kalemlerinin net payı (TRY karşılığı) − tahsilatlar. Yaşlandırma, vadesi geçmiş taksitlerin kalanını plan dövizinde gösterir."));
    }

    // ---- Bekleyen tedavi ----
    public static object Bekleyen(Uygulama app, SayfaBaglami b)
    {
        var satirlar = new List<object[]>();
        var toplam = 0m;
        // The cutoff date for the "60+ gün" badge, compared as a string with the last session date
        // below.
        var altmisGunOnce = Tr.TarihEkle(Tr.Bugun(), -60, "day");
        // Restricts the list to accepted or in-progress plans and to items that are planned or in
        // progress. It is ordered by patient, visit and sequence, so each patient's items stay
        // together.
        foreach (var k in app.Db.Satirlar(
            "SELECT pk.*, p.`plan_no`, p.`hasta_id`, p.`doviz`, p.`kur`, p.`id` AS pid " +
            "FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` " +
            "WHERE p.`durum` IN ('kabul','devam') AND pk.`durum` IN ('planlandi','yapiliyor') " +
            "ORDER BY p.`hasta_id`, pk.`ziyaret_no`, pk.`sira`"))
        {
            var doviz = Cevir.Bos(k["doviz"]) ? "TRY" : k.Metin("doviz");
            // Converts the item's share to TRY with the plan's rate unless the plan is in TRY.
            // Example: 100 in EUR with kur 35 gives 3500.
            var tlKarsilik = k.Ondalik("kalem_payi") * (doviz == "TRY" ? 1 : k.Ondalik("kur"));
            toplam += tlKarsilik;
            // Runs once per item, so a patient with several items is queried repeatedly for the
            // same latest session date.
            var sonSeans = app.Db.DegerMetin(
                "SELECT MAX(`tarih`) FROM `seans` WHERE `hasta_id` = ?", k.Tam("hasta_id"));
            // The ordinal string comparison orders dates correctly only when both values share a
            // sortable year-month-day format. A patient with no session is never flagged.
            var gec = !string.IsNullOrEmpty(sonSeans) && string.CompareOrdinal(sonSeans, altmisGunOnce) < 0;
            satirlar.Add(new object[] {
                app.GorunumAdi("hasta", k.Tam("hasta_id")),
                Ui.Baglanti(k.Metin("plan_no"), () => Gezgin.Ac("tedavi_plani", k.Tam("pid"))),
                k.Metin("dis_no"),
                app.GorunumAdi("islem", k.Tam("islem_id")),
                Ui.SecimRozeti(app, "plan_kalem", "durum", k["durum"]),
                ClinicBilling.Para(k["kalem_payi"], doviz),
                Tr.ParaBicim(tlKarsilik, "₺"),
                string.IsNullOrEmpty(sonSeans) ? (UIElement)Ui.Yazi("—")
                    : gec ? Ui.Yatay(6, Ui.Yazi(Tr.TarihBicim(sonSeans)), Ui.Rozet("60+ gün", "turuncu"))
                    : Ui.Yazi(Tr.TarihBicim(sonSeans))
            });
        }
        // Eight columns to match the eight cells per row. The TRY total sits at index 6, under the
        // "TRY" column.
        var tablo = Ui.Tablo(
            new[] { new TabloSutunu("Hasta", false, "1.4*"), new TabloSutunu("Plan"), new TabloSutunu("Diş"),
                    new TabloSutunu("İşlem", false, "2*"), new TabloSutunu("Durum"),
                    new TabloSutunu("Tutar", true), new TabloSutunu("TRY", true), new TabloSutunu("Son seans") },
            satirlar,
            bos: "Bekleyen tedavi yok.",
            zebra: true,
            toplamSatiri: new object[] { Ui.Kalin("Toplam"), null, null, null, null, null, Ui.Kalin(Tr.ParaBicim(toplam, "₺")), null });
        // Plansız yapılmış işlemler
        var plansiz = Ui.Tablo(
            new[] { new TabloSutunu("Hasta", false, "1.4*"), new TabloSutunu("Plan"), new TabloSutunu("Diş"),
                    new TabloSutunu("İşlem", false, "2*"), new TabloSutunu("Yapıldı"), new TabloSutunu("Liste fiyatı", true) },
            app.Db.Satirlar(
                "SELECT pk.*, p.`plan_no`, p.`hasta_id`, p.`id` AS pid, p.`doviz` " +
                "FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` " +
                "WHERE pk.`ucretlendirilmemis` = 1 ORDER BY pk.`id` DESC")
            .Select(k => new object[] { app.GorunumAdi("hasta", k.Tam("hasta_id")),
                Ui.Baglanti(k.Metin("plan_no"), () => Gezgin.Ac("tedavi_plani", k.Tam("pid"))),
                k.Metin("dis_no"), app.GorunumAdi("islem", k.Tam("islem_id")),
                Tr.TarihBicim(k["yapilma_tarihi"]), ClinicBilling.Para(k["tutar"], k["doviz"]) }).ToList(),
            bos: "Plansız yapılmış işlem yok.", zebra: true);
        // The second card lists items flagged ucretlendirilmemis whatever their plan or item
        // status, newest item id first. It shows tutar in the plan currency with no TRY
        // conversion.
        return Ui.Dikey(16,
            Ui.Kart(tablo, baslik: "Kabul edilmiş planlarda yapılmamış kalemler"),
            Ui.Kart(plansiz, baslik: "Plansız yapılan (ücretlendirilmemiş) işlemler"),
            Ui.Ipucu("Plansız işlemler seans kaydında otomatik olarak hastanın açık planına eklenir ve fiyat listesinden ücretlendirilir; hastaya bildirilip plana işlendiğini kontrol edin."));
    }

    // ---- İmplant (UDİ / lot) ----
    public static object Implant(Uygulama app, SayfaBaglami b)
    {
        // The state object holds the page context and app so that the handlers attached further
        // down can reach them after this method returns.
        var durum = new ImplantFilterState { PageContext = b, App = app };
        // The lot filter comes from the page's "lot" parameter, which ApplySearch sets.
        var lot = ClinicBilling.Metin(b.Al("lot"));
        // Selects completed session items whose procedure is in the implant category, or that
        // carry any lot number.
        var sql =
            "SELECT sk.*, s.`tarih` AS s_tarih, s.`hasta_id`, s.`hekim_id` AS s_hekim " +
            "FROM `seans_kalem` sk JOIN `seans` s ON s.`id` = sk.`seans_id` " +
            "JOIN `islem` i ON i.`id` = sk.`islem_id` " +
            "WHERE sk.`tamamlandi` = 1 AND (i.`kategori` = 'implant' OR sk.`lot_no` IS NOT NULL)";
        var parametre = new List<object>();
        // The lot condition and its parameter are added together, and only for a non-empty search,
        // so the placeholder count always matches the parameter list.
        if (lot.Length > 0)
        {
            sql += " AND " + app.Db.AraIfadesi("sk.`lot_no`");
            parametre.Add(app.Db.AraDegeri(lot));
        }
        var kayitlar = app.Db.Satirlar(sql + " ORDER BY s.`tarih` DESC", parametre);
        // This list is shared by reference with the state object and filled in the loop below, so
        // ExportCsv exports exactly the rows of this render.
        var disa = new List<IReadOnlyList<object>>();
        durum.Disa = disa;
        var satirlar = new List<object[]>();
        foreach (var k in kayitlar)
        {
            var hasta = ClinicBilling.Satir(app, "hasta", k.Tam("hasta_id"));
            // The ID column shows the TCKN when present, otherwise the passport number. It is
            // empty when the patient row is missing.
            var kimlik = hasta == null ? "" : (Cevir.Bos(hasta["tckn"]) ? hasta.Metin("pasaport_no") : hasta.Metin("tckn"));
            // The item's own physician takes precedence; if it is empty, the session's physician
            // (s_hekim) is used.
            var hekim = app.GorunumAdi("hekim", Cevir.Bos(k["hekim_id"]) ? k.Tam("s_hekim") : k.Tam("hekim_id"));
            var hastaAdi = hasta == null ? "" : hasta.Metin("ad") + " " + hasta.Metin("soyad");
            // The export row keeps twelve separate fields, including raw diameter and length, one
            // for each entry in Basliklar.
            disa.Add(new object[] { Tr.TarihBicim(k["s_tarih"]), hastaAdi, kimlik, k.Metin("dis_no"),
                k.Metin("implant_marka"), k.Metin("implant_model"), k["implant_cap"], k["implant_boy"],
                k.Metin("lot_no"), k.Metin("seri_udi"), hekim, Tr.TarihBicim(k["garanti_bitis"]) });
            // The display row has ten cells, with brand and model merged into one. If only the
            // length is present, the size cell starts with " × " followed by the length.
            satirlar.Add(new object[] { Tr.TarihBicim(k["s_tarih"]), hastaAdi, kimlik, k.Metin("dis_no"),
                (k.Metin("implant_marka") + " " + k.Metin("implant_model")).Trim(),
                (Cevir.Bos(k["implant_cap"]) ? "" : Tr.SayiKisa(k["implant_cap"], 1)) + (Cevir.Bos(k["implant_boy"]) ? "" : " × " + Tr.SayiKisa(k["implant_boy"], 1)),
                Ui.Kalin(k.Metin("lot_no")), k.Metin("seri_udi"), hekim, Tr.TarihBicim(k["garanti_bitis"]) });
        }
        // The search box is prefilled with the current lot, so the filter stays visible after a
        // reload.
        durum.SearchBox = Ui.Metin(null, lot, "Lot numarasıyla ara (geri çağırma)", minG: 0);
        durum.SearchBox.Width = 320;
        // Pressing Enter in the box runs the same search as the "Ara" button.
        durum.SearchBox.Kutu.KeyDown += durum.OnSearchKeyDown;
        // These twelve headers must stay aligned with the twelve fields of each export row.
        durum.Basliklar = new[] { "Tarih", "Hasta", "TCKN / Pasaport", "Diş", "Marka", "Model", "Çap (mm)", "Boy (mm)", "Lot", "Seri / UDI", "Hekim", "Garanti bitişi" };
        var aramaDugmeleri = new UIElement[] { durum.SearchBox,
            Ui.Buton("Ara", "ikincil", "ara", durum.ApplySearch),
            Ui.Buton("Excel / CSV (ÜTS / üretici)", "hayalet", "indir", durum.ExportCsv) };
        var tablo = Ui.Tablo(
            new[] { new TabloSutunu("Tarih"), new TabloSutunu("Hasta", false, "1.3*"), new TabloSutunu("TCKN / Pasaport"),
                new TabloSutunu("Diş"), new TabloSutunu("Marka / model", false, "1.6*"),
                new TabloSutunu("Çap × boy"), new TabloSutunu("Lot"), new TabloSutunu("Seri / UDI", false, "1.6*"),
                new TabloSutunu("Hekim", false, "1.1*"), new TabloSutunu("Garanti") },
            satirlar,
            bos: "Kayıtlı implant yok.",
            zebra: true);
        return Ui.Dikey(12,
            Ui.Kart(GrArayuz.Dugmeler(aramaDugmeleri)),
            Ui.Kart(tablo),
            Ui.Ipucu("ÜTS hastaya uygulama bildirimi ve üretici geri çağırması için hazır veri listesidir; ÜTS'ye otomatik gönderim yapılmaz."));
    }

    // ---- Yabancı hasta listesi (HealthTürkiye / mali müşavir) ----
    public static object Yabanci(Uygulama app, SayfaBaglami b)
    {
        // Formats export amounts with two fixed decimals in Tr.Kultur, unlike the
        // currency-formatted amounts in the on-screen table.
        string Sayi(decimal x) => x.ToString("0.00", Tr.Kultur);
        var disa = new List<IReadOnlyList<object>>();
        var satirlar = new List<object[]>();
        // Only patients with hasta_turu 'turist' are included, sorted by first name and then
        // surname.
        foreach (var h in app.Db.Satirlar(
            "SELECT * FROM `hasta` WHERE `hasta_turu` = 'turist' ORDER BY `ad`, `soyad`"))
        {
            var hid = h.Tam("id");
            // Takes the most recent request by arrival time, with id breaking ties. The arrival,
            // departure and policy fields come from it.
            var talep = app.Db.Satir(
                "SELECT * FROM `talep` WHERE `hasta_id` = ? ORDER BY `varis_zamani` DESC, `id` DESC LIMIT 1", hid);
            // Uses the newest plan (highest id) that is accepted, in progress or completed. Plans
            // in other states are ignored.
            var plan = app.Db.Satir(
                "SELECT * FROM `tedavi_plani` WHERE `hasta_id` = ? AND `durum` IN ('kabul','devam','tamamlandi') ORDER BY `id` DESC LIMIT 1", hid);
            // Collects the names of completed items across all of the patient's plans. Repeated
            // names are collapsed with a count prefix: a name appearing three times becomes "3× "
            // plus the name, in order of first appearance.
            var islemler = app.Db.Kolon(
                "SELECT i.`ad` FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` " +
                "JOIN `islem` i ON i.`id` = pk.`islem_id` WHERE p.`hasta_id` = ? AND pk.`durum` = 'yapildi'", hid)
                .Select(Cevir.Metin)
                .GroupBy(x => x)
                .Select(g => (g.Count() > 1 ? g.Count().ToString(ClinicBilling.Inv) + "× " : "") + g.Key)
                .ToList();
            // The sum of collections in TRY, or 0 when there are none.
            var tahsil = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`tutar_try`), 0) FROM `tahsilat` WHERE `hasta_id` = ?", hid);
            var komisyon = 0m;
            var firma = Cevir.Bos(h["araci_firma_id"]) ? null : ClinicBilling.Satir(app, "cari_firma", h.Tam("araci_firma_id"));
            // Commission is computed only when an intermediary firm is linked and its rate is
            // positive; otherwise it stays 0.
            if (firma != null && firma.Ondalik("komisyon_orani") > 0)
            {
                // The base is the plan's TRY total when komisyon_bazi is "plan_toplami" (0 if
                // there is no plan), and total collections otherwise. Example: rate 10 on a base
                // of 12000 gives 1200, rounded to two decimals.
                var taban = firma.Metin("komisyon_bazi") == "plan_toplami" ? plan?.Ondalik("genel_toplam_try") ?? 0m : tahsil;
                komisyon = ClinicBilling.Yuvarla(taban * firma.Ondalik("komisyon_orani") / 100m, 2);
            }
            var ad = h.Metin("ad") + " " + h.Metin("soyad");
            // Nationality codes missing from ClinicBilling.Ulkeler are shown as the raw code.
            var ulke = ClinicBilling.Ulkeler.TryGetValue(h.Metin("uyruk"), out var u) ? u : h.Metin("uyruk");
            var varis = talep == null ? "" : Tr.TarihSaatBicim(talep["varis_zamani"]);
            var donus = talep == null ? "" : Tr.TarihSaatBicim(talep["donus_zamani"]);
            var police = talep?.Metin("police_no") ?? "";
            var araciKurum = firma?.Metin("unvan") ?? "";
            // Thirteen export fields, one for each entry in basliklar. Plan columns are empty
            // strings when there is no plan.
            disa.Add(new object[] { ad, ulke, h.Metin("pasaport_no"), varis, donus, string.Join(", ", islemler),
                plan?.Metin("doviz") ?? "", plan == null ? "" : Sayi(plan.Ondalik("genel_toplam")),
                plan == null ? "" : Sayi(plan.Ondalik("genel_toplam_try")), Sayi(tahsil), police, araciKurum, Sayi(komisyon) });
            // The display row has eleven cells. The procedure list is shortened to 60 characters,
            // and commission is left blank when it is zero.
            satirlar.Add(new object[] { Ui.Baglanti(ad, () => Gezgin.Ac("hasta", hid)), ulke, h.Metin("pasaport_no"),
                varis, donus, Tr.Kisalt(string.Join(", ", islemler), 60), plan == null ? "" : ClinicBilling.Para(plan["genel_toplam"], plan["doviz"]),
                Tr.ParaBicim(tahsil, "₺"), police, araciKurum, komisyon == 0 ? "" : Tr.ParaBicim(komisyon, "₺") });
        }
        var basliklar = new[] { "Hasta", "Uyruk", "Pasaport", "Varış", "Dönüş",
            "Uygulanan işlemler", "Plan dövizi", "Plan toplamı", "TRY karşılığı",
            "Tahsil (TRY)", "Poliçe no", "Aracı kuruluş", "Komisyon (TRY)" };
        var tablo = Ui.Tablo(
            new[] { new TabloSutunu("Hasta", false, "1.3*"), new TabloSutunu("Uyruk"), new TabloSutunu("Pasaport"),
                new TabloSutunu("Varış"), new TabloSutunu("Dönüş"), new TabloSutunu("İşlemler", false, "2*", zayifla: true),
                new TabloSutunu("Plan", true), new TabloSutunu("Tahsil (₺)", true), new TabloSutunu("Poliçe"),
                new TabloSutunu("Aracı", false, "1.2*"), new TabloSutunu("Komisyon", true) },
            satirlar, bos: "Yabancı hasta kaydı yok.", zebra: true);
        // The export closure captures this render's disa and basliklar. The file name includes
        // today's date.
        return Ui.Dikey(12,
            GrArayuz.Dugmeler(Ui.Buton("Excel / CSV indir", "ikincil", "indir",
                () => DisaAktar.Tablo(app, "yabanci-hasta-listesi-" + Tr.Bugun(), "Yabancı hastalar", basliklar, disa))),
            Ui.Kart(tablo),
            Ui.Ipucu("HealthTürkiye bildirimi ve mali müşavir için hazır veri listesidir; portala otomatik gönderim yapılmaz. Komisyon, aracı kuruluş kartındaki oran ve baza (tahsilat ya da plan toplamı) göre hesaplanır."));
    }

    /// <summary>
    /// Holds the implant page's state for its event handlers. Implant sets every field before
    /// wiring ApplySearch, OnSearchKeyDown and ExportCsv, and those handlers depend on them.
    /// </summary>
    private sealed class ImplantFilterState
    {
        public SayfaBaglami PageContext;
        public MetinAlani SearchBox;
        public Uygulama App;
        public string[] Basliklar;
        public List<IReadOnlyList<object>> Disa;

        internal void ApplySearch()
        {
            // Stores the trimmed box text as the "lot" page parameter and calls Yenile. An empty
            // text falls into the unfiltered branch of Implant.
            PageContext.Parametre("lot", ClinicBilling.Metin(SearchBox.Deger)).Yenile();
        }

        internal void OnSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Other keys fall through to the text box's normal behaviour.
            if (e.Key == System.Windows.Input.Key.Enter)
                ApplySearch();
        }

        internal void ExportCsv()
        {
            // Exports the rows collected in the render that created this state, not a fresh query,
            // so data added later is not included.
            DisaAktar.Tablo(App, "implant-takip-" + Tr.Bugun(), "İmplant takip", Basliklar, Disa);
        }
    }
}
