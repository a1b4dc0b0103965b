/*
 * Builds the WPF summary sections that record detail pages show for patients, treatment plans,
 * appointments, sessions, consents, earnings, trips and requests, plus the dashboard table of
 * today's appointments. Each detail method reads fields from a Kayit, pulls extra data through
 * app.Db or ClinicBilling, and adds action buttons only after checking the role or permission on
 * app.Kimlik. Buttons are gathered by Dugmeler and capture local ids in lambdas, so navigation
 * happens on click. Several builders return null when there is nothing to show, and callers either
 * test for it or pass it on into a stack. HastaDetay also writes a view log entry each time it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CY.Veri;
using CY.Arayuz;

namespace ObvoTra;

/// <summary>Arayüz parçaları: butonlu kart özetleri.</summary>
public static class GrArayuz
{
    /// <summary>Yüzen (WrapPanel) buton dizisi: kartın başlığına ya da altına konur.</summary>
    public static WrapPanel Dugmeler(IEnumerable<UIElement> dugmeler)
    {
        // Every button goes into a single WrapPanel, so a row that runs out of width wraps onto
        // the next line instead of clipping.
        var p = new WrapPanel();
        foreach (var d in dugmeler)
        {
            // Null entries are skipped, so callers can pass elements that were built conditionally
            // without filtering them first.
            if (d == null) continue;
            // The margin replaces any margin the caller set, which gives every button the same 8
            // px gap on the right. Elements that are not FrameworkElement are added unchanged.
            if (d is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 8, 4);
            p.Children.Add(d);
        }
        return p;
    }

    /// <summary>
    /// The cast makes this call resolve to the IEnumerable overload instead of calling itself
    /// again.
    /// </summary>
    public static WrapPanel Dugmeler(params UIElement[] dugmeler) => Dugmeler((IEnumerable<UIElement>)dugmeler);

    /// <summary>Kart eylemi içinde kayıt işlemi: KayitIslemleri.Dene'ye devreder.</summary>
    public static bool Dene(Uygulama app, Action islem) => KayitIslemleri.Dene(app, islem);

    /// <summary>Hasta band'i anamnez + risk/uyari + tazelik uyarısı: Hasta + RandevuKarti içinde ortak.</summary>
    public static UIElement HastaBandi(Uygulama app, Kayit h)
    {
        // The risk summary and the warning note are merged into one error-style banner joined by "
        // · ". Either field alone is enough to show it.
        var uyarilar = new List<string>();
        if (!Cevir.Bos(h["risk_ozeti"])) uyarilar.Add(h.Metin("risk_ozeti"));
        if (!Cevir.Bos(h["uyari_notu"])) uyarilar.Add(h.Metin("uyari_notu"));
        var yigin = Ui.Dikey(8);
        if (uyarilar.Count > 0) yigin.Children.Add(Ui.Uyari(string.Join(" · ", uyarilar), "hata"));
        // Empty means the anamnesis was never taken. Otherwise the value is compared ordinally
        // with the date twelve months before today, which orders dates correctly only when both
        // strings use the same fixed-width, year-first format. For example, "2023-01-10" sorts
        // before "2023-06-01", so it counts as stale.
        var anamnezTarihi = Cevir.Metin(h["anamnez_tarihi"]);
        if (anamnezTarihi.Length > 0 && string.CompareOrdinal(anamnezTarihi, Tr.TarihEkle(Tr.Bugun(), -12, "month")) < 0)
            yigin.Children.Add(Ui.Uyari("Anamnez 12 aydan eski (" + Tr.TarihBicim(anamnezTarihi) + "): sonraki randevuda güncelleyin.", "uyari"));
        else if (anamnezTarihi.Length == 0)
            yigin.Children.Add(Ui.Uyari("Anamnez alınmamış.", "uyari"));
        // Returns null when no banner was added. RandevuDetay tests for this, while HastaDetay
        // passes the result straight into Ui.Dikey.
        return yigin.Children.Count > 0 ? yigin : null;
    }

    /// <summary>Plan kartı: tedavi/ödeme ilerleme çubukları (plan sayfası + panel özeti ortak).</summary>
    public static UIElement Denge(Kayit p)
    {
        // Local helper for one progress row: a 64 px label column, a stretching bar column and a
        // 48 px percentage column.
        UIElement Cubuk(string etiket, decimal y, string renk)
        {
            var d = new Grid();
            d.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            d.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            d.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            var a = Ui.Yazi(etiket, kalin: true, boyut: 13);
            a.VerticalAlignment = VerticalAlignment.Center;
            // The bar fraction is clamped to the range 0 to 100 and then scaled to 0 to 1, but the
            // percentage text keeps the raw value. An input of 120 fills the bar completely and
            // still reads "%120", and -5 shows an empty bar.
            var b = Ui.IlerlemeCubugu((double)Math.Clamp(y, 0, 100) / 100.0, renk, 10);
            b.VerticalAlignment = VerticalAlignment.Center;
            var o = Ui.Yazi("%" + Tr.SayiKisa(y, 0), boyut: 13, iptal: true);
            o.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(b, 1);
            Grid.SetColumn(o, 2);
            d.Children.Add(a);
            d.Children.Add(b);
            d.Children.Add(o);
            return d;
        }
        // Both percentages come from the plan record itself. They are not computed here.
        decimal ty = p.Ondalik("tamamlanma_yuzdesi"), od = p.Ondalik("odeme_yuzdesi");
        var k = Ui.Dikey(6, Cubuk("Tedavi", ty, "mavi"), Cubuk("Ödeme", od, "yesil"));
        // Any non-empty odeme_geride value adds an error banner that quotes both figures. With
        // treatment at 80 and payment at 40, it reads "tedavi %80 tamamlandı, ödeme %40".
        if (!Cevir.Bos(p["odeme_geride"]))
            k.Children.Add(Ui.Uyari("Ödeme geride: tedavi %" + Tr.SayiKisa(ty, 0) + " tamamlandı, ödeme %" + Tr.SayiKisa(od, 0) + ".", "hata"));
        return k;
    }

    /// <summary>Randevu uyarı rozetleri: vw_randevu_detay.uyarilar ' · '-ayrık metnini renkli rozetlere böler.
    /// Boş girdide null (satıra konamaz).</summary>
    public static UIElement RandevuRozetleri(object? uyarilar)
    {
        // An empty warning text gives null, so a table cell stays blank instead of holding an
        // empty panel.
        var metin = Cevir.Metin(uyarilar);
        if (metin.Length == 0) return null;
        var p = new WrapPanel();
        // The text is split on the exact " · " separator, and each piece becomes its own badge.
        foreach (var u in metin.Split(" · "))
        {
            // Colour is chosen per piece. Any text starting with "Lab" is yellow, and anything not
            // listed falls back to gray.
            string renk = u switch
            {
                "Riskli anamnez" => "kirmizi",
                "Ödeme geride" => "turuncu",
                "Turist hasta" => "mor",
                _ when u.StartsWith("Lab", StringComparison.Ordinal) => "sari",
                "Mesai dışında" or "Hekimin çalışma günü değil" => "gri",
                _ => "gri"
            };
            // Known warnings get a short label, and every "Lab…" variant collapses to one label.
            // Unknown text is shown as it is.
            string etiket = u switch
            {
                "Riskli anamnez" => "Risk",
                "Ödeme geride" => "Ödeme",
                "Turist hasta" => "Turist",
                "Kapora şartı yönetici onayıyla kaldırıldı" => "Kapora onaylı",
                _ when u.StartsWith("Lab", StringComparison.Ordinal) => "Lab hazır değil",
                _ => u
            };
            var r = Ui.Rozet(etiket, renk);
            r.Margin = new Thickness(0, 2, 4, 2);
            // The tooltip keeps the full original text, because the badge label may be shortened.
            r.ToolTip = u;
            p.Children.Add(r);
        }
        return p;
    }

    /// <summary>Hasta imzası (data:image/png;base64,... dizgesi) WPF görseli. Geçersiz imzada null.</summary>
    public static UIElement ImzaGorseli(object? veri, string etiket, double yukseklik = 56)
    {
        // Invalid signatures are rejected by ClinicBilling.ImzaGecerli before any decoding is
        // tried.
        if (!ClinicBilling.ImzaGecerli(veri)) return null;
        System.Windows.Media.Imaging.BitmapImage kaynak;
        try
        {
            // The first onek.Length characters are sliced off without being checked here. Any
            // cast, Base64 or image decoding failure ends in the catch below and returns null.
            var nesne = (string)veri;
            const string onek = "data:image/png;base64,";
            var bytes = Convert.FromBase64String(nesne[onek.Length..]);
            kaynak = new System.Windows.Media.Imaging.BitmapImage();
            kaynak.BeginInit();
            // OnLoad decodes the full image during EndInit, so the MemoryStream is not read again
            // later. Freeze makes the bitmap immutable, so it can be shared across threads.
            kaynak.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            kaynak.StreamSource = new System.IO.MemoryStream(bytes);
            kaynak.EndInit();
            kaynak.Freeze();
        }
        catch (Exception)
        {
            // Geçersiz/bozuk imza nesnesi sayfayı düşürmesin: görsel yoktur.
            return null;
        }
        var img = new Image { Source = kaynak, Height = yukseklik, Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left };
        var cerceve = new Border { Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6), Child = img, HorizontalAlignment = HorizontalAlignment.Left };
        // A resource reference is used instead of a fixed brush, so the border follows the current
        // "LineBrush" theme resource.
        cerceve.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        cerceve.BorderThickness = new Thickness(1);
        // The framed image is stacked above the caption passed in as etiket.
        var kutu = Ui.Dikey(4, cerceve, Ui.Ipucu(etiket));
        kutu.Margin = new Thickness(0, 0, 14, 8);
        return kutu;
    }

    /// <summary>Hasta kartı: KVKK erişim kaydı + özet kartlar + eylemler.</summary>
    public static UIElement HastaDetay(Kayit h, Uygulama app)
    {
        // The view log entry is written before anything else, so every build of this card is
        // recorded, even when no permissions apply.
        long id = h.Id;
        app.KayitEkle("goruntuleme", "hasta", id, "Hasta kartı görüntülendi (KVKK erişim kaydı)");
        var kartlar = new List<UIElement>();
        // The balance card appears only for users with read permission on tahsilat.
        if (app.Kimlik.Izin("tahsilat", "oku"))
        {
            decimal b = ClinicBilling.HastaBakiye(app, id);
            // The ±0.009 thresholds treat rounding leftovers as zero. A balance of 0.005 is green
            // with no note, 120 is red, and -50 is green with the advance-payment note.
            kartlar.Add(Ui.Istatistik("Bakiye", Tr.ParaBicim(b), "cuzdan",
                b > 0.009m ? "kirmizi" : "yesil", b < -0.009m ? "Ön ödeme (avans)" : null));
        }
        // The plan card appears only when ClinicBilling finds an active plan. Clicking it opens
        // that plan, using the id captured in pid.
        Kayit? plan = ClinicBilling.HastaAktifPlan(app, id);
        if (plan != null)
        {
            long pid = plan.Tam("id");
            bool geride = !Cevir.Bos(plan["odeme_geride"]);
            kartlar.Add(Ui.Istatistik("Tedavi / ödeme", "%" + Tr.SayiKisa(plan["tamamlanma_yuzdesi"], 0) + " / %" + Tr.SayiKisa(plan["odeme_yuzdesi"], 0), "terazi",
                geride ? "kirmizi" : "mavi", geride ? "Ödeme geride" : plan.Metin("plan_no"), () => Gezgin.Ac("tedavi_plani", pid)));
        }
        // Counts no-shows since the date twelve months ago, with the values bound to the ?
        // placeholders in order. Three or more turns the card orange and adds a deposit
        // suggestion.
        long gelmedi = app.Db.DegerTam("SELECT COUNT(*) FROM `randevu` WHERE `hasta_id` = ? AND `durum` = 'gelmedi' AND `baslangic` >= ?",
            id, Tr.TarihEkle(Tr.Bugun(), -12, "month"));
        kartlar.Add(Ui.Istatistik("Gelmedi (12 ay)", gelmedi.ToString(ClinicBilling.Inv), "saat", gelmedi >= 3 ? "turuncu" : "gri",
            gelmedi >= 3 ? "Yeni randevuda kapora önerilir" : null));
        kartlar.Add(Ui.Istatistik("Sonraki kontrol", Cevir.Bos(h["sonraki_kontrol"]) ? "—" : Tr.TarihBicim(h["sonraki_kontrol"]), "takvim", "mor"));

        // Each action button has its own role or permission check, so the set of buttons shown
        // depends on the user.
        var islemler = new List<UIElement>();
        if (app.Kimlik.RolIzinli("hekim", "asistan", "koordinator"))
            islemler.Add(Ui.Buton("Diş şeması ve plan", onem: "ana", simge: "dis", tiklandi: () => Gezgin.Sayfa("dis-semasi", new { hasta = id })));
        if (app.Kimlik.Izin("randevu", "yaz"))
        {
            // The responsible doctor may be null. In that case the new appointment form simply
            // gets no preset doctor.
            long? hekim = h.TamVeyaNull("sorumlu_hekim_id");
            islemler.Add(Ui.Buton("Randevu ver", onem: "ikincil", simge: "takvim", tiklandi: () => Gezgin.YeniKayit("randevu", new { hasta_id = id, hekim_id = hekim })));
        }
        if (app.Kimlik.Izin("onam", "yaz"))
            islemler.Add(Ui.Buton("Onam al", onem: "ikincil", simge: "sertifika", tiklandi: () => Gezgin.Sayfa("onam-imza", new { hasta = id })));
        if (app.Kimlik.Izin("tahsilat", "yaz"))
            islemler.Add(Ui.Buton("Tahsilat", onem: "ikincil", simge: "para", tiklandi: () => Gezgin.YeniKayit("tahsilat", new { hasta_id = id })));
        string? firma = app.Ayar("firma_adi");
        // The company name falls back to a generic phrase when the setting is empty. A null link
        // means no WhatsApp button is added.
        string wa = ClinicBilling.WhatsappLink(h["telefon"], "Merhaba " + h.Metin("ad") + ", " + (string.IsNullOrEmpty(firma) ? "kliniğimiz" : firma) + " olarak size ulaşıyoruz.");
        if (wa != null) islemler.Add(Ui.Buton("WhatsApp", "hayalet", "whatsapp", () => Ileti.Baglanti(wa)));

        // Layout order is the warning band, a two-column grid of stat cards, then the buttons.
        return Ui.Bolum("Hasta özeti", Ui.Dikey(10, HastaBandi(app, h), Ui.Izgara(kartlar, 2), Dugmeler(islemler)));
    }

    /// <summary>Plan kartı: toplamlar, denge, ödeme planı + eylemler.</summary>
    public static UIElement PlanDetay(Kayit p, Uygulama app)
    {
        // An empty currency is treated as TRY, and this value is used for every amount on the
        // card.
        string dv = ClinicBilling.Metin(p["doviz"]);
        if (dv.Length == 0) dv = "TRY";
        long id = p.Id;

        // Stat cards for the plan. Only foreign-currency plans get a subtitle with the TRY
        // equivalent and the exchange rate to four decimals. The plan balance is genel_toplam
        // minus tahsil_edilen, so 1000 with 400 collected shows 600.
        var kartlar = new List<UIElement>
        {
            Ui.Istatistik("Genel toplam", ClinicBilling.Para(p["genel_toplam"], dv), "para", "mavi",
                dv != "TRY" ? "≈ " + Tr.ParaBicim(p["genel_toplam_try"]) + " (kur " + Tr.SayiKisa(p["kur"], 4) + ")" : null),
            Ui.Istatistik("Yapılan", ClinicBilling.Para(p["yapilan_tutar"], dv), "onay", "yesil", "Borca yazılan"),
            Ui.Istatistik("Tahsil edilen", ClinicBilling.Para(p["tahsil_edilen"], dv), "cuzdan", "turkuaz"),
            Ui.Istatistik("Plan bakiyesi", ClinicBilling.Para(p.Ondalik("genel_toplam") - p.Ondalik("tahsil_edilen"), dv), "hesap", "turuncu")
        };
        var k = Ui.Dikey(10, Ui.Izgara(kartlar, 2), Denge(p));
        // A plan held for approval gets a warning that quotes its total discount percentage to one
        // decimal.
        if (p.Metin("onay_durumu") == "onay_bekliyor")
            k.Children.Add(Ui.Uyari("İndirim kullanıcının yetkisini aşıyor (%" + Tr.SayiKisa(p["toplam_indirim_yuzdesi"], 1) + "). Yönetici planı açıp kaydettiğinde onaylanır.", "uyari"));

        // Instalments are read in due-date order, then by sira. The table appears only when there
        // are rows and the user may read taksit.
        var taksitler = app.Db.Satirlar("SELECT * FROM `taksit` WHERE `tedavi_plani_id` = ? ORDER BY `vade`, `sira`", id);
        if (taksitler.Count > 0 && app.Kimlik.Izin("taksit", "oku"))
        {
            // Status maps for badge text and colour. A status missing from them shows its raw
            // value in gray.
            var renk = new Dictionary<string, string> { ["bekliyor"] = "gri", ["kismi"] = "sari", ["odendi"] = "yesil", ["gecikti"] = "kirmizi" };
            var ad = new Dictionary<string, string> { ["bekliyor"] = "Bekliyor", ["kismi"] = "Kısmi", ["odendi"] = "Ödendi", ["gecikti"] = "Gecikti" };
            // Sira 0 is labelled as the down payment, and every other row reads "n. taksit", for
            // example "2. taksit".
            var rows = taksitler.Select(t => new object[]
            {
                t.Tam("sira") == 0 ? "Peşinat" : t.Tam("sira").ToString(ClinicBilling.Inv) + ". taksit",
                Tr.TarihBicim(t["vade"]), ClinicBilling.Para(t["tutar"], dv), ClinicBilling.Para(t["odenen"], dv),
                Ui.Rozet(ad.TryGetValue(t.Metin("durum"), out var durumAdi) ? durumAdi : t.Metin("durum"), renk.TryGetValue(t.Metin("durum"), out var durumRengi) ? durumRengi : "gri")
            }).ToList();
            k.Children.Add(Ui.UstBaslik("Ödeme planı"));
            // The column headers are plain strings assigned to TabloSutunu elements through that
            // type's implicit conversion.
            k.Children.Add(Ui.Tablo(new TabloSutunu[] { "Taksit", "Vade", "Tutar:sag", "Ödenen:sag", "Durum" }, rows));
        }

        var islemler = new List<UIElement>();
        // Buttons that need a patient are added only when hasta_id is set. The print button is
        // always added.
        long? hasta = p.TamVeyaNull("hasta_id");
        if (app.Kimlik.RolIzinli("hekim", "asistan", "koordinator") && hasta.HasValue)
            islemler.Add(Ui.Buton("Diş şeması", onem: "ikincil", simge: "dis", tiklandi: () => Gezgin.Sayfa("dis-semasi", new { hasta, plan = id })));
        islemler.Add(Ui.Buton("Teklif yazdır", onem: "ikincil", simge: "yazdir", tiklandi: () => Gezgin.Yazdir("tedavi_plani", id, "teklif")));
        if (hasta.HasValue && app.Kimlik.Izin("onam", "yaz"))
            islemler.Add(Ui.Buton("Onam başlat", onem: "ikincil", simge: "sertifika", tiklandi: () => Gezgin.Sayfa("onam-imza", new { hasta, plan = id })));
        // The payment form is prefilled with the patient, the plan and the plan currency.
        if (hasta.HasValue && app.Kimlik.Izin("tahsilat", "yaz"))
            islemler.Add(Ui.Buton("Tahsilat al", onem: "ikincil", simge: "para", tiklandi: () => Gezgin.YeniKayit("tahsilat", new { hasta_id = hasta, tedavi_plani_id = id, doviz = dv })));
        k.Children.Add(Dugmeler(islemler));
        return Ui.Bolum("Plan özeti", k);
    }

    /// <summary>Randevu kartı: hasta bandı + uyarılar + eylemler.</summary>
    public static UIElement RandevuDetay(Kayit r, Uygulama app)
    {
        // The patient row may be missing. In that case both the warning band and the reminder
        // button are left out.
        Kayit h = ClinicBilling.Satir(app, "hasta", r.Tam("hasta_id"));
        var k = Ui.Dikey(10);
        if (h != null)
        {
            UIElement band = HastaBandi(app, h);
            if (band != null) k.Children.Add(band);
        }
        // Here the appointment warnings appear as one plain banner, not as the split badges that
        // RandevuRozetleri builds.
        if (!Cevir.Bos(r["uyarilar"]))
            k.Children.Add(Ui.Uyari(r.Metin("uyarilar"), "uyari"));
        var islemler = new List<UIElement>();
        if (h != null)
        {
            string? firma = app.Ayar("firma_adi");
            // The reminder text takes its date and hour from baslangic and falls back to a generic
            // clinic phrase when no company name is set.
            string wa = ClinicBilling.WhatsappLink(h["telefon"], "Sayın " + h.Metin("ad") + " " + h.Metin("soyad") + ", " +
                Tr.TarihBicim(r["baslangic"]) + " tarihinde saat " + ClinicBilling.SaatDk(r["baslangic"]) + " için " +
                (string.IsNullOrEmpty(firma) ? "kliniğimizdeki" : firma) + " randevunuzu hatırlatırız. Gelemeyecekseniz lütfen bize bildirin.");
            if (wa != null) islemler.Add(Ui.Buton("WhatsApp hatırlatma", "basari", "whatsapp", () => Ileti.Baglanti(wa)));
        }
        if (app.Kimlik.RolIzinli("hekim", "asistan", "sekreter"))
        {
            long id = r.Id;
            // The date part of the start time goes with the appointment id to the session-closing
            // page.
            string tar = ClinicBilling.Gun(r["baslangic"]);
            islemler.Add(Ui.Buton("Seans kapanışı", "ana", "onay", () => Gezgin.Sayfa("seans-kapat", new { randevu = id, tarih = tar })));
        }
        k.Children.Add(Dugmeler(islemler));
        return Ui.Bolum("Randevu", k);
    }

    /// <summary>Seans kartı: işlemler + kilit/istisna uyarısı. İçerik yoksa null döner.</summary>
    public static UIElement SeansDetay(Kayit s, Uygulama app)
    {
        // Starts empty. Each block below adds to it only when its condition holds.
        var k = Ui.Dikey(10);
        if (ClinicBilling.SeansKilitli(app, s))
            k.Children.Add(Ui.Uyari("Seans kaydı kilitli: klinik alanlar değiştirilemez, yalnızca ek not eklenebilir.", "bilgi"));
        if (!Cevir.Bos(s["onam_istisnasi"]))
            k.Children.Add(Ui.Uyari("Bu seansta onamsız tamamlama yapıldı. Gerekçe: " + s.Metin("acil_gerekce"), "uyari"));
        // Implant seri/lot/marka bilgisi olan seans kalemleri: izlenebilirlik.
        var rows = new List<object[]>();
        foreach (var kalem in app.Kalemler("seans", s.Id))
        {
            // Only items that have a lot number or an implant brand are listed. Items with neither
            // are skipped.
            if (Cevir.Bos(kalem["lot_no"]) && Cevir.Bos(kalem["implant_marka"])) continue;
            // The size is shown when either the diameter or the length is present, in the form
            // "<cap> × <boy> mm". It is empty when both are missing.
            string olcu = (!Cevir.Bos(kalem["implant_cap"]) || !Cevir.Bos(kalem["implant_boy"])) ? Tr.SayiKisa(kalem["implant_cap"], 1) + " × " + Tr.SayiKisa(kalem["implant_boy"], 1) + " mm" : string.Empty;
            // Brand and model are joined and trimmed, so a missing model leaves no trailing space.
            rows.Add(new object[] { kalem.Metin("dis_no"), (kalem.Metin("implant_marka") + " " + kalem.Metin("implant_model")).Trim(), olcu,
                kalem.Metin("lot_no"), kalem.Metin("seri_udi"), Tr.TarihBicim(kalem["garanti_bitis"]) });
        }
        if (rows.Count > 0)
        {
            k.Children.Add(Ui.UstBaslik("İmplant bilgileri"));
            k.Children.Add(Ui.Tablo(new TabloSutunu[] { new("Diş", false), "Marka / model", new("Çap × boy", false), "Lot", "Seri / UDI", new("Garanti", false) }, rows,
                null, null, "Kayıt bulunamadı.", true, null, true));
        }
        // Returns null when there is no lock note, no exception note and no implant row.
        return k.Children.Count > 0 ? Ui.Bolum("Seans", k) : null;
    }

    /// <summary>Onam kartı: imzalı metin + imzalar + bütünlük (SHA-256). Bekleyen onama imza ekranı önerilir.</summary>
    public static UIElement OnamDetay(Kayit k, Uygulama app)
    {
        // A pending consent shows only a prompt and a button to the signature screen, prefilled
        // with the patient, template and plan ids.
        if (k.Metin("durum") == "bekliyor")
        {
            long? hasta = k.TamVeyaNull("hasta_id");
            long? sablon = k.TamVeyaNull("sablon_id");
            long? plan = k.TamVeyaNull("tedavi_plani_id");
            return Ui.Bolum("İmza", Ui.Dikey(10,
                Ui.Uyari("Onam henüz imzalanmadı.", "uyari"),
                Ui.Buton("İmza ekranını aç", "ana", "sertifika", () => Gezgin.Sayfa("onam-imza", new { hasta, sablon, plan }))));
        }
        // The integrity check result decides whether the success banner or the error banner is
        // shown below.
        bool tamam = ClinicBilling.OnamDogru(k);
        // The snapshot text is shown read-only and scrolls once it is taller than 260 px.
        var metin = new TextBox { Text = k.Metin("metin_anlik"), IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, BorderThickness = new Thickness(1), Padding = new Thickness(8), FontSize = 12.5 };
        metin.SetResourceReference(Control.BackgroundProperty, "CardAltBrush");
        metin.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        metin.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        var imzalar = new WrapPanel();
        // The four signature fields are each paired with a caption. Any field that ImzaGorseli
        // cannot render is skipped.
        foreach (var (kol, et) in new[] { ("imza_hasta", "Hasta: " + k.Metin("imzalayan_ad")), ("imza_veli", "Veli: " + k.Metin("veli_ad_soyad")),
            ("imza_tercuman", "Tercüman: " + k.Metin("tercuman_ad_soyad")), ("imza_hekim", "Hekim") })
        {
            UIElement g = ImzaGorseli(k[kol], et);
            if (g != null) imzalar.Children.Add(g);
        }
        var iz = Ui.Ipucu("İmza zamanı: " + Tr.TarihSaatBicim(k["imza_zamani"]) + " · SHA-256: " + k.Metin("sha256"));
        iz.TextWrapping = TextWrapping.Wrap;
        // When no signature image was built, null is passed in place of the empty panel.
        return Ui.Bolum("İmzalı metin", Ui.Dikey(10,
            Ui.Uyari(tamam ? "Bütünlük doğrulandı: metin ve imzalar imza anındaki haliyle aynı (SHA-256)." : "UYARI: Belge özeti tutmuyor; kayıt imzadan sonra değiştirilmiş olabilir.",
                tamam ? "basari" : "hata"), metin,
            imzalar.Children.Count > 0 ? imzalar : null, iz));
    }

    /// <summary>Hakediş kartı: durum akışı + işlemler.</summary>
    public static UIElement HakedisDetay(Kayit k, Uygulama app)
    {
        // The period bounds are captured for the earnings calculation page.
        string bas = k.Metin("donem_bas"), bit = k.Metin("donem_bit");
        // An unknown status gives an empty description, and then no banner is shown. Only
        // hekim_onayinda uses the warning style.
        string aciklama = k.Metin("durum") switch
        {
            "taslak" => "Taslak: yönetici kontrol edip hekim onayına gönderir.",
            "hekim_onayinda" => "Hekim onayı bekleniyor: hekim kendi girişinde Hakediş hesabı ekranından onaylar.",
            "onaylandi" => "Onaylandı: kaynak seans işlemleri ve tahsilatlar kilitlendi.",
            "odendi" => "Ödendi.",
            _ => ""
        };
        return Ui.Bolum("Onay akışı", Ui.Dikey(10, aciklama.Length > 0 ? Ui.Uyari(aciklama, k.Metin("durum") == "hekim_onayinda" ? "uyari" : "bilgi") : null,
            Dugmeler(Ui.Buton("Hakediş hesabı", onem: "ikincil", simge: "hesap", tiklandi: () => Gezgin.Sayfa("hakedis-hesap", new { bas, bit })))));
    }

    /// <summary>Satır içi simgeli yazı: UI simgesi + anlam rengi (yolculuk çizelgesi hücreleri).</summary>
    public static UIElement SimgeliYazi(string simge, string renk, string metin)
    {
        // The icon is docked on the left, and the text fills the remaining width.
        var dp = new DockPanel { LastChildFill = true };
        var k = Ui.SimgeKarosu(simge, renk);
        k.Margin = new Thickness(0, 0, 8, 0);
        k.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(k, Dock.Left);
        dp.Children.Add(k);
        var t = Ui.Yazi(metin, false, 13, false, true);
        t.VerticalAlignment = VerticalAlignment.Center;
        dp.Children.Add(t);
        return dp;
    }

    /// <summary>
    /// Event type maps to a colour and an icon. Unknown types get gray and "nokta".
    /// </summary>
    private static string OlayRengi(string tur) => tur switch { "ucus" => "mavi", "transfer" => "turuncu", "otel" => "mor", "seans" => "yesil", _ => "gri" };
    private static string OlaySimgesi(string tur) => tur switch { "ucus" => "ileri", "transfer" => "arac", "otel" => "yatak", "seans" => "dis", _ => "nokta" };

    /// <summary>Yolculuk kartı: kural uyarıları + çizelge + acente/otel mesaj ve program eylemleri.
    /// Olaylar ve uyarılar ClinicBilling.Yolculuk'tan gelir; olay yoksa null döner.</summary>
    public static UIElement YolculukKarti(Uygulama app, Kayit t)
    {
        // ClinicBilling.Yolculuk supplies both the events and the rule warnings. With no events,
        // there is no card.
        var (olaylar, uyarilar) = ClinicBilling.Yolculuk(app, t);
        if (olaylar.Count == 0) return null;
        var yigin = Ui.Dikey(8);
        foreach (string u in uyarilar) yigin.Children.Add(Ui.Uyari(u, "uyari"));
        // The success banner appears only when no rule warnings were returned.
        if (uyarilar.Count == 0) yigin.Children.Add(Ui.Uyari("Yolculuk kuralları sağlanıyor (varış sonrası ilk seans, cerrahi sonrası uçuş, otel tarihleri).", "basari"));
        // Each row holds the weekday and date, the time, and the step with its icon, all formatted
        // with ClinicBilling.Inv.
        var rows = olaylar.Select(o => new object[]
        {
            Tr.GunAdi(Tr.IsoGun(o.Zaman)) + " " + o.Zaman.ToString("dd.MM.yyyy", ClinicBilling.Inv),
            o.Zaman.ToString("HH:mm", ClinicBilling.Inv),
            SimgeliYazi(OlaySimgesi(o.Tur), OlayRengi(o.Tur), o.Metin)
        }).ToList();
        yigin.Children.Add(Ui.Tablo(new TabloSutunu[] { new("Gün", false), new("Saat", false), new("Adım", false, "*", 0, true) }, rows));
        // Partner eylemleri (acente transferi / otel talebi).
        var dug = new List<UIElement>();
        // With refakatci_sayisi set to 2, " (+2 refakatçi)" is added after the name. With 0,
        // nothing is added.
        string pax = t.Metin("ad_soyad") + (t.Tam("refakatci_sayisi") > 0 ? " (+" + t.Tam("refakatci_sayisi").ToString(ClinicBilling.Inv) + " refakatçi)" : string.Empty);
        // This summary is shared by the agency and hotel messages. The return line is added only
        // when a return time exists.
        string ozet = "Hasta: " + pax + "\nVarış: " + Tr.TarihSaatBicim(t["varis_zamani"]) + " " + t.Metin("varis_ucus_no") +
            (Cevir.Bos(t["donus_zamani"]) ? string.Empty : "\nDönüş: " + Tr.TarihSaatBicim(t["donus_zamani"]) + " " + t.Metin("donus_ucus_no"));
        // The hotel name is looked up once so the transfer message can name the drop-off, falling
        // back to "otel".
        string otelAdi = Cevir.Bos(t["otel_id"]) ? null : app.GorunumAdi("cari_firma", t.Tam("otel_id"));
        // The driver message is added only when the agency id is set, the firm row exists and a
        // link can be built.
        if (!Cevir.Bos(t["transfer_firma_id"]))
        {
            Kayit acente = ClinicBilling.Satir(app, "cari_firma", t.Tam("transfer_firma_id"));
            if (acente != null)
            {
                string soforMesaji = ClinicBilling.WhatsappLink(acente["telefon"], "Transfer talebi\n" + ozet + "\nAlış: " + (Cevir.Bos(t["varis_havalimani"]) ? "Havalimanı" : t.Metin("varis_havalimani")) + " → " + (otelAdi ?? "otel"));
                if (soforMesaji != null) dug.Add(Ui.Buton("Şoföre mesaj", "hayalet", "arac", () => Ileti.Baglanti(soforMesaji)));
            }
        }
        // The hotel message goes through the same checks and includes the check-in and check-out
        // dates.
        if (!Cevir.Bos(t["otel_id"]))
        {
            Kayit otel = ClinicBilling.Satir(app, "cari_firma", t.Tam("otel_id"));
            if (otel != null)
            {
                string otelMesaji = ClinicBilling.WhatsappLink(otel["telefon"], "Rezervasyon talebi\n" + ozet + "\nGiriş: " + Tr.TarihBicim(t["otel_giris"]) + " · Çıkış: " + Tr.TarihBicim(t["otel_cikis"]));
                if (otelMesaji != null) dug.Add(Ui.Buton("Otele mesaj", "hayalet", "yatak", () => Ileti.Baglanti(otelMesaji)));
            }
        }
        long id = t.Id;
        // The trip programme print button is always added, whatever partners are set.
        dug.Add(Ui.Buton("Yolculuk programı", onem: "ikincil", simge: "yazdir", tiklandi: () => Gezgin.Yazdir("talep", id, "yolculuk-programi")));
        yigin.Children.Add(Dugmeler(dug));
        return Ui.Bolum("Yolculuk zaman çizelgesi", yigin);
    }

    /// <summary>Talep kartı: teklif (plan) hazırla + WhatsApp görüşme + oluşan planlar + yolculuk.</summary>
    public static UIElement TalepDetay(Kayit t, Uygulama app)
    {
        long id = t.Id;
        var dug = new List<UIElement>();
        if (app.Kimlik.Izin("tedavi_plani", "yaz"))
        {
            long? hasta = t.TamVeyaNull("hasta_id");
            long? hekim = t.TamVeyaNull("hekim_id");
            // An empty currency defaults to EUR here, unlike the TRY default in PlanDetay.
            string doviz = Cevir.Bos(t["doviz"]) ? "EUR" : t.Metin("doviz");
            dug.Add(Ui.Buton("Teklif (plan) hazırla", "ana", "dis",
                () => Gezgin.YeniKayit("tedavi_plani", new { talep_id = id, hasta_id = hasta, hekim_id = hekim, doviz })));
        }
        string? firma = app.Ayar("firma_adi");
        // The greeting is in English and uses the company name when it is set.
        string wa = ClinicBilling.WhatsappLink(t["telefon"], "Hello " + t.Metin("ad_soyad") + ", thank you for contacting " +
            (string.IsNullOrEmpty(firma) ? "our clinic" : firma) + ".");
        if (wa != null) dug.Add(Ui.Buton("WhatsApp", "basari", "whatsapp", () => Ileti.Baglanti(wa)));

        // The follow-up date is compared ordinally with today's string, so both values need the
        // same format. Requests in the kayip or geldi stage never get the overdue banner.
        var icerik = Ui.Dikey(10);
        // Takip tarihi geçmiş, kapanmamış talep uyarısı (sekretere eylem sinyali).
        if (!Cevir.Bos(t["sonraki_takip"]) && string.CompareOrdinal(t.Metin("sonraki_takip"), Tr.Bugun()) < 0
            && t.Metin("asama") is not ("kayip" or "geldi"))
            icerik.Children.Add(Ui.Uyari("Takip tarihi geçti: " + Tr.TarihBicim(t["sonraki_takip"]), "uyari"));
        // Lists every plan created from this request, ordered by id. Each plan number links to its
        // own plan.
        var planlar = app.Db.Satirlar("SELECT * FROM `tedavi_plani` WHERE `talep_id` = ? ORDER BY `id`", id);
        if (planlar.Count > 0)
        {
            var rows = planlar.Select(p =>
            {
                return new object[] { Ui.Baglanti(p.Metin("plan_no"), () => Gezgin.Ac("tedavi_plani", p.Id)),
                    p.Metin("plan_adi"), Ui.SecimRozeti(app, "tedavi_plani", "durum", p["durum"]), ClinicBilling.Para(p["genel_toplam"], p["doviz"]) };
            }).ToList();
            icerik.Children.Add(Ui.Tablo(new TabloSutunu[] { new("Plan", false), "Ad", new("Durum", false), new("Toplam", true) }, rows));
        }
        icerik.Children.Add(Dugmeler(dug));
        var yig = Ui.Dikey(14, Ui.Bolum("Teklif ve iletişim", icerik));
        // The trip section is appended only when YolculukKarti returns one, that is, when the trip
        // has events.
        UIElement yolculuk = YolculukKarti(app, t);
        if (yolculuk != null) yig.Children.Add(yolculuk);
        return yig;
    }

    /// <summary>Panel "Bugün" özeti: bugünkü randevular. Yetki yoksa null; bugün randevu yoksa boş durum döner.</summary>
    public static object PanoBugun(Uygulama app)
    {
        // Returns null without read permission on randevu, an empty-state element when today has
        // no appointments, and otherwise a table. That is why the return type is object.
        if (!app.Kimlik.Izin("randevu", "oku")) return null;
        string bugun = Tr.Bugun();
        // Today is covered by string bounds from midnight to 23:59:59. Cancelled appointments are
        // excluded, and at most 40 rows are returned in start-time order.
        var randevular = app.Listele("randevu", new Kosul { ["baslangic >="] = bugun + " 00:00:00", ["baslangic <="] = bugun + " 23:59:59", ["durum !="] = "iptal" }, "baslangic ASC", 40);
        if (randevular.Count == 0)
            return Ui.Bos("Bugün randevu yok.", "takvim");
        var rows = randevular.Select(r =>
        {
            // The patient name links to the session-closing page for that appointment. The last
            // cell holds the warning badges and may be null.
            return new object[] { Ui.Kalin(ClinicBilling.SaatDk(r["baslangic"])), Ui.Baglanti(app.GorunumAdi("hasta", r.Tam("hasta_id")), () => Gezgin.Sayfa("seans-kapat", new { randevu = r.Id })),
                app.GorunumAdi("hekim", r.Tam("hekim_id")), Ui.SecimRozeti(app, "randevu", "tur", r["tur"]), Ui.SecimRozeti(app, "randevu", "durum", r["durum"]),
                RandevuRozetleri(r["uyarilar"]) };
        }).ToList();
        // The patient, doctor and badge columns get relative widths, and the unnamed last column
        // holds the badges.
        return Ui.Tablo(new TabloSutunu[] { new("Saat", false), new("Hasta", false, "1.6*"), new("Hekim", false, "1.2*"), new("Tür", false), new("Durum", false), new(string.Empty, false, "1.4*") }, rows,
            null, null, "Kayıt bulunamadı.", true, null, true);
    }
}
