/*
 * Builds a printable document as a single HTML page. A BelgeYazici and every BelgeIcerigi it
 * passes to nested sections append to one shared StringBuilder, so content appears in call order.
 * Text goes through BelgeBicim.Html, which encodes HTML characters and supports **bold**,
 * backslash escapes and line breaks. BelgeServisi.Html finds the document's title and table in the
 * schema and its writer in BelgeKayitlari. It then loads the record, checks any condition, runs
 * the writer and wraps the output with Sayfa.
 */
using System.Text;
using CY.Veri;

namespace CY.Belge;

public enum Hiza { Sol, Orta, Sag }

/// <summary>İmza bloğu: rol etiketi ve ad.</summary>
public sealed record Imza(string Etiket, string? Ad = null);

public static class BelgeBicim
{
    /// <summary>Kullanıcı metnindeki biçim karakterlerini (\ ve *) kaçırır.</summary>
    public static string Kacis(string? metin) => (metin ?? "").Replace("\\", "\\\\").Replace("*", "\\*");

    /// <summary>HTML'de anlamı olan karakterler; Türkçe harfler olduğu gibi kalır.</summary>
    internal static string Kodla(string? metin) => (metin ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>**kalın**, \ kaçışları ve satır sonlarıyla metni HTML'e çevirir.</summary>
    internal static string Html(string? metin)
    {
        var sb = new StringBuilder();
        bool kalin = false;
        var m = metin ?? "";
        for (int i = 0; i < m.Length; i++)
        {
            char c = m[i];
            // A backslash prints the next character literally, e.g. \*\* prints ** instead of
            // toggling bold; a trailing lone backslash falls through and is printed. A single * is
            // printed as is, and \r is dropped, so CRLF gives one <br>.
            if (c == '\\' && i + 1 < m.Length) sb.Append(Kodla(m[++i].ToString()));
            else if (c == '*' && i + 1 < m.Length && m[i + 1] == '*') { sb.Append(kalin ? "</b>" : "<b>"); kalin = !kalin; i++; }
            else if (c == '\n') sb.Append("<br>");
            else if (c != '\r') sb.Append(Kodla(c.ToString()));
        }
        // An unclosed ** is closed at the end so the bold tag stays balanced.
        if (kalin) sb.Append("</b>");
        return sb.ToString();
    }
}

/// <summary>Bir içerik alanı (sayfa gövdesi, sütun, kutu); HTML'i ortak tampona yazar.</summary>
public class BelgeIcerigi
{
    /// <summary>
    /// Shared by every nested BelgeIcerigi created from this one, so nested sections write in
    /// place.
    /// </summary>
    protected readonly StringBuilder Html;

    internal BelgeIcerigi(StringBuilder html) => Html = html;

    protected static string H(string? metin) => BelgeBicim.Html(metin);

    /// <summary>
    /// Any value other than Sag or Orta falls back to left.
    /// </summary>
    public void Paragraf(string metin, Hiza hiza = Hiza.Sol)
        => Html.Append($"<p style=\"text-align:{hiza switch { Hiza.Sag => "right", Hiza.Orta => "center", _ => "left" }}\">{H(metin)}</p>\n");

    public void Kutu(string baslik, Action<BelgeIcerigi> icerik)
    {
        Html.Append($"<div class=\"kutu\"><div class=\"kb\">{H(baslik)}</div>\n");
        // The box body writes into the same buffer, between the opening and closing div.
        icerik(new BelgeIcerigi(Html));
        Html.Append("</div>\n");
    }

    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> ciftler)
    {
        Html.Append("<table class=\"tanim\">");
        foreach (var (e, d) in ciftler) Html.Append($"<tr><th>{H(e)}</th><td>{H(d)}</td></tr>");
        Html.Append("</table>\n");
    }

    /// <summary>
    /// The image is embedded as a base64 data URI, so the page needs no separate file; invariant
    /// culture keeps the CSS number as 12.5, not 12,5.
    /// </summary>
    public void Gorsel(byte[] png, float yukseklik)
        => Html.Append($"<img src=\"data:image/png;base64,{Convert.ToBase64String(png)}\" style=\"height:{yukseklik.ToString(System.Globalization.CultureInfo.InvariantCulture)}px\">\n");

    public void Bosluk(float yukseklik) => Html.Append($"<div style=\"height:{yukseklik.ToString(System.Globalization.CultureInfo.InvariantCulture)}px\"></div>\n");

    public void Cizgi() => Html.Append("<hr>\n");
}

/// <summary>Belge yazıcısı: tek HTML sayfası üretir; kabuk tarayıcıda açıp yazdırır.</summary>
public class BelgeYazici : BelgeIcerigi
{
    public BelgeYazici() : base(new StringBuilder()) { }

    /// <summary>
    /// Two flex columns; the left writer runs completely before the right one, both into the shared
    /// buffer.
    /// </summary>
    public void IkiSutun(Action<BelgeIcerigi> sol, Action<BelgeIcerigi> sag)
    {
        Html.Append("<div class=\"iki\"><div>\n");
        sol(new BelgeIcerigi(Html));
        Html.Append("</div><div>\n");
        sag(new BelgeIcerigi(Html));
        Html.Append("</div></div>\n");
    }

    /// <summary>
    /// Null lines are skipped, and each remaining line becomes a left-aligned paragraph.
    /// </summary>
    public void Kutu(string baslik, IEnumerable<string?> satirlar)
        => Kutu(baslik, k => { foreach (var s in satirlar.Where(s => s is not null)) k.Paragraf(s!); });

    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int>? sag = null)
    {
        // sag lists the column indexes to right-align, e.g. [2] puts class sag on column 2 in the
        // header and in every row.
        var sagda = (sag ?? []).ToHashSet();
        string S(int i) => sagda.Contains(i) ? " class=\"sag\"" : "";
        Html.Append("<table class=\"tablo\"><thead><tr>");
        for (int i = 0; i < basliklar.Count; i++) Html.Append($"<th{S(i)}>{H(basliklar[i])}</th>");
        Html.Append("</tr></thead><tbody>");
        foreach (var satir in satirlar)
        {
            Html.Append("<tr>");
            // Each row is written to its own length; rows shorter or longer than the header are
            // not padded or trimmed.
            for (int i = 0; i < satir.Count; i++) Html.Append($"<td{S(i)}>{H(satir[i])}</td>");
            Html.Append("</tr>");
        }
        Html.Append("</tbody></table>\n");
    }

    public void Toplamlar(IEnumerable<(string Etiket, string Deger)> satirlar)
    {
        Html.Append("<table class=\"toplam\">");
        foreach (var (e, d) in satirlar) Html.Append($"<tr><th>{H(e)}</th><td>{H(d)}</td></tr>");
        Html.Append("</table>\n");
    }

    public void Not(string metin) => Html.Append($"<p class=\"not\">{H(metin)}</p>\n");

    public void UzunMetin(string baslik, string metin)
    {
        // An empty heading is left out.
        if (baslik.Length > 0) Html.Append($"<h3>{H(baslik)}</h3>");
        Html.Append($"<div class=\"uzun\">{H(metin)}</div>\n");
    }

    public void Imzalar(params Imza[] imzalar)
    {
        Html.Append("<div class=\"imzalar\">");
        // Each block has an empty line area above the label and the bold name; a null name prints
        // as empty.
        foreach (var i in imzalar) Html.Append($"<div class=\"imza\"><div class=\"ic\"></div>{H(i.Etiket)}<br><b>{H(i.Ad)}</b></div>");
        Html.Append("</div>\n");
    }

    public void Imzalar(params string[] etiketler) => Imzalar(etiketler.Select(e => new Imza(e)).ToArray());

    /// <summary>Tam HTML sayfası.</summary>
    public string Sayfa(string baslik, string? firma)
        => "<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>" + BelgeBicim.Kodla(baslik) + "</title><style>" +
           "body{font-family:Segoe UI,Arial,sans-serif;font-size:13px;color:#1f2937;max-width:820px;margin:24px auto}" +
           "h1{font-size:20px;margin:0 0 4px}.firma{color:#6b7280;margin-bottom:16px}.kutu{border:1px solid #d1d5db;border-radius:6px;padding:8px 12px;margin:8px 0}" +
           ".kb{font-weight:600;margin-bottom:4px}.iki{display:flex;gap:12px}.iki>div{flex:1}table{border-collapse:collapse;width:100%;margin:8px 0}" +
           ".tablo th,.tablo td{border-bottom:1px solid #e5e7eb;padding:4px 6px;text-align:left}.sag,.tablo .sag{text-align:right}" +
           ".tanim th{text-align:left;color:#6b7280;font-weight:400;width:40%;padding:2px 6px}.toplam{width:50%;margin-left:auto}" +
           ".toplam th{text-align:left;font-weight:400}.toplam td{text-align:right}.not{color:#4b5563;font-size:12px}.uzun{white-space:normal;line-height:1.5}" +
           ".imzalar{display:flex;gap:24px;margin-top:32px}.imza{flex:1;text-align:center}.imza .ic{border-bottom:1px solid #111;height:48px;margin-bottom:4px}" +
           "@media print{body{margin:0}}</style></head><body><h1>" + BelgeBicim.Kodla(baslik) + "</h1><div class=\"firma\">" +
           BelgeBicim.Kodla(firma ?? "") + "</div>\n" + Html + "</body></html>";
}

/// <summary>Sektörün kaydettiği belgeler (ArayuzUzantilari.BelgeYaz).</summary>
public sealed class BelgeKayitlari : Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> { }

public static class BelgeServisi
{
    public static void TabloYaz(BelgeYazici b, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int> sag)
        => b.Tablo(basliklar, satirlar, sag);

    /// <summary>Kayıtlı bir belgenin bir kayıt için HTML'i; BelgeKosulu izin vermezse Hata.</summary>
    public static string Html(Uygulama app, string belge, long id)
    {
        // Checks run in order: the document is defined in the schema, a writer is registered, the
        // record exists, then the optional condition; each failure throws a Hata with its own
        // message.
        var (baslik, tablo) = app.Sema.Belgeler.TryGetValue(belge, out var b) ? b : throw new Hata($"\"{belge}\" belgesi tanımlı değil.");
        if (!app.Davranis.Ek<BelgeKayitlari>().TryGetValue(belge, out var yaz)) throw new Hata($"\"{belge}\" belgesi kayıtlı değil.");
        var k = app.Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı.");
        // Without a registered condition, the document can be produced for any record.
        if (app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(k, app)) throw new Hata($"{baslik} bu kayıt için düzenlenemez.");
        var yazici = new BelgeYazici();
        yaz(yazici, k, app);
        // The page header shows the firma_adi setting under the title.
        return yazici.Sayfa(baslik, app.Ayar("firma_adi"));
    }
}
