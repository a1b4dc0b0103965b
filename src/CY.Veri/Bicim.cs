/*
 * Converts loose values (database cells, typed text or code values) into text, integers, decimals
 * and flags, and formats dates, money, numbers, phone numbers and amounts in words for Turkish
 * display. Cevir does the conversions, Tr does the formatting, and Saat is the one clock the date
 * helpers read. Dates travel as invariant "yyyy-MM-dd" or "yyyy-MM-dd HH:mm:ss" text. Tr.Coz is
 * the single parser behind every date helper and Alan.TarihCoz. Text that cannot be parsed falls
 * back to 0, empty text or null rather than throwing.
 */
using System.Collections;
using System.Globalization;

namespace CY.Veri;

/// <summary>Gevşek değer dönüşümü: veritabanı hücresi, metin kutusu ya da kod değeri.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Boş: null, boş metin, 0 ve false (0/1 bayraklar bununla sınanır).</summary>
    public static bool Bos(object? deger) => deger switch
    {
        null or DBNull => true,
        string s => string.IsNullOrWhiteSpace(s) || s.Trim() == "0",
        bool b => !b,
        long or int or short or byte or decimal or double or float => Convert.ToDecimal(deger, Inv) == 0,
        _ => false,
    };

    /// <summary>
    /// Booleans become "1"/"0" and doubles are printed through decimal. A DateTime at midnight
    /// prints as a date alone, and any other sequence is joined with commas. The string case must
    /// stay above IEnumerable because a string is itself enumerable.
    /// </summary>
    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        decimal m => m.ToString(Inv),
        double d => ((decimal)d).ToString(Inv),
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IEnumerable e => string.Join(",", e.Cast<object?>().Select(Metin)),
        IFormattable f => f.ToString(null, Inv),
        _ => deger.ToString() ?? "",
    };

    /// <summary>
    /// Integers pass straight through, and fractional values are truncated toward zero: 12.7 and
    /// "12,7" both give 12, and -3.9 gives -3. Text that is not a plain integer falls back to the
    /// lenient Ondalik parse, and unreadable text gives 0.
    /// </summary>
    public static long Tam(object? deger) => deger switch
    {
        null or DBNull => 0,
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        decimal or double or float => (long)Math.Truncate(Ondalik(deger)),
        _ => long.TryParse(Metin(deger).Trim(), NumberStyles.Integer, Inv, out var l) ? l : (long)Math.Truncate(Ondalik(deger)),
    };

    public static decimal Ondalik(object? deger)
    {
        switch (deger)
        {
            case null or DBNull: return 0;
            case decimal m: return m;
            case double d: return (decimal)d;
            case long or int or float or short: return Convert.ToDecimal(deger, Inv);
            case bool b: return b ? 1 : 0;
        }
        var s = Metin(deger).Trim().Replace(" ", "");
        // When both ',' and '.' appear, the dots are taken as thousands separators and dropped:
        // "1.234,56" becomes "1234,56", and the next step reads it as 1234.56. A lone dot, as in
        // "1.5", stays a decimal point.
        if (s.Contains(',') && s.Contains('.')) s = s.Replace(".", "");
        s = s.Replace(',', '.');
        // Exponents are accepted, and text that does not parse yields 0, the same as null.
        return decimal.TryParse(s, NumberStyles.Number | NumberStyles.AllowExponent, Inv, out var r) ? r : 0;
    }

    /// <summary>
    /// Only the trimmed texts "1", "true", "True" and "evet" count as true, so any other string is
    /// false. Non-string values such as numbers are true when nonzero.
    /// </summary>
    public static bool Bool(object? deger) => deger switch
    {
        bool b => b,
        string s => s.Trim() is "1" or "true" or "True" or "evet",
        null or DBNull => false,
        _ => !Bos(deger),
    };

    /// <summary>
    /// Only whole-number text counts, so "12.5" and "" are not numeric.
    /// </summary>
    public static bool SayisalMi(object? deger) => long.TryParse(Metin(deger).Trim(), NumberStyles.Integer, Inv, out _);
}

/// <summary>Saat: tek yerden; testler ve ekranlar bunu okur.</summary>
public static class Saat
{
    /// <summary>
    /// Local time; every date helper in Tr reads the clock through here.
    /// </summary>
    public static DateTime Simdi => DateTime.Now;
    public static DateTime Bugun => DateTime.Today;
}

/// <summary>Türkçe biçimler ve "yyyy-MM-dd" tarih metinleri.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Turkish culture for month names, digit grouping and upper-casing.
    /// </summary>
    public static CultureInfo Kultur { get; } = CultureInfo.GetCultureInfo("tr-TR");

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    /// <summary>
    /// First day of the current month, made by fixing the day part of the format to 01.
    /// </summary>
    public static string AyBasi() => Saat.Bugun.ToString("yyyy-MM-01", Inv);

    /// <summary>
    /// A DateTime is returned as is. Anything else is turned to text and must match one of the
    /// fixed formats exactly, otherwise the result is null.
    /// </summary>
    internal static DateTime? Coz(object? deger)
    {
        if (deger is DateTime t) return t;
        var s = Cevir.Metin(deger).Trim();
        string[] bicimler = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yyyy HH:mm" };
        return DateTime.TryParseExact(s, bicimler, Inv, DateTimeStyles.None, out var d) ? d : null;
    }

    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        // Input that cannot be parsed starts from today instead, and the time part is dropped.
        var d = Coz(tarih)?.Date ?? Saat.Bugun;
        // Unknown units count as days. AddMonths clamps to the month's end, so the 31st plus one
        // month lands on the last day of a shorter month.
        d = birim switch { "month" or "ay" => d.AddMonths(miktar), "year" or "yil" => d.AddYears(miktar), _ => d.AddDays(miktar) };
        return d.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>
    /// Days from the first date to the second, negative when the second is earlier. The result is
    /// also 0 when either side cannot be parsed.
    /// </summary>
    public static int GunFarki(object? tarih1, object? tarih2)
        => Coz(tarih1) is DateTime a && Coz(tarih2) is DateTime b ? (b.Date - a.Date).Days : 0;

    public static string TarihBicim(object? tarih) => Coz(tarih)?.ToString("dd.MM.yyyy", Inv) ?? "";

    public static string TarihSaatBicim(object? zaman)
    {
        if (Coz(zaman) is not DateTime d) return "";
        // Time is shown only for a DateTime value or for text longer than the 10 characters of
        // "yyyy-MM-dd", so date-only text keeps the short form.
        return Cevir.Metin(zaman).Length > 10 || zaman is DateTime ? d.ToString("dd.MM.yyyy HH:mm", Inv) : d.ToString("dd.MM.yyyy", Inv);
    }

    public static string TarihUzun(string tarih, bool gunAdiyla)
    {
        if (Coz(tarih) is not DateTime d) return "";
        return d.ToString("d MMMM yyyy", Kultur) + (gunAdiyla ? " " + GunAdi(IsoGun(d)) : "");
    }

    private static readonly string[] Gunler = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };
    public static string GunAdi(int isoGun) => isoGun is >= 1 and <= 7 ? Gunler[isoGun - 1] : "";
    /// <summary>
    /// DayOfWeek counts Sunday as 0, so remapping it to 7 gives Monday 1 through Sunday 7, the base
    /// that GunAdi indexes with.
    /// </summary>
    public static int IsoGun(DateTime tarih) => tarih.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)tarih.DayOfWeek;

    public static string ParaBicim(object? tutar, string? simge = null)
        => Cevir.Ondalik(tutar).ToString("#,0.00", Kultur) + " " + (simge ?? "₺");

    /// <summary>
    /// Rounds half away from zero to basamak places (2 by default) and prints up to that many
    /// optional decimals with Turkish separators, so 1234.5 becomes "1.234,5". TrimEnd drops any
    /// trailing decimal comma.
    /// </summary>
    public static string SayiKisa(object? sayi, int? basamak = null)
        => Math.Round(Cevir.Ondalik(sayi), basamak ?? 2, MidpointRounding.AwayFromZero).ToString("#,0." + new string('#', Math.Max(basamak ?? 2, 0)), Kultur).TrimEnd(',');

    /// <summary>
    /// Keeps uzunluk - 1 characters plus an ellipsis so the result stays within uzunluk: "merhaba"
    /// with 5 gives "merh…".
    /// </summary>
    public static string Kisalt(string? metin, int uzunluk)
        => metin is null ? "" : metin.Length <= uzunluk ? metin : metin[..Math.Max(uzunluk - 1, 0)].TrimEnd() + "…";

    public static string TrBuyuk(string metin) => metin.ToUpper(Kultur);

    public static string TelefonBicim(string? telefon)
    {
        var r = new string((telefon ?? "").Where(char.IsDigit).ToArray());
        // Eleven digits starting with 0 are grouped 4-3-2-2, and twelve digits starting with 90
        // get a +90 prefix and 3-3-2-2 groups. Anything else is returned trimmed but otherwise as
        // typed.
        if (r.Length == 11 && r[0] == '0') return $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}";
        if (r.Length == 12 && r.StartsWith("90")) return $"+90 {r[2..5]} {r[5..8]} {r[8..10]} {r[10..]}";
        return (telefon ?? "").Trim();
    }

    private static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    private static readonly string[] Binler = { "", "bin", "milyon", "milyar", "trilyon" };

    /// <summary>
    /// Spells a non-negative number in Turkish three digits at a time, starting from the lowest
    /// group. Each finished group is inserted at the front so the result reads from the highest.
    /// </summary>
    private static string Kelime(long sayi)
    {
        if (sayi == 0) return "sıfır";
        var parcalar = new List<string>();
        for (int i = 0; sayi > 0; i++, sayi /= 1000)
        {
            int u = (int)(sayi % 1000);
            if (u == 0) continue;
            // Hundreds omit "bir", so 100 reads "yüz" while 600 reads "altı yüz". Empty tens or
            // units leave stray spaces that Trim and the final Replace remove.
            string s = (u / 100 > 1 ? Birler[u / 100] + " " : "") + (u / 100 > 0 ? "yüz " : "") + Onlar[u / 10 % 10] + " " + Birler[u % 10];
            // A lone 1 in the thousands group reads "bin", not "bir bin".
            if (i == 1 && u == 1) s = "";
            parcalar.Insert(0, (s.Trim() + " " + Binler[i]).Trim());
        }
        return string.Join(" ", parcalar.Where(p => p.Length > 0)).Replace("  ", " ");
    }

    /// <summary>Tutar yazıyla: "dört bin altı yüz Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        // The sign is dropped and kuruş is rounded half away from zero. For example, 4600.50
        // splits into lira 4600 and kuruş 50, spelled "dört bin altı yüz" and "elli".
        tutar = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        long lira = (long)Math.Truncate(tutar), kurus = (long)((tutar - lira) * 100);
        // A zero kuruş part is left out entirely.
        return Kelime(lira) + " Türk lirası" + (kurus > 0 ? " " + Kelime(kurus) + " kuruş" : "");
    }
}

public static class Alan
{
    /// <summary>Kullanıcı ya da parametre tarihini "yyyy-MM-dd" yapar; geçersizse null.</summary>
    public static string? TarihCoz(string? metin) => Tr.Coz(metin)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
