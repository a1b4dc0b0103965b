/*
 * Builds the dental chart page for one patient. It resolves the patient and the treatment plan
 * from the page parameters, draws FDI tooth tiles in quadrant rows, and offers actions to add plan
 * items, mark current tooth status, remove items, change plan status and copy a plan. Apart from
 * the in-memory tooth selection, all page state lives in the parameters. Every action ends in
 * Reload, which rewrites the parameters and refreshes the page, so Render runs again from scratch.
 * The local functions share the captured hastaId, plan, sema, planli and secili.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Veri;
using CY.Arayuz;

namespace ObvoTra;

/// <summary>Diş şeması — FDI numaralandırması, diş/yüzey seçerek plana işlem ekleme, mevcut durum işaretleme, plan kartı ve yönetimi, alternatif plan kopyası.</summary>
public static class DisSemasiSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids and counts that are written into parameters and messages free of
    /// locale formatting.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns a bare patient-picker card when no patient resolves; otherwise returns a
    /// SayfaIcerigi with the chart card, the action boxes and, when a plan is active, the plan
    /// card.
    /// </summary>
    public static object Render(Uygulama app, SayfaBaglami b)
    {
        string planHam = ClinicBilling.Metin(b.Al("plan"));
        // A non-numeric value such as "yeni" leaves seciliPlan at 0, but planHam is kept so that
        // yeniMod can detect it later.
        long seciliPlan = ClinicBilling.Rakam(planHam) ? Cevir.Tam(planHam) : 0;
        // Falls back to the page's own record id when the page was opened on a tedavi_plani
        // record.
        if (seciliPlan == 0 && b.Varlik == "tedavi_plani" && b.Id.HasValue) seciliPlan = b.Id.Value;
        string hastaHam = ClinicBilling.Metin(b.Al("hasta"));
        long hastaId = Cevir.SayisalMi(hastaHam) ? Cevir.Tam(hastaHam) : 0;
        // Same fallback for the patient when the page was opened on a hasta record.
        if (hastaId == 0 && b.Varlik == "hasta" && b.Id.HasValue) hastaId = b.Id.Value;
        var plan = seciliPlan != 0 ? app.Bul("tedavi_plani", seciliPlan) : null;
        // Plan seçiliyse onun hastası esas alınır (plan sayfasından şemaya gelindiğinde eşleşmeli).
        if (plan != null && !Cevir.Bos(plan["hasta_id"])) hastaId = plan.Tam("hasta_id");
        var hasta = hastaId != 0 ? app.Bul("hasta", hastaId) : null;
        // Only the exact text "1" turns on the primary-teeth rows; any other value or a missing
        // value leaves them hidden.
        bool sut = ClinicBilling.Metin(b.Al("sut")) == "1"; // karma dişlenme: süt dişleri (51–55, 61–65, 71–75, 81–85)

        // Clearing first means any parameter not rewritten here is dropped. The patient is always
        // kept, the plan only when a key is given, and the sut flag keeps its current value unless
        // yeniSut overrides it.
        void Reload(object? yeniPlan, bool? yeniSut = null)
        {
            b.Parametreler.Clear();
            b.Parametreler["hasta"] = hastaId.ToString(Inv);
            // The key can be a plan id or the text "yeni", so new-plan mode survives a reload.
            if (yeniPlan != null) b.Parametreler["plan"] = Cevir.Metin(yeniPlan);
            if (yeniSut ?? sut) b.Parametreler["sut"] = "1";
            b.Yenile();
        }

        // Without a resolved patient nothing else can be shown, so the page returns only a patient
        // picker.
        if (hasta == null)
        {
            // Offers at most 500 active patients, sorted by first name and then surname.
            var hastalar = app.Listele("hasta", new Kosul { ["durum"] = "aktif" }, "ad ASC, soyad ASC", 500);
            var secim = Ui.Secim(null, hastalar.Select(x => new SecimOgesi(x.Id.ToString(Inv),
                x.Metin("ad") + " " + x.Metin("soyad") + " (" + x.Metin("hasta_no") + ")")), null, "Hasta seçin…");
            secim.Width = 340;
            void ChoosePatient()
            {
                // Ignores the button when no numeric patient id is selected.
                if (!Cevir.SayisalMi(secim.SeciliDeger)) return;
                // Clears the parameters so that switching patient drops any previous plan and sut
                // setting.
                b.Parametreler.Clear();
                b.Parametreler["hasta"] = secim.SeciliDeger;
                b.Yenile();
            }
            return Ui.Kart(GrArayuz.Dugmeler(secim, Ui.Buton("Şemayı aç", "ana", "dis", ChoosePatient)), "Hasta seçin");
        }

        // Oldest first and capped at 50. The order matters, because the last entry becomes the
        // default plan and the count sets the letter of a new plan name.
        var planlar = app.Listele("tedavi_plani", new Kosul { ["hasta_id"] = hastaId, ["durum !="] = "iptal" }, "id ASC", 50);
        bool yeniMod = planHam == "yeni";
        // Discards a requested plan whose patient does not match the resolved patient.
        if (plan != null && plan.Tam("hasta_id") != hastaId) plan = null;
        // Defaults to the newest plan. In "yeni" mode plan stays null, so the first added item
        // creates a new plan instead.
        if (plan == null && !yeniMod && planlar.Count > 0) plan = planlar[^1]; // varsayılan: güncel plan

        // sema maps tooth number to status and is changed in place by ApplyStatus before being
        // saved back to the patient.
        var sema = ClinicBilling.Sema(hasta); // mevcut durum — planlardan bağımsız
        // Only selected teeth that are keys of DisSecenekleri(false) are used by ApplyStatus and
        // AddPlanItems; any other selected tooth is silently skipped.
        var kalici = ClinicBilling.DisSecenekleri(false).Select(x => x.Key).ToHashSet();
        var planYaz = app.Kimlik.Izin("tedavi_plani", "yaz");
        // Tile clicks toggle entries here. The list is rebuilt empty on every Render, so any
        // Reload clears the selection.
        var secili = new List<string>(); // oturum içi seçim (diskte bir şey tutmaz)

        // ---- Mevcut plan eşlemesi ----
        var kalemler = plan != null ? app.Kalemler("tedavi_plani", plan.Id) : new List<Kayit>();
        // planli maps tooth number to (procedure code, item status) pairs of the active plan and
        // feeds the tile labels and colours.
        var planli = new Dictionary<string, List<(string islem, string durum)>>(StringComparer.Ordinal);
        foreach (var k in kalemler)
        {
            // Skips items with no numeric tooth number (non-tooth procedures) and cancelled items.
            if (!ClinicBilling.Rakam(k["dis_no"]) || k.Metin("durum") == "iptal") continue;
            // Runs one lookup per item; an item whose procedure is not found shows an empty code.
            string kod = app.Db.DegerMetin("SELECT `kod` FROM `islem` WHERE `id` = ?", k.Tam("islem_id")) ?? string.Empty;
            if (!planli.TryGetValue(k.Metin("dis_no"), out var liste)) planli[k.Metin("dis_no")] = liste = new();
            liste.Add((kod, k.Metin("durum")));
        }
        // Covers done items across all of the patient's plans, not just the selected one, so green
        // marks also show work from other plans.
        var yapilan = app.Db.Kolon("SELECT DISTINCT pk.`dis_no` FROM `plan_kalem` pk JOIN `tedavi_plani` p ON p.`id` = pk.`tedavi_plani_id` WHERE p.`hasta_id` = ? AND pk.`durum` = 'yapildi'", hastaId)
            .Select(Cevir.Metin).ToHashSet(StringComparer.Ordinal);

        // Requires seans or plan write permission. It applies one status to the selected teeth,
        // stores the JSON on the patient and logs the previous JSON. "saglam" removes the entry
        // instead of storing it.
        void ApplyStatus(string? durum)
        {
            if (GrArayuz.Dene(app, () =>
            {
                if (!app.Kimlik.Izin("seans", "yaz") && !planYaz) throw new Hata("Diş şemasını değiştirme yetkiniz yok.");
                var uygulanacak = secili.Where(kalici.Contains).ToList();
                // Rejects an empty filtered selection, a missing status, or a status that is not a
                // key of SemaDurumlari.
                if (uygulanacak.Count == 0 || string.IsNullOrEmpty(durum) || ClinicBilling.SemaDurumlari.All(x => x.Key != durum)) throw new Hata("Diş ve durum seçin.");
                // The snapshot is taken before any change so that the log entry holds the earlier
                // state; "[]" is used when SemaJson returns null.
                string once = ClinicBilling.SemaJson(sema) ?? "[]";
                foreach (var d in uygulanacak)
                {
                    // Example: teeth 16 and 26 with "curuk" set both entries to "curuk"; with
                    // "saglam" both entries are removed.
                    if (durum == "saglam") sema.Remove(d); else sema[d] = durum;
                }
                app.Db.Guncelle("hasta", new Kayit { ["dis_semasi"] = ClinicBilling.SemaJson(sema) }, hastaId);
                app.KayitEkle("dis_semasi", "hasta", hastaId, "Mevcut durum: " + string.Join(", ", uygulanacak) + " → " + ClinicBilling.SemaDurumAdi(durum) + ". Önceki: " + once);
                app.Bildir("basari", uygulanacak.Count.ToString(Inv) + " dişin mevcut durumu işaretlendi.");
            }))
                KayitIslemleri.Duyur("hasta", 0);
            // Reloads even when the action failed, which also clears the tooth selection.
            Reload(CurrentPlanKey());
        }

        // A non-tooth procedure produces one row and ignores the selection. A tooth or surface
        // procedure produces one row per selected tooth and skips rows that already exist. Save
        // then appends to the current plan or creates a new one, and only on success does the page
        // reload onto the saved plan.
        void AddPlanItems(string islemSecim, IReadOnlyCollection<string> yuzeySecim, decimal? ziyaretG, decimal? adetG, decimal? indirimG)
        {
            // Set inside the Dene callback and read after it, so the reload can target a newly
            // created plan.
            long id = 0;
            if (!GrArayuz.Dene(app, () =>
            {
                if (!planYaz) throw new Hata("Tedavi planı oluşturma yetkiniz yok.");
                if (!Cevir.SayisalMi(islemSecim)) throw new Hata("Bir işlem seçin.");
                var islem = app.Bul("islem", Cevir.Tam(islemSecim)) ?? throw new Hata("Seçilen işlem artık kullanılmıyor.");
                var dis = secili.Where(kalici.Contains).ToList();
                // A procedure counts as tooth-level only when its uygulama is "dis" or "yuzey".
                bool disIslemi = islem.Metin("uygulama") is "dis" or "yuzey";
                // Items are re-read here instead of reusing kalemler, because Save passes the
                // complete list to Kaydet.
                var mevcut = plan != null ? app.Kalemler("tedavi_plani", plan.Id) : new List<Kayit>();

                List<Kayit> satirlar;
                if (!disIslemi)
                {
                    // Visit and count default to 1, the discount is clamped to 0–100, and no tooth
                    // number is set.
                    satirlar = new List<Kayit> { new Kayit { ["ziyaret_no"] = Cevir.Tam(ziyaretG ?? 1), ["islem_id"] = islem.Id, ["adet"] = Cevir.Tam(adetG ?? 1), ["indirim"] = Math.Clamp(indirimG ?? 0, 0, 100), ["durum"] = "planlandi" } };
                }
                else
                {
                    if (dis.Count == 0) throw new Hata("Diş şeması üzerinden bir veya daha fazla diş seçin (diş dışı işlemler için seçimi boşaltın).");
                    long ziyaret = Cevir.Tam(ziyaretG ?? 1);
                    decimal indirim = Math.Clamp(indirimG ?? 0, 0, 100);
                    string gerekliMetin = islem.Metin("yuzey_gerekli");
                    // Uses the checked surfaces, or the procedure's required list when none are
                    // checked. Surfaces failing GecerliYuzey are removed and duplicates dropped.
                    var yuzeyler = (yuzeySecim.Count > 0 ? yuzeySecim : gerekliMetin.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        .Where(ClinicBilling.GecerliYuzey).Distinct().ToList();
                    // When required surfaces are defined, the selection must match them exactly.
                    // Example: two required and three checked gives 3 ≠ 2 and fails; checking none
                    // falls back to the required list and passes.
                    if (gerekliMetin.Length > 0)
                    {
                        var gereken = gerekliMetin.Split(',');
                        if (yuzeyler.Count != gereken.Length || gereken.Any(g => !yuzeyler.Contains(g))) throw new Hata("Bu işlemde yüzeyler tam olarak " + string.Join(", ", gereken) + " seçilmelidir.");
                    }
                    // Ordinal sorting makes the same set of surfaces always give the same string,
                    // which the duplicate check below compares as text.
                    yuzeyler.Sort(StringComparer.Ordinal);
                    string yuzeyMetin = string.Join(",", yuzeyler);
                    // A tooth is skipped when it already has a non-cancelled item with the same
                    // procedure and an identical surface string.
                    satirlar = dis.Where(d => !mevcut.Any(m => m.Metin("dis_no") == d && m.Tam("islem_id") == islem.Id && m.Metin("yuzeyler") == yuzeyMetin && m.Metin("durum") != "iptal"))
                        .Select(d => new Kayit { ["ziyaret_no"] = ziyaret, ["dis_no"] = d, ["yuzeyler"] = yuzeyMetin, ["islem_id"] = islem.Id, ["adet"] = 1, ["indirim"] = indirim, ["durum"] = "planlandi" }).ToList();
                    // Fails when every selected tooth was skipped as a duplicate.
                    if (satirlar.Count == 0) throw new Hata("Seçili dişlere bu işlem zaten eklenmiş.");
                }

                // Returns the id of the plan the rows went into.
                long Save()
                {
                    if (plan != null)
                    {
                        // Kaydet receives existing plus new items, the same way RemoveItem drops
                        // an item by leaving it out of the list.
                        app.Kaydet("tedavi_plani", new Kayit(), plan.Id, mevcut.Concat(satirlar).ToList());
                        return plan.Id;
                    }
                    // Doctor choice: the patient's responsible doctor, else the current user's
                    // doctor id, else the active doctor with the lowest id.
                    object hekim = Cevir.Bos(hasta["sorumlu_hekim_id"]) ? ClinicBilling.KullaniciHekimId(app) ?? app.Db.DegerTam("SELECT `id` FROM `hekim` WHERE `aktif` = 1 ORDER BY `id` LIMIT 1") : hasta["sorumlu_hekim_id"];
                    // The letter comes from the count of listed plans: 0 gives "Plan A", 2 gives
                    // "Plan C", and 25 or more stays at "Plan Z". Tourist patients get EUR,
                    // everyone else TRY.
                    return app.Kaydet("tedavi_plani", new Kayit
                    {
                        ["hasta_id"] = hastaId, ["hekim_id"] = hekim, ["tarih"] = Tr.Bugun(),
                        ["plan_adi"] = "Plan " + (char)('A' + Math.Min(25, planlar.Count)),
                        ["doviz"] = hasta.Metin("hasta_turu") == "turist" ? "EUR" : "TRY",
                        ["durum"] = "taslak"
                    }, null, satirlar);
                }
                id = Save();
            }))
                return;
            KayitIslemleri.Duyur("tedavi_plani", 0);
            // Reloads onto the saved plan id, which leaves "yeni" mode once a plan exists.
            Reload(id);
        }

        // The delete button exists only in the plan table, so plan is non-null whenever this runs.
        void RemoveItem(long silId)
        {
            if (GrArayuz.Dene(app, () =>
            {
                if (!planYaz) throw new Hata("Tedavi planı oluşturma yetkiniz yok.");
                // Saves the current item list minus the removed id.
                var tum = app.Kalemler("tedavi_plani", plan.Id);
                var kalan = tum.Where(m => m.Id != silId).ToList();
                // An unchanged count means the id was not among the plan's items.
                if (kalan.Count == tum.Count) throw new Hata("Kalem bulunamadı.");
                // A plan cannot become empty this way; cancelling the plan is the only route.
                if (kalan.Count == 0) throw new Hata("Plandaki son kalem silinemez; planı iptal edin.");
                app.Kaydet("tedavi_plani", new Kayit(), plan.Id, kalan);
                app.Bildir("basari", "Kalem plandan çıkarıldı.");
            }))
                KayitIslemleri.Duyur("tedavi_plani", 0);
            Reload(CurrentPlanKey());
        }

        // Copies the non-cancelled items into a new draft plan and opens it.
        void DuplicatePlan() // kıyas: mevcut plan devam ederken aynı kalemlerle alternatif plan
        {
            long yeni = 0;
            if (!GrArayuz.Dene(app, () =>
            {
                if (!planYaz) throw new Hata("Tedavi planı oluşturma yetkiniz yok.");
                var kaynak = plan;
                // Keeps visit, tooth, surfaces, procedure, count, unit price and discount, and
                // resets every copied item to "planlandi".
                var kopyaKalemler = app.Kalemler("tedavi_plani", kaynak.Id).Where(m => m.Metin("durum") != "iptal")
                    .Select(m => new Kayit { ["ziyaret_no"] = m["ziyaret_no"], ["dis_no"] = m["dis_no"], ["yuzeyler"] = m["yuzeyler"], ["islem_id"] = m["islem_id"], ["adet"] = m["adet"], ["birim_fiyat"] = m["birim_fiyat"], ["indirim"] = m["indirim"], ["durum"] = "planlandi" }).ToList();
                // Naming example: with two plans, copying "Plan A" gives "Plan C (Plan A
                // kopyası)". An empty copy list is passed as null.
                yeni = app.Kaydet("tedavi_plani", new Kayit
                {
                    ["hasta_id"] = hastaId, ["talep_id"] = kaynak["talep_id"], ["hekim_id"] = kaynak["hekim_id"],
                    ["tarih"] = Tr.Bugun(),
                    ["plan_adi"] = "Plan " + (char)('A' + Math.Min(25, planlar.Count)) + " (" + (Cevir.Bos(kaynak["plan_adi"]) ? kaynak.Metin("plan_no") : kaynak.Metin("plan_adi")) + " kopyası)",
                    ["dil"] = kaynak["dil"], ["doviz"] = kaynak["doviz"], ["indirim_orani"] = kaynak["indirim_orani"],
                    ["durum"] = "taslak"
                }, null, kopyaKalemler.Count > 0 ? kopyaKalemler : null);
                app.Bildir("basari", "Alternatif plan oluşturuldu.");
            }))
                return;
            KayitIslemleri.Duyur("tedavi_plani", 0);
            // Passing false hides the primary-teeth rows on the copied plan.
            Reload(yeni, false);
        }

        // Writes only the durum field of the current plan with the given value.
        void SetPlanStatus(string islem)
        {
            if (GrArayuz.Dene(app, () =>
            {
                if (!planYaz) throw new Hata("Tedavi planı oluşturma yetkiniz yok.");
                app.Kaydet("tedavi_plani", new Kayit { ["durum"] = islem }, plan.Id);
                app.Bildir("basari", islem == "kabul" ? "Plan kabul edildi; ödeme planı ve taksitler oluşturuldu." : "Plan sunuldu olarak işaretlendi; kur sabitlendi.");
            }))
                KayitIslemleri.Duyur("tedavi_plani", 0);
            Reload(CurrentPlanKey());
        }
        // Keeps the current plan, or "yeni" mode, across reloads; null lets the default plan apply
        // again.
        object? CurrentPlanKey() => plan != null ? (object)plan.Id : yeniMod ? "yeni" : null;

        // ---- Diş şeması ----
        UIElement ToothTile(int no)
        {
            // Builds one clickable tile that shows the tooth number, a shortened status name and
            // the codes planned for that tooth.
            string d = no.ToString(Inv);
            var disDurumu = sema.TryGetValue(d, out var kayitli) ? kayitli : string.Empty;
            var plandaki = planli.TryGetValue(d, out var lst) ? lst : new List<(string islem, string durum)>();
            // A tooth counts as pending when any of its plan items is not yet done; that gives a
            // red plan label and a red bottom border.
            bool bekleyen = plandaki.Any(x => x.durum != "yapildi");
            string durumAdi = disDurumu.Length > 0 ? ClinicBilling.SemaDurumAdi(disDurumu) : string.Empty;
            // Procedure codes are de-duplicated and joined with spaces, then cut to 9 characters
            // for display.
            string planAdi = string.Join(" ", plandaki.Select(x => x.islem).Distinct());
            var ic = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var numara = Ui.Yazi(d, false, 13, true);
            numara.HorizontalAlignment = HorizontalAlignment.Center;
            ic.Children.Add(numara);
            var durumYazi = Ui.Yazi(Tr.Kisalt(durumAdi, 9), true, 9.5, false);
            durumYazi.HorizontalAlignment = HorizontalAlignment.Center;
            ic.Children.Add(durumYazi);
            if (planAdi.Length > 0)
            {
                var planYazi = Ui.Yazi(Tr.Kisalt(planAdi, 9), false, 9.5, true);
                planYazi.SetResourceReference(TextBlock.ForegroundProperty, bekleyen ? "DangerBrush" : "OkBrush");
                planYazi.HorizontalAlignment = HorizontalAlignment.Center;
                ic.Children.Add(planYazi);
            }
            // The background follows the status group; an empty or unknown status uses CardBrush.
            string zemin = disDurumu switch { "dolgu" or "kanal" or "kopru" or "kron" or "implant" or "implant_kron" or "veneer" or "protez" => "InfoLightBrush", "curuk" => "WarnLightBrush", "gomulu" => "PurpleLightBrush", "eksik" => "CardAltBrush", _ => "CardBrush" };
            // Red for pending items in this plan wins over green for done work in any plan; with
            // neither, the tile has no thick bottom border.
            string? alt = bekleyen ? "DangerBrush" : yapilan.Contains(d) ? "OkBrush" : null;
            var kutu = new Border
            {
                Width = 52, Height = 62, Margin = new Thickness(2), CornerRadius = new CornerRadius(6), Child = ic,
                Cursor = Cursors.Hand, Padding = new Thickness(2, 6, 2, 2),
                BorderThickness = new Thickness(1, 1, 1, alt != null ? 4 : 1),
                ToolTip = d + (durumAdi.Length > 0 ? " · " + durumAdi : string.Empty) + (planAdi.Length > 0 ? " · plan: " + planAdi : string.Empty)
            };
            // Missing teeth are drawn faded.
            if (disDurumu == "eksik") ic.Opacity = 0.6;
            kutu.SetResourceReference(Border.BackgroundProperty, zemin);
            // A selected tile gets a uniform accent border; deselecting restores the status border
            // and the thick bottom edge.
            void UpdateVisual()
            {
                bool sec = secili.Contains(d);
                kutu.SetResourceReference(Border.BorderBrushProperty, sec ? "AccentBrush" : (alt ?? "LineStrongBrush"));
                kutu.BorderThickness = sec ? new Thickness(3) : new Thickness(1, 1, 1, alt != null ? 4 : 1);
            }
            UpdateVisual();
            kutu.MouseLeftButtonUp += (_, e) =>
            {
                // Marks the click handled so it does not bubble up to parent elements.
                e.Handled = true;
                // Remove returns false when the tooth was not selected, so one click toggles it.
                if (!secili.Remove(d)) secili.Add(d);
                UpdateVisual();
            };
            return kutu;
        }

        // Lays out two runs of tiles in a three-column grid with a vertical line in the 14-pixel
        // middle column.
        UIElement QuadrantRow(int[] sol, int[] sag)
        {
            var izgara = new Grid { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var solDisler = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (int i in sol) solDisler.Children.Add(ToothTile(i));
            var sagDisler = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (int i in sag) sagDisler.Children.Add(ToothTile(i));
            var orta = new Border { Width = 2, Margin = new Thickness(6, 4, 6, 4) };
            orta.SetResourceReference(Border.BackgroundProperty, "LineStrongBrush");
            Grid.SetColumn(orta, 1);
            Grid.SetColumn(sagDisler, 2);
            izgara.Children.Add(solDisler);
            izgara.Children.Add(orta);
            izgara.Children.Add(sagDisler);
            return izgara;
        }

        // Rows follow the FDI quadrants: upper 1 and 2, then lower 4 and 3, with the midline in
        // the centre. The primary rows 5/6 and 8/7 wrap them only when sut is on.
        var disler = Ui.Dikey(2);
        if (sut) disler.Children.Add(QuadrantRow(new[] { 55, 54, 53, 52, 51 }, new[] { 61, 62, 63, 64, 65 }));
        disler.Children.Add(QuadrantRow(new[] { 18, 17, 16, 15, 14, 13, 12, 11 }, new[] { 21, 22, 23, 24, 25, 26, 27, 28 }));
        var ayrac = new Border { Height = 2, Margin = new Thickness(40, 6, 40, 6) };
        ayrac.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        disler.Children.Add(ayrac);
        disler.Children.Add(QuadrantRow(new[] { 48, 47, 46, 45, 44, 43, 42, 41 }, new[] { 31, 32, 33, 34, 35, 36, 37, 38 }));
        if (sut) disler.Children.Add(QuadrantRow(new[] { 85, 84, 83, 82, 81 }, new[] { 71, 72, 73, 74, 75 }));

        var gosterge = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        gosterge.Children.Add(LegendChip("InfoLightBrush", null, "Mevcut durum"));
        gosterge.Children.Add(LegendChip("CardBrush", "DangerBrush", "Planlanan"));
        gosterge.Children.Add(LegendChip("CardBrush", "OkBrush", "Yapılan"));
        gosterge.Children.Add(LegendChip("CardAltBrush", null, "Eksik"));
        // Toggles the primary-teeth rows and keeps the current plan key.
        var sutDugme = Ui.Buton(sut ? "Süt dişlerini gizle" : "Süt dişlerini göster (karma dişlenme)", "baglanti", null, () => Reload(CurrentPlanKey(), !sut));
        gosterge.Children.Add(sutDugme);

        var icerik = Ui.Dikey(16, GrArayuz.HastaBandi(app, hasta));

        // ---- Tedavi planları ----
        (string, bool, Action) PlanOption(Kayit p)
        {
            // The label uses plan_adi, or plan_no when the name is empty, plus the displayed
            // status; the option is marked active when it is the current plan.
            string etiket = (Cevir.Bos(p["plan_adi"]) ? p.Metin("plan_no") : p.Metin("plan_adi")) + " · " + app.Goster("tedavi_plani", "durum", p["durum"]);
            return (etiket, plan != null && plan.Id == p.Id, () => Reload(p.Id));
        }
        var secenekler = planlar.Select(PlanOption).ToList();
        // "+ Yeni plan" is the active option whenever no plan is resolved.
        if (planYaz) secenekler.Add(("+ Yeni plan", plan == null, new Action(() => Reload("yeni"))));
        if (secenekler.Count > 0) icerik.Children.Add(Ui.YatayKaydirici(Ui.Segment(secenekler)));

        // ---- İşlem ekleme ve durum işaretleme ----
        var ustAksiyon = new WrapPanel();
        if (planYaz)
        {
            var islemler = app.Listele("islem", new Kosul { ["aktif"] = 1 }, "kategori ASC, ad ASC", 500);
            // TRY is used when no plan is active.
            string plDoviz = plan == null ? "TRY" : ClinicBilling.Metin(plan["doviz"]);
            // For a plan in another currency the price is converted with IslemFiyat and the plan's
            // kur; otherwise the TRY list price is shown.
            var islemSecim = Ui.AramaliSecim("İşlem", islemler.Select(i => new SecimOgesi(i.Id.ToString(Inv), i.Metin("ad") + " — " + (plan != null && plDoviz.Length > 0 && plDoviz != "TRY" ? ClinicBilling.Para(ClinicBilling.IslemFiyat(i, plDoviz, plan.Ondalik("kur")), plDoviz) : Tr.ParaBicim(i["fiyat_try"])), null, app.Goster("islem", "kategori", i["kategori"]))), null, "Aramak için yazın…");
            var yuzeyKutulari = ClinicBilling.Yuzeyler.Select(y => new CheckBox { Content = y, Margin = new Thickness(0, 6, 12, 0) }).ToList();
            var yuzeyGrup = new WrapPanel();
            foreach (var c in yuzeyKutulari) yuzeyGrup.Children.Add(c);
            var ziyaret = Ui.Sayi("Ziyaret", 1, 0);
            var adet = Ui.Sayi("Adet (diş dışı)", 1, 0);
            var indirim = Ui.Sayi("Satır indirimi %", 0, 2); indirim.SabitBasamak = false;
            // The controls are read at click time, so the current form values are used.
            var planaEkleDugme = Ui.Buton("Seçili dişlere ekle", "ana", "ekle", () =>
                AddPlanItems(islemSecim.SeciliDeger, yuzeyKutulari.Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToList(), ziyaret.Deger, adet.Deger, indirim.Deger));
            var ekleKutusu = Ui.Dikey(10, Ui.UstBaslik("Plana ekle" + (plan != null ? " · " + plan.Metin("plan_no") : " · yeni plan açılır")),
                Ui.Form((islemSecim, AlanGenisligi.Tam),
                    (Ui.Dikey(2, Ui.Yazi("Yüzey (dolgu)", false, 12, true), yuzeyGrup), AlanGenisligi.Yarim),
                    (ziyaret, AlanGenisligi.Ceyrek), (adet, AlanGenisligi.Ceyrek), (indirim, AlanGenisligi.Ceyrek)),
                GrArayuz.Dugmeler(planaEkleDugme));
            ekleKutusu.Width = 520;
            ekleKutusu.Margin = new Thickness(0, 0, 24, 8);
            ustAksiyon.Children.Add(ekleKutusu);
        }
        // Shown under the same permissions that ApplyStatus checks.
        if (app.Kimlik.Izin("seans", "yaz") || planYaz)
        {
            // Preselects the first status in SemaDurumlari.
            var durumSecim = Ui.Secim("Durum", ClinicBilling.SemaDurumlari, ClinicBilling.SemaDurumlari[0].Key);
            var dugmeDurum = Ui.Buton("Seçili dişlere uygula", "ikincil", "duzenle", () => ApplyStatus(durumSecim.SeciliDeger));
            var durumKutusu = Ui.Dikey(10, Ui.UstBaslik("Mevcut durumu işaretle"), durumSecim, GrArayuz.Dugmeler(dugmeDurum));
            durumKutusu.Width = 320;
            durumKutusu.Margin = new Thickness(0, 0, 0, 8);
            ustAksiyon.Children.Add(durumKutusu);
        }
        var dugmeHasta = Ui.Buton("Hasta kartı", "baglanti", "kullanici", () => Gezgin.Ac("hasta", hastaId));
        icerik.Children.Add(Ui.Kart(Ui.Dikey(12, Ui.YatayKaydirici(disler), gosterge, ustAksiyon),
            "Diş şeması — " + hasta.Metin("ad") + " " + hasta.Metin("soyad"), dugmeHasta));

        // ---- Plan ----
        if (plan != null)
        {
            // A plan with no currency is shown in TRY.
            string doviz = ClinicBilling.Metin(plan["doviz"]); if (doviz.Length == 0) doviz = "TRY";
            var satirlar = new List<object?[]>();
            // Groups items by visit number in ascending order; each group starts with a header row
            // of seven cells to match the seven table columns.
            foreach (var ziyaretG in kalemler.GroupBy(k => k.Tam("ziyaret_no")).OrderBy(g => g.Key))
            {
                satirlar.Add(new object?[] { Ui.Kalin(ziyaretG.Key.ToString(Inv) + ". ziyaret"), null, null, null, null, null, null });
                foreach (var k in ziyaretG)
                {
                    var islemGorunum = Ui.Yatay(6, Ui.Yazi(app.GorunumAdi("islem", k.Tam("islem_id")), false, 13, false, true));
                    if (!Cevir.Bos(k["ucretlendirilmemis"])) islemGorunum.Children.Add(Ui.Rozet("Plansız", "turuncu"));
                    // The discount suffix appears only for a positive discount.
                    string birimM = ClinicBilling.Para(k["birim_fiyat"], doviz) + (k.Ondalik("indirim") > 0 ? " −%" + Tr.SayiKisa(k["indirim"], 4) : string.Empty);
                    // Rows with no tooth show "—"; surfaces are shown joined without commas.
                    satirlar.Add(new object?[] { Ui.IkiSatir(Cevir.Bos(k["dis_no"]) ? "—" : app.Goster("plan_kalem", "dis_no", k["dis_no"]),
                        Cevir.Bos(k["yuzeyler"]) ? null : k.Metin("yuzeyler").Replace(",", string.Empty, StringComparison.Ordinal)), islemGorunum, k.Metin("adet"),
                        birimM, ClinicBilling.Para(k["tutar"], doviz), Ui.SecimRozeti(app, "plan_kalem", "durum", k["durum"]),
                        planYaz && k.Metin("durum") == "planlandi" ? Ui.SimgeButon("sil", "Kalemi çıkar", () => RemoveItem(k.Id)) : null });
                }
            }
            // A pending approval turns the discount stat red and adds a note.
            bool onayda = plan.Metin("onay_durumu") == "onay_bekliyor";
            var olcu = Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Liste fiyatı", ClinicBilling.Para(plan["brut_toplam"], doviz), tur: "etiket", renk: "gri"),
                Ui.Istatistik("Genel toplam", ClinicBilling.Para(plan["genel_toplam"], doviz), tur: "para", renk: "mavi",
                    ek: doviz != "TRY" ? "≈ " + Tr.ParaBicim(plan["genel_toplam_try"]) : !Cevir.Bos(plan["paket_mi"]) ? "Paket fiyat" : null),
                Ui.Istatistik("Toplam indirim", "%" + Tr.SayiKisa(plan["toplam_indirim_yuzdesi"], 1), tur: "yuzde", renk: onayda ? "kirmizi" : "yesil", ek: onayda ? "Yönetici onayı bekliyor" : null),
                Ui.Istatistik("Durum", app.Goster("tedavi_plani", "durum", plan["durum"]), tur: "dis", renk: "mor", ek: plan.Metin("plan_no"))
            }, 4, 16, 180);
            var dugmeleri = new List<UIElement>
            {
                Ui.Buton("Planı düzenle", "ikincil", "duzenle", () => { if (Gezgin.Duzenle("tedavi_plani", plan.Id)) b.Yenile(); }),
                Ui.Buton("Teklif yazdır", "ikincil", "yazdir", () => Gezgin.Yazdir("tedavi_plani", plan.Id, "teklif"))
            };
            if (app.Kimlik.Izin("onam", "yaz"))
                dugmeleri.Add(Ui.Buton("Onam başlat", "ikincil", "sertifika", () => Gezgin.Sayfa("onam-imza", new { hasta = hastaId, plan = plan.Id })));
            if (planYaz)
            {
                // A draft can be marked as submitted; a draft or submitted plan can be accepted.
                if (plan.Metin("durum") == "taslak") dugmeleri.Add(Ui.Buton("Sunuldu", "ikincil", "gonder", () => SetPlanStatus("sunuldu")));
                if (plan.Metin("durum") is "taslak" or "sunuldu") dugmeleri.Add(Ui.Buton("Kabul edildi", "basari", "onay", () => SetPlanStatus("kabul")));
                dugmeleri.Add(Ui.Buton("Alternatif olarak kopyala", "hayalet", "kopyala", DuplicatePlan));
            }
            var tablo = Ui.Tablo(new[] { new TabloSutunu("Diş"), new TabloSutunu("İşlem", false, "3*"), new TabloSutunu("Adet", true), new TabloSutunu("Birim", true), new TabloSutunu("Tutar", true), new TabloSutunu("Durum"), new TabloSutunu(string.Empty, genislik: "40") }, satirlar, bosMetin: "Plan boş.");
            icerik.Children.Add(Ui.Kart(Ui.Dikey(14, olcu, GrArayuz.Denge(plan), tablo, GrArayuz.Dugmeler(dugmeleri)), (Cevir.Bos(plan["plan_adi"]) ? "Plan" : plan.Metin("plan_adi")) + " · " + plan.Metin("plan_no") + " · " + doviz));
        }

        return new SayfaIcerigi(icerik) { AltBaslik = "Dişleri seçin; işlem ekleyin ya da mevcut durumu işaretleyin. Renk: mavi mevcut durum, kırmızı planlanan, yeşil yapılan." };
    }

    /// <summary>
    /// Draws a small legend swatch that copies the tile scheme: background brush, with a thicker
    /// coloured bottom border when alt is given.
    /// </summary>
    internal static UIElement LegendChip(string zemin, string? alt, string metin)
    {
        var kutu = new Border { Width = 16, Height = 14, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1, 1, 1, alt != null ? 3 : 1), Margin = new Thickness(0, 0, 5, 0) };
        kutu.SetResourceReference(Border.BackgroundProperty, zemin);
        kutu.SetResourceReference(Border.BorderBrushProperty, alt ?? "LineStrongBrush");
        var satir = Ui.Yatay(0, kutu, Ui.Yazi(metin, true, 12));
        satir.Margin = new Thickness(0, 4, 14, 4);
        return satir;
    }
}
