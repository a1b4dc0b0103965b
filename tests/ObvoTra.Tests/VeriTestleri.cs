/*
 * Checks the generic save, line and query layer without sector rules. Each test opens a file
 * database from the schema in the GrKatalog assembly with its own Davranis, so only the hooks that
 * test registers run. Dispose deletes the file after the test's own using has closed the app.
 */
using CY.Veri;
using ObvoTra;
using Xunit;

namespace ObvoTra.Tests;

public sealed class VeriTestleri : IDisposable
{
    private readonly string yol = Path.Combine(Path.GetTempPath(), "obvotra-" + Guid.NewGuid().ToString("N") + ".db");
    private static readonly Sema Sema = Sema.Yukle(typeof(GrKatalog).Assembly);

    public void Dispose() => File.Delete(yol);

    private Uygulama Ac(Davranis d) => Uygulama.Ac(yol, Sema, d);

    [Fact]
    public void Kismi_guncelleme_diger_alanlari_korur_ve_kanca_birlesik_kaydi_gorur()
    {
        var d = new Davranis();
        string? gorulen = null;
        // The before-save hook records what it sees; on the partial update it must see the stored
        // ad merged with the new soyad.
        d.KaydetOnce("hasta", (k, eski, app, kl) => { gorulen = k.Metin("ad") + "|" + k.Metin("soyad"); return k; });
        using var app = Ac(d);
        long id = app.Kaydet("hasta", new Kayit { ["ad"] = "Ayşe", ["soyad"] = "Kaya", ["telefon"] = "05321112233" });
        app.Kaydet("hasta", new Kayit { ["soyad"] = "Demir" }, id);
        var h = app.Bul("hasta", id)!;
        Assert.Equal("Ayşe|Demir", gorulen);
        // Fields left out of the update keep their values, durum defaults to aktif, and the first
        // patient gets H-00001.
        Assert.Equal("05321112233", h.Metin("telefon"));
        Assert.Equal("aktif", h.Metin("durum"));
        Assert.Equal("H-00001", h.Metin("hasta_no"));
    }

    [Fact]
    public void Kalemler_guncellenir_eklenir_silinir_ve_idleri_korunur()
    {
        using var app = Ac(new Davranis());
        long pid = app.Kaydet("tedavi_plani", new Kayit { ["hekim_id"] = 1 }, null,
            new[] { new Kayit { ["dis_no"] = "11", ["adet"] = 1 }, new Kayit { ["dis_no"] = "12", ["adet"] = 1 } });
        var ilk = app.Kalemler("tedavi_plani", pid);
        ilk[0]["adet"] = 3;
        // The given lines replace the old set: the first keeps its id with adet 3, the second is
        // deleted, and 13 is added.
        app.Kaydet("tedavi_plani", new Kayit(), pid, new[] { ilk[0], new Kayit { ["dis_no"] = "13" } });
        var son = app.Kalemler("tedavi_plani", pid);
        Assert.Equal(2, son.Count);
        Assert.Equal(ilk[0].Id, son[0].Id);
        Assert.Equal(3, son[0].Tam("adet"));
        Assert.Equal("13", son[1].Metin("dis_no"));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `plan_kalem` WHERE `id` = ?", ilk[1].Id));
        // Saving without a lines list leaves the lines alone, and deleting the plan deletes them.
        app.Kaydet("tedavi_plani", new Kayit { ["plan_adi"] = "B" }, pid);
        Assert.Equal(2, app.Kalemler("tedavi_plani", pid).Count);
        app.Sil("tedavi_plani", pid);
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `plan_kalem`"));
    }

    [Fact]
    public void Kancadaki_hata_hicbir_seyi_kaydetmez()
    {
        var d = new Davranis();
        // An after-save hook that throws must roll back both the plan and its line.
        d.KaydetSonra("tedavi_plani", (k, eski, app, kl) => throw new Hata("red"));
        using var app = Ac(d);
        Assert.Throws<Hata>(() => app.Kaydet("tedavi_plani", new Kayit { ["hekim_id"] = 1 }, null, new[] { new Kayit { ["dis_no"] = "11" } }));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `tedavi_plani`") + app.Db.DegerTam("SELECT COUNT(*) FROM `plan_kalem`"));
    }

    [Fact]
    public void Kosul_isleclerini_null_ve_dizi_degerlerini_uygular()
    {
        using var app = Ac(new Davranis());
        foreach (var (t, hekim) in new[] { ("2026-01-01", (long?)1), ("2026-02-01", null), ("2026-03-01", 2) })
            app.Kaydet("randevu", new Kayit { ["hasta_id"] = 1, ["hekim_id"] = hekim, ["baslangic"] = t + " 10:00", ["durum"] = "planlandi" }, secenek: KaydetSecenek.SessizSecenek);
        Assert.Equal(2, app.Listele("randevu", new Kosul { ["baslangic >="] = "2026-02-01" }, "id").Count);
        // != null matches only non-null values, so 2 of the 3 rows.
        Assert.Equal(2, app.Listele("randevu", new Kosul { ["hekim_id !="] = null }, "id").Count);
        // An array becomes a membership test: of 2 and 5, only dentist 2 matches.
        Assert.Equal("2026-03-01 10:00:00", app.Listele("randevu", new Kosul { ["hekim_id"] = new long[] { 2, 5 } }, "id")[0].Metin("baslangic"));
        // An empty array matches no rows.
        Assert.Empty(app.Listele("randevu", new Kosul { ["durum"] = Array.Empty<string>() }, "id"));
    }
}
