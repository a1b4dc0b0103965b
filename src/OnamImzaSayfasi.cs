/*
 * Builds the informed-consent screen in three stages, chosen from the page parameters "hasta",
 * "sablon" and "plan". With no patient, it shows a patient picker plus tables of consents still
 * needed or still waiting. With a patient but no template, it lists active templates. With both,
 * it shows the consent text, a read-confirmation checkbox and ink signature fields. Each stage
 * moves to the next through the local Reload helper, which rewrites the parameters and refreshes
 * the context. Saving stores one "onam" record whose signatures are PNG data URIs produced by
 * ImzaAlani.Png.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace ObvoTra;

/// <summary>
/// Bilgilendirilmiş onam — imza / dokunmatik alanı (WPF InkCanvas: dokunmatik + kalem + fare).
/// Hasta ekranı: hastayı ve şablonu seçin, metni onaylayın, dokunmatik imza alanına hasta imzası alın.
/// Kayıt: onam (imzalar PNG olarak saklanır) + SHA-256 özeti + cihaz bilgisi.
/// </summary>
public static class OnamImzaSayfasi
{
    /// <summary>
    /// Used so ids written into page parameters are formatted as plain digits, whatever the user's
    /// culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Turns an optional field into a stored value: a null field, an empty canvas, or a PNG
    /// rejected by ClinicBilling.ImzaGecerli all give null, so unused optional signature columns
    /// are saved as null.
    /// </summary>
    private static string? Png(ImzaAlani? i)
    {
        // i?.Png() is null both when the field was never created and when it has no strokes.
        var p = i?.Png();
        return p is not null && ClinicBilling.ImzaGecerli(p) ? p : null;
    }

    /// <summary>Bir imza alanı: tuval + etiket + temizle + beyaz arka plan.</summary>
    private sealed class ImzaAlani
    {
        public required InkCanvas Tuval { get; init; }
        public required UIElement Element { get; init; }

        /// <summary>Boş bırakılabilen (hekim) alanda false.</summary>
        public bool IsRequired { get; init; }

        /// <summary>
        /// A field counts as signed as soon as it holds at least one stroke, however short.
        /// </summary>
        public bool Dolu => Tuval.Strokes.Count > 0;

        /// <summary>Kalıcı kayıt için 96 dpi PNG (data URI); boşsa null.</summary>
        public string? Png()
        {
            if (!Dolu) { return null; }
            // Before the canvas has been laid out its ActualWidth is 0, so the fallback 360 is
            // used; a laid-out width of 359.4 is rounded up to 360, and Math.Max keeps the bitmap
            // at least 1 pixel.
            var g = Math.Max(1, (int)Math.Ceiling(Tuval.ActualWidth > 0 ? Tuval.ActualWidth : 360));
            var y = Math.Max(1, (int)Math.Ceiling(Tuval.ActualHeight > 0 ? Tuval.ActualHeight : 120));
            var gorsel = new DrawingVisual();
            using (var cizim = gorsel.RenderOpen())
            {
                // Only the strokes are drawn into the visual, so the PNG has a transparent
                // background; the white seen on screen comes from the surrounding Border.
                Tuval.Strokes.Draw(cizim);
            }
            // At 96 dpi one device-independent unit maps to one pixel, so the bitmap matches the
            // on-screen size of the canvas.
            var bitmap = new RenderTargetBitmap(g, y, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(gorsel);
            var kodlayici = new PngBitmapEncoder();
            kodlayici.Frames.Add(BitmapFrame.Create(bitmap));
            using var akim = new MemoryStream();
            kodlayici.Save(akim);
            return "data:image/png;base64," + Convert.ToBase64String(akim.ToArray());
        }
    }

    public static object BuildPage(Uygulama app, SayfaBaglami b)
    {
        // Any missing or non-numeric parameter reads as 0, which the rest of the method treats as
        // "not selected".
        long ReadId(string ad) => Cevir.SayisalMi(ClinicBilling.Metin(b.Al(ad))) ? Cevir.Tam(ClinicBilling.Metin(b.Al(ad))) : 0;
        // Clears every parameter first, so anything not passed again is dropped; zero ids are left
        // out, so Reload(h) alone goes back to the template list for patient h.
        void Reload(long h, long s = 0, long p = 0, bool dilSabit = false)
        {
            b.Parametreler.Clear();
            if (h != 0) { b.Parametreler["hasta"] = h.ToString(Inv); }
            if (s != 0) { b.Parametreler["sablon"] = s.ToString(Inv); }
            if (p != 0) { b.Parametreler["plan"] = p.ToString(Inv); }
            // Set only when the user picked a template from the list, so that choice is not
            // replaced by the language suggestion below.
            if (dilSabit) { b.Parametreler["dil_sabit"] = "1"; }
            b.Yenile();
        }

        var PatientId = ReadId("hasta");
        // When the page is opened from a patient record, that record's id stands in for a missing
        // "hasta" parameter.
        if (PatientId == 0 && b.Varlik == "hasta" && b.Id is not null) { PatientId = b.Id.Value; }
        var sablonId = ReadId("sablon");
        var planId = ReadId("plan");
        var hasta = PatientId != 0 ? app.Bul("hasta", PatientId) : null;
        var plan = planId != 0 ? app.Bul("tedavi_plani", planId) : null;
        // A plan is kept only if it belongs to the selected patient; otherwise the consent is
        // recorded without a plan.
        if (plan is not null && (hasta is null || plan.Tam("hasta_id") != hasta.Id))
        {
            plan = null;
        }

        var sablon = sablonId != 0 ? app.Bul("onam_sablon", sablonId) : null;
        // A patient with an empty "dil" value is treated as Turkish ("tr").
        var dil = hasta is null ? "tr" : (Cevir.Bos(hasta["dil"]) ? "tr" : hasta.Metin("dil"));
        // Şablon seçiminde hastanın dilindeki sürüm önerilir (manuel değişim serbest).
        if (sablon is not null && hasta is not null && dil != sablon.Metin("dil") && ClinicBilling.Metin(b.Al("dil_sabit")) != "1")
        {
            // Looks up the active template with the same "kod" in the patient's language, taking
            // the highest "surum"; if none exists, the requested template stays.
            var t = app.Db.Satir(
                "SELECT * FROM `onam_sablon` WHERE `kod` = ? AND `dil` = ? AND `aktif` = 1 " +
                "ORDER BY `surum` DESC LIMIT 1", sablon.Metin("kod"), dil);
            if (t is not null)
            {
                sablon = app.Bul("onam_sablon", t.Tam("id"));
            }
        }

        // Stage one, with no patient: a picker of up to 500 active patients by name, then the
        // pending-consent tables.
        if (hasta is null)
        {
            var secim = Ui.Secim(null, app.Listele("hasta", new Kosul { ["durum"] = "aktif" }, "ad ASC, soyad ASC", 500)
                .Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("ad") + " " + x.Metin("soyad") + " (" + x.Metin("hasta_no") + ")")),
                null, "Hasta seçin…");
            secim.Width = 340;
            var panel = Ui.Dikey(16, Ui.Kart(
                GrArayuz.Dugmeler(secim, Ui.Buton("Devam", "ana", "ileri", () =>
                {
                    if (Cevir.SayisalMi(secim.SeciliDeger)) { Reload(Cevir.Tam(secim.SeciliDeger)); }
                })), "Onam alınacak hasta"));
            var bekleyenler = new List<object?[]>();
            var eklenen = new HashSet<string>(StringComparer.Ordinal);
            var simdi = Tr.Simdi();
            // Scans appointments from today 00:00:00 through the end of the seventh day after
            // today, skipping cancelled, no-show and completed ones.
            foreach (var r in app.Db.Satirlar(
                "SELECT * FROM `randevu` WHERE `baslangic` >= ? AND `baslangic` <= ? " +
                "AND `durum` NOT IN ('iptal','gelmedi','tamamlandi') ORDER BY `baslangic`",
                Tr.Bugun() + " 00:00:00", Tr.TarihEkle(Tr.Bugun(), 7, "day") + " 23:59:59"))
            {
                var randevuHastaId = r.Tam("hasta_id");
                // For each appointment's patient, finds open plan items whose procedure requires a
                // consent template.
                foreach (var k in app.Db.Satirlar(
                    "SELECT pk.`dis_no`, pk.`tedavi_plani_id`, i.`ad`, i.`onam_sablon_id` " +
                    "FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` " +
                    "JOIN `islem` i ON i.`id` = pk.`islem_id` WHERE p.`hasta_id` = ? " +
                    "AND p.`durum` IN ('sunuldu','kabul','devam') " +
                    "AND pk.`durum` IN ('planlandi','yapiliyor') AND i.`onam_sablon_id` IS NOT NULL", randevuHastaId))
                {
                    var onamSablonId = k.Tam("onam_sablon_id");
                    // The key "patientId-templateId", e.g. "42-7", lists each needed consent once,
                    // even when the patient has several appointments or several items need the
                    // same template.
                    var anahtar = randevuHastaId.ToString(Inv) + "-" + onamSablonId.ToString(Inv);
                    // Pairs for which ClinicBilling.OnamVar finds a consent as of now are skipped.
                    if (eklenen.Contains(anahtar) || ClinicBilling.OnamVar(app, randevuHastaId, onamSablonId, simdi))
                    {
                        continue;
                    }

                    eklenen.Add(anahtar);
                    var pid = k.Tam("tedavi_plani_id");
                    // Each row's button jumps straight to the signing stage with patient, template
                    // and plan filled in.
                    bekleyenler.Add([
                        Tr.TarihBicim(r["baslangic"]) + " " + ClinicBilling.SaatDk(r["baslangic"]),
                        app.GorunumAdi("hasta", randevuHastaId),
                        (ClinicBilling.Rakam(k["dis_no"]) ? k.Metin("dis_no") + " " : "") + k.Metin("ad"),
                        app.GorunumAdi("onam_sablon", onamSablonId),
                        Ui.Buton("İmzalat", "ana", "sertifika", () => Reload(randevuHastaId, onamSablonId, pid)),
                    ]);
                }
            }

            panel.Children.Add(Ui.Kart(Ui.Tablo([
                    new TabloSutunu("Randevu"), new TabloSutunu("Hasta", false, "1.3*"),
                    new TabloSutunu("İşlem", false, "1.6*"), new TabloSutunu("Gereken onam", false, "1.8*"),
                    new TabloSutunu("")],
                    bekleyenler, null, null, "Önümüzdeki 7 günde onamı eksik işlem yok.", true, null, true),
                "Bekleyen onamlar (7 gün)"));
            // Shows at most the 20 newest consent records still in "bekliyor" status; the card is
            // omitted when there are none.
            var bekleyen = app.Listele("onam", new Kosul { ["durum"] = "bekliyor" }, "id DESC", 20);
            if (bekleyen.Count > 0)
            {
                var satirlar = bekleyen.Select(o => new object?[]
                {
                    o.Metin("onam_no"), app.GorunumAdi("hasta", o.Tam("hasta_id")),
                    app.GorunumAdi("onam_sablon", o.Tam("sablon_id")),
                    Ui.Buton("İmzalat", "ikincil", "sertifika", () => Reload(o.Tam("hasta_id"), o.Tam("sablon_id"), o.Tam("tedavi_plani_id"))),
                }).ToList();
                panel.Children.Add(Ui.Kart(Ui.Tablo([
                    new TabloSutunu("Onam"), new TabloSutunu("Hasta", false, "1.3*"), new TabloSutunu("Şablon", false, "2*"),
                    new TabloSutunu("")],
                    satirlar, null, null, "Kayıt bulunamadı.", true, null, false), "İmza bekleyen onam kayıtları"));
            }
            return panel;
        }

        // Stage two, with a patient but no template.
        if (sablon is null)
        {
            // Hastanın dilindeki ve Türkçe şablonlar listelenir; hastanın dilindekiler öne çıkarılır.
            long ilkPlan = app.Listele("tedavi_plani", new Kosul { ["hasta_id"] = PatientId, ["durum"] = new[] { "taslak", "sunuldu", "kabul", "devam" } }, "id DESC", 20).FirstOrDefault()?.Id ?? 0;
            // A plan passed in wins; otherwise the newest draft, offered, accepted or in-progress
            // plan of the patient is used, or 0 when there is none.
            long secPlan = plan?.Id ?? ilkPlan;
            var simdi = Tr.Simdi();
            var satirlar = new List<object?[]>();
            foreach (var s in app.Listele("onam_sablon", new Kosul { ["aktif"] = 1 }, "kod ASC, dil DESC", 100))
            {
                if (s.Metin("dil") != dil && s.Metin("dil") != "tr")
                {
                    continue;
                }

                // The badge only informs; a template that already has a signed consent can still
                // be chosen again.
                var imzaliVar = ClinicBilling.OnamVar(app, PatientId, s.Id, simdi);
                satirlar.Add([
                    s.Metin("kod"), s.Metin("ad"), Ui.SecimRozeti(app, "onam_sablon", "tur", s["tur"]),
                    ClinicBilling.Diller.TryGetValue(s.Metin("dil"), out var sablonDili) ? sablonDili : s.Metin("dil"),
                    imzaliVar ? Ui.Rozet("İmzalı onamı var", "yesil", true) : null,
                    Ui.Buton("Seç", s.Metin("dil") == dil ? "ana" : "ikincil", "ileri", () => Reload(PatientId, s.Id, secPlan, true)),
                ]);
            }
            return Ui.Dikey(16,
                GrArayuz.HastaBandi(app, hasta),
                Ui.Kart(Ui.Tablo([
                    new TabloSutunu("Kod"), new TabloSutunu("Şablon", false, "2.4*"),
                    new TabloSutunu("Tür"), new TabloSutunu("Dil"),
                    new TabloSutunu(""), new TabloSutunu("")],
                    satirlar, null, null, "Etkin onam şablonu yok.", true, null, true),
                    hasta.Metin("ad") + " " + hasta.Metin("soyad") + " — onam şablonu seçin (hastanın dili: " + (ClinicBilling.Diller.TryGetValue(dil, out var hastaDili) ? hastaDili : dil) + ")"));
        }

        // ----- Kayda geçen, tıbbi şablon: hasta kartı ve imza alanı -----
        var hekim = plan is null || Cevir.Bos(plan["hekim_id"])
            ? (ClinicBilling.KullaniciHekimId(app) ?? hasta.TamVeyaNull("sorumlu_hekim_id"))
            : plan.Tam("hekim_id");
        // The dentist comes from the plan's hekim_id when present, otherwise from the current
        // user's dentist id, otherwise from the patient's responsible dentist; it may stay null.
        var hekimKaydi = hekim is not null ? ClinicBilling.Satir(app, "hekim", hekim.Value) : null;
        var kapsam = ClinicBilling.OnamKapsam(app, plan, sablon);
        var metin = ClinicBilling.OnamMetni(app, sablon, hasta, hekimKaydi, kapsam);
        var yas = ClinicBilling.Yas(hasta["dogum_tarihi"]);
        // An unknown birth date gives no age, and then no guardian is asked for; ages 0 to 17
        // require one.
        var veliGerekli = yas is not null && yas < 18;
        // An interpreter is required only when a patient who is not Turkish-speaking gets a
        // Turkish template.
        var tercumanGerekli = dil != "tr" && sablon.Metin("dil") == "tr";
        var IsEnglish = sablon.Metin("dil") != "tr";
        // Any non-Turkish template switches the labels to English, not only English templates;
        // interpreter labels required in the Turkish case stay Turkish.
        string Localize(string tr, string ing) => IsEnglish ? ing : tr;

        // Builds one signature box: a 130-unit-high ink canvas with dark strokes inside a white
        // rounded Border, a caption marked with " *" when required, and a Clear button that
        // empties only this canvas.
        ImzaAlani CreateSignatureField(string etiket, bool zorunlu)
        {
            var ink = new InkCanvas { Height = 130, Background = Brushes.Transparent, MinWidth = 300 };
            ink.DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = Color.FromRgb(17, 24, 39), Width = 2.4, Height = 2.4, FitToCurve = true,
            };
            var kutu = new Border
            {
                Background = Brushes.White, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = ink,
            };
            kutu.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            var temizle = Ui.Buton(Localize("Temizle", "Clear"), "hayalet", "sil", () => ink.Strokes.Clear());
            temizle.HorizontalAlignment = HorizontalAlignment.Left;
            var oge = Ui.Dikey(6, Ui.Yazi(etiket + (zorunlu ? " *" : ""), false, 12.5, true, false), kutu, temizle);
            oge.Width = 360;
            oge.Margin = new Thickness(0, 0, 18, 10);
            return new ImzaAlani { Tuval = ink, Element = oge, IsRequired = zorunlu };
        }

        var metinKutusu = new TextBlock
        {
            Text = metin, TextWrapping = TextWrapping.Wrap,
            FontSize = 14, LineHeight = 21, Margin = new Thickness(14, 12, 14, 12),
        };
        metinKutusu.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var kaydirici = new ScrollViewer { Content = metinKutusu, MaxHeight = 340, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var cerceve = new Border { Child = kaydirici, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
        cerceve.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        cerceve.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var okunduIpucu = Ui.Ipucu(Localize("İmza alanı, metin sonuna kadar kaydırıldıktan sonra açılır.",
            "The signature area opens after you scroll to the end of the text."));
        var okundu = new CheckBox
        {
            Content = Localize("Metni okudum, anladım ve onaylıyorum.", "I have read and understood this text and I consent."),
            IsEnabled = false, FontWeight = FontWeights.SemiBold,
        };
        kaydirici.ScrollChanged += (_, _) =>
        {
            // The 8-unit tolerance lets the end count as reached despite fractional offsets; e.g.
            // offset 200 plus viewport 340 reaches extent 548 minus 8. Nothing sets IsEnabled back
            // to false, so it stays enabled afterwards.
            if (kaydirici.VerticalOffset + kaydirici.ViewportHeight >= kaydirici.ExtentHeight - 8)
            {
                okundu.IsEnabled = true;
            }
        };

        var imzalayan = Ui.Metin(Localize("Hasta ad soyad", "Patient full name"), hasta.Metin("ad") + " " + hasta.Metin("soyad"), null, true);
        var hekimSecim = Ui.Secim(Localize("Bilgilendiren hekim", "Informing dentist"),
            app.Listele("hekim", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC")
                .Select(h => new SecimOgesi(h.Id.ToString(Inv), h.Metin("ad_soyad"))),
            hekim is not null ? hekim.Value.ToString(Inv) : null, "Seçiniz…");
        var veli = veliGerekli ? Ui.Metin(Localize("Veli / vasi ad soyad", "Parent / guardian name"), null, null, true) : null;
        var tercuman = tercumanGerekli ? Ui.Metin("Tercüman ad soyad", null, null, true)
            : Ui.Metin(Localize("Tercüman ad soyad (varsa)", "Interpreter name (if any)"), null, null, false);
        ImzaAlani? iVeli = null, iTercuman = null;
        // The patient field always exists and is required; guardian and interpreter fields exist
        // only when needed, and the dentist field is always optional.
        var iHasta = CreateSignatureField(Localize("Hasta imzası", "Patient signature"), true);
        if (veliGerekli) { iVeli = CreateSignatureField(Localize("Veli imzası", "Guardian signature"), true); }
        if (tercumanGerekli) { iTercuman = CreateSignatureField("Tercüman imzası", true); }
        var iHekim = CreateSignatureField(Localize("Hekim imzası", "Dentist signature"), false);
        var imzaIzgara = new WrapPanel();
        // Null entries are skipped, so the panel shows patient, guardian, interpreter and dentist
        // in that order.
        foreach (var ia in new[] { iHasta, iVeli, iTercuman, iHekim })
        {
            if (ia is not null) { imzaIzgara.Children.Add(ia.Element); }
        }

        var sorFormu = new List<(UIElement, AlanGenisligi)> { (imzalayan, AlanGenisligi.Yarim), (hekimSecim, AlanGenisligi.Yarim) };
        if (veli is not null) { sorFormu.Add((veli, AlanGenisligi.Yarim)); }
        sorFormu.Add((tercuman, AlanGenisligi.Yarim));

        var kaydet = Ui.Buton(Localize("İmzala ve kilitle", "Sign and lock"), "ana", "sertifika", () =>
        {
            long id = 0;
            // The checks run in order: write permission on "onam", the read confirmation, a valid
            // patient signature, then the other required fields; the first failure throws a Hata
            // inside GrArayuz.Dene.
            var ok = GrArayuz.Dene(app, () =>
            {
                if (!app.Kimlik.Izin("onam", "yaz"))
                {
                    throw new Hata("Onam kaydetme yetkiniz yok.");
                }

                if (okundu.IsChecked != true)
                {
                    throw new Hata("Metnin sonuna kadar okunduğu onaylanmalıdır.");
                }

                // The dentist field is left out, since its IsRequired is false and it is not in
                // this array.
                var eksik = new[] { iHasta, iVeli, iTercuman }.Any(i => i is not null && i.IsRequired && !i.Dolu);
                var hastaPng = iHasta.Png();
                if (!ClinicBilling.ImzaGecerli(hastaPng))
                {
                    throw new Hata("Hasta imzası alınmadı.");
                }

                if (eksik)
                {
                    throw new Hata("Zorunlu imza alanları eksik.");
                }

                // The new record's id is kept for the navigation after the save.
                id = app.Kaydet("onam", new Kayit
                {
                    ["hasta_id"] = PatientId, ["sablon_id"] = sablon.Id, ["tedavi_plani_id"] = plan?.Id,
                    ["hekim_id"] = Cevir.SayisalMi(hekimSecim.SeciliDeger) && Cevir.Tam(hekimSecim.SeciliDeger) != 0 ? Cevir.Tam(hekimSecim.SeciliDeger) : null,
                    ["imzalayan_ad"] = ClinicBilling.Metin(imzalayan.Deger),
                    ["veli_ad_soyad"] = veli is not null && ClinicBilling.Metin(veli.Deger).Length > 0 ? ClinicBilling.Metin(veli.Deger) : null,
                    ["tercuman_ad_soyad"] = ClinicBilling.Metin(tercuman.Deger).Length > 0 ? ClinicBilling.Metin(tercuman.Deger) : null,
                    ["imza_hasta"] = hastaPng, ["imza_veli"] = Png(iVeli), ["imza_tercuman"] = Png(iTercuman), ["imza_hekim"] = Png(iHekim),
                    ["cihaz_bilgisi"] = Tr.Kisalt(
                        "GülüşRota masaüstü · " + Environment.OSVersion.VersionString + " · "
                        + (System.Windows.Input.Tablet.TabletDevices.Count > 0 ? "dokunmatik / kalem" : "fare"), 250),
                    ["durum"] = "imzalandi",
                });
            });
            // When Dene reports failure, no success message, announcement or navigation happens.
            if (!ok)
            {
                return;
            }

            // After a save, "onam" listeners are told through KayitIslemleri.Duyur, and the new
            // record is opened.
            app.Bildir("basari", "Onam imzalandı ve SHA-256 özetiyle kilitlendi.");
            KayitIslemleri.Duyur("onam");
            Gezgin.Ac("onam", id);
        });

        var imzaAlani = Ui.Dikey(14,
            Ui.Form([.. sorFormu]),
            imzaIzgara,
            GrArayuz.Dugmeler(kaydet));
        // The signature area stays hidden until the read box is ticked, and hides again if it is
        // unticked; the box itself can only be ticked after scrolling to the end.
        imzaAlani.Visibility = Visibility.Collapsed;
        okundu.Checked += (_, _) => imzaAlani.Visibility = Visibility.Visible;
        okundu.Unchecked += (_, _) => imzaAlani.Visibility = Visibility.Collapsed;

        var ozet = Ui.TanimListesi(
            ("Hasta", hasta.Metin("ad") + " " + hasta.Metin("soyad") + (yas is not null ? " · " + yas.Value.ToString(Inv) + " yaş" : "")),
            ("Şablon", sablon.Metin("ad") + " · sürüm " + sablon.Metin("surum") + " · " + (ClinicBilling.Diller.TryGetValue(sablon.Metin("dil"), out var dilAdi) ? dilAdi : sablon.Metin("dil"))),
            ("Kapsam", kapsam.Length > 0 ? kapsam : "—"));
        // Goes back to the template list with the same patient and plan; dil_sabit is not passed,
        // so the next selection again gets the language suggestion.
        var digerSablon = Ui.Buton("Başka şablon", "hayalet", "geri", () => Reload(PatientId, 0, plan?.Id ?? 0));
        return new SayfaIcerigi(Ui.Dikey(16,
            GrArayuz.HastaBandi(app, hasta),
            Ui.Kart(Ui.Dikey(12, ozet, cerceve, okunduIpucu, okundu, imzaAlani), Localize("Bilgilendirilmiş onam", "Informed consent"), digerSablon)))
        { AltBaslik = "Ekranı hastaya çevirin: metni okuyup onaylar, imza alanına parmakla, kalemle ya da fareyle imzalar." };
    }
}
