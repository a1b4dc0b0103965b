/*
 * Renders the payout calculation page in two forms depending on whether the user is a manager. A
 * doctor sees only an estimate for the current month so far and their own payout records. A
 * manager picks a period and optionally one doctor. The page then computes source rows per active
 * doctor through ClinicBilling.HakedisHesapla, totals them, estimates the payable amount, and can
 * save draft payouts for the checked doctors. The local functions HakedisTablosu, BuildRowActions
 * and ChangeStatus list payouts and move them along taslak → hekim_onayinda → onaylandi → odendi,
 * with itiraz sending a record back to taslak.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace ObvoTra;

/// <summary>
/// Hakediş hesap sayfası. Dönem için tahmini hesap ve taslak hakediş oluşturma;
/// onayda kaynak kayıtlar kilitlenir, itiraz ile hakediş taslağa döner.
/// </summary>
public static class HakedisHesapSayfasi
{
    /// <summary>
    /// Every period string is formatted and parsed as yyyy-MM-dd with this culture, so the values
    /// stay independent of the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Render(Uygulama app, SayfaBaglami b)
    {
        var yonetici = ClinicBilling.Yonetici(app);
        var benim = ClinicBilling.KullaniciHekimId(app);

        // --- dönem denetimi -------------------------------------------
        var bugun = Saat.Bugun;
        // Without parameters the period is the previous calendar month, running from its first day
        // to its last day.
        var ayBasi = new DateTime(bugun.Year, bugun.Month, 1);
        var varsayilanBas = ayBasi.AddMonths(-1);
        // A missing or unresolvable "bas" parameter falls back to the first day of the previous
        // month.
        var bas = Alan.TarihCoz(ClinicBilling.Metin(b.Al("bas")))
                  ?? varsayilanBas.ToString("yyyy-MM-dd", Inv);
        // The parsed start is used only to default the end to the last day of the start's own
        // month (28–31 days via DaysInMonth), not the last day of the current month.
        var basTarihi = DateTime.ParseExact(bas, "yyyy-MM-dd", Inv);
        var bit = Alan.TarihCoz(ClinicBilling.Metin(b.Al("bit")))
                  ?? new DateTime(basTarihi.Year, basTarihi.Month,
                         DateTime.DaysInMonth(basTarihi.Year, basTarihi.Month)).ToString("yyyy-MM-dd", Inv);
        // An ordinal compare works here because yyyy-MM-dd strings sort in date order, and
        // swapping guarantees bas ≤ bit for every query below.
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        // A missing or non-numeric "hekim" parameter yields 0, which means all doctors.
        long secilenHekim = Cevir.SayisalMi(ClinicBilling.Metin(b.Al("hekim"))) ? Cevir.Tam(ClinicBilling.Metin(b.Al("hekim"))) : 0;

        if (!yonetici)
        {
            // Hekim bakışı: kendi hakedişini gör, onayla ya da sebebiyle itiraz et.
            if (benim is null)
                return Ui.Kart(Ui.Uyari("Kullanıcınız bir hekim kartına bağlı değil. Yönetici, "
                    + "Tanımlar › Hekimler ekranında \"Program kullanıcısı\" alanını doldurmalı."));
            // The doctor view ignores the bas/bit parameters and always computes from the start of
            // the current month to today.
            var hk = ClinicBilling.Satir(app, "hekim", benim.Value);
            var kaynaklar = ClinicBilling.HakedisHesapla(app, hk, Tr.AyBasi(), Tr.Bugun());
            var brutBu = kaynaklar.Sum(s => s.Ondalik("brut"));
            var netBu = kaynaklar.Sum(ClinicBilling.SatirNet);
            // Row payouts are summed unrounded here, while the manager view rounds each row to 2
            // decimals first. At net 333.33 and 10% this gives 33.333 here against 33.33 there.
            var hakedisBu = kaynaklar.Sum(s => ClinicBilling.SatirNet(s) * s.Ondalik("oran") / 100m);
            var sayfa = Ui.Dikey(16,
                Ui.Izgara(new[]
                {
                    Ui.Istatistik("Bu ay brüt (tahmini)", Tr.ParaBicim(brutBu), "para", "mavi",
                        $"{kaynaklar.Count} kaynak kayıt"),
                    Ui.Istatistik("Net baz", Tr.ParaBicim(netBu), "hesap", "turkuaz",
                        "Lab / malzeme / POS düşülmüş"),
                    Ui.Istatistik("Hakediş (tahmini)", Tr.ParaBicim(hakedisBu), "cuzdan", "yesil",
                        app.Goster("hekim", "hakedis_bazi", hk["hakedis_bazi"]) + " bazında"),
                }, 3, 16, 200),
                Ui.Kart(HakedisTablosu(app.Listele("hakedis", new Kosul { ["hekim_id"] = benim.Value },
                    "donem_bit DESC", 24)),
                    "Hakediş dökümlerim"));
            return new SayfaIcerigi(sayfa)
            {
                AltBaslik = "Yalnızca kendi hakedişinizi görürsünüz; "
                          + "\"Hekim onayında\" olan dökümü onaylayın ya da gerekçeyle itiraz edin."
            };
        }

        // Only active doctors are offered in the selector and get a result card.
        var hekimler = app.Listele("hekim", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC");
        var basGirdi = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv), false);
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv), false);
        bitGirdi.Width = 150;
        // With no doctor chosen, the selection is null and the "Tüm hekimler" placeholder shows.
        var hekimSecim = Ui.Secim(null,
            hekimler.Select(h => new SecimOgesi(h.Id.ToString(Inv), h.Metin("ad_soyad"))),
            secilenHekim != 0 ? secilenHekim.ToString(Inv) : null, "Tüm hekimler");
        hekimSecim.Width = 220;
        var donemYazi = Ui.Yazi("Dönem", false, 13, true);
        donemYazi.VerticalAlignment = VerticalAlignment.Center;

        var filtre = GrArayuz.Dugmeler(new UIElement[]
        {
            donemYazi,
            basGirdi, bitGirdi, hekimSecim,
            Ui.Buton("Hesapla", "ikincil", "hesap", () =>
            {
                // Clearing first drops an old "hekim" parameter, so choosing all doctors really
                // removes the filter.
                b.Parametreler.Clear();
                // An empty picker keeps the currently resolved date instead of losing the period.
                b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
                b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
                if (!string.IsNullOrEmpty(hekimSecim.SeciliDeger))
                    b.Parametreler["hekim"] = hekimSecim.SeciliDeger;
                // Re-rendering with the new parameters is what actually recalculates; nothing is
                // computed in this handler.
                b.Yenile();
            }),
        });

        // --- hesap sonucu --------------------------------------------
        var oge = new List<UIElement>();
        // Each checkbox's Tag carries the doctor id that the draft button reads back at click
        // time.
        var secimler = new List<CheckBox>();
        // genel is the sum of the estimated payable amounts of the cards shown.
        decimal genel = 0;
        foreach (var h in hekimler.Where(h => secilenHekim == 0 || secilenHekim == h.Id))
        {
            var hk = ClinicBilling.Satir(app, "hekim", h.Id);
            var satirlar = ClinicBilling.HakedisHesapla(app, hk, bas, bit);
            decimal brut = 0, lab = 0, malzeme = 0, pos = 0, net = 0, hakedis = 0;
            var satir = new List<object[]>();
            foreach (var s in satirlar)
            {
                var satirNet = ClinicBilling.SatirNet(s);
                // Each row's payout is net × oran / 100, rounded to 2 decimals, e.g. net 1250 at
                // 35% gives 437.50. Summing the rounded values keeps the footer equal to the sum
                // of the visible rows.
                var satirHakedis = ClinicBilling.Yuvarla(satirNet * s.Ondalik("oran") / 100m, 2);
                brut += s.Ondalik("brut");
                lab += s.Ondalik("lab");
                malzeme += s.Ondalik("malzeme");
                pos += s.Ondalik("pos");
                net += satirNet;
                hakedis += satirHakedis;
                // The cell order must match the ten columns declared for the table below.
                satir.Add(new object[]
                {
                    Tr.TarihBicim(s["tarih"]),
                    Cevir.Bos(s["hasta_id"]) ? "" : app.GorunumAdi("hasta", Cevir.Tam(s["hasta_id"])),
                    s.Metin("aciklama"),
                    Tr.ParaBicim(s["brut"]), Tr.ParaBicim(s["lab"]), Tr.ParaBicim(s["malzeme"]),
                    Tr.ParaBicim(s["pos"]), Tr.ParaBicim(satirNet), "%" + Tr.SayiKisa(s["oran"], 1),
                    Ui.Kalin(Tr.ParaBicim(satirHakedis)),
                });
            }
            // The payable estimate is built from an in-memory record. The doctor's hakedis_orani
            // is passed as the bonus rate and the advance offset is fixed at 0, so advances are
            // not reflected in this figure.
            var odenecek = ClinicBilling.HakedisOdenecek(new Kayit
            {
                ["calisma_sekli"] = hk["calisma_sekli"], ["sabit_ucret"] = hk["sabit_ucret"],
                ["net_toplam"] = net, ["prim_esigi"] = hk["prim_esigi"],
                ["prim_orani"] = hk["hakedis_orani"],
                ["hakedis_toplam"] = hakedis, ["avans_mahsup"] = 0,
            });
            genel += odenecek;

            // Names the costs this doctor has deducted from the base, shown as "yok" when none
            // apply.
            var dusumler = new[]
            {
                Cevir.Bos(hk["lab_dusulsun"]) ? null : "lab",
                Cevir.Bos(hk["malzeme_dusulsun"]) ? null : "malzeme",
                Cevir.Bos(hk["pos_dusulsun"]) ? null : "POS",
            }.Where(x => x is not null).ToList();
            // Cerrahi and protez rates appear only when they are above zero; rates show with up to
            // 4 fraction digits.
            var gerekce = $"{app.Goster("hekim", "calisma_sekli", hk["calisma_sekli"])} · "
                        + $"{app.Goster("hekim", "hakedis_bazi", hk["hakedis_bazi"])} bazı · "
                        + $"genel %{Tr.SayiKisa(hk["hakedis_orani"], 4)}"
                        + (hk.Ondalik("oran_cerrahi") > 0 ? $" · cerrahi %{Tr.SayiKisa(hk["oran_cerrahi"], 4)}" : "")
                        + (hk.Ondalik("oran_protez") > 0 ? $" · protez %{Tr.SayiKisa(hk["oran_protez"], 4)}" : "")
                        + $" · düşüm: {(dusumler.Count > 0 ? string.Join(", ", dusumler) : "yok")}";
            // The box is pre-checked when there are source rows or when the working mode is not
            // "yuzdeli", which matches the skip rule used when drafts are saved.
            var sec = new CheckBox { Content = "taslak oluştur", IsChecked = satirlar.Count > 0 || hk.Metin("calisma_sekli") != "yuzdeli", Tag = h.Id, VerticalAlignment = VerticalAlignment.Center };
            secimler.Add(sec);
            // The footer row carries the totals; null cells stay empty under the Hasta, Kaynak and
            // Oran columns.
            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Tarih"), new TabloSutunu("Hasta", false, "1.2*"),
                new TabloSutunu("Kaynak", false, "2*", 0, true),
                new TabloSutunu("Brüt", true), new TabloSutunu("Lab", true),
                new TabloSutunu("Malzeme", true), new TabloSutunu("POS", true),
                new TabloSutunu("Net", true), new TabloSutunu("Oran", true),
                new TabloSutunu("Hakediş", true),
            }, satir, new object[]
            {
                Ui.Kalin("Toplam"), null, null, Ui.Kalin(Tr.ParaBicim(brut)),
                Tr.ParaBicim(lab), Tr.ParaBicim(malzeme), Tr.ParaBicim(pos),
                Ui.Kalin(Tr.ParaBicim(net)), null, Ui.Kalin(Tr.ParaBicim(hakedis)),
            }, null, "Bu dönemde hakedişe girmemiş kaynak kayıt yok.");
            var aciklama = Ui.Ipucu(gerekce);
            aciklama.TextWrapping = TextWrapping.Wrap;
            oge.Add(Ui.Kart(Ui.Dikey(10,
                aciklama, tablo,
                Ui.ZenginYazi("Ödenecek (tahmini): ", (Tr.ParaBicim(odenecek), true))),
                h.Metin("ad_soyad"), sec));
        }

        var taslakBtn = Ui.Buton("Seçili hekimler için taslak hakediş oluştur", "ana", "onay", () =>
        {
            // The checkbox states are read when the button is clicked, not when the page was
            // rendered.
            var secili = secimler.Where(c => c.IsChecked == true).Select(c => (long)c.Tag!).ToList();
            int olusan = 0;
            // All drafts are saved inside one app.Db.Islem call. When GrArayuz.Dene reports
            // failure, the handler returns before the notice and the refresh.
            if (!GrArayuz.Dene(app, () => app.Db.Islem(() =>
            {
                // The role is checked again at click time instead of trusting the yonetici value
                // captured at render.
                if (!ClinicBilling.Yonetici(app))
                    throw new Hata("Hakediş taslağını yalnızca yönetici oluşturur.");
                foreach (var hekimId in secili)
                {
                    var hk = ClinicBilling.Satir(app, "hekim", hekimId);
                    if (hk is null) continue;
                    // The rows are recomputed with the bas/bit captured at render, so date changes
                    // not yet applied with "Hesapla" are ignored.
                    var satirlar = ClinicBilling.HakedisHesapla(app, hk, bas, bit);
                    // A percentage-mode doctor with no source rows gets no draft, while other
                    // working modes get one even with zero rows.
                    if (satirlar.Count == 0 && hk.Metin("calisma_sekli") == "yuzdeli") continue;
                    // The computed source rows are passed along with the new payout header, which
                    // starts in the taslak status.
                    app.Kaydet("hakedis", new Kayit
                    {
                        ["hekim_id"] = hekimId, ["donem_bas"] = bas, ["donem_bit"] = bit,
                        ["baz"] = hk["hakedis_bazi"], ["calisma_sekli"] = hk["calisma_sekli"],
                        ["durum"] = "taslak",
                    }, null, satirlar);
                    olusan++;
                }
            }))) return;
            // The message depends only on how many drafts were saved; zero means every selected
            // doctor was skipped.
            app.Bildir(olusan > 0 ? "basari" : "uyari",
                olusan > 0
                    ? $"{olusan} hekim için taslak hakediş oluşturuldu. Kontrol edip hekim onayına gönderin."
                    : "Seçili hekimler için hesaplanacak kaynak kayıt yok.");
            KayitIslemleri.Duyur("hakedis", 0);
            b.Yenile();
        });

        var sonuc = Ui.Dikey(16,
            Ui.Kart(filtre),
            Ui.Izgara(new[]
            {
                Ui.Istatistik("Dönem", $"{Tr.TarihBicim(bas)} – {Tr.TarihBicim(bit)}", "takvim", "mor"),
                Ui.Istatistik("Ödenecek toplam (tahmini)", Tr.ParaBicim(genel), "cuzdan", "yesil"),
            }, 2, 16, 220));
        foreach (var o in oge) sonuc.Children.Add(o);
        // No cards appear when there are no active doctors or when the selected doctor is not
        // among the active ones.
        if (oge.Count == 0) sonuc.Children.Add(Ui.Kart(Ui.Bos("Etkin hekim yok.", "kullanici")));
        sonuc.Children.Add(GrArayuz.Dugmeler(new UIElement[] { taslakBtn }));

        // yalnızca filtrelenmiş dönemle kesişen hakedişlerin listesi
        sonuc.Children.Add(Ui.Kart(HakedisTablosu(app.Listele("hakedis",
            new Kosul { ["donem_bit >="] = bas, ["donem_bas <="] = bit },
            "donem_bit DESC, id DESC", 50)),
            "Bu dönemin hakedişleri"));

        var bilgi = Ui.Ipucu(
            "İşlem bazında: dönemde tamamlanan, henüz hakedişe girmemiş seans işlemleri "
            + "(net plan payı × kur × hekim payı). Tahsilat bazında: hekimin planlarına dönemde "
            + "gelen tahsilatlar; lab ve malzeme maliyeti plan tutarına oranla düşülür, iadeler "
            + "negatif satır olur. Onaylanan hakedişin kaynakları kilitlenir; sonradan yapılan iade "
            + "sonraki dönemde düzeltme satırıdır.");
        bilgi.TextWrapping = TextWrapping.Wrap;
        sonuc.Children.Add(bilgi);
        // The local functions below are still reachable from the button handlers, because C# local
        // functions can be called from anywhere in their enclosing method.
        return sonuc;

        // --- hakediş hareketleri (iş akışı) --------------------------------------------
        void ChangeStatus(Kayit hk, string islem, string? gerekce = null)
        {
            // kendisi is true only when the payout belongs to the signed-in user's own doctor
            // card.
            bool kendisi = benim is not null && hk.Tam("hekim_id") == benim.Value;
            // Each action maps to a required current status, a target status, a permission and a
            // success message. An unknown action gets an empty source status and is always
            // rejected.
            var (kaynak, hedef, izin, basari) = islem switch
            {
                "gonder" => ("taslak", "hekim_onayinda", yonetici, "Hakediş hekim onayına gönderildi."),
                "onayla" => ("hekim_onayinda", "onaylandi", yonetici || kendisi, "Hakediş onaylandı; kaynak kayıtlar kilitlendi."),
                "itiraz" => ("hekim_onayinda", "taslak", yonetici || kendisi, "İtiraz kaydedildi; hakediş taslağa döndü."),
                "odendi" => ("onaylandi", "odendi", yonetici, "Hakediş ödendi olarak işaretlendi."),
                _ => (string.Empty, string.Empty, false, string.Empty),
            };
            // The record is read fresh, so a status changed since render (for example by another
            // user) causes rejection instead of a stale transition.
            if (!GrArayuz.Dene(app, () =>
            {
                // Durum kaydın güncel hâlinden okunur.
                var guncel = app.Bul("hakedis", hk.Id) ?? throw new Hata("Hakediş bulunamadı.");
                if (kaynak.Length == 0 || guncel.Metin("durum") != kaynak || !izin)
                    throw new Hata("Bu işlem için yetkiniz yok ya da hakediş uygun durumda değil.");
                var degisiklik = new Kayit { ["durum"] = hedef };
                // An objection appends a timestamped line with the reason to the existing note.
                // Trim removes the leading newline when the note was empty.
                if (islem == "itiraz")
                    degisiklik["not"] = (guncel.Metin("not")
                        + $"\n{Saat.Simdi.ToString("dd.MM.yyyy HH:mm", Inv)} hekim itirazı: {ClinicBilling.Metin(gerekce)}").Trim();
                // Only the status, plus the note for an objection, is written to the existing
                // record.
                app.Kaydet("hakedis", degisiklik, guncel.Id, null);
            })) return;
            app.Bildir("basari", basari);
            KayitIslemleri.Duyur("hakedis", 0);
            b.Yenile();
        }

        // The buttons repeat the permission rules of ChangeStatus so users see only the actions
        // allowed to them; ChangeStatus still checks those rules on its own.
        UIElement BuildRowActions(Kayit hk)
        {
            bool kendisi = benim is not null && hk.Tam("hekim_id") == benim.Value;
            var dugmeler = new List<UIElement>();
            var durum = hk.Metin("durum");
            if (durum == "taslak" && yonetici)
                dugmeler.Add(Ui.Buton("Hekim onayına gönder", "ikincil", "gonder", () => ChangeStatus(hk, "gonder")));
            if (durum == "hekim_onayinda" && (yonetici || kendisi))
            {
                dugmeler.Add(Ui.Buton("Onayla", "basari", "onay", () => ChangeStatus(hk, "onayla")));
                // Each row has its own reason box, and its value is read when "İtiraz et" is
                // clicked.
                var itirazGerekce = Ui.Metin(null, null, "İtiraz gerekçesi");
                itirazGerekce.Width = 170;
                dugmeler.Add(itirazGerekce);
                dugmeler.Add(Ui.Buton("İtiraz et", "hayalet", "kapat", () => ChangeStatus(hk, "itiraz", itirazGerekce.Deger)));
            }
            if (durum == "onaylandi" && yonetici)
                dugmeler.Add(Ui.Buton("Ödendi", "basari", "para", () => ChangeStatus(hk, "odendi")));
            // The printout button is added for every status and role.
            dugmeler.Add(Ui.Buton("Döküm", "hayalet", "yazdir", () => Gezgin.Yazdir("hakedis", hk.Id, "hakedis-dokumu")));
            return GrArayuz.Dugmeler(dugmeler);
        }

        // Builds the payout list used by both views; the cells of each row line up with the eight
        // columns below, with the action buttons in the last one.
        UIElement HakedisTablosu(List<Kayit> liste)
        {
            var satirlar = liste.Select(hk =>
            {
                return new object[]
                {
                    Ui.Baglanti(hk.Metin("hakedis_no"), () => Gezgin.Ac("hakedis", hk.Id)),
                    app.GorunumAdi("hekim", hk.Tam("hekim_id")),
                    $"{Tr.TarihBicim(hk["donem_bas"])} – {Tr.TarihBicim(hk["donem_bit"])}",
                    Tr.ParaBicim(hk["net_toplam"]), Tr.ParaBicim(hk["hakedis_toplam"]),
                    Ui.Kalin(Tr.ParaBicim(hk["odenecek"])),
                    Ui.SecimRozeti(app, "hakedis", "durum", hk["durum"]),
                    BuildRowActions(hk),
                };
            }).ToList();
            return Ui.Tablo(new[]
            {
                new TabloSutunu("No"), new TabloSutunu("Hekim", false, "1.2*"),
                new TabloSutunu("Dönem"),
                new TabloSutunu("Net baz", true), new TabloSutunu("Hakediş", true),
                new TabloSutunu("Ödenecek", true), new TabloSutunu("Durum"),
                new TabloSutunu("", false, "2*"),
            }, satirlar, null, null, "Hakediş kaydı yok.");
        }
    }
}
