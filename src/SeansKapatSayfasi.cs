/*
 * Builds a WPF page for closing a clinic session. Render reads the date, appointment and patient
 * from the page parameters, draws a day timetable with one column per active doctor and a strip of
 * waiting patients, and stops at a patient picker when no patient can be resolved. With a patient,
 * it adds a context card and quick actions. With session write permission, it also adds a table of
 * open plan items and a session form. Every navigation click goes through ReloadPage, which
 * rewrites the parameters and calls Page.Yenile so that Render builds the page again. The controls
 * made during Render are captured by closures and read only when a button is clicked.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static ObvoTra.ClinicBilling;

namespace ObvoTra;

/// <summary>Tek ekrandan seans kapatma: hasta seçimi, durum değişimi, klinik notlar, plan
/// kalemleri ve diş şeması.</summary>
public static class SeansKapatSayfasi
{
    /// <summary>
    /// Parameter values, dates and times are formatted and parsed with the invariant culture, so
    /// the "yyyy-MM-dd" and "00" patterns do not depend on the machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Works out the date, the appointment and the patient in order of precedence, then adds cards
    /// to one vertical panel and returns it. It returns early when no patient is found or when the
    /// user may not write sessions.
    /// </summary>
    public static object Render(Uygulama app, SayfaBaglami Page)
    {
        // An explicit "tarih" parameter wins; if it is missing or cannot be parsed, today is used.
        string tarih = Alan.TarihCoz(Metin(Page.Al("tarih"))) ?? Tr.Bugun();
        string randSec = Metin(Page.Al("randevu"));
        // Non-numeric or missing ids become 0, and 0 means "none selected" throughout the method.
        long randevuId = Cevir.SayisalMi(randSec) ? Cevir.Tam(randSec) : 0L;
        string hastaSec = Metin(Page.Al("hasta"));
        long seciliHasta = Cevir.SayisalMi(hastaSec) ? Cevir.Tam(hastaSec) : 0L;
        // When the query carries no ids, the page's own entity and id are used, so a page opened
        // on a patient or appointment record still preselects it.
        if (seciliHasta == 0L && Page.Varlik == "hasta" && Page.Id != null) { seciliHasta = Page.Id.Value; }
        if (randevuId == 0L && Page.Varlik == "randevu" && Page.Id != null) { randevuId = Page.Id.Value; }
        var seciliRandevu = randevuId == 0L ? null : app.Bul("randevu", randevuId);
        if (seciliRandevu is not null)
        {
            // A found appointment overrides any patient parameter, so the patient shown always
            // belongs to the selected appointment.
            seciliHasta = seciliRandevu.Tam("hasta_id");
            // The timetable jumps to the appointment's day only when no date was passed
            // explicitly.
            if (Metin(Page.Al("tarih")).Length == 0) { tarih = Gun(seciliRandevu["baslangic"]); }
        }
        else
        {
            // An id that points at no record is reset to 0, so no card is highlighted and no
            // status buttons are built for it.
            randevuId = 0L;
        }
        var seciliKayit = seciliHasta == 0L ? null : app.Bul("hasta", seciliHasta);
        // An unknown patient id is treated like no selection, which later leads to the patient
        // picker.
        if (seciliKayit is null) { seciliHasta = 0L; }

        // ParseExact throws unless tarih is exactly in "yyyy-MM-dd" form.
        var baslangic = DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv);
        var tarihGirdi = Ui.Tarih(null, baslangic);
        tarihGirdi.Width = 150;
        var etiket = Ui.Yazi(Tr.TarihUzun(tarih, true), false, 13, true);
        etiket.VerticalAlignment = VerticalAlignment.Center;
        // Every day-navigation button reloads with appointment and patient set to 0, which clears
        // the current selection. "Göster" falls back to the current date when the picker is empty.
        var nav = GrArayuz.Dugmeler(
            Ui.SimgeButon("geri", "Önceki gün", () => ReloadPage(Tr.TarihEkle(tarih, -1, "day"), 0L, 0L, Page)),
            tarihGirdi,
            Ui.SimgeButon("ileri", "Sonraki gün", () => ReloadPage(Tr.TarihEkle(tarih, 1, "day"), 0L, 0L, Page)),
            Ui.Buton("Göster", "ikincil", "takvim", () => ReloadPage(tarihGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? tarih, 0L, 0L, Page)),
            etiket);

        // Every later section is appended to this panel in turn. The order of the Add calls is the
        // order on screen.
        var sayfa = Ui.Dikey(16, Ui.Kart(nav));

        // ───────── Zaman çizelgesi (hekim kolonlarında randevular) ─────────
        var hekimler = app.Listele("hekim", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC");
        // Without read permission on appointments the timetable stays empty. With it, at most 300
        // appointments of the chosen day are loaded in start order.
        var gunRandevu = app.Kimlik.Izin("randevu", "oku")
            ? app.Listele("randevu", new Kosul { ["baslangic >="] = tarih + " 00:00:00", ["baslangic <="] = tarih + " 23:59:59" }, "baslangic ASC", 300)
            : [];

        // Gün takvimi her zaman 08:00–20:00 gösterilir; gelen randevular dışarı çıkıyorsa
        // ızgara ilgili yönde genişler.
        int ilkDak = 8 * 60, sonDak = 20 * 60;
        // Maps each cell to its appointments. The key is (doctor id, slot start in minutes from
        // midnight), with slots 30 minutes wide.
        var map = new Dictionary<(long, int), List<Kayit>>();
        // Collects the day's appointments whose status is "geldi" or "koltukta" for the waiting
        // strip.
        var beklemeSalonu = new List<Kayit>();
        foreach (var r in gunRandevu)
        {
            string saatMetni = SaatDk(r["baslangic"]);
            // Minutes are taken from an "HH:mm" string: "09:45" gives 9*60+45 = 585. Any other
            // length gives 0, which also pulls ilkDak down to 0.
            int dakika = saatMetni.Length == 5 ? int.Parse(saatMetni[..2], Inv) * 60 + int.Parse(saatMetni[3..], Inv) : 0;
            // Rounds down to the slot start (585 → 570, i.e. 09:30) and lowers the grid start if
            // this is earlier than 08:00.
            ilkDak = Math.Min(ilkDak, dakika / 30 * 30);
            // Adding 30 makes sure the appointment's own slot gets a row. An appointment at 20:10
            // gives 1240, so rows for 20:00 and 20:30 are drawn.
            sonDak = Math.Max(sonDak, dakika + 30);
            var anahtar = (r.Tam("hekim_id"), dakika / 30 * 30);
            // Creates the cell list the first time a key is seen, so several appointments in one
            // slot stack in one cell.
            if (!map.TryGetValue(anahtar, out var hucreListesi)) { map[anahtar] = hucreListesi = new List<Kayit>(); }
            hucreListesi.Add(r);
            if (r.Metin("durum") is "geldi" or "koltukta") { beklemeSalonu.Add(r); }
        }

        // Geldi/koltukta aşamasındaki hastalar çizelgenin üstünde hazır bekler.
        if (beklemeSalonu.Count > 0)
        {
            var bekleyenler = new WrapPanel();
            var bekleyenBaslik = Ui.Yazi("Bekleme salonu:", false, 13, true);
            bekleyenBaslik.Margin = new Thickness(0, 4, 10, 4);
            bekleyenBaslik.VerticalAlignment = VerticalAlignment.Center;
            bekleyenler.Children.Add(bekleyenBaslik);
            foreach (var r in beklemeSalonu)
            {
                var durak = new Border
                {
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 4, 8, 4),
                    BorderThickness = new Thickness(1),
                    Child = Ui.Yazi($"{SaatDk(r["baslangic"])} · {app.GorunumAdi("hasta", r.Tam("hasta_id"))} · {app.Goster("randevu", "durum", r["durum"])}", false, 13)
                };
                // Patients in the chair get the purple background and arrived patients the warning
                // background, the same colours the timetable cards use.
                durak.SetResourceReference(Border.BackgroundProperty, r.Metin("durum") == "koltukta" ? "PurpleLightBrush" : "WarnLightBrush");
                durak.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                // Clicking a waiting patient reloads the same day with that appointment selected.
                Ui.Tiklanabilir(durak, () => ReloadPage(tarih, r.Id, 0L, Page), "LineStrongBrush");
                bekleyenler.Children.Add(durak);
            }
            sayfa.Children.Add(Ui.Kart(bekleyenler));
        }

        // With no active doctor there is no column to draw, so a hint is shown instead of the
        // grid.
        if (hekimler.Count == 0)
        {
            sayfa.Children.Add(Ui.Kart(Ui.Bos("Önce hekim tanımlayın (Tanımlar › Hekimler).", "kullanici")));
        }
        else
        {
            var takvim = new Grid();
            takvim.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            // Column 0 is a fixed 58 px hour column. Each doctor then gets an equal star column at
            // least 190 px wide, so the grid scrolls sideways when there are many doctors.
            foreach (var _ in hekimler) { takvim.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 190 }); }
            // Row 0 holds the headers, so the time rows start at satirNo = 1.
            takvim.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var saatBaslik = Ui.Yazi("Saat", true, 13, true);
            saatBaslik.Margin = new Thickness(4, 0, 0, 8);
            takvim.Children.Add(saatBaslik);
            for (int i = 0; i < hekimler.Count; i++)
            {
                var hk = hekimler[i];
                // A doctor without a colour gets the default teal "#0f766e", the same default
                // RandevuKarti uses.
                var hekimBasligi = Ui.RenkliAd(Cevir.Bos(hk["renk"]) ? "#0f766e" : hk.Metin("renk"), hk.Metin("ad_soyad"));
                hekimBasligi.Margin = new Thickness(6, 0, 0, 8);
                Grid.SetColumn(hekimBasligi, i + 1);
                takvim.Children.Add(hekimBasligi);
            }
            int satirNo = 1;
            // One row per 30-minute slot from ilkDak up to, but not including, sonDak. The default
            // range 480–1200 gives 24 rows, 08:00 to 19:30.
            for (int dak = ilkDak; dak < sonDak; dak += 30)
            {
                string saat = (dak / 60).ToString("00", Inv) + ":" + (dak % 60).ToString("00", Inv);
                takvim.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var satirCizgi = new Border { BorderThickness = new Thickness(0, 1, 0, 0), MinHeight = 34 };
                satirCizgi.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                Grid.SetRow(satirCizgi, satirNo);
                // The top border line spans the hour column and all doctor columns, so it
                // separates the slots across the whole grid.
                Grid.SetColumnSpan(satirCizgi, hekimler.Count + 1);
                takvim.Children.Add(satirCizgi);
                var saatYazi = Ui.Yazi(saat, true, 13, false);
                saatYazi.Margin = new Thickness(4, 6, 0, 0);
                Grid.SetRow(saatYazi, satirNo);
                takvim.Children.Add(saatYazi);
                for (int i = 0; i < hekimler.Count; i++)
                {
                    // Cells without appointments are skipped. An appointment whose hekim_id
                    // matches no active doctor gets no cell, but it still counts in the card
                    // title.
                    if (!map.TryGetValue((hekimler[i].Id, dak), out var hucreRandevulari)) { continue; }
                    var hucre = new StackPanel { Margin = new Thickness(4, 3, 4, 3) };
                    foreach (var randevu in hucreRandevulari)
                    {
                        // The card matching the resolved appointment id is drawn highlighted, and
                        // clicking a card reloads with that appointment selected.
                        hucre.Children.Add(RandevuKarti(app, randevu, hekimler[i], randevu.Id == randevuId, () => ReloadPage(tarih, randevu.Id, 0L, Page)));
                    }
                    Grid.SetRow(hucre, satirNo);
                    Grid.SetColumn(hucre, i + 1);
                    takvim.Children.Add(hucre);
                }
                satirNo++;
            }
            // The new-appointment dialog is prefilled with 09:00 on the shown day. The page
            // reloads only when the dialog returns a record.
            var yeniRandevu = app.Kimlik.Izin("randevu", "yaz") ? Ui.Buton("Yeni randevu", "ana", "ekle", () => { if (Gezgin.YeniKayit("randevu", new { baslangic = tarih + " 09:00" }) is not null) { Page.Yenile(); } }) : null;
            sayfa.Children.Add(Ui.Kart(Ui.YatayKaydirici(takvim), $"Gün takvimi · {gunRandevu.Count} randevu", yeniRandevu));
        }

        // ───────── Hasta belirlenmemişse seçtir ve dur ─────────
        if (seciliKayit is null)
        {
            // Offers at most 500 active patients, sorted by name. Each entry is labelled "first
            // last (patient no)".
            var liste = app.Listele("hasta", new Kosul { ["durum"] = "aktif" }, "ad ASC, soyad ASC", 500);
            var secim = Ui.Secim(null, liste.Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("ad") + " " + x.Metin("soyad") + " (" + x.Metin("hasta_no") + ")")), null, "Randevusuz hasta seçin…");
            secim.Width = 340;
            // "Aç" acts only when a numeric value is selected, and reloads with the patient but
            // without an appointment.
            sayfa.Children.Add(Ui.Kart(Ui.Dikey(10,
                GrArayuz.Dugmeler(secim, Ui.Buton("Aç", "ikincil", "ileri", () => { if (Cevir.SayisalMi(secim.SeciliDeger)) { ReloadPage(tarih, 0L, Cevir.Tam(secim.SeciliDeger), Page); } })),
                Ui.Ipucu("Takvimden bir randevuya tıklayın ya da randevusuz gelen hastayı seçin; durum değişimi ve seans kapanışı burada yapılır.")), "Seans kapanışı"));
            // Without a patient, only the date bar, the waiting strip, the timetable and this
            // picker are shown.
            return sayfa;
        }

        // ───────── Seans üst bandı ve bağlam ─────────
        var kapsam = Ui.Dikey(10, GrArayuz.HastaBandi(app, seciliKayit));

        // ───────── Bağlam kartı ─────────
        var kapsamSatir = Ui.Yatay(8, Ui.Baglanti(seciliKayit.Metin("ad") + " " + seciliKayit.Metin("soyad"), () => Gezgin.Ac("hasta", seciliHasta)), Ui.Yazi("· " + seciliKayit.Metin("hasta_no"), true, 13));
        if (seciliKayit.Metin("hasta_turu") == "turist")
        {
            // Tourists get a badge with the country name from ClinicBilling.Ulkeler. If the
            // nationality code is not in that table, the raw code is shown.
            kapsamSatir.Children.Add(Ui.Rozet("Turist · " + (ClinicBilling.Ulkeler.TryGetValue(seciliKayit.Metin("uyruk"), out var u) ? u : seciliKayit.Metin("uyruk")), "mor", true));
        }
        var satirlar = new List<(string, object)> { ("Hasta", kapsamSatir) };
        if (seciliRandevu is not null)
        {
            satirlar.Add(("Randevu", Ui.Yatay(6,
                Ui.Yazi(Tr.TarihBicim(seciliRandevu["baslangic"]) + " " + SaatDk(seciliRandevu["baslangic"]) + "–" + SaatDk(seciliRandevu["bitis"]) + " · " + app.GorunumAdi("hekim", seciliRandevu.Tam("hekim_id")), false, 13),
                Ui.SecimRozeti(app, "randevu", "tur", seciliRandevu["tur"]),
                Ui.SecimRozeti(app, "randevu", "durum", seciliRandevu["durum"]))));
            // The warnings row is added only when RandevuRozetleri returns an element for the
            // appointment's warnings.
            if (GrArayuz.RandevuRozetleri(seciliRandevu["uyarilar"]) is { } roz)
            {
                satirlar.Add(("Uyarılar", roz));
            }
        }
        var plan = HastaAktifPlan(app, seciliHasta);
        if (plan is not null)
        {
            // Shows completion and payment percentages, for example "%60 / %40", with no decimals.
            var tedavi = Ui.Yatay(6, Ui.Yazi("%" + Tr.SayiKisa(plan["tamamlanma_yuzdesi"], 0) + " / %" + Tr.SayiKisa(plan["odeme_yuzdesi"], 0), false, 13));
            if (!Cevir.Bos(plan["odeme_geride"])) { tedavi.Children.Add(Ui.Rozet("Ödeme geride", "turuncu", true)); }
            satirlar.Add(("Tedavi / ödeme", tedavi));
        }
        // The balance is computed and shown only for users who may read payments.
        if (app.Kimlik.Izin("tahsilat", "oku")) { satirlar.Add(("Bakiye", Tr.ParaBicim(HastaBakiye(app, seciliHasta), "₺"))); }
        kapsam.Children.Add(Ui.TanimListesi([.. satirlar]));

        // ───────── Hızlı işlemler ─────────
        var butonlar = new List<UIElement>();
        // Status buttons appear only for a selected appointment that is neither completed nor
        // cancelled, and only for users who may write appointments.
        if (seciliRandevu is not null && app.Kimlik.Izin("randevu", "yaz") && seciliRandevu.Metin("durum") is not ("tamamlandi" or "iptal"))
        {
            foreach (var (yeniDurum, etik, cins, sim) in new[] { ("onaylandi", "Teyit edildi", "ikincil", "onay"), ("geldi", "Geldi", "ikincil", "giris"), ("koltukta", "Koltukta", "ikincil", "dis"), ("gelmedi", "Gelmedi", "tehlike", "kapat") })
            {
                // The appointment's current status gets no button, so at most three of the four
                // buttons are shown.
                if (seciliRandevu.Metin("durum") == yeniDurum) { continue; }
                butonlar.Add(Ui.Buton(etik, cins, sim, () =>
                {
                    // When Dene reports failure, the click ends there: no notice, no broadcast and
                    // no reload.
                    if (!GrArayuz.Dene(app, () =>
                        {
                            // Permission and the status value are checked again when the button is
                            // clicked, inside the guarded action.
                            if (!app.Kimlik.Izin("randevu", "yaz")) { throw new Hata("Randevu durumunu değiştirme yetkiniz yok."); }
                            if (yeniDurum is not ("onaylandi" or "geldi" or "koltukta" or "gelmedi" or "iptal")) { throw new Hata("Geçersiz durum."); }
                            // Writes only the status field of the selected appointment.
                            app.Kaydet("randevu", new Kayit { ["durum"] = yeniDurum }, randevuId);
                        }))
                    {
                        return;
                    }
                    app.Bildir("basari", "Randevu durumu: " + app.Goster("randevu", "durum", yeniDurum) + ".");
                    // Other views are told that appointments changed. The page then reloads with
                    // the same date and appointment.
                    KayitIslemleri.Duyur("randevu");
                    ReloadPage(tarih, randevuId, 0L, Page);
                }));
            }
        }
        if (seciliRandevu is not null)
        {
            // The reminder text includes the patient name, the appointment date and time, and the
            // clinic name setting. The button appears only when WhatsappLink returns a link.
            string? wa = WhatsappLink(seciliKayit["telefon"], "Sayın " + seciliKayit.Metin("ad") + " " + seciliKayit.Metin("soyad") + ", " + Tr.TarihBicim(seciliRandevu["baslangic"]) + " tarihinde saat " + SaatDk(seciliRandevu["baslangic"]) + " için randevunuzu hatırlatırız. " + app.Ayar("firma_adi"));
            if (wa is not null)
            {
                butonlar.Add(Ui.Buton("WhatsApp hatırlatma", "basari", "whatsapp", () => Ileti.Baglanti(wa)));
            }
        }
        long? planId = plan?.Tam("id");
        string? planDoviz = plan?.MetinVeyaNull("doviz");
        // The default doctor for a follow-up is the appointment's doctor, or else the patient's
        // responsible doctor.
        long? varsayilanHekim = seciliRandevu?.TamVeyaNull("hekim_id") ?? seciliKayit.TamVeyaNull("sorumlu_hekim_id");
        // The payment and follow-up dialogs are prefilled with the patient, the active plan and
        // its currency. The page reloads only when a record is created.
        if (app.Kimlik.Izin("tahsilat", "yaz")) { butonlar.Add(Ui.Buton("Tahsilat al", "ikincil", "para", () => { if (Gezgin.YeniKayit("tahsilat", new { hasta_id = seciliHasta, tedavi_plani_id = planId, doviz = planDoviz }) is not null) { Page.Yenile(); } })); }
        if (app.Kimlik.Izin("randevu", "yaz")) { butonlar.Add(Ui.Buton("Sonraki randevu", "ikincil", "takvim", () => { if (Gezgin.YeniKayit("randevu", new { hasta_id = seciliHasta, hekim_id = varsayilanHekim, tedavi_plani_id = planId }) is not null) { Page.Yenile(); } })); }
        kapsam.Children.Add(GrArayuz.Dugmeler(butonlar));
        sayfa.Children.Add(Ui.Kart(kapsam, "Hasta ve randevu"));

        // Users who may not write sessions see the context card but no closing form.
        if (!app.Kimlik.Izin("seans", "yaz")) { return sayfa; }

        // ───────── Plan kalemi seçimi ve ek işlem ─────────
        var acik = app.Db.Satirlar(
            "SELECT pk.*, p.`plan_no`, p.`doviz`, p.`id` AS pid, p.`durum` AS p_durum, i.`ad` AS islem_ad, i.`kategori`, i.`onam_sablon_id` " +
            "FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` JOIN `islem` i ON i.`id` = pk.`islem_id` " +
            "WHERE p.`hasta_id` = ? AND p.`durum` IN ('taslak','sunuldu','kabul','devam') AND pk.`durum` IN ('planlandi','yapiliyor') " +
            "ORDER BY p.`id` DESC, pk.`ziyaret_no`, pk.`sira`", seciliHasta);
        // Holds the lowest open visit number for each plan, used to preselect the next visit's
        // items.
        var ilkZiyaret = new Dictionary<long, long>();
        foreach (var acikKalem in acik)
        {
            // Keeps the minimum per plan, starting from 99 when a plan is first seen. Visits 2, 2
            // and 3 of plan 7 give ilkZiyaret[7] = 2.
            ilkZiyaret[acikKalem.Tam("pid")] = Math.Min(ilkZiyaret.TryGetValue(acikKalem.Tam("pid"), out var enKucuk) ? enKucuk : 99, acikKalem.Tam("ziyaret_no"));
        }
        // Each row's item id is kept with its select and done checkboxes and any implant inputs.
        // The save handler reads them from here.
        var checkKutulari = new List<(long Id, CheckBox Sec, CheckBox Bitti, ImplantGirdisi? Implant)>();
        var kalemSatirlari = new List<object?[]>();
        // The current time is taken once and used for every consent check in this loop.
        var simdi = Tr.Simdi();
        foreach (var r in acik)
        {
            long kid = r.Tam("id");
            object? onamRozet = null;
            if (!Cevir.Bos(r["onam_sablon_id"]))
            {
                long sablonId = r.Tam("onam_sablon_id"), kalemPlani = r.Tam("pid");
                // Items whose procedure needs a consent template show either a button that opens
                // the consent signing page for this patient, template and plan, or a green
                // "signed" badge.
                onamRozet = !ClinicBilling.OnamVar(app, seciliHasta, sablonId, simdi)
                    ? (object)Ui.Buton("Onam yok — imzalat", "tehlike", "sertifika", () => Gezgin.Sayfa("onam-imza", new { hasta = seciliHasta, sablon = sablonId, plan = kalemPlani }))
                    : Ui.Rozet("Onam imzalı", "yesil", true);
            }
            // The plan to preselect is the appointment's tedavi_plani_id when it is non-zero, else
            // the active plan. Without an appointment it is 0, so nothing matches.
            long secili = seciliRandevu is null ? 0L : seciliRandevu.Tam("tedavi_plani_id") != 0 ? seciliRandevu.Tam("tedavi_plani_id") : (plan?.Tam("id") ?? 0L);
            // A row starts checked only when an appointment is selected, the row belongs to that
            // plan, it is in the plan's earliest open visit, and the plan is not a draft.
            bool onSecili = seciliRandevu is not null && secili == r.Tam("pid") && r.Tam("ziyaret_no") == ilkZiyaret[r.Tam("pid")] && r.Metin("p_durum") != "taslak";
            var sec = new CheckBox { IsChecked = onSecili, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç" };
            // "bitti" starts checked. Unchecking it saves the item as not completed.
            var bitti = new CheckBox { IsChecked = true, Content = "bitti", VerticalAlignment = VerticalAlignment.Center };
            ImplantGirdisi? implant = null;
            UIElement islemHucresi = Ui.Yazi(r.Metin("islem_ad"), false, 13, false, true);
            // Implant procedures get six free-text inputs under the procedure name, and their
            // values are saved with the session item.
            if (r.Metin("kategori") == "implant")
            {
                implant = new ImplantGirdisi(
                    Kucuk("Marka", 110), Kucuk("Model", 110), Kucuk("Çap mm", 70), Kucuk("Boy mm", 70), Kucuk("Lot no", 110), Kucuk("Seri / UDI", 170));
                var implantGirdileri = new WrapPanel();
                foreach (var a in new[] { implant.Marka, implant.Model, implant.Cap, implant.Boy, implant.Lot, implant.Udi }) { implantGirdileri.Children.Add(a); }
                islemHucresi = Ui.Dikey(4, Ui.Yazi(r.Metin("islem_ad"), false, 13, false, true), implantGirdileri);
            }
            checkKutulari.Add((kid, sec, bitti, implant));
            var planHucresi = Ui.Yatay(6, Ui.Yazi(r.Metin("plan_no") + " · Z" + r.Metin("ziyaret_no"), false, 13));
            if (r.Metin("p_durum") == "taslak") { planHucresi.Children.Add(Ui.Rozet("Taslak plan", "gri", true)); }
            // Cell order must match the seven columns declared below. Surfaces have their commas
            // removed, so "M,O,D" is shown as "MOD".
            kalemSatirlari.Add([sec, Ui.IkiSatir(Cevir.Bos(r["dis_no"]) ? "—" : r.Metin("dis_no"), Cevir.Bos(r["yuzeyler"]) ? null : r.Metin("yuzeyler").Replace(",", string.Empty, StringComparison.Ordinal)), islemHucresi, planHucresi, Para(r["kalem_payi"], r["doviz"]), onamRozet, bitti]);
        }

        var kalemler = Ui.Dikey(12);
        if (kalemSatirlari.Count > 0)
        {
            kalemler.Children.Add(Ui.Tablo(
                new[] { new TabloSutunu("", false, "34"), new TabloSutunu("Diş", false, "Auto"), new TabloSutunu("İşlem", false, "3*"), new TabloSutunu("Plan", false, "Auto"), new TabloSutunu("Tutar", true, "Auto"), new TabloSutunu("Onam", false, "Auto"), new TabloSutunu("Durum", false, "Auto") },
                kalemSatirlari));
        }
        else
        {
            // With no open items, the only way to record work is the unplanned-procedure picker.
            kalemler.Children.Add(Ui.Uyari("Hastanın açık plan kalemi yok; yapılan işlemi aşağıdan \"plansız işlem\" olarak ekleyin.", "bilgi"));
        }

        // Plan dışı işlem (acil ya da plansız yapılmış klinik hareket) ekleme satırı
        var ekIslem = Ui.Secim("Plansız işlem (ücretlendirilmemiş olarak plana eklenir)", app.Listele("islem", new Kosul { ["aktif"] = 1 }, "kategori ASC, ad ASC", 500).Select(i => new SecimOgesi(i.Id.ToString(Inv), i.Metin("ad"))));
        var ekIslemDisi = Ui.Secim("Diş", ClinicBilling.DisSecenekleri(true));
        var yuzeyKutulari = Yuzeyler.Select(y => new CheckBox { Content = y, Margin = new Thickness(0, 6, 12, 0) }).ToList();
        // A local helper that builds a small labelled text box of the given width for the implant
        // inputs. Being static, it captures no local state.
        static MetinAlani Kucuk(string yer, double gen)
        {
            var alan = Ui.Metin(null, null, yer);
            alan.Width = gen;
            alan.Margin = new Thickness(0, 2, 6, 2);
            return alan;
        }
        var yuzeyler = new WrapPanel();
        foreach (var k in yuzeyKutulari) { yuzeyler.Children.Add(k); }
        var hYuzey = Ui.Dikey(2, Ui.Yazi("Yüzey", false, 12, true), yuzeyler);

        // ───────── Seans kaydı ─────────
        var tanim = app.Varlik("seans");
        // Each session field is built from the "seans" entity definition, with the given starting
        // value.
        AlanKontrolu CreateField(string a, object? d) => Ui.AlanGirdisi(app, tanim.Alan(a), d);
        var gHekim = CreateField("hekim_id", seciliRandevu?["hekim_id"] ?? seciliKayit["sorumlu_hekim_id"]); var gAnestezi = CreateField("anestezi", "yok");
        var gSikayet = CreateField("sikayet", null); var gTani = CreateField("tani_icd10", null); var gBulgu = CreateField("klinik_bulgu", null); var gRecete = CreateField("recete_notu", null);
        // The anamnesis confirmation field exists only when the patient has a risk summary.
        // Otherwise it is null and saved as null.
        AlanKontrolu? gAnamnez = Cevir.Bos(seciliKayit["risk_ozeti"]) ? null : CreateField("anamnez_okundu", 0);
        var gAcil = CreateField("acil_gerekce", null);
        var seansAlanlari = new List<(UIElement, AlanGenisligi)> { (ekIslem, AlanGenisligi.Kesir), (ekIslemDisi, AlanGenisligi.Ceyrek), (hYuzey, AlanGenisligi.Ceyrek) };
        // Any null field is skipped, and the width of each field comes from its entity definition.
        foreach (var a in new[] { gHekim, gAnestezi, gSikayet, gTani, gBulgu, gRecete, gAnamnez, gAcil })
        {
            if (a is not null) { seansAlanlari.Add((a.Girdi, AlanGirdisi.Genislik(a.Alan))); }
        }
        kalemler.Children.Add(Ui.Form(seansAlanlari.ToArray()));

        kalemler.Children.Add(GrArayuz.Dugmeler(Ui.Buton("Seansı kaydet", "ana", "onay", () =>
        {
            long id = 0;
            // The whole save runs inside Dene. A Hata thrown inside stops it before anything is
            // written by app.Kaydet.
            if (!GrArayuz.Dene(app, () =>
                {
                    if (!app.Kimlik.Izin("seans", "yaz")) { throw new Hata("Seans kaydı için yetkiniz yok."); }
                    var kalemKayitlari = new List<Kayit>();
                    foreach (var (kid, sec, bitti, implant) in checkKutulari)
                    {
                        // Only rows with the select box checked become session items.
                        if (sec.IsChecked != true) { continue; }
                        // Each item is read again from the database at save time and used only if
                        // its plan still belongs to this patient. Tooth, surfaces and procedure
                        // come from that row, not from the screen.
                        var k = app.Db.Satir("SELECT pk.*, p.`hasta_id` AS p_hasta FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` WHERE pk.`id` = ?", kid);
                        if (k is not null && k.Tam("p_hasta") == seciliHasta)
                        {
                            // Each item is recorded at a 100 share ratio. It counts as completed
                            // when "bitti" is checked, and implant fields are null when their
                            // inputs are empty.
                            kalemKayitlari.Add(new Kayit { ["plan_kalem_id"] = kid, ["islem_id"] = k["islem_id"], ["dis_no"] = k["dis_no"], ["yuzeyler"] = k["yuzeyler"], ["tamamlandi"] = bitti.IsChecked == true ? 1 : 0, ["pay_orani"] = 100, ["implant_marka"] = ImplantValue(implant?.Marka), ["implant_model"] = ImplantValue(implant?.Model), ["implant_cap"] = ImplantValue(implant?.Cap), ["implant_boy"] = ImplantValue(implant?.Boy), ["lot_no"] = ImplantValue(implant?.Lot), ["seri_udi"] = ImplantValue(implant?.Udi) });
                        }
                    }
                    // An unplanned procedure is added when a non-zero id is chosen. It is always
                    // marked completed, with the optional tooth and the checked surface names.
                    if (Cevir.SayisalMi(ekIslem.SeciliDeger) && Cevir.Tam(ekIslem.SeciliDeger) != 0)
                    {
                        kalemKayitlari.Add(new Kayit { ["islem_id"] = Cevir.Tam(ekIslem.SeciliDeger), ["dis_no"] = string.IsNullOrEmpty(ekIslemDisi.SeciliDeger) ? null : ekIslemDisi.SeciliDeger, ["yuzeyler"] = yuzeyKutulari.Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToArray(), ["tamamlandi"] = 1, ["pay_orani"] = 100 });
                    }
                    // Stops the save when neither a plan item nor an unplanned procedure was
                    // chosen.
                    if (kalemKayitlari.Count == 0) { throw new Hata("En az bir plan kalemi seçin ya da plansız işlem ekleyin."); }
                    long secilenHekim = Cevir.Tam(gHekim.Deger);
                    // When the doctor picker gives 0, the appointment's doctor is used, or else
                    // the patient's responsible doctor. The item rows are passed with the session,
                    // and the returned id is kept for navigation.
                    id = app.Kaydet("seans", new Kayit { ["hasta_id"] = seciliHasta, ["randevu_id"] = seciliRandevu?.Id, ["hekim_id"] = secilenHekim == 0 ? seciliRandevu?["hekim_id"] ?? seciliKayit["sorumlu_hekim_id"] : secilenHekim, ["tarih"] = Tr.Simdi(), ["sikayet"] = gSikayet.Deger, ["klinik_bulgu"] = gBulgu.Deger, ["tani_icd10"] = gTani.Deger, ["anestezi"] = gAnestezi.Deger, ["recete_notu"] = gRecete.Deger, ["anamnez_okundu"] = gAnamnez?.Deger, ["acil_gerekce"] = gAcil.Deger }, null, kalemKayitlari);
                }))
            {
                return;
            }
            app.Bildir("basari", "Seans kaydedildi: plan, borç, diş şeması ve kontrol tarihi güncellendi.");
            // Both sessions and treatment plans are broadcast as changed before the new session
            // record is opened.
            KayitIslemleri.Duyur("seans");
            KayitIslemleri.Duyur("tedavi_plani");
            Gezgin.Ac("seans", id);
        })));
        var dipNot = Ui.Ipucu("\"Bitti\" işaretli kalemler planda \"yapıldı\" olur ve borca yazılır; işareti kaldırılırsa kalem \"yapılıyor\" kalır (çok seanslı işlem). Onamı gereken işlem imzalı onam olmadan kaydedilmez.");
        dipNot.TextWrapping = TextWrapping.Wrap;
        kalemler.Children.Add(dipNot);
        sayfa.Children.Add(Ui.Kart(kalemler, "Seansı kapat"));

        return sayfa;
    }

    /// <summary>Zaman çizelgesinde tek bir randevu kartı.</summary>
    private static UIElement RandevuKarti(Uygulama app, Kayit r, Kayit hekim, bool secili, Action tikla)
    {
        // The doctor's colour is used for the card border, with the same teal default as the
        // column header.
        string renk = Cevir.Bos(hekim["renk"]) ? "#0f766e" : hekim.Metin("renk");
        var s = new StackPanel();
        s.Children.Add(Ui.ZenginYazi((SaatDk(r["baslangic"]) + "–" + SaatDk(r["bitis"]), true), " " + app.GorunumAdi("hasta", r.Tam("hasta_id"))));
        var alt = Ui.Ipucu(app.Goster("randevu", "tur", r["tur"]) + " · " + app.Goster("randevu", "unite", r["unite"]) + " · " + app.Goster("randevu", "durum", r["durum"]));
        alt.TextWrapping = TextWrapping.Wrap;
        s.Children.Add(alt);
        if (GrArayuz.RandevuRozetleri(r["uyarilar"]) is { } roz) { s.Children.Add(roz); }
        var kart = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 4) };
        kart.Child = s;
        kart.Cursor = System.Windows.Input.Cursors.Hand;
        // The left border is always 4 px as a colour stripe. The other sides are 2 px on the
        // selected card and 1 px otherwise.
        kart.BorderThickness = new Thickness(4, secili ? 2 : 1, secili ? 2 : 1, secili ? 2 : 1);
        kart.BorderBrush = new SolidColorBrush(RenkAraclari.Coz(renk));
        // Background by status: arrived uses warning, in chair purple, completed ok, no-show
        // danger, and any other status the neutral alternate card colour.
        kart.SetResourceReference(Border.BackgroundProperty,
            r.Metin("durum") == "geldi" ? "WarnLightBrush" : r.Metin("durum") == "koltukta" ? "PurpleLightBrush" : r.Metin("durum") == "tamamlandi" ? "OkLightBrush" : r.Metin("durum") == "gelmedi" ? "DangerLightBrush" : "CardAltBrush");
        // Cancelled appointments are shown faded rather than hidden.
        if (r.Metin("durum") == "iptal") { kart.Opacity = 0.55; }
        kart.ToolTip = r.Metin("uyarilar").Length > 0 ? r.Metin("uyarilar") : null;
        // Marking the click handled keeps it from bubbling to enclosing elements before the card's
        // own action runs.
        kart.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        return kart;
    }

    // ───────── Yönlenme ─────────
    private static void ReloadPage(string t, long rid, long hid, SayfaBaglami Page)
    {
        // Clearing first drops any earlier appointment or patient parameter. Ids of 0 are left
        // out, so they read back as "none" on the next render.
        Page.Parametreler.Clear();
        Page.Parametreler["tarih"] = t;
        if (rid != 0L) { Page.Parametreler["randevu"] = rid.ToString(Inv); }
        if (hid != 0L) { Page.Parametreler["hasta"] = hid.ToString(Inv); }
        Page.Yenile();
    }

    /// <summary>
    /// Groups the six implant text boxes of one plan item row.
    /// </summary>
    private sealed record ImplantGirdisi(MetinAlani Marka, MetinAlani Model, MetinAlani Cap, MetinAlani Boy, MetinAlani Lot, MetinAlani Udi);
    /// <summary>
    /// Returns the trimmed-free text as entered, or null when the box is absent or empty, so empty
    /// implant fields are stored as null.
    /// </summary>
    internal static string? ImplantValue(MetinAlani? m) { return m is not null && Metin(m.Deger).Length > 0 ? Metin(m.Deger) : null; }
}
