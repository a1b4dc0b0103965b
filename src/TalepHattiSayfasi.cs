/*
 * Builds the request pipeline page. It loads talep records from the last 180 days, optionally
 * narrowed by the kaynak page parameter, and sorts them into columns that follow the option order
 * of the asama field. The page is stacked from a filter bar, summary figures, a kanban board and a
 * table of tourists who are arriving or already present. Changing the filter or moving a card to
 * another stage writes through app or PageContext and then calls PageContext.Yenile. Kart only
 * draws a card and hands clicks back to a callback that Ciz supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace ObvoTra
{
    /// <summary>
    ///  ▸  talep_hatti — talep takip panosu.
    /// </summary>
    public static class TalepHattiSayfasi
    {
        /// <summary>
        /// Builds every section into one vertical stack and returns it. Each closure reads the
        /// locals captured here, such as bugun, asamalar and yazYetki.
        /// </summary>
        public static object Ciz(Uygulama app, SayfaBaglami PageContext)
        {
            AlanTanim asamaAlan = app.Varlik("talep").Alan("asama");
            // If the asama field has no options, sira is empty, so the board has no columns and no
            // record is placed on it.
            OrderedDictionary<string, string> asamalar = asamaAlan.Secenekler ?? new OrderedDictionary<string, string>();
            // Column order is the options' insertion order. The "next stage" of a card is simply
            // the following key in this list.
            List<string> sira = asamalar.Keys.ToList();

            OrderedDictionary<string, string> kaynaklar = app.Varlik("talep").Alan("kaynak").Secenekler ?? new OrderedDictionary<string, string>();
            OrderedDictionary<string, string> ilgiSecenek = app.Varlik("talep").Alan("ilgilenilen").Secenekler ?? new OrderedDictionary<string, string>();

            // An empty filter adds no kaynak condition, so every source is listed.
            string kaynakFiltre = ClinicBilling.Metin(PageContext.Al("kaynak"));
            bool yazYetki = app.Kimlik.Izin("talep", "yaz");

            Kosul kosul = new Kosul { ["tarih >="] = Tr.TarihEkle(Tr.Bugun(), -180) };
            if (kaynakFiltre.Length > 0) { kosul["kaynak"] = kaynakFiltre; }

            // Grouping keeps this order, so within each column the earliest follow-up comes first.
            List<Kayit> talepler = app.Listele("talep", kosul, "sonraki_takip ASC, tarih DESC");

            // Records whose asama is not an option key are left off the board. They still count in
            // the acik and kabul figures, because those read talepler directly.
            Dictionary<string, List<Kayit>> sutun = sira.ToDictionary(x => x, _ => new List<Kayit>(), StringComparer.Ordinal);
            foreach (Kayit t in talepler)
            {
                // TryGetValue keeps unknown stages from throwing.
                if (sutun.TryGetValue(t.Metin("asama"), out List<Kayit>? d)) { d.Add(t); }
            }

            // Both overdue checks compare dates as strings, so they rely on sonraki_takip and
            // Tr.Bugun sharing one textual format.
            string bugun = Tr.Bugun();

            // Uses the column's stage rather than the record's, and excludes the won stages kabul,
            // kapora and geldi. It drives the red styling of a card.
            bool IsOverdue(Kayit t, string a)
            {
                return !Cevir.Bos(t["sonraki_takip"]) && string.CompareOrdinal(t.Metin("sonraki_takip"), bugun) < 0
                    && a is not ("kabul" or "kapora" or "geldi");
            }

            // Used only on acik, which already drops geldi and kayip. For example, a record still
            // in an early stage whose follow-up was yesterday is counted.
            bool IsFollowUpDue(Kayit t)
            {
                return !Cevir.Bos(t["sonraki_takip"]) && string.CompareOrdinal(t.Metin("sonraki_takip"), bugun) < 0
                    && t.Metin("asama") is not ("kabul" or "kapora");
            }

            SecimAlani kaynakSecim = Ui.Secim(null, kaynaklar.Select(kv => new SecimOgesi(kv.Key, kv.Value, null, null)), kaynakFiltre.Length > 0 ? kaynakFiltre : null, "Tüm kaynaklar");
            kaynakSecim.Width = 240;
            // Clearing all parameters first means that picking "Tüm kaynaklar", an empty value,
            // removes the filter entirely before the refresh.
            kaynakSecim.Degisti += delegate
            {
                PageContext.Parametreler.Clear();
                if (!string.IsNullOrEmpty(kaynakSecim.SeciliDeger)) { PageContext.Parametreler["kaynak"] = kaynakSecim.SeciliDeger; }
                PageContext.Yenile();
            };

            WrapPanel ustBilgi = GrArayuz.Dugmeler(
                kaynakSecim,
                yazYetki ? Ui.Buton("Yeni talep", "ana", "ekle", delegate { if (Gezgin.YeniKayit("talep") is not null) { PageContext.Yenile(); } }) : null);

            // — özet sayılar ———————————————————————————————————————
            List<Kayit> acik = talepler.Where(t => t.Metin("asama") is not "geldi" and not "kayip").ToList();
            int gecikmis = acik.Count(IsFollowUpDue);
            // kabul, kapora and geldi are all counted as won.
            int kabul = talepler.Count(t => t.Metin("asama") is "kabul" or "kapora" or "geldi");
            // This reads from sutun, so lost records count only when "kayip" is an asama option
            // key.
            int kayip = sutun.TryGetValue("kayip", out List<Kayit>? k) ? k.Count : 0;
            // Conversion is won / (won + lost), and open requests are ignored. For example, 6 won
            // and 2 lost gives 600 / 8 = 75, shown as "%75". A zero denominator shows "—" instead
            // of dividing.
            int donusumPayi = kabul + kayip;
            Yigin ozet = Ui.Dikey(16,
                Ui.Kart(ustBilgi),
                Ui.Izgara(new UIElement[]
                {
                    Ui.Istatistik("Açık talep", acik.Count.ToString(ClinicBilling.Inv), "dunya", "mor"),
                    Ui.Istatistik("Takibi geciken", gecikmis.ToString(ClinicBilling.Inv), "saat", gecikmis > 0 ? "kirmizi" : "gri"),
                    Ui.Istatistik("Dönüşüm (180 gün)", donusumPayi > 0 ? "%" + Tr.SayiKisa((kabul * 100m) / donusumPayi, 0) : "—", "artis", "yesil",
                        kabul.ToString(ClinicBilling.Inv) + " kabul / " + kayip.ToString(ClinicBilling.Inv) + " kayıp"),
                }, 3, 16, 200));

            // — kanban —————————————————————————————————————————————
            Grid panoIzgara = new Grid();
            // Kept apart from i because the kayip stage is skipped, so grid columns stay
            // contiguous.
            int sutunIndeks = 0;
            for (int i = 0; i < sira.Count; i++)
            {
                string asama = sira[i];
                if (asama == "kayip") { continue; } // Kayıp: listede, kanban'da değil.

                // Fixed-width columns; the board is later wrapped in a horizontal scroller.
                panoIzgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
                StackPanel icerik = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
                // The header shows the full stage count, even when only part of it is drawn below.
                Yigin baslik = Ui.Yatay(6, Ui.Yazi(asamalar[asama], bold: true, boyut: 13), Ui.Yazi(sutun[asama].Count.ToString(ClinicBilling.Inv), boyut: 13, soluk: true));
                baslik.Margin = new Thickness(2, 0, 0, 8);
                icerik.Children.Add(baslik);

                // Sonraki aşamaya terfi. Kayıp'a terfi etmez.
                string? sonraki = i + 1 < sira.Count ? sira[i + 1] : null;
                // At most 30 cards are drawn per column.
                foreach (Kayit t in sutun[asama].Take(30))
                {
                    // A promote target is passed only with write permission, when a next stage
                    // exists and when it is not kayip. The last column and read-only users get no
                    // button.
                    icerik.Children.Add(Kart(app, t, asama, IsOverdue(t, asama), kaynaklar, ilgiSecenek,
                        yazYetki && sonraki is not null && sonraki != "kayip" ? sonraki : null, asamalar, (kart, hedef) =>
                        {
                            // Permission and target are checked again inside, because the click
                            // happens later than this render. When Dene reports failure, the
                            // method returns early with no notice or refresh.
                            if (!GrArayuz.Dene(app, delegate
                            {
                                if (!app.Kimlik.Izin("talep", "yaz")) { throw new Hata("Talep güncelleme yetkiniz yok."); }
                                if (!asamalar.ContainsKey(hedef) || hedef == "kayip") { throw new Hata("Geçersiz talep ya da aşama."); }

                                // Passing kart.Id updates the existing record. Won stages clear
                                // sonraki_takip; any other stage sets the follow-up two days after
                                // today.
                                app.Kaydet("talep", new Kayit
                                {
                                    ["asama"] = hedef,
                                    ["sonraki_takip"] = hedef is "kabul" or "kapora" or "geldi" ? null : Tr.TarihEkle(Tr.Bugun(), 2),
                                }, kart.Id);
                            }))
                            {
                                return;
                            }

                            // The extra suffix is added only when the target is kabul. Both talep
                            // and hasta listeners are notified before the page refreshes.
                            app.Bildir("basari", kart.Metin("ad_soyad") + ": " + asamalar[hedef] + (hedef == "kabul" ? " — hasta kartı oluşturuldu." : string.Empty));
                            KayitIslemleri.Duyur("talep", 0);
                            KayitIslemleri.Duyur("hasta", 0);
                            PageContext.Yenile();
                        }));
                }

                // Shows a hint instead of an empty column.
                if (sutun[asama].Count == 0) { icerik.Children.Add(Ui.Ipucu("Talep yok.")); }
                Grid.SetColumn(icerik, sutunIndeks++);
                panoIzgara.Children.Add(icerik);
            }

            // The link to the lost list appears only when kayip is above zero.
            Button? kayipLink = kayip > 0 ? Ui.Buton("Kayıp talepler (" + kayip.ToString(ClinicBilling.Inv) + ")", "hayalet", "arsiv",
                delegate { Gezgin.Liste("talep", new { asama = "kayip" }); }) : null;

            ozet.Children.Add(Ui.Kart(Ui.YatayKaydirici(panoIzgara), "Talep hattı", kayipLink));

            // — klinikteki ve yaklaşan turistler ———————————————————
            List<Kayit> yaklasan = app.Listele("talep",
                new Kosul { ["varis_zamani >="] = Tr.TarihEkle(bugun, -20) + " 00:00:00", ["varis_zamani <="] = Tr.TarihEkle(bugun, +14) + " 23:59:59" },
                "varis_zamani ASC", 50);
            List<object[]> satirlar = new List<object[]>();
            string simdi = Tr.Simdi();
            // yaklasan holds up to 50 requests with arrivals from 20 days back to 14 days ahead,
            // oldest first. The lower bound keeps tourists who are still at the clinic.
            foreach (Kayit turist in yaklasan)
            {
                // Dönüşü geçmiş olanlar gösterilmez.
                if (!Cevir.Bos(turist["donus_zamani"]) && string.CompareOrdinal(turist.Metin("donus_zamani"), simdi) < 0) { continue; }

                // Only the warning list of Yolculuk is used; its count picks the red or green
                // badge.
                List<string> uyarilar = ClinicBilling.Yolculuk(app, turist).Item2;
                satirlar.Add(new object[]
                {
                    Ui.Baglanti(turist.Metin("ad_soyad"), delegate { Gezgin.Ac("talep", turist.Id); }),
                    ClinicBilling.Ulkeler.TryGetValue(turist.Metin("ulke"), out string? ad) ? ad : turist.Metin("ulke"),
                    Tr.TarihSaatBicim(turist["varis_zamani"]) + " " + turist.Metin("varis_ucus_no"),
                    Cevir.Bos(turist["donus_zamani"]) ? "—" : Tr.TarihSaatBicim(turist["donus_zamani"]) + " " + turist.Metin("donus_ucus_no"),
                    Cevir.Bos(turist["otel_id"]) ? "—" : app.GorunumAdi("cari_firma", turist.Tam("otel_id")),
                    uyarilar.Count > 0 ? Ui.Rozet(uyarilar.Count.ToString(ClinicBilling.Inv) + " kural uyarısı", "kirmizi") : Ui.Rozet("Uygun", "yesil"),
                });
            }

            ozet.Children.Add(Ui.Kart(
                Ui.Tablo(new[]
                    {
                        new TabloSutunu("Hasta", false, "1.4*", 0, false), new TabloSutunu("Ülke", false, "Auto", 0, false), new TabloSutunu("Varış", false, "1.3*", 0, false),
                        new TabloSutunu("Dönüş", false, "1.3*", 0, false), new TabloSutunu("Otel", false, "1.2*", 0, false), new TabloSutunu("Yolculuk", false, "Auto", 0, false),
                    },
                    satirlar, null, null,
                    "Önümüzdeki 14 günde varış ya da klinikte bulunan turist yok.",
                    true, null, true),
                "Klinikteki ve yaklaşan turistler"));

            return ozet;
        }

        /// <summary>
        /// Draws one request card. The card shows the name link, country and source, interests,
        /// budget, arrival, the follow-up date and an optional promote button. gec switches the
        /// follow-up text and the border to the danger brush.
        /// </summary>
        private static UIElement Kart(Uygulama app, Kayit Record, string a, bool gec, IReadOnlyDictionary<string, string> kaynaklar,
            IReadOnlyDictionary<string, string> ilgiSecenek, string? sonraki, IReadOnlyDictionary<string, string> asamalar, Action<Kayit, string> ilerlet)
        {
            // Copied so the name link's delegate keeps the id of this card's record.
            long RequestId = Record.Id;
            StackPanel Body = new StackPanel();
            Button ad = Ui.Baglanti(Record.Metin("ad_soyad"), delegate { Gezgin.Ac("talep", RequestId); });
            ad.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Body.Children.Add(ad);

            // Adds a wrapping hint line; a given resource key recolours its foreground.
            void AddLine(string metin, string? renk = null)
            {
                TextBlock e = Ui.Ipucu(metin);
                e.TextWrapping = TextWrapping.Wrap;
                if (renk is not null) { e.SetResourceReference(TextBlock.ForegroundProperty, renk); }
                Body.Children.Add(e);
            }

            // Country and source fall back to their raw codes when no label is found.
            AddLine((ClinicBilling.Ulkeler.TryGetValue(Record.Metin("ulke"), out string? ulkeAdi) ? ulkeAdi : Record.Metin("ulke")) + " · " + (kaynaklar.TryGetValue(Record.Metin("kaynak"), out string? kaynakAdi) ? kaynakAdi : Record.Metin("kaynak")));

            // ilgilenilen holds comma-separated codes. Empty pieces are dropped, so "a,,b" yields
            // two entries, and unknown codes are shown raw.
            List<string> ilgi = Record.Metin("ilgilenilen").Split(',').Where(x => x.Length > 0)
                .Select(delegate(string x) { return ilgiSecenek.TryGetValue(x, out string? etiket) ? etiket : x; }).ToList();
            if (ilgi.Count > 0) { AddLine(string.Join(", ", ilgi)); }
            if (Record.Ondalik("tahmini_butce") > 0) { AddLine("Bütçe: " + ClinicBilling.Para(Record["tahmini_butce"], Record["doviz"])); }
            if (!Cevir.Bos(Record["varis_zamani"])) { AddLine("Varış: " + Tr.TarihSaatBicim(Record["varis_zamani"])); }
            // The follow-up line is hidden for won stages, matching the stages that IsOverdue
            // excludes.
            if (!Cevir.Bos(Record["sonraki_takip"]) && a is not ("kabul" or "kapora" or "geldi")) { AddLine("Takip: " + Tr.TarihBicim(Record["sonraki_takip"]), gec ? "DangerBrush" : null); }

            if (sonraki is not null)
            {
                // Hands the record and target stage back to the callback from Ciz, which saves the
                // move and refreshes.
                Button ok = Ui.Buton("→ " + asamalar[sonraki], "hayalet", null, delegate { ilerlet(Record, sonraki); });
                ok.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                ok.Margin = new Thickness(-6, 4, 0, 0);
                Body.Children.Add(ok);
            }

            // Overdue cards get a thicker border, drawn in the danger brush below.
            System.Windows.Controls.Border kutu = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8), BorderThickness = new Thickness(gec ? 1.5 : 1), Child = Body };
            kutu.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CardAltBrush");
            kutu.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, gec ? "DangerBrush" : "LineBrush");
            return kutu;
        }
    }
}
