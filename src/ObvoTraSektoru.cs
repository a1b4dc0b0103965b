/*
 * Defines a dental clinic sector for the host framework: a brand record, login and company texts,
 * and a `Davranislar` method that attaches hooks per table. The hooks cover virtual fields, checks
 * before save and delete, work after save, row colours and detail panels, and most of them
 * delegate to `ClinicBilling` or `GrArayuz`. The same method registers reports, printable
 * documents, custom pages, action labels, catalog and demo loaders, and tests. `EkranSenaryolari`
 * builds screen scenarios from current data and yields each one only when a matching record
 * exists, except the payout page and the implant report, which are always yielded. Save hooks
 * receive the new record `k` and the earlier version `eski`; the code treats a null `eski` as a
 * record with no earlier values.
 */
using CY.Arayuz;
using CY.Veri;
using System.Collections.Generic;
using System.Linq;

namespace ObvoTra;

public sealed class ObvoTraSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each `GirisMaddeleri` entry puts an icon key before the pipe and the text after it. For
    /// example, "dis|FDI diş şeması…" pairs the key `dis`, which is also the brand's `Ikon`, with
    /// its text.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "GülüşRota", AsciiAd = "ObvoTra", UrunKodu = "GR",
        Sektor = "Diş Klinikleri ve Muayenehaneleri",
        Slogan = "Diş şeması, seans, onam, taksit, hakediş ve sağlık turizmi tek akışta",
        Renk = "#0f766e", Ikon = "dis", Surum = "1.0.0",
        GirisMaddeleri = new string[]
        {
            "dis|FDI diş şeması, alternatif tedavi planları ve canlı teklif toplamı",
            "takvim|Hekim kolonlu günlük akış, çakışma ve kapora denetimiyle randevu",
            "sertifika|Hastanın dilinde dijital onam, imza ve SHA-256 bütünlük özeti",
            "cuzdan|Tedavi–ödeme dengesi, dövizli plan, peşinat ve taksit takibi",
            "dunya|Sağlık turizmi talep hattı, yolculuk programı ve hekim hakedişi",
        },
    };

    public override string GirisBasligi => "Diş şeması, seans, onam, taksit, hakediş ve sağlık turizmi tek akışta.";
    public override string FirmaEtiketi => "Klinik";
    public override string FirmaOrnegi => "Örn. Lara Gülüş Ağız ve Diş Sağlığı Polikliniği";
    public override string DemoFirmaAdi => "Lara Gülüş Ağız ve Diş Sağlığı Polikliniği";

    public override void Davranislar(Davranis d)
    {
        // The balance column is computed only when the current identity has read permission on
        // `tahsilat`. Otherwise the column yields null, so users without that permission never
        // trigger the balance query.
        d.Sanal("hasta", "bakiye", (k, app) => app.Kimlik.Izin("tahsilat", "oku") ? ClinicBilling.HastaBakiye(app, k.Id) : null);

        d.DetayEk("hasta", (k, app) => GrArayuz.HastaDetay(k, app));
        // Checks all six dependent tables before changing anything and throws on the first one
        // that references the patient. A patient with any history therefore stays untouched. Only
        // a patient with no such rows loses their `anamnez` rows, and any `talep` that pointed to
        // them is kept with its patient link cleared.
        d.SilOnce("hasta", (h, app) =>
        {
            foreach (var c in new[] { "tedavi_plani", "seans", "tahsilat", "randevu", "onam", "lab_is" })
                if (app.Db.DegerTam($"SELECT COUNT(*) FROM `{c}` WHERE `hasta_id` = ?", h.Id) > 0)
                    throw new Hata("Kaydı olan hasta silinemez; durumunu \"Pasif\" yapın (saklama süresi dolunca imha listesine düşer).");
            app.Db.Sorgu("DELETE FROM `anamnez` WHERE `hasta_id` = ?", h.Id);
            app.Db.Sorgu("UPDATE `talep` SET `hasta_id` = NULL WHERE `hasta_id` = ?", h.Id);
        });
        // Colours are chosen in priority order: blacklisted is red, then a non-empty risk summary
        // is yellow, then passive is grey. For example, a passive patient with a risk summary
        // shows yellow, not grey.
        d.SatirRengi("hasta", (k, app) => k.Metin("durum") == "kara_liste" ? "kirmizi"
            : !Cevir.Bos(k["risk_ozeti"]) ? "sari" : k.Metin("durum") == "pasif" ? "gri" : null);

        d.KaydetOnce("anamnez", (k, eski, app, kalemler) =>
        {
            var risk = ClinicBilling.AnamnezRisk(k);
            k["risk"] = risk.Length > 0 ? risk : null;

            return k;
        });
        d.KaydetSonra("anamnez", (k, eski, app, kalemler) =>
        {
            // Refreshes the patient's risk summary after each save. If an edit moved the anamnesis
            // to another patient, the previous patient is refreshed too, so that patient does not
            // keep a risk that no longer belongs to them.
            ClinicBilling.HastaRiskYenile(app, k.Tam("hasta_id"));
            if (eski is not null && eski.Tam("hasta_id") != k.Tam("hasta_id")) ClinicBilling.HastaRiskYenile(app, eski.Tam("hasta_id"));
        });
        d.SilSonra("anamnez", (k, app) => ClinicBilling.HastaRiskYenile(app, k.Tam("hasta_id")));
        d.SatirRengi("anamnez", (k, app) => Cevir.Bos(k["risk"]) ? null : "kirmizi");

        // A procedure referenced by any plan item or session item cannot be deleted. Either count
        // being above zero is enough to block it.
        d.SilOnce("islem", (k, app) =>
        {
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `plan_kalem` WHERE `islem_id` = ?", k.Id) > 0
                || app.Db.DegerTam("SELECT COUNT(*) FROM `seans_kalem` WHERE `islem_id` = ?", k.Id) > 0)
                throw new Hata("Planda ya da seansta kullanılan işlem silinemez; pasif yapın.");
        });
        d.SatirRengi("islem", (k, app) => k.Bool("aktif") ? null : "gri");

        d.KaydetOnce("onam_sablon", (k, eski, app, kalemler) =>
        {
            // İçerik değiştiyse sürüm artar.
            if (eski is not null && eski.Metin("icerik") != k.Metin("icerik")) k["surum"] = eski.Tam("surum") + 1;
            // Normalises the code by trimming it, replacing each whitespace run with one
            // underscore and uppercasing it with Turkish rules. For example, " dolgu  onam "
            // becomes "DOLGU_ONAM". The version bump above happens only on edits, because a new
            // template has no `eski` to compare against.
            k["kod"] = Tr.TrBuyuk(System.Text.RegularExpressions.Regex.Replace(k.Metin("kod").Trim(), @"\s+", "_"));
            return k;
        });
        d.SilOnce("onam_sablon", (k, app) =>
        {
            // A template used by any consent is blocked from deletion. Otherwise, procedures that
            // pointed to it as their default consent template have that link cleared, so no
            // procedure refers to a removed template.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `onam` WHERE `sablon_id` = ?", k.Id) > 0)
                throw new Hata("Onamda kullanılmış şablon silinemez; pasif yapın.");
            app.Db.Sorgu("UPDATE `islem` SET `onam_sablon_id` = NULL WHERE `onam_sablon_id` = ?", k.Id);
        });

        d.KaydetOnce("randevu", (k, eski, app, kalemler) => ClinicBilling.RandevuOnce(k, eski, app));
        d.DetayEk("randevu", (k, app) => GrArayuz.RandevuDetay(k, app));
        d.SatirRengi("randevu", (k, app) => k.Metin("durum") switch
        {
            "geldi" => "sari", "koltukta" => "mavi", "tamamlandi" => "yesil",
            "iptal" => "gri", "gelmedi" => "kirmizi", _ => null,
        });

        d.KaydetOnce("tedavi_plani", (k, eski, app, kalemler) => ClinicBilling.PlanOnce(k, eski, app, kalemler));
        d.KaydetSonra("tedavi_plani", (k, eski, app, kalemler) => ClinicBilling.PlanYenile(app, k.Id));
        d.SilOnce("tedavi_plani", (k, app) => ClinicBilling.PlanSilOnce(k, app));
        d.DetayEk("tedavi_plani", (k, app) => GrArayuz.PlanDetay(k, app));
        // Priority order: overdue payment is red, then awaiting approval is yellow, then cancelled
        // or rejected is grey, then completed is green. A plan that is both completed and behind
        // on payment shows red.
        d.SatirRengi("tedavi_plani", (k, app) => !Cevir.Bos(k["odeme_geride"]) ? "kirmizi"
            : k.Metin("onay_durumu") == "onay_bekliyor" ? "sari"
            : k.Metin("durum") is "iptal" or "reddedildi" ? "gri"
            : k.Metin("durum") == "tamamlandi" ? "yesil" : null);

        d.KaydetOnce("seans", (k, eski, app, kalemler) => ClinicBilling.SeansOnce(k, eski, app, kalemler));
        d.KaydetSonra("seans", (k, eski, app, kalemler) => ClinicBilling.SeansSonra(k, eski, app));
        d.SilOnce("seans", (k, app) => ClinicBilling.SeansSilOnce(k, app));
        d.DetayEk("seans", (k, app) => GrArayuz.SeansDetay(k, app));
        d.SatirRengi("seans", (k, app) => Cevir.Bos(k["onam_istisnasi"]) ? null : "sari");

        d.KaydetOnce("onam", (k, eski, app, kalemler) => ClinicBilling.OnamOnce(k, eski, app));
        // Only pending consents can be deleted. Signed and withdrawn consents are kept as
        // evidence.
        d.SilOnce("onam", (k, app) =>
        { if (k.Metin("durum") != "bekliyor") throw new Hata("İmzalanmış ya da geri alınmış onam silinemez (hukuki kanıt)."); });
        d.DetayEk("onam", (k, app) => GrArayuz.OnamDetay(k, app));
        d.SatirRengi("onam", (k, app) => k.Metin("durum") switch { "bekliyor" => "sari", "geri_alindi" => "gri", _ => null });

        d.SatirRengi("taksit", (k, app) => k.Metin("durum") switch { "gecikti" => "kirmizi", "odendi" => "gri", _ => null });
        d.KaydetOnce("tahsilat", (k, eski, app, kalemler) => ClinicBilling.TahsilatOnce(k, eski, app));
        d.KaydetSonra("tahsilat", (k, eski, app, kalemler) => ClinicBilling.TahsilatSonra(k, eski, app));
        // A payment already counted in a payout cannot be deleted. The message directs users to
        // record a refund instead.
        d.SilOnce("tahsilat", (k, app) =>
        { if (!Cevir.Bos(k["hakedis_id"])) throw new Hata("Hakedişte kullanılan tahsilat silinemez; iade kaydı girin."); });
        // After a payment is deleted, its plan is recalculated, but only when the payment was
        // linked to a plan.
        d.SilSonra("tahsilat", (k, app) =>
        { if (!Cevir.Bos(k["tedavi_plani_id"])) ClinicBilling.PlanYenile(app, k.Tam("tedavi_plani_id")); });
        d.SatirRengi("tahsilat", (k, app) => k.Metin("tur") == "iade" ? "kirmizi" : k.Metin("belge_durumu") == "kesilmedi" ? "sari" : null);

        d.KaydetOnce("hakedis", (k, eski, app, kalemler) => ClinicBilling.HakedisOnce(k, eski, app, kalemler));
        d.KaydetSonra("hakedis", (k, eski, app, kalemler) => ClinicBilling.HakedisSonra(k, app));
        d.SilOnce("hakedis", (k, app) => ClinicBilling.HakedisSilOnce(k, app));
        d.ListeKosul("hakedis", app => ClinicBilling.HakedisKosul(app));
        d.DetayEk("hakedis", (k, app) => GrArayuz.HakedisDetay(k, app));
        d.SatirRengi("hakedis", (k, app) => k.Metin("durum") switch
        { "hekim_onayinda" => "sari", "onaylandi" => "mavi", "odendi" => "yesil", _ => null });

        // The virtual `gecikme` field is 1 when the work has not arrived, is not cancelled, has a
        // requested delivery date, and that date sorts before today. The ordinal string comparison
        // is correct only if both dates use the same fixed-width, sortable text format.
        d.Sanal("lab_is", "gecikme", (k, app) =>
            Cevir.Bos(k["gelis_tarihi"]) && k.Metin("asama") != "iptal" && !Cevir.Bos(k["istenen_teslim"])
            && string.CompareOrdinal(k.Metin("istenen_teslim"), Tr.Bugun()) < 0 ? 1L : 0L);
        d.KaydetOnce("lab_is", (k, eski, app, kalemler) =>
        {
            // The revision count rises only when the stage changes into `revizyon`, so saving
            // again while already in revision does not add another. A new record created in
            // revision starts at 1.
            if (k.Metin("asama") == "revizyon" && (eski is null || eski.Metin("asama") != "revizyon"))
                k["revizyon_sayisi"] = (eski?.Tam("revizyon_sayisi") ?? 0) + 1;
            // Recording an arrival date while the stage is still `olcu_gonderildi` moves the work
            // forward to `altyapi_prova` automatically.
            if (!Cevir.Bos(k["gelis_tarihi"]) && k.Metin("asama") == "olcu_gonderildi") k["asama"] = "altyapi_prova";
            return k;
        });
        // Row colour reads the virtual `gecikme` field, so late work shows red ahead of the stuck
        // `takildi` grey.
        d.SatirRengi("lab_is", (k, app) => !Cevir.Bos(k["gecikme"]) ? "kirmizi" : k.Metin("asama") == "takildi" ? "gri" : null);

        d.KaydetOnce("talep", (k, eski, app, kalemler) => ClinicBilling.TalepOnce(k, eski, app));
        d.KaydetSonra("talep", (k, eski, app, kalemler) => ClinicBilling.TalepSonra(k, eski, app));
        d.DetayEk("talep", (k, app) => GrArayuz.TalepDetay(k, app));
        // Lost leads are grey first. A follow-up date before today is red unless the lead is
        // already accepted, paid a deposit or has arrived. Accepted and deposit leads are green.
        d.SatirRengi("talep", (k, app) =>
        {
            var bugun = Tr.Bugun();
            if (k.Metin("asama") == "kayip") return "gri";
            if (!Cevir.Bos(k["sonraki_takip"]) && string.CompareOrdinal(k.Metin("sonraki_takip"), bugun) < 0
                && k.Metin("asama") is not ("kabul" or "kapora" or "geldi")) return "kirmizi";
            return k.Metin("asama") is "kabul" or "kapora" ? "yesil" : null;
        });

        d.SilOnce("cari_firma", (k, app) =>
        {
            long f = k.Id;
            // The three counts are summed, and the `talep` query passes the id three times, once
            // for each placeholder: agent, hotel and transfer firm.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `lab_is` WHERE `laboratuvar_id` = ?", f)
                + app.Db.DegerTam("SELECT COUNT(*) FROM `talep` WHERE `araci_firma_id` = ? OR `otel_id` = ? OR `transfer_firma_id` = ?", f, f, f)
                + app.Db.DegerTam("SELECT COUNT(*) FROM `hasta` WHERE `araci_firma_id` = ?", f) > 0)
                throw new Hata("Kayıtlarda kullanılan cari firma silinemez; pasif yapın.");
        });
        // Yetki bitiş tarihi geçmişse uyarı.
        d.SatirRengi("cari_firma", (k, app) => Cevir.Bos(k["yetki_bitis"]) || string.CompareOrdinal(k.Metin("yetki_bitis"), Tr.Bugun()) >= 0
            ? (k.Bool("aktif") ? null : "gri") : "kirmizi");

        d.PanoOzel(6, GrArayuz.PanoBugun);
        d.Rapor("acik-bakiye", GrRaporlar.AcikBakiye);
        d.Rapor("bekleyen-tedavi", GrRaporlar.Bekleyen);
        d.Rapor("implant-takip", GrRaporlar.Implant);
        d.Rapor("yabanci-hasta", GrRaporlar.Yabanci);
        // The consent form prints only after the consent has left the pending state. The travel
        // programme prints only when an arrival time is set.
        d.BelgeKosulu("onam-formu", (k, app) => k.Metin("durum") != "bekliyor");
        d.BelgeKosulu("yolculuk-programi", (k, app) => !Cevir.Bos(k["varis_zamani"]));

        // ---- belgeler
        ArayuzUzantilari.BelgeYaz(d, "teklif", GrBelgeler.Teklif);
        ArayuzUzantilari.BelgeYaz(d, "onam-formu", GrBelgeler.OnamFormu);
        ArayuzUzantilari.BelgeYaz(d, "implant-pasaportu", GrBelgeler.ImplantPasaportu);
        ArayuzUzantilari.BelgeYaz(d, "hakedis-dokumu", GrBelgeler.HakedisDokumu);
        ArayuzUzantilari.BelgeYaz(d, "yolculuk-programi", GrBelgeler.YolculukProgrami);
        ArayuzUzantilari.BelgeYaz(d, "makbuz", GrBelgeler.Makbuz);

        // ---- özel ekranlar
        d.Sayfa("seans-kapat", SeansKapatSayfasi.Render);
        d.Sayfa("dis-semasi", DisSemasiSayfasi.Render);
        d.Sayfa("onam-imza", OnamImzaSayfasi.BuildPage);
        d.Sayfa("hakedis-hesap", HakedisHesapSayfasi.Render);
        d.Sayfa("talep-hatti", TalepHattiSayfasi.Ciz);

        d.IslemAdi("goruntuleme", "Hasta kartı görüntülendi");
        d.IslemAdi("dis_semasi", "Diş şeması güncellendi");
        d.IslemAdi("onam_istisnasi", "Onamsız tamamlama");

        d.Baslangic(GrKatalog.Yukle);
        d.Demo(GrDemo.Yukle);
        GrTestler.Kaydet(d);
    }

    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        var bugun = Tr.Bugun();
        // Picks today's earliest appointment, preferring one whose patient has arrived (`geldi`).
        // If none exists, it falls back to any appointment today. The day's bounds are built by
        // appending start-of-day and end-of-day times to today's date.
        var randevu = app.Listele("randevu", new Kosul { ["baslangic >="] = bugun + " 00:00:00",
            ["baslangic <="] = bugun + " 23:59:59", ["durum"] = "geldi" }, "baslangic ASC", 1).FirstOrDefault()
            ?? app.Listele("randevu", new Kosul { ["baslangic >="] = bugun + " 00:00:00",
                ["baslangic <="] = bugun + " 23:59:59" }, "baslangic ASC", 1).FirstOrDefault();
        if (randevu is not null) yield return new("sayfa-seans-kapat-randevu", "s:seans-kapat", new { randevu = randevu.Id, tarih = bugun });
        // The scenario passes `hasta_id`, so the query adds a not-null condition on `hasta_id`
        // together with the `sunuldu` status.
        var plan = app.Listele("tedavi_plani", new Kosul { ["durum"] = "sunuldu", ["hasta_id !="] = null }, "id DESC", 1).FirstOrDefault();
        if (plan is not null) yield return new("sayfa-dis-semasi-plan", "s:dis-semasi", new { hasta = plan.Tam("hasta_id"), plan = plan.Id });
        var bekleyen = app.Listele("onam", new Kosul { ["durum"] = "bekliyor" }, "id DESC", 1).FirstOrDefault();
        if (bekleyen is not null)
        {
            // One pending consent feeds two scenarios: the signing page with template, plan and
            // validation preset, and the page with only the patient chosen.
            yield return new("sayfa-onam-imza-sablon", "s:onam-imza", new { hasta = bekleyen.Tam("hasta_id"), sablon = bekleyen.Tam("sablon_id"), plan = bekleyen.Tam("tedavi_plani_id"), validasyon = 1 });
            yield return new("sayfa-onam-imza-secim", "s:onam-imza", new { hasta = bekleyen.Tam("hasta_id") });
        }
        // Always yielded, covering from the first day of the current month up to today.
        yield return new("sayfa-hakedis-hesap-bu-ay", "s:hakedis-hesap", new { bas = Tr.AyBasi(), bit = bugun });
        var talep = app.Listele("talep", new Kosul { ["varis_zamani !="] = null, ["asama"] = "kapora" }, "varis_zamani DESC", 1).FirstOrDefault();
        if (talep is not null) yield return new("liste-talep-yolculuk", "v:talep", talep.Id);
        var onam = app.Listele("onam", new Kosul { ["durum"] = "imzalandi" }, "id DESC", 1).FirstOrDefault();
        if (onam is not null) yield return new("liste-onam-imzali", "v:onam", onam.Id);
        var odemeGeride = app.Listele("tedavi_plani", new Kosul { ["odeme_geride"] = 1 }, "id DESC", 1).FirstOrDefault();
        if (odemeGeride is not null) yield return new("liste-plan-odeme-geride", "v:tedavi_plani", odemeGeride.Id);
        // Always yielded with a fixed lot filter, whether or not any implant uses that lot.
        yield return new("rapor-implant-takip-lot", "r:implant-takip", new { lot = "SW2K" });
    }
}
