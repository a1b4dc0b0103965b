/*
 * Writes clinic documents through a BelgeYazici: a treatment quotation, a consent form, an implant
 * passport, a doctor's earnings statement, a flight and hotel program and a payment receipt. Each
 * public method takes the writer, the main record and the Uygulama. It fetches linked rows through
 * ClinicBilling.Satir, app.Kalemler or a direct query, then builds label–value pairs and table
 * rows and writes boxes, tables, totals, notes and signature blocks in reading order. Record text
 * passes through K before it goes into the markdown-style strings. Teklif and YolculukProgrami
 * choose Turkish or English with a local Localize helper, while the other methods use fixed
 * Turkish or bilingual labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace ObvoTra
{
    /// <summary>
    /// Belge dökümleri: teklif, onam formu, implant pasaportu, hakediş dökümü,
    /// tahsilat makbuzu, uçuş-konaklama programı.
    /// </summary>
    public static class GrBelgeler
    {
        /// <summary>
        /// Turns any field value into text and escapes it, so names and free text typed by users
        /// cannot add formatting. Markers the code adds itself, such as the ** around totals, are
        /// added outside K so they still take effect.
        /// </summary>
        private static string K(object x) => BelgeBicim.Kacis(Cevir.Metin(x));   // markdown özel karakterleri için

        /// <summary>
        /// Integers and date patterns are formatted with the invariant culture, so visit numbers,
        /// tooth numbers and dd.MM.yyyy dates come out the same whatever the thread culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>"data:image/png;base64,…" imzasının ham baytları; imza yoksa ya da bozuksa null.</summary>
        private static byte[] ImzaBaytlari(object veri)
        {
            // The value is decoded only after ClinicBilling.ImzaGecerli accepts it; otherwise null
            // is returned and callers draw an empty space instead.
            if (!ClinicBilling.ImzaGecerli(veri)) return null;
            try
            {
                var s = (string)veri;
                // Skips the fixed data-URL prefix by its length, 22 characters, so only the base64
                // payload is decoded. This depends on the text starting with exactly that prefix.
                int on = "data:image/png;base64,".Length;
                // Convert.FromBase64String throws FormatException on malformed payloads, and the
                // catch below turns that into null.
                return Convert.FromBase64String(s.Substring(on));
            }
            catch (FormatException) { return null; }    // bozulmuş satır — belge yine dökülür
        }

        // ============================================================ Teklif ==

        /// <summary>
        /// Tedavi planının toplu teklif belgesi: hasta kutusu, ziyaret gruplu işlem tablosu, isteğe
        /// bağlı paket fiyatı, toplamlar (döviz ve TL), kapora/taksit ve koşul notları, imzalar.
        /// </summary>
        public static void Teklif(BelgeYazici b, Kayit p, Uygulama app)
        {
            // Only the exact value "en" switches to English. An empty or any other language code
            // gives Turkish.
            bool IsEnglish = p.Metin("dil") == "en";
            string Localize(string tr, string ing) => IsEnglish ? ing : tr;
            // An empty currency field is treated as Turkish lira, and every later currency check
            // compares against "TRY".
            string dvz = Cevir.Bos(p["doviz"]) ? "TRY" : p.Metin("doviz");
            // Each linked row is fetched only when its id is filled in, so hasta, talep and hekim
            // may each be null below.
            Kayit hasta = Cevir.Bos(p["hasta_id"]) ? null : ClinicBilling.Satir(app, "hasta", p.Tam("hasta_id"));
            Kayit talep = Cevir.Bos(p["talep_id"]) ? null : ClinicBilling.Satir(app, "talep", p.Tam("talep_id"));
            Kayit hekim = Cevir.Bos(p["hekim_id"]) ? null : ClinicBilling.Satir(app, "hekim", p.Tam("hekim_id"));
            // ?? binds tighter than ?:, so the name is the patient's first and last name, or else
            // the request's ad_soyad, or else "—" when neither exists.
            string ad = hasta != null ? hasta.Metin("ad") + " " + hasta.Metin("soyad") : talep?.Metin("ad_soyad") ?? "—";
            string ulke = hasta != null ? hasta.Metin("uyruk") : talep?.Metin("ulke") ?? "";
            string hekimAd = hekim != null ? app.Goster("hekim", "unvan", hekim["unvan"]) + " " + hekim.Metin("ad_soyad") : "—";
            // The patient's phone is used only when it is non-empty; otherwise the request's phone
            // is used, and an empty string when there is no request.
            string tel = hasta != null && !Cevir.Bos(hasta["telefon"]) ? hasta.Metin("telefon") : talep?.Metin("telefon") ?? "";
            var LeftPairs = new List<(string, string)>
            {
                (Localize("Ad soyad", "Name"), K(ad)),
            };
            // The country row is left out for Turkey and for an empty value. A code missing from
            // Ulkeler is shown as the raw code.
            if (ulke.Length > 0 && ulke != "TR")
                LeftPairs.Add((Localize("Ülke", "Country"), ClinicBilling.Ulkeler.TryGetValue(ulke, out var ulkeAd) ? ulkeAd : ulke));
            LeftPairs.Add((Localize("Telefon", "Phone"), Tr.TelefonBicim(tel)));
            // The currency row adds the exchange rate in ₺ only for foreign currencies, so a TRY
            // plan shows just "TRY".
            var RightPairs = new List<(string, string)>
            {
                (Localize("Plan no", "Plan no"), K(p.Metin("plan_no") + (Cevir.Bos(p["plan_adi"]) ? "" : " · " + p.Metin("plan_adi")))),
                (Localize("Tarih", "Date"), Tr.TarihBicim(p["tarih"])),
                (Localize("Geçerlilik", "Valid until"), Tr.TarihBicim(p["gecerlilik_tarihi"])),
                (Localize("Hekim", "Dentist"), K(hekimAd)),
                (Localize("Para birimi", "Currency"), dvz + (dvz != "TRY" ? " · " + Localize("kur", "rate") + " " + Tr.SayiKisa(p["kur"]) + " ₺" : "")),
            };
            // Patient details go in the left column and plan details in the right column of one
            // two-column block.
            b.IkiSutun(s =>
                {
                    s.Kutu(Localize("Hasta", "Patient"), k =>
                        k.TanimTablosu(LeftPairs));
                },
                s =>
                {
                    s.Kutu(Localize("Teklif", "Quotation"), k =>
                        k.TanimTablosu(RightPairs));
                });
            // Satırlar ziyaret başlığıyla gruplanır
            var satirlar = app.Kalemler("tedavi_plani", p.Id).Where(x => x.Metin("durum") != "iptal").ToList();
            // Table rows are built as six-cell arrays so that visit header rows and item rows
            // share the same column count.
            var gruplu = new List<IReadOnlyList<string>>();
            // Keyed by numeric tooth number, so the FDI summary lists teeth in ascending order,
            // e.g. 11, 21, 36, not in the order items were entered.
            var disPlan = new SortedDictionary<int, List<string>>();     // diş-bazlı plan (diş numarası sırasında)
            // Groups items by visit number in ascending order. Each group first adds a bold "N.
            // ziyaret" or "Visit N" row padded with five empty cells.
            foreach (var ziyaret in satirlar.GroupBy(x => x.Tam("ziyaret_no")).OrderBy(g => g.Key))
            {
                gruplu.Add(new[] { "**" + Localize(ziyaret.Key.ToString(Inv) + ". ziyaret", "Visit " + ziyaret.Key.ToString(Inv)) + "**", "", "", "", "", "" });
                foreach (var kalem in ziyaret)
                {
                    var islem = ClinicBilling.Satir(app, "islem", kalem.Tam("islem_id"));
                    // English output uses the procedure's ad_en when it is filled in and falls
                    // back to the Turkish name. A missing procedure row gives an empty name.
                    string ciktiAd = IsEnglish && islem != null && !Cevir.Bos(islem["ad_en"]) ? islem.Metin("ad_en") : (islem?.Metin("ad") ?? "");
                    // Numeric tooth values are printed as they are. Non-numeric values are shown
                    // through app.Goster as their display label.
                    string dis = Cevir.Bos(kalem["dis_no"]) ? "" : (ClinicBilling.Rakam(kalem["dis_no"]) ? kalem.Metin("dis_no") : app.Goster("plan_kalem", "dis_no", kalem["dis_no"]));
                    // Only numeric tooth numbers feed the tooth-by-tooth plan. Labelled values
                    // such as whole-jaw items appear only in the table.
                    if (ClinicBilling.Rakam(kalem["dis_no"]))
                    {
                        int dn = int.Parse(kalem.Metin("dis_no"), Inv);
                        if (!disPlan.TryGetValue(dn, out var lst)) disPlan[dn] = lst = new List<string>();
                        lst.Add(ciktiAd);
                    }
                    // Surfaces lose their commas, e.g. "M,O,D" becomes "MOD" after the tooth
                    // number. The discount cell stays blank unless the discount is above zero.
                    gruplu.Add(new[]
                    { dis + (Cevir.Bos(kalem["yuzeyler"]) ? "" : " " + kalem.Metin("yuzeyler").Replace(",", "")),
                      K(ciktiAd), kalem.Tam("adet").ToString(Inv),
                      ClinicBilling.Para(kalem["birim_fiyat"], dvz), kalem.Ondalik("indirim") > 0 ? "%" + Tr.SayiKisa(kalem["indirim"]) : "",
                      ClinicBilling.Para(kalem["tutar"], dvz) });
                }
            }
            // The index array picks columns by zero-based position, 2 to 5, which are quantity,
            // unit price, discount and amount. It plays the same role as the sag argument passed
            // to TabloYaz further down.
            b.Tablo(new[] { Localize("Diş", "Tooth"), Localize("İşlem", "Procedure"), Localize("Adet", "Qty"), Localize("Birim fiyat", "Unit price"), Localize("İnd.", "Disc."), Localize("Tutar", "Amount") }, gruplu,
                new[] { 2, 3, 4, 5 });

            // Totals are read from the plan's stored fields rather than summed from the rows
            // above.
            var toplam = new List<(string, string)> { (Localize("Liste fiyatı", "List price"), ClinicBilling.Para(p["brut_toplam"], dvz)) };
            // The after-line-discount row appears only when the subtotal is more than half a cent
            // below the gross total. For a gross of 1000, a subtotal of 999.996 is not shown,
            // while 999.99 is.
            if (p.Ondalik("ara_toplam") < p.Ondalik("brut_toplam") - 0.005m)
                toplam.Add((Localize("Satır indirimleri sonrası", "After line discounts"), ClinicBilling.Para(p["ara_toplam"], dvz)));
            // A package price above zero takes precedence, and the general discount row is then
            // left out even if a rate or amount is stored.
            if (!Cevir.Bos(p["paket_mi"]) && p.Ondalik("paket_fiyati") > 0)
                toplam.Add((Localize("Paket fiyatı", "Package price"), ClinicBilling.Para(p["paket_fiyati"], dvz)));
            else if (p.Ondalik("indirim_orani") > 0 || p.Ondalik("indirim_tutari") > 0)
                toplam.Add((Localize("Genel indirim", "Discount"), ((p.Ondalik("indirim_orani") > 0 ? "%" + Tr.SayiKisa(p["indirim_orani"]) + " " : "") +
                                          (p.Ondalik("indirim_tutari") > 0 ? "− " + ClinicBilling.Para(p["indirim_tutari"], dvz) : "")).Trim()));
            toplam.Add((Localize("Genel toplam", "Total"), ClinicBilling.Para(p["genel_toplam"], dvz)));
            b.Toplamlar(toplam);
            // The TRY equivalent line is printed only on Turkish quotations in a foreign currency.
            if (dvz != "TRY" && !IsEnglish)
                b.Paragraf("TRY karşılığı: **" + Tr.ParaBicim(p["genel_toplam_try"], "₺") + "**", Hiza.Sag);

            // Dişlere göre plan (FDI)
            if (disPlan.Count > 0)
                b.Kutu(Localize("Dişlere göre plan (FDI)", "Plan by tooth (FDI)"), new[]
                    { string.Join(" · ", disPlan.Select(x => "**" + x.Key.ToString(Inv) + "**: " + K(string.Join(", ", x.Value.Distinct())))) });

            // The deposit is the total times the deposit rate divided by 100, rounded to 2 places.
            // For example, 4250 × 30 / 100 = 1275.00. A zero or empty rate gives 0, and the
            // deposit note is then skipped.
            decimal kapora = ClinicBilling.Yuvarla(p.Ondalik("genel_toplam") * p.Ondalik("kapora_orani") / 100, 2);
            var not = new List<string>();
            if (kapora > 0)
                not.Add(Localize("Cerrahi ve ilk tedavi randevusu için kapora: %" + Tr.SayiKisa(p["kapora_orani"]) + " (" + ClinicBilling.Para(kapora, dvz) + ").",
                    "Deposit required before the first treatment / surgery appointment: " + Tr.SayiKisa(p["kapora_orani"]) + "% (" + ClinicBilling.Para(kapora, dvz) + ")."));
            // The payment-plan note appears only when there are instalments. Its down-payment part
            // appears only when the down payment is above zero.
            if (p.Tam("taksit_sayisi") > 0)
                not.Add(Localize("Ödeme planı: " + (p.Ondalik("pesinat") > 0 ? ClinicBilling.Para(p["pesinat"], dvz) + " peşinat + " : "") +
                           p.Tam("taksit_sayisi").ToString(Inv) + " taksit.",
                    "Payment plan: " + (p.Ondalik("pesinat") > 0 ? ClinicBilling.Para(p["pesinat"], dvz) + " down payment + " : "") +
                    p.Tam("taksit_sayisi").ToString(Inv) + " instalments."));
            // The validity note is always added, so the terms list is never empty.
            not.Add(Localize("Teklif " + Tr.TarihBicim(p["gecerlilik_tarihi"]) + " tarihine kadar geçerlidir. Muayene ve röntgen bulgularına göre plan değişebilir; değişiklik ücreti önceden bildirilir.",
                "This quotation is valid until " + Tr.TarihBicim(p["gecerlilik_tarihi"]) + ". The plan may change after clinical and radiographic examination; any change in price will be agreed in advance."));
            // The exchange-rate note is added only for foreign-currency plans.
            if (dvz != "TRY")
                not.Add(Localize("Döviz kuru teklif sunulduğunda sabitlenmiştir.",
                    "Prices are fixed in " + dvz + "; the exchange rate is locked when the quotation is presented."));
            not.Add(Localize("İmplant ve protetik işlemlerde garanti, düzenli kontrollere gelinmesi koşuluyla geçerlidir; implant bilgileri implant pasaportuyla verilir.",
                "Guarantees on implants and prosthetics are valid provided regular check-ups are attended; implant details are provided in an implant passport."));
            // Terms are joined one bullet per line under a bold heading. A note for the patient is
            // escaped and added after a blank line.
            b.Not("**" + Localize("Koşullar", "Terms") + "**\n" + string.Join("\n", not.Select(x => "• " + x)) +
                  (Cevir.Bos(p["hastaya_not"]) ? "" : "\n\n" + K(p["hastaya_not"])));

            // The patient signature uses the same name fallback as the header, but with an empty
            // string instead of "—" when there is no request.
            b.Imzalar(new Imza(Localize("Hekim", "Dentist"), hekimAd), new Imza(Localize("Hasta (kabul)", "Patient (acceptance)"), hasta != null ? hasta.Metin("ad") + " " + hasta.Metin("soyad") : talep?.Metin("ad_soyad") ?? ""));
        }

        /// <summary>
        /// Draws one signature cell. It shows the decoded image when there is one, or otherwise a
        /// 40-unit blank space, so the line and the escaped caption always follow at the same
        /// place.
        /// </summary>
        internal static void DrawSignature(BelgeIcerigi c, object veri, string etiket)
        {
            // Bozuk bir imza belgeyi düşürmez — imzasız dökülür.
            var kaynak = ImzaBaytlari(veri);
            if (kaynak != null) c.Gorsel(kaynak, 56f);
            else c.Bosluk(40);
            c.Cizgi();
            c.Paragraf(K(etiket));
        }

        // ============================================================ Onam ==

        /// <summary>Onam formu dökümü: şablon ve hasta bilgileri, geri alınmışsa uyarı, onam metni,
        /// hasta ve hekim imzaları, varsa veli/vasi ve tercüman imzaları, bütünlük özeti.</summary>
        public static void OnamFormu(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The patient id is used without an emptiness check, so a missing patient simply
            // leaves the patient and ID fields empty.
            Kayit hasta = ClinicBilling.Satir(app, "hasta", k.Tam("hasta_id"));
            // The integrity check runs once here, and its result only changes the wording of the
            // footer note.
            bool butunluk = ClinicBilling.OnamDogru(k);
            // The ID prefers the Turkish ID number, then the passport number with a "Pasaport "
            // prefix, and is otherwise empty.
            string kimlik = hasta == null ? "" : !Cevir.Bos(hasta["tckn"]) ? hasta.Metin("tckn")
                : (!Cevir.Bos(hasta["pasaport_no"]) ? "Pasaport " + hasta.Metin("pasaport_no") : "");
            b.Kutu(app.GorunumAdi("onam_sablon", k.Tam("sablon_id")), x =>
                x.TanimTablosu(new (string, string)[]
                {
                    ("Onam no", k.Metin("onam_no")),
                    ("Hasta", hasta == null ? "" : K(hasta.Metin("ad") + " " + hasta.Metin("soyad") + " · " + hasta.Metin("hasta_no"))),
                    ("Kimlik", K(kimlik)),
                    ("Dil / sürüm", (ClinicBilling.Diller.TryGetValue(k.Metin("dil"), out var d) ? d : k.Metin("dil")) + " · şablon sürümü " + k.Metin("sablon_surum")),
                }));
            // A revoked consent is still printed in full, with a bold warning giving the
            // revocation time and the escaped reason before the text.
            if (k.Metin("durum") == "geri_alindi")
                b.Not("**GERİ ALINDI** — " + Tr.TarihSaatBicim(k["geri_alma_zamani"]) + ": " + K(k["geri_alma_nedeni"]));

            // Prints the stored snapshot of the consent text with an empty title, rather than the
            // current template text.
            b.UzunMetin("", K(k["metin_anlik"]));

            // İmzalar
            b.IkiSutun(
                s => { DrawSignature(s, k["imza_hasta"], "Hasta: " + k.Metin("imzalayan_ad")); },
                s => { DrawSignature(s, k["imza_hekim"], "Hekim: " + (Cevir.Bos(k["hekim_id"]) ? "" : app.GorunumAdi("hekim", k.Tam("hekim_id")))); });
            // The second signature row is added only when a guardian or an interpreter is named.
            // Inside it, each column draws only when its own name is filled in, so one side may
            // stay empty.
            if (!Cevir.Bos(k["veli_ad_soyad"]) || !Cevir.Bos(k["tercuman_ad_soyad"]))
                b.IkiSutun(
                    s => { if (!Cevir.Bos(k["veli_ad_soyad"])) DrawSignature(s, k["imza_veli"], "Veli / vasi: " + k.Metin("veli_ad_soyad")); },
                    s => { if (!Cevir.Bos(k["tercuman_ad_soyad"])) DrawSignature(s, k["imza_tercuman"], "Tercüman: " + k.Metin("tercuman_ad_soyad")); });

            // Device details are shortened to 80 characters and escaped. The SHA-256 value is
            // printed as stored, followed by the verdict from the check above.
            b.Not("İmza zamanı: " + Tr.TarihSaatBicim(k["imza_zamani"]) +
                  " · Cihaz: " + K(Tr.Kisalt(k.Metin("cihaz_bilgisi"), 80)) +
                  "\nSHA-256: " + k.Metin("sha256") + " · " + (butunluk ? "Bütünlük doğrulandı." : "Özet tutmuyor!"));
        }

        // ============================================================ İmplant pasaportu ==

        /// <summary>Hastanın implant pasaportu: kimlik bilgileri, implant satırları (marka, model, çap×boy,
        /// lot, seri/UDI, tarih, garanti bitişi), kontrol takvimi, garanti koşulları ve imza/kaşe
        /// alanları.</summary>
        public static void ImplantPasaportu(BelgeYazici b, Kayit hasta, Uygulama app)
        {
            // Selects completed session items of this patient that count as implant work: implant
            // category, the implant_kron outcome, or any recorded lot number. Rows are ordered by
            // session date, then tooth. The session date and doctor are aliased to s_tarih and
            // s_hekim so they cannot collide with columns from sk.*.
            var satirlar = app.Db.Satirlar(
                "SELECT sk.*, s.`tarih` AS s_tarih, s.`hekim_id` AS s_hekim, i.`ad`, i.`ad_en`, i.`kategori`, i.`garanti_yil` " +
                "FROM `seans_kalem` sk JOIN `seans` s ON s.`id` = sk.`seans_id` JOIN `islem` i ON i.`id` = sk.`islem_id` " +
                "WHERE s.`hasta_id` = ? AND sk.`tamamlandi` = 1 AND (i.`kategori` = 'implant' OR i.`sonuc_durumu` = 'implant_kron' OR sk.`lot_no` IS NOT NULL) " +
                "ORDER BY s.`tarih`, sk.`dis_no`", hasta.Id);
            // The labels are bilingual in one string; this document has no language switch.
            b.Kutu("İmplant pasaportu / Implant passport", x =>
                x.TanimTablosu(new (string, string)[]
                {
                    ("Hasta / Patient", K(hasta.Metin("ad") + " " + hasta.Metin("soyad"))),
                    ("Kimlik / ID", !Cevir.Bos(hasta["tckn"]) ? hasta.Metin("tckn") : !Cevir.Bos(hasta["pasaport_no"]) ? "Passport " + K(hasta["pasaport_no"]) : "—"),
                    ("Doğum tarihi / Date of birth", Tr.TarihBicim(hasta["dogum_tarihi"])),
                    ("Hasta no / Patient no", hasta.Metin("hasta_no")),
                }));
            // The ordinal SortedSet drops repeated check-up dates and sorts them as text. That
            // order is chronological only when the stored dates are written year first.
            var kontroller = new SortedSet<string>(StringComparer.Ordinal);
            var satirDizi = new List<IReadOnlyList<string>>();
            foreach (var s in satirlar)
            {
                // The size column is filled when either the diameter or the length is present,
                // each printed with one decimal. Otherwise the cell is empty.
                string olc = (!Cevir.Bos(s["implant_cap"]) || !Cevir.Bos(s["implant_boy"]))
                    ? Tr.SayiKisa(s["implant_cap"], 1) + " × " + Tr.SayiKisa(s["implant_boy"], 1) + " mm" : "";
                satirDizi.Add(new[]
                {
                    s.Metin("dis_no"), K(s["ad"]) + "\n" + K(s["ad_en"]),
                    K((s.Metin("implant_marka") + " " + s.Metin("implant_model")).Trim()), olc,
                    K(s["lot_no"]), K(s["seri_udi"]), Tr.TarihBicim(s["s_tarih"]), Tr.TarihBicim(s["garanti_bitis"]),
                });
                // Each row's check-up date is collected while the table is built, so the schedule
                // box only lists dates from implant rows.
                if (!Cevir.Bos(s["kontrol_tarihi"])) kontroller.Add(s.Metin("kontrol_tarihi"));
            }
            // With no matching rows, a bilingual note replaces the table. The schedule, terms and
            // signatures are still written.
            if (satirDizi.Count == 0)
                b.Not("Bu hastaya kayıtlı implant uygulaması yok. / No implant recorded for this patient.");
            else
                BelgeServisi.TabloYaz(b, new[] { "Diş / Tooth", "İşlem / Procedure", "Marka, model / Brand, model", "Çap × boy / Ø × L", "Lot", "Seri / UDI", "Tarih / Date", "Garanti / Warranty" }, satirDizi, Array.Empty<int>());
            // The second line is null when the patient has no next check-up date.
            b.Kutu("Kontrol takvimi / Check-up schedule", new[]
            {
                kontroller.Count > 0 ? string.Join(" · ", kontroller.Select(x => Tr.TarihBicim(x))) : "—",
                Cevir.Bos(hasta["sonraki_kontrol"]) ? null : "Sonraki kontrol / Next check-up: **" + Tr.TarihBicim(hasta["sonraki_kontrol"]) + "**",
            });
            b.Not("**Garanti koşulları / Warranty terms**\n" +
                "Garanti, implantın kemikle kaynaşmaması ya da üretim kaynaklı kırılması durumunda geçerlidir; altı ayda bir kontrole gelinmesi, ağız hijyeninin sağlanması ve tedavi sonrası talimatlara uyulması koşuldur. Darbe, sigara ve kontrolsüz sistemik hastalık kaynaklı kayıplar kapsam dışıdır.\n" +
                "The warranty covers failure of osseointegration or manufacturing defects, provided check-ups are attended every six months, good oral hygiene is maintained and post-operative instructions are followed. Losses due to trauma, smoking or uncontrolled systemic disease are excluded. Please show this passport to any dentist treating you.");
            // Both signature blocks carry captions only, with no names.
            b.Imzalar("Hekim / Dentist", "Klinik kaşesi / Clinic stamp");
        }

        // ============================================================ Hakediş döküm ==

        /// <summary>Hakediş dökümü: dönem, dönemin satırları ve kesinti hesabı.</summary>
        public static void HakedisDokumu(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The doctor may be missing, in which case the title, name and IBAN fall back to empty
            // text.
            Kayit hekim = ClinicBilling.Satir(app, "hekim", k.Tam("hekim_id"));
            b.IkiSutun(
                s => { s.Kutu("Hekim", x => x.TanimTablosu(new (string, string)[]
                        { ("Ad soyad", K((hekim != null ? app.Goster("hekim", "unvan", hekim["unvan"]) + " " : "") + (hekim?.Metin("ad_soyad") ?? ""))),
                          ("Çalışma şekli", app.Goster("hakedis", "calisma_sekli", k["calisma_sekli"])), ("Baz", app.Goster("hakedis", "baz", k["baz"])),
                          ("IBAN", hekim?.Metin("iban") ?? "") })); },
                s => { s.Kutu("Dönem", x => x.TanimTablosu(new (string, string)[]
                        { ("Hakediş no", k.Metin("hakedis_no")), ("Dönem", Tr.TarihBicim(k["donem_bas"]) + " – " + Tr.TarihBicim(k["donem_bit"])),
                          ("Durum", app.Goster("hakedis", "durum", k["durum"]) + (Cevir.Bos(k["onay_zamani"]) ? "" : " · " + Tr.TarihSaatBicim(k["onay_zamani"]))) })); });
            // The deduction column adds the lab, material and POS costs. For example, 200 + 50 +
            // 30 gives 280 shown before the net amount.
            var kalemler = app.Kalemler("hakedis", k.Id).Select(s => (IReadOnlyList<string>)new[]
                { Tr.TarihBicim(s["tarih"]), Cevir.Bos(s["hasta_id"]) ? "" : K(app.GorunumAdi("hasta", s.Tam("hasta_id"))), K(s["aciklama"]),
                  Tr.ParaBicim(s["brut"]), Tr.ParaBicim(s.Ondalik("lab") + s.Ondalik("malzeme") + s.Ondalik("pos")), Tr.ParaBicim(s["net"]), "%" + Tr.SayiKisa(s["oran"], 1), Tr.ParaBicim(s["hakedis"]) }).ToList();
            // A single placeholder row of eight cells keeps the table in shape when the period has
            // no lines.
            if (kalemler.Count == 0) kalemler.Add(new[] { "Satır yok.", "", "", "", "", "", "", "" });
            // sag lists positions 3 to 7, which are the five numeric columns from gross to
            // earnings.
            BelgeServisi.TabloYaz(b, new[] { "Tarih", "Hasta", "Kaynak", "Brüt", "Düşüm", "Net", "Oran", "Hakediş" }, kalemler,
                sag: new[] { 3, 4, 5, 6, 7 });
            // The summary shows the statement's stored totals; it does not re-add the line values.
            var ozet = new List<(string, string)>
            {
                ("Brüt baz", Tr.ParaBicim(k["brut_toplam"])), ("Lab düşümü", Tr.ParaBicim(k["lab_toplam"])),
                ("Malzeme düşümü", Tr.ParaBicim(k["malzeme_toplam"])), ("POS düşümü", Tr.ParaBicim(k["pos_toplam"])),
                ("Net baz", Tr.ParaBicim(k["net_toplam"])), ("Yüzde hakediş", Tr.ParaBicim(k["hakedis_toplam"])),
            };
            string cs = k.Metin("calisma_sekli");
            // The fixed wage row appears only for the two salaried work modes.
            if (cs == "ucretli" || cs == "ucretli_arti_prim") ozet.Add(("Sabit ücret", Tr.ParaBicim(k["sabit_ucret"])));
            // The advance deduction is shown with a leading minus, and only when it is above zero.
            if (k.Ondalik("avans_mahsup") > 0) ozet.Add(("Avans mahsubu", "− " + Tr.ParaBicim(k["avans_mahsup"])));
            ozet.Add(("Ödenecek", Tr.ParaBicim(k["odenecek"])));
            b.Toplamlar(ozet);
            // The payable amount is also written out in words through Tr.Yaziyla, followed by the
            // period-lock remark and any escaped note.
            b.Not("Ödenecek tutar yazıyla: " + Tr.Yaziyla(k.Ondalik("odenecek")) + ". " +
                  "Onaylanan dönemin kaynak seans işlemleri ve tahsilatları kilitlenmiştir; sonradan yapılan iade ve iptaller sonraki dönemde düzeltme satırı olarak yer alır." +
                  (Cevir.Bos(k["not"]) ? "" : "\n" + K(k["not"])));
            b.Imzalar("Klinik / mesul müdür", "Hekim (okudum, onaylıyorum)");
        }

        // ============================================================ Yolculuk programı ==

        private static readonly (string tr, string ing)[] YolculukCeviri = { ("Varış uçuşu", "Arrival flight"), ("Havalimanı → otel transferi (iniş + 30 dk)", "Airport → hotel transfer (landing + 30 min)"),
                 ("Otel girişi", "Hotel check-in"), ("Otel çıkışı", "Hotel check-out"), ("Otel → havalimanı transferi (kalkış − 3 saat)", "Hotel → airport transfer (departure − 3 h)"), ("Dönüş uçuşu", "Return flight"), ("Seans", "Treatment session") };

        /// <summary>Uçuş–konaklama–transfer programı: hasta, konaklama ve transfer firması
        /// (varsa) ve zamana göre sıralanmış program tablosu.</summary>
        public static void YolculukProgrami(BelgeYazici b, Kayit t, Uygulama app)
        {
            // Here an empty language defaults to English, and only "tr" gives Turkish. This is the
            // opposite default from Teklif.
            bool IsEnglish = (Cevir.Bos(t["dil"]) ? "en" : t.Metin("dil")) != "tr";
            string Localize(string tr, string ing) => IsEnglish ? ing : tr;
            // Only the first element of the tuple from ClinicBilling.Yolculuk is used: the timed
            // program entries with Metin and Zaman.
            var program = ClinicBilling.Yolculuk(app, t).Item1;
            var otel = Cevir.Bos(t["otel_id"]) ? null : ClinicBilling.Satir(app, "cari_firma", t.Tam("otel_id"));
            var transfer = Cevir.Bos(t["transfer_firma_id"]) ? null : ClinicBilling.Satir(app, "cari_firma", t.Tam("transfer_firma_id"));
            b.IkiSutun(
                s => { s.Kutu(Localize("Hasta", "Patient"), x => x.TanimTablosu(new (string, string)[]
                    { (Localize("Ad soyad", "Name"), K(t["ad_soyad"]) + (t.Tam("refakatci_sayisi") > 0 ? " (+" + t.Tam("refakatci_sayisi").ToString(Inv) + ")" : "")),
                      (Localize("Telefon", "Phone"), Tr.TelefonBicim(t.Metin("telefon"))), (Localize("Sigorta poliçesi", "Insurance policy"), Cevir.Bos(t["police_no"]) ? "—" : K(t["police_no"])) })); },
                s => { s.Kutu(Localize("Konaklama ve transfer", "Hotel and transfer"), x => x.TanimTablosu(new (string, string)[]
                    { (Localize("Otel", "Hotel"), (otel == null ? "—" : K(otel["unvan"])) + (otel != null && !Cevir.Bos(otel["telefon"]) ? " · " + Tr.TelefonBicim(otel.Metin("telefon")) : "")),
                      (Localize("Giriş / çıkış", "Check-in / out"), Tr.TarihBicim(t["otel_giris"]) + " – " + Tr.TarihBicim(t["otel_cikis"])),
                      (Localize("Transfer", "Transfer"), (transfer == null ? "—" : K(transfer["unvan"])) + (transfer != null && !Cevir.Bos(transfer["telefon"]) ? " · " + Tr.TelefonBicim(transfer.Metin("telefon")) : "")) })); });
            // Weekday names start on Monday and are indexed with Tr.IsoGun minus one, so a day
            // number of 1 maps to Monday and 7 to Sunday.
            string[] gun = IsEnglish ? new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" }
                              : new[] { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };
            var satir = new List<IReadOnlyList<string>>();
            foreach (var o in program)
            {
                string m = o.Metin;
                // English output swaps the matched Turkish prefix and stops at the first match.
                // Lines with no known prefix stay in Turkish.
                if (IsEnglish) foreach (var (tr, ing) in YolculukCeviri)
                        if (m.StartsWith(tr, StringComparison.Ordinal)) { m = ing + m.Substring(tr.Length); break; }
                // Date and time use fixed invariant patterns, while the weekday name comes from
                // the selected language.
                satir.Add(new[] { gun[Tr.IsoGun(o.Zaman) - 1] + " " + o.Zaman.ToString("dd.MM.yyyy", Inv), o.Zaman.ToString("HH:mm", Inv), K(m) });
            }
            // A dash row keeps the table visible when the program is empty.
            if (satir.Count == 0) satir.Add(new[] { "—", "", "" });
            b.Tablo(new[] { Localize("Gün", "Day"), Localize("Saat", "Time"), Localize("Program", "Schedule") }, satir);
            b.Not(Localize("Seans saatleri klinik tarafından teyit edilir; uçuşunuz değişirse lütfen hemen koordinatörünüze bildirin. " +
                     "Cerrahi işlem sonrası uçuşa en erken ertesi gün izin verilir.",
                     "Session times are confirmed by the clinic; please inform your coordinator immediately if your flight changes. " +
                     "After surgery, flying is allowed at the earliest the following day."));
        }

        // ============================================================ Tahsilat makbuzu ==

        public static void Makbuz(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The patient is looked up without an emptiness check. The treatment plan is looked up
            // only when it is linked.
            Kayit hasta = ClinicBilling.Satir(app, "hasta", k.Tam("hasta_id"));
            Kayit plan = Cevir.Bos(k["tedavi_plani_id"]) ? null : ClinicBilling.Satir(app, "tedavi_plani", k.Tam("tedavi_plani_id"));
            // An empty currency counts as TRY, as in Teklif.
            string dvz = Cevir.Bos(k["doviz"]) ? "TRY" : k.Metin("doviz");
            // Only the type "iade" changes the box title to a refund receipt; every other type
            // prints as a payment receipt.
            bool iade = k.Metin("tur") == "iade";
            var ciftler = new List<(string, string)>
            {
                ("Makbuz no", k.Metin("makbuz_no")),
                ("Tarih", Tr.TarihBicim(k["tarih"])),
                ("Hasta", hasta == null ? "" : K(hasta.Metin("ad") + " " + hasta.Metin("soyad") + " · " + hasta.Metin("hasta_no"))),
            };
            if (plan != null) ciftler.Add(("Tedavi planı", K(plan.Metin("plan_no") + (Cevir.Bos(plan["plan_adi"]) ? "" : " · " + plan.Metin("plan_adi")))));
            ciftler.Add(("Tür / yöntem", app.Goster("tahsilat", "tur", k["tur"]) + " · " + app.Goster("tahsilat", "odeme_yontemi", k["odeme_yontemi"])));
            // The amount is bold in the receipt's own currency. Foreign currency adds the rate and
            // the TL amount, and Math.Abs removes any sign, so −1500 prints as 1500.
            ciftler.Add(("Tutar", "**" + ClinicBilling.Para(k["tutar"], dvz) + "**" +
                (dvz != "TRY" ? " (kur " + Tr.SayiKisa(k["kur"]) + " · " + Tr.ParaBicim(Math.Abs(k.Ondalik("tutar_try")), "₺") + ")" : "")));
            // The amount in words is always based on the TL amount without its sign, even when the
            // receipt is in a foreign currency.
            ciftler.Add(("Yazıyla", Tr.Yaziyla(Math.Abs(k.Ondalik("tutar_try")))));
            if (!Cevir.Bos(k["aciklama"])) ciftler.Add(("Açıklama", K(k["aciklama"])));
            b.Kutu(iade ? "İade makbuzu" : "Tahsilat makbuzu", x => x.TanimTablosu(ciftler));
            // Plan totals use the plan's currency, not the receipt's. The balance is the total
            // minus the amount collected, e.g. 5000 − 3200 = 1800.
            if (plan != null)
                b.Toplamlar(new[]
                {
                    ("Plan toplamı", ClinicBilling.Para(plan["genel_toplam"], plan["doviz"])),
                    ("Toplam tahsil edilen", ClinicBilling.Para(plan["tahsil_edilen"], plan["doviz"])),
                    ("Plan bakiyesi", ClinicBilling.Para(plan.Ondalik("genel_toplam") - plan.Ondalik("tahsil_edilen"), plan["doviz"])),
                });
            // Gives the fiscal document status as a display label and adds the escaped document
            // number when one is stored.
            b.Not("Bu makbuz kliniğin iç belgesidir; mali belge (serbest meslek makbuzu / e-Arşiv fatura) ayrıca düzenlenir. Mali belge durumu: " +
                  app.Goster("tahsilat", "belge_durumu", k["belge_durumu"]) + (Cevir.Bos(k["belge_no"]) ? "" : " · " + K(k["belge_no"])));
            b.Imzalar("Teslim alan", "Ödeyen");
        }
    }
}
