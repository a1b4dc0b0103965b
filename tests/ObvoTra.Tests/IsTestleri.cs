using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using ObvoTra;
using Xunit;

namespace ObvoTra.Tests;

/// <summary>Programın işleri, ObvoTraSektoru'nun programdaki gibi kurduğu uygulama üzerinden.</summary>
public sealed class IsTestleri
{
    private static Uygulama Yeni() => new ObvoTraSektoru().UygulamaAc(":memory:", kullanici: ArayuzSektoru.TestYoneticisi);

    [Fact]
    public void Demo_yuklenir_ve_dokuz_ekran_senaryosu_kaydini_bulur()
    {
        var sektor = new ObvoTraSektoru();
        using var app = sektor.UygulamaAc(":memory:", demo: true, kullanici: ArayuzSektoru.TestYoneticisi);
        var senaryolar = sektor.EkranSenaryolari(app).ToList();
        Assert.Equal(9, senaryolar.Count);
    }
}
