using System.Collections;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>SQLite bağlantısı: "?" parametreli ham SQL, ters tırnaklı adlar; iç içe işlemler savepoint ile.</summary>
public sealed class Veritabani : IDisposable
{
    private readonly SqliteConnection baglanti;
    private int derinlik;
    internal Sema? Sema { get; set; }

    public Veritabani(string yol)
    {
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol }.ToString());
        baglanti.Open();
    }

    public void Dispose() => baglanti.Dispose();

    /// <summary>"?" yer tutucularını (tırnak dışındakileri) @p0, @p1… yapar.</summary>
    internal static string Cevir(string sql)
    {
        var sb = new StringBuilder(sql.Length + 16);
        char? tirnak = null;
        int n = 0;
        foreach (char c in sql)
        {
            // A "?" inside a quoted literal or backtick name is copied as is. A doubled quote
            // closes and reopens the literal, so the state is unchanged. Example: "a = ? AND b =
            // '?'" becomes "a = @p0 AND b = '?'".
            if (tirnak is null && c is '\'' or '"' or '`') tirnak = c;
            else if (tirnak == c) tirnak = null;
            // Markers are numbered in order of appearance, so parameters must be passed in the
            // same order as the "?" marks.
            if (c == '?' && tirnak is null) sb.Append("@p").Append(n++);
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Strings are matched before IEnumerable because a string is itself enumerable and would
    /// otherwise be joined character by character. Decimals go in as double and bools as 0/1, since
    /// SQLite has no decimal or boolean storage.
    /// </summary>
    internal static object Deger(object? d) => d switch
    {
        null or DBNull => DBNull.Value,
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        DateTime t => CY.Veri.Cevir.Metin(t),
        string s => s,
        IEnumerable e => string.Join(",", e.Cast<object?>().Select(CY.Veri.Cevir.Metin)),
        Enum e => e.ToString(),
        _ => d,
    };

    private SqliteCommand Komut(string sql, IEnumerable<object?> parametreler)
    {
        var k = baglanti.CreateCommand();
        k.CommandText = Cevir(sql);
        int i = 0;
        foreach (var p in parametreler) k.Parameters.AddWithValue("@p" + i++, Deger(p));
        return k;
    }

    public List<Kayit> Satirlar(string sql, params object?[] parametreler) => Satirlar(sql, (IEnumerable<object?>)parametreler);

    public List<Kayit> Satirlar(string sql, IEnumerable<object?> parametreler)
    {
        using var k = Komut(sql, parametreler);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            liste.Add(s);
        }
        return liste;
    }

    public Kayit? Satir(string sql, params object?[] parametreler) => Satirlar(sql, parametreler).FirstOrDefault();

    public List<object?> Kolon(string sql, params object?[] parametreler)
    {
        using var k = Komut(sql, parametreler);
        using var r = k.ExecuteReader();
        var liste = new List<object?>();
        while (r.Read()) liste.Add(r.IsDBNull(0) ? null : r.GetValue(0));
        return liste;
    }

    public List<long> KolonTam(string sql, params object?[] parametreler) => Kolon(sql, parametreler).Select(CY.Veri.Cevir.Tam).ToList();

    private object? Tekil(string sql, object?[] parametreler)
    {
        using var k = Komut(sql, parametreler);
        var d = k.ExecuteScalar();
        // ExecuteScalar gives null for no row and DBNull for a NULL value; both come back as null.
        return d is DBNull ? null : d;
    }

    public long DegerTam(string sql, params object?[] parametreler) => CY.Veri.Cevir.Tam(Tekil(sql, parametreler));
    public string? DegerMetin(string sql, params object?[] parametreler) => Tekil(sql, parametreler) is { } d ? CY.Veri.Cevir.Metin(d) : null;
    public decimal DegerOndalik(string sql, params object?[] parametreler) => CY.Veri.Cevir.Ondalik(Tekil(sql, parametreler));

    public int Sorgu(string sql, params object?[] parametreler)
    {
        using var k = Komut(sql, parametreler);
        return k.ExecuteNonQuery();
    }

    /// <summary>
    /// last_insert_rowid is per connection, so this reads the row inserted just before on this
    /// connection.
    /// </summary>
    public long SonId() => DegerTam("SELECT last_insert_rowid()");

    /// <summary>LIKE araması için SQL parçası; değeri AraDegeri verir.</summary>
    public string AraIfadesi(string kolon) => kolon + " LIKE ? ESCAPE '\\'";
    /// <summary>
    /// Backslashes are doubled first so the escapes added for % and _ are not escaped again.
    /// Example: "50%_x" gives "%50\%\_x%". Null or blank gives "%%".
    /// </summary>
    public string AraDegeri(string? metin) => "%" + (metin ?? "").Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    /// <summary>Yazılacak sütunlar (şemadakiler) ve şemaya göre çevrilmiş değerleri.</summary>
    private (List<string> Alanlar, List<object?> Degerler) Hazirla(string tablo, Kayit k)
    {
        var t = Sema?.Tablolar.GetValueOrDefault(tablo);
        // id is never written. Without a schema every field is written; with one, fields the table
        // lacks are dropped.
        var alanlar = k.Alanlar.Where(a => a != "id" && (t is null || t.AlanVar(a))).ToList();
        return (alanlar, alanlar.Select(a => t is null ? k[a] : t.Alan(a).Yazilacak(k[a])).ToList());
    }

    /// <summary>Kancasız doğrudan güncelleme.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        var (alanlar, p) = Hazirla(tablo, degerler);
        // Nothing runs when no writable field remains. id is appended last to fill the WHERE
        // marker.
        if (alanlar.Count > 0) Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Select(a => $"`{a}` = ?"))} WHERE `id` = ?", p.Append(id).ToArray());
    }

    /// <summary>Kancasız doğrudan ekleme; yeni id'yi döner.</summary>
    public long Ekle(string tablo, Kayit degerler)
    {
        var (alanlar, p) = Hazirla(tablo, degerler);
        // An empty field list still inserts a row with column defaults.
        Sorgu(alanlar.Count == 0 ? $"INSERT INTO `{tablo}` DEFAULT VALUES"
            : $"INSERT INTO `{tablo}` ({string.Join(", ", alanlar.Select(a => $"`{a}`"))}) VALUES ({string.Join(", ", alanlar.Select(_ => "?"))})", p.ToArray());
        return SonId();
    }

    /// <summary>Tek işlem (transaction); iç içe çağrılar savepoint olur. Hata olursa hepsi geri alınır.</summary>
    public void Islem(Action islem)
    {
        // The outermost call opens a transaction and nested calls open savepoints named by depth
        // (sp1, sp2…). The name is taken before the increment, so the release or rollback below
        // refers to the same savepoint.
        string ad = "sp" + derinlik;
        Sorgu(derinlik == 0 ? "BEGIN" : "SAVEPOINT " + ad);
        derinlik++;
        try
        {
            islem();
            // Depth 1 is the outermost call. If COMMIT or RELEASE throws, the catch still lowers
            // the depth exactly once.
            Sorgu(derinlik == 1 ? "COMMIT" : "RELEASE " + ad);
            derinlik--;
        }
        catch
        {
            derinlik--;
            // ROLLBACK TO leaves the savepoint open, so it is released afterwards. The rethrow
            // makes every enclosing level roll back too.
            if (derinlik == 0) Sorgu("ROLLBACK");
            else { Sorgu("ROLLBACK TO " + ad); Sorgu("RELEASE " + ad); }
            throw;
        }
    }
}
