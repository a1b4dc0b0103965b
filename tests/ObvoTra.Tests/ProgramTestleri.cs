using CY.Veri;
using ObvoTra;
using Xunit;

namespace ObvoTra.Tests;

public sealed class ProgramTestleri
{
    [Fact]
    public void Programa_kayitli_is_kurali_testleri_gecer()
    {
        var sonuclar = new ObvoTraSektoru().TestleriCalistir();
        Assert.Equal(5, sonuclar.Count);
        Assert.All(sonuclar, s => Assert.True(s.Gecti, s.Ad + ": " + s.Hata));
    }
}
