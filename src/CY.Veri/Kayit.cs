namespace CY.Veri;

/// <summary>İş kuralı ihlali: kancalar ve sayfalar atar, kayıt işlemi geri alınır.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Tek satır: alan adı → değer.</summary>
public sealed class Kayit
{
    private readonly Dictionary<string, object?> degerler = new(StringComparer.Ordinal);

    public object? this[string alan]
    {
        get => degerler.TryGetValue(alan, out var d) && d is not DBNull ? d : null;
        set => degerler[alan] = value;
    }

    public IEnumerable<string> Alanlar => degerler.Keys;

    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, d) in degerler) k.degerler[a] = d;
        return k;
    }

    public long Id => Tam("id");
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) { var m = Metin(alan); return m.Length == 0 ? null : m; }
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.Bos(this[alan]) ? null : Tam(alan);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public bool Bool(string alan) => Cevir.Bool(this[alan]);
}

/// <summary>Liste süzgeci: "alan" (=), "alan >=", "alan <=", "alan !=", "alan >", "alan &lt;".
/// null değer IS [NOT] NULL, dizi değer [NOT] IN (…) olur.</summary>
public sealed class Kosul : Dictionary<string, object?> { }

public sealed class KaydetSecenek
{
    /// <summary>İşlem kaydı (denetim izi) yazılmaz.</summary>
    public bool Sessiz { get; set; }
    /// <summary>Yetki ve zorunlu alan denetimi.</summary>
    public bool Denetim { get; set; } = true;
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true, Denetim = false };
}
