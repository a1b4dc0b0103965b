/*
 * Runs the sector's registered rule tests once, lazily, and turns each registered name into its
 * own theory case, so a failure shows up by name with its error text; a separate fact pins the
 * count at five.
 */
using CY.Veri;
using ObvoTra;
using Xunit;

namespace ObvoTra.Tests;

/// <summary>Programa kayıtlı iş kuralı testleri (GrTestler): "--test" gibi, sektörün fabrikası ve test koşucusuyla.</summary>
public sealed class ProgramTestleri
{
    private static readonly Lazy<List<TestKosucu.Sonuc>> Sonuclar = new(() => new ObvoTraSektoru().TestleriCalistir());

    public static TheoryData<string> Adlar()
    {
        var d = new Davranis();
        new ObvoTraSektoru().Davranislar(d);
        return new TheoryData<string>(d.Testler.Select(t => t.Ad));
    }

    [Theory]
    [MemberData(nameof(Adlar))]
    public void Kayitli_test_gecer(string ad)
    {
        var sonuc = Sonuclar.Value.Single(s => s.Ad == ad);
        Assert.True(sonuc.Gecti, sonuc.Hata);
    }

    [Fact]
    public void Bes_test_kayitli() => Assert.Equal(5, Sonuclar.Value.Count);
}
