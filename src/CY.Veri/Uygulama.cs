/*
 * Holds the session and the data context that screens work through. Oturum keeps the signed-in
 * user, answers permission checks from the schema's role lists, and hashes passwords with PBKDF2.
 * Uygulama opens the SQLite database, adds missing tables and columns, and runs reads, saves and
 * deletes through the schema and the registered Davranis hooks. A save merges input over the
 * stored row, runs before-hooks, checks rights and required fields, and numbers new records. It
 * then writes the row and its child lines, runs after-hooks and logs the change, all inside one
 * Db.Islem call.
 */
using System.Security.Cryptography;
using System.Text;

namespace CY.Veri;

/// <summary>Oturumdaki kullanıcı ve yetkileri (sema.json rolleri; yönetici her şeyi yapar).</summary>
public sealed class Oturum(Sema sema)
{
    public Kayit? Kullanici { get; private set; }
    /// <summary>
    /// 0 when nobody is signed in; KayitEkle stores that as a NULL user.
    /// </summary>
    public long Id => Kullanici?.Id ?? 0;
    public string Rol => Kullanici?.Metin("rol") ?? "";
    public string Ad => Kullanici?.Metin("ad_soyad") ?? "";

    public void Giris(Kayit kullanici) => Kullanici = kullanici;

    /// <summary>
    /// yonetici may do anything. Otherwise a role listed in Yaz may perform any action, and a role
    /// listed in Oku may only "oku". An empty role or an unknown table gets nothing.
    /// </summary>
    public bool Izin(string varlik, string islem)
    {
        if (Rol == "yonetici") return true;
        if (Rol.Length == 0 || !sema.Tablolar.TryGetValue(varlik, out var t)) return false;
        return t.Yaz.Contains(Rol) || islem == "oku" && t.Oku.Contains(Rol);
    }

    /// <summary>
    /// Applies the same yonetici override, for checks that are not tied to a table.
    /// </summary>
    public bool RolIzinli(params string[] roller) => Rol == "yonetici" || roller.Contains(Rol);

    /// <summary>Parola özeti: "tuz:pbkdf2" (hex).</summary>
    public static string SifreOzeti(string sifre, string? tuz = null)
    {
        // A new random 16-byte salt in hex, unless one is passed in, as SifreDogru does to
        // recompute the hash.
        tuz ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // PBKDF2 with SHA-256, 100,000 iterations and a 32-byte result.
        var ozet = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sifre), Convert.FromHexString(tuz), 100_000, HashAlgorithmName.SHA256, 32);
        return tuz + ":" + Convert.ToHexString(ozet);
    }

    /// <summary>
    /// The stored value must split into exactly a salt and a hash. The hash is recomputed with that
    /// salt, and the whole "salt:hash" texts are compared in constant time. A null value, or one
    /// without exactly one colon, returns false.
    /// </summary>
    public static bool SifreDogru(string sifre, string? ozet)
        => ozet?.Split(':') is [var tuz, _] && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(SifreOzeti(sifre, tuz)), Encoding.ASCII.GetBytes(ozet));
}

/// <summary>Uygulamanın veri bağlamı: veritabanı, şema, davranışlar ve oturum.</summary>
public class Uygulama : IDisposable
{
    public Veritabani Db { get; }
    public Oturum Kimlik { get; }
    public Sema Sema { get; }
    public Davranis Davranis { get; }
    /// <summary>Veritabanı bu açılışta oluşturuldu.</summary>
    public bool Yeni { get; }
    /// <summary>
    /// Raised by Bildir with a kind and a message; nothing happens when nobody listens.
    /// </summary>
    public event Action<string, string>? Bildirim;

    public Uygulama(string yol, Sema sema, Davranis davranis)
    {
        Sema = sema;
        Davranis = davranis;
        Db = new Veritabani(yol) { Sema = sema };
        Kimlik = new Oturum(sema);
        // Must run before SemaKur, which creates the ayar table; a missing ayar table marks the
        // database as newly created.
        Yeni = Db.DegerTam("SELECT COUNT(*) FROM sqlite_master WHERE `type` = 'table' AND `name` = 'ayar'") == 0;
        SemaKur();
    }

    /// <summary>Açar; yeni veritabanında Başlangıç kancalarını çalıştırır.</summary>
    public static Uygulama Ac(string yol, Sema sema, Davranis davranis)
    {
        var app = new Uygulama(yol, sema, davranis);
        // Startup hooks run only for a new database, in registration order.
        if (app.Yeni) foreach (var b in davranis.Baslangiclar) b(app);
        return app;
    }

    public void Dispose() => Db.Dispose();

    /// <summary>Eksik tabloları ve sütunları oluşturur.</summary>
    private void SemaKur()
    {
        // Settings store, kept outside the schema's tables.
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        foreach (var t in Sema.Tablolar.Values)
        {
            // AUTOINCREMENT keeps ids from being reused and maintains the sqlite_sequence row that
            // Kaydet's numbering reads.
            Db.Sorgu($"CREATE TABLE IF NOT EXISTS `{t.Ad}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT)");
            var mevcut = Db.Kolon($"SELECT `name` FROM pragma_table_info('{t.Ad}')").Select(Cevir.Metin).ToHashSet();
            // Only missing columns are added; existing columns are never dropped or retyped, so a
            // changed field type keeps its old column.
            foreach (var a in t.Alanlar.Where(a => !mevcut.Contains(a.Ad)))
                Db.Sorgu($"ALTER TABLE `{t.Ad}` ADD COLUMN `{a.Ad}` {a.SqlTuru}");
        }
    }

    /// <summary>
    /// A stored value wins, otherwise the schema default applies. A key the schema does not list
    /// gives null, because the default tuple has a null Varsayilan.
    /// </summary>
    public string? Ayar(string anahtar)
        => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar)
           ?? Sema.Ayarlar.FirstOrDefault(a => a.Ad == anahtar).Varsayilan;

    public void AyarYaz(string anahtar, string? deger)
    {
        // Empty text deletes the row, so Ayar falls back to the schema default again.
        if (string.IsNullOrEmpty(deger)) Db.Sorgu("DELETE FROM `ayar` WHERE `anahtar` = ?", anahtar);
        else Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);
    }

    public void Bildir(string tur, string mesaj) => Bildirim?.Invoke(tur, mesaj);

    /// <summary>Test iddiası.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new DogrulamaHatasi(mesaj);
    }

    public VarlikTanim Varlik(string ad) => Sema.Tablo(ad);

    private Kayit SanalDoldur(string varlik, Kayit k)
    {
        // Computed values are written into the row itself, each one seeing the values set before
        // it.
        foreach (var (alan, f) in Davranis.Al(Davranis.Sanallar, varlik)) k[alan] = f(k, this);
        return k;
    }

    public Kayit? Bul(string varlik, long id)
    {
        // The table name comes from the schema, so an unknown entity throws Hata before any SQL
        // runs.
        var k = Db.Satir($"SELECT * FROM `{Sema.Tablo(varlik).Ad}` WHERE `id` = ?", id);
        return k is null ? null : SanalDoldur(varlik, k);
    }

    /// <summary>Koşul SQL'i: anahtarda işleç ("alan >="), null IS [NOT] NULL, dizi [NOT] IN.</summary>
    internal static string KosulSql(Kosul kosul, List<object?> p)
    {
        // For example, {"tarih >=": a, "durum": [x, y], "silindi": null} gives "`tarih` >= ? AND
        // `durum` IN (?, ?) AND `silindi` IS NULL" and appends a, x and y to p in that order. p
        // must therefore be the same list the caller passes with the finished SQL.
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in kosul)
        {
            // Only the first space separates the field from the operator; a key with no operator
            // means equality.
            var ks = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string alan = $"`{ks[0]}`", op = ks.Length > 1 ? ks[1].Trim() : "=";
            // Operators are limited to these six; anything else throws Hata.
            if (op is not ("=" or "!=" or ">=" or "<=" or ">" or "<")) throw new Hata("Geçersiz koşul: " + anahtar);
            if (deger is null) parcalar.Add(alan + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
            else if (deger is System.Collections.IEnumerable e and not string)
            {
                var ogeler = e.Cast<object?>().ToList();
                p.AddRange(ogeler);
                // An empty list matches nothing with IN ("0") and everything with NOT IN ("1").
                parcalar.Add(ogeler.Count == 0 ? (op == "!=" ? "1" : "0")
                    : $"{alan} {(op == "!=" ? "NOT IN" : "IN")} ({string.Join(", ", ogeler.Select(_ => "?"))})");
            }
            else { p.Add(deger); parcalar.Add($"{alan} {op} ?"); }
        }
        // No conditions gives "1", so "WHERE 1" is still valid SQL.
        return parcalar.Count == 0 ? "1" : string.Join(" AND ", parcalar);
    }

    public List<Kayit> Listele(string varlik, Kosul kosul, string siralama, int limit = 0)
    {
        var p = new List<object?>();
        var sql = $"SELECT * FROM `{Sema.Tablo(varlik).Ad}` WHERE " + KosulSql(kosul, p);
        // The entity's registered list condition is ANDed on, and its parameters follow in the
        // same list.
        if (Davranis.ListeKosullari.TryGetValue(varlik, out var ek) && ek(this) is { } k2) sql += " AND " + KosulSql(k2, p);
        // The sort text is appended as given; a blank one adds no ORDER BY.
        if (!string.IsNullOrWhiteSpace(siralama)) sql += " ORDER BY " + siralama;
        // A limit of 0 or less means no limit.
        if (limit > 0) sql += " LIMIT " + limit;
        return Db.Satirlar(sql, p).Select(k => SanalDoldur(varlik, k)).ToList();
    }

    public List<Kayit> Kalemler(string varlik, long id)
    {
        var t = Sema.Tablo(varlik);
        if (t.KalemTablo is null) return new();
        // Lines are ordered by sira when the child table has that field, with id breaking ties.
        // Rows from Kalemler get no computed fields.
        var sira = Sema.Tablo(t.KalemTablo).AlanVar("sira") ? "`sira`, `id`" : "`id`";
        return Db.Satirlar($"SELECT * FROM `{t.KalemTablo}` WHERE `{t.KalemAnahtar}` = ? ORDER BY {sira}", id);
    }

    /// <summary>Ekler ya da kısmen günceller; kancalar birleşik kaydı görür. kalemler null ise alt satırlara dokunulmaz.</summary>
    public long Kaydet(string varlik, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        // Every step below runs inside one Db.Islem call, and a Hata thrown by any step, hooks
        // included, leaves the method through it.
        secenek ??= new KaydetSecenek();
        var t = Sema.Tablo(varlik);
        long sonuc = 0;
        Db.Islem(() =>
        {
            // An update needs the stored row; a missing id throws Hata.
            var eski = id is null ? null : Db.Satir($"SELECT * FROM `{t.Ad}` WHERE `id` = ?", id) ?? throw new Hata($"{t.Tekil} kaydı bulunamadı.");
            // The stored row is the base, so fields absent from kayit keep their values: an update
            // is partial.
            var k = eski?.Kopya() ?? new Kayit();
            // Schema defaults apply to new records only, before input is merged, so input
            // overrides them.
            if (eski is null)
                foreach (var a in t.Alanlar.Where(a => a.Varsayilan is not null)) k[a.Ad] = a.Varsayilan;
            // An id in the input is ignored; the id argument alone decides insert versus update.
            foreach (var a in kayit.Alanlar.Where(a => a != "id")) k[a] = kayit[a];
            if (id is not null) k["id"] = id;
            // Child lines are copied, so hooks and id assignment work on the copies rather than
            // the caller's Kayit objects.
            var kl = kalemler?.Select(x => x.Kopya()).ToList();
            // Before-hooks run ahead of the checks, so they can fill required fields or throw Hata
            // to stop the save.
            foreach (var once in Davranis.Al(Davranis.Onceler, varlik)) k = once(k, eski, this, kl);
            if (secenek.Denetim)
            {
                // Rights are checked only when a user is signed in; with no user, any write passes
                // this check.
                if (Kimlik.Kullanici is not null && !Kimlik.Izin(varlik, "yaz")) throw new Hata($"{t.Baslik} için yazma yetkiniz yok.");
                // The first required field that is empty or whitespace-only throws.
                foreach (var a in t.Alanlar.Where(a => a.Zorunlu && Cevir.Metin(k[a.Ad]).Trim().Length == 0))
                    throw new Hata($"\"{a.Etiket}\" alanı zorunludur.");
            }
            // New records only: an empty numbered field gets its prefix plus the next sequence
            // value padded to five digits. For example, prefix "F" with a sequence of 41 gives
            // "F00042".
            if (eski is null)
                foreach (var a in t.Alanlar.Where(a => a.Numara is not null && Cevir.Bos(k[a.Ad])))
                    k[a.Ad] = a.Numara + (Db.DegerTam("SELECT `seq` FROM sqlite_sequence WHERE `name` = ?", t.Ad) + 1).ToString("D5");
            // sonuc is assigned before Guncelle is called, so it holds the id on both paths.
            if (id is long varolan) Db.Guncelle(t.Ad, k, sonuc = varolan);
            else sonuc = Db.Ekle(t.Ad, k);
            // After-hooks see the final id.
            k["id"] = sonuc;
            if (kl is not null && t.KalemTablo is not null)
            {
                var ct = Sema.Tablo(t.KalemTablo);
                // Existing lines of this parent, used to tell updates from inserts and to find
                // lines that were removed.
                var mevcut = Db.KolonTam($"SELECT `id` FROM `{ct.Ad}` WHERE `{t.KalemAnahtar}` = ?", sonuc).ToHashSet();
                var kalan = new HashSet<long>();
                foreach (var s in kl)
                {
                    s[t.KalemAnahtar!] = sonuc;
                    // A line whose id already belongs to this parent is updated. Any other line,
                    // including one with id 0, is inserted and receives its new id.
                    if (mevcut.Contains(s.Id)) Db.Guncelle(ct.Ad, s, s.Id);
                    else s["id"] = Db.Ekle(ct.Ad, s);
                    kalan.Add(s.Id);
                }
                // Lines of this parent missing from kalemler are deleted, so an empty list removes
                // them all while null leaves them untouched.
                foreach (var sil in mevcut.Where(x => !kalan.Contains(x))) Db.Sorgu($"DELETE FROM `{ct.Ad}` WHERE `id` = ?", sil);
            }
            // After-hooks get the merged record, the old row or null, and the saved lines with
            // their ids.
            foreach (var sonra in Davranis.Al(Davranis.Sonralar, varlik)) sonra(k, eski, this, kl);
            // Logging is skipped only with Sessiz. The display name is read after the write, so it
            // reflects the new values.
            if (!secenek.Sessiz) KayitEkle(eski is null ? "ekle" : "guncelle", varlik, sonuc, GorunumAdi(varlik, sonuc));
        });
        return sonuc;
    }

    public void Sil(string varlik, long id)
    {
        var t = Sema.Tablo(varlik);
        Db.Islem(() =>
        {
            // Loaded with computed fields so the delete hooks can use them.
            var k = Bul(varlik, id) ?? throw new Hata($"{t.Tekil} kaydı bulunamadı.");
            // The display name is taken before the row disappears, since GorunumAdi reads it from
            // the table.
            var ad = GorunumAdi(varlik, id);
            // Before-hooks can throw Hata to refuse the delete.
            foreach (var f in Davranis.Al(Davranis.SilOnceler, varlik)) f(k, this);
            // Child lines are deleted first, then the row itself.
            if (t.KalemTablo is not null) Db.Sorgu($"DELETE FROM `{t.KalemTablo}` WHERE `{t.KalemAnahtar}` = ?", id);
            Db.Sorgu($"DELETE FROM `{t.Ad}` WHERE `id` = ?", id);
            foreach (var f in Davranis.Al(Davranis.SilSonralar, varlik)) f(k, this);
            // Deletes are logged regardless of any option.
            KayitEkle("sil", varlik, id, ad);
        });
    }

    /// <summary>Kaydın görünen adı: şemadaki "{alan} {alan}" kalıbı.</summary>
    public string GorunumAdi(string varlik, long id)
    {
        var t = Sema.Tablo(varlik);
        // An id of 0 or less, or a missing row, gives empty text.
        var k = id > 0 ? Db.Satir($"SELECT * FROM `{t.Ad}` WHERE `id` = ?", id) : null;
        if (k is null) return "";
        if (t.Gorunum is null) return t.Tekil + " #" + id;
        // Each {field} is replaced by that field's text. Whitespace is then collapsed and spaces,
        // '·' and '-' are trimmed from both ends, so "{kod} - {ad}" with an empty ad gives just
        // the kod.
        var ad = System.Text.RegularExpressions.Regex.Replace(t.Gorunum, @"\{(\w+)\}", m => k.Metin(m.Groups[1].Value)).Trim();
        return System.Text.RegularExpressions.Regex.Replace(ad, @"\s+", " ").Trim(' ', '·', '-');
    }

    /// <summary>Bir alan değerinin görünen metni (seçenek etiketi, FK adı, tarih, para…).</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        var t = Sema.Tablo(varlik);
        // Unknown fields and null values fall back to plain text.
        if (!t.AlanVar(alan) || deger is null) return Cevir.Metin(deger);
        var a = t.Alan(alan);
        var m = Cevir.Metin(deger);
        // secim and coklu show option labels and keep unknown values as they are. fk shows the
        // target record's display name, and sayi keeps up to four decimals.
        return a.Tur switch
        {
            "secim" => m.Length == 0 ? "" : a.Secenekler!.TryGetValue(m, out var e) ? e : m,
            "coklu" => string.Join(", ", m.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => a.Secenekler!.TryGetValue(x, out var e2) ? e2 : x)),
            "fk" => Cevir.Bos(deger) ? "" : GorunumAdi(a.Hedef!, Cevir.Tam(deger)),
            "bayrak" => Cevir.Bool(deger) ? "Evet" : "Hayır",
            "tarih" => Tr.TarihBicim(deger),
            "zaman" => Tr.TarihSaatBicim(deger),
            "para" => m.Length == 0 ? "" : Tr.ParaBicim(deger),
            "sayi" => m.Length == 0 ? "" : Tr.SayiKisa(deger, 4),
            _ => m,
        };
    }

    /// <summary>İşlem kaydına (denetim izi) bir satır.</summary>
    public void KayitEkle(string islem, string varlik, long id, string aciklama)
        => Db.Sorgu("INSERT INTO `islem_kaydi` (`zaman`, `kullanici_id`, `islem`, `varlik`, `kayit_id`, `aciklama`) VALUES (?, ?, ?, ?, ?, ?)",
            Tr.Simdi(), Kimlik.Id == 0 ? null : Kimlik.Id, islem, varlik, id, aciklama);
}
