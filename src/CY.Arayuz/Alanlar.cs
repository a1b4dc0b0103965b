/*
 * Builds the editor for one schema field. AlanGirdisi.Olustur switches on the field's Tur and
 * builds a WPF control, either one of the StackPanel wrappers below or plain check boxes. It seeds
 * that control from the stored value and wraps it in an AlanKontrolu. That object's Deger closure
 * reads the control back into the stored form: text, decimal, date string, id, comma list or 0/1.
 * The wrappers share one rule: an empty box reads as null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

public class MetinAlani : StackPanel
{
    public TextBox Kutu { get; } = new() { Padding = new Thickness(6, 4, 6, 4) };
    /// <summary>
    /// Empty text reads as null and null writes as empty, so a cleared box and a missing value
    /// round-trip alike; whitespace-only text is returned unchanged.
    /// </summary>
    public string? Deger { get => Kutu.Text.Length == 0 ? null : Kutu.Text; set => Kutu.Text = value ?? ""; }
}

public class SecimAlani : StackPanel
{
    public ComboBox Kutu { get; } = new() { Padding = new Thickness(6, 4, 6, 4) };
    public event EventHandler? Degisti;
    /// <summary>
    /// Raises Degisti; it is internal, so only code in this assembly decides when a change is
    /// announced.
    /// </summary>
    internal void Bildir() => Degisti?.Invoke(this, EventArgs.Empty);

    public string? SeciliDeger
    {
        // An item whose Deger is empty reads as null, the same as no selection.
        get => (Kutu.SelectedItem as SecimOgesi)?.Deger is { Length: > 0 } d ? d : null;
        // Null is matched as the empty string, so setting null selects an item with empty Deger if
        // there is one; with no match the selection is cleared.
        set => Kutu.SelectedItem = Kutu.Items.OfType<SecimOgesi>().FirstOrDefault(o => o.Deger == (value ?? ""));
    }
}

public class TarihAlani : StackPanel
{
    public DatePicker Secici { get; } = new();
    public DateTime? Deger { get => Secici.SelectedDate; set => Secici.SelectedDate = value; }
}

public class SayiAlani : StackPanel
{
    public TextBox Kutu { get; } = new() { Padding = new Thickness(6, 4, 6, 4), TextAlignment = TextAlignment.Right };
    public int Basamak { get; set; } = 2;
    /// <summary>
    /// When true, the value is written with a fixed decimal count and dot-grouped input is
    /// un-grouped on read; when false, the text comes from Tr.SayiKisa.
    /// </summary>
    public bool SabitBasamak { get; set; } = true;

    public decimal? Deger
    {
        // In fixed mode, text such as "1.234.567" or "-12.500" has its dots removed before
        // Cevir.Ondalik; "1.5" does not match because a group needs three digits, so it is passed
        // on unchanged. Blank text reads as null.
        get => Kutu.Text.Trim().Length == 0 ? null : Cevir.Ondalik(SabitBasamak && System.Text.RegularExpressions.Regex.IsMatch(Kutu.Text, @"^\s*-?\d{1,3}(\.\d{3})+\s*$") ? Kutu.Text.Replace(".", "") : Kutu.Text);
        // Fixed mode uses the N format with Basamak digits, e.g. Basamak 2 gives "N2".
        set => Kutu.Text = value is null ? "" : SabitBasamak ? value.Value.ToString("N" + Basamak, Tr.Kultur) : Tr.SayiKisa(value, Basamak);
    }
}

/// <summary>Şemadan üretilen tek alan düzenleyicisi.</summary>
public sealed class AlanKontrolu(UIElement girdi, AlanTanim alan, Func<object?> deger)
{
    public UIElement Girdi { get; } = girdi;
    public AlanTanim Alan { get; } = alan;
    /// <summary>
    /// Evaluated on every access, so it returns the control's current state, not the state at
    /// construction.
    /// </summary>
    public object? Deger => deger();
}

public static class AlanGirdisi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// A Genislik string that parses as an AlanGenisligi wins; otherwise uzun and coklu take Tam,
    /// bayrak, tarih, sayi and para take Kesir, and any other type takes Yarim.
    /// </summary>
    public static AlanGenisligi Genislik(AlanTanim alan)
        => Enum.TryParse<AlanGenisligi>(alan.Genislik, out var g) ? g
            : alan.Tur switch { "uzun" or "coklu" => AlanGenisligi.Tam, "bayrak" or "tarih" or "sayi" or "para" => AlanGenisligi.Kesir, _ => AlanGenisligi.Yarim };

    /// <summary>Alanın türüne göre düzenleyici: metin, uzun metin, sayı, para, tarih, tarih-saat, seçim, çoklu seçim, kayıt seçimi, bayrak.</summary>
    public static AlanKontrolu Olustur(Uygulama app, AlanTanim alan, object? deger)
    {
        // Text form of the incoming value; below, its emptiness decides whether numeric fields
        // start blank.
        string m = Cevir.Metin(deger);
        switch (alan.Tur)
        {
            case "uzun":
            {
                var t = Ui.Metin(alan.Etiket, m, null, alan.Zorunlu);
                // Enter inserts a newline, long lines wrap, and the box is at least 64 units tall.
                t.Kutu.AcceptsReturn = true;
                t.Kutu.TextWrapping = TextWrapping.Wrap;
                t.Kutu.MinHeight = 64;
                return new(t, alan, () => t.Deger);
            }
            case "sayi" or "para":
            {
                // para gets 2 decimals and fixed formatting; sayi gets 4 decimals with
                // SabitBasamak off.
                var s = Ui.Sayi(alan.Etiket, m.Length == 0 ? null : Cevir.Ondalik(deger), alan.Tur == "para" ? 2 : 4);
                s.SabitBasamak = alan.Tur == "para";
                // The value is assigned again after SabitBasamak changes, so its text is formatted
                // under the final mode.
                s.Deger = m.Length == 0 ? null : Cevir.Ondalik(deger);
                return new(s, alan, () => s.Deger);
            }
            case "tarih":
            {
                var t = Ui.Tarih(alan.Etiket, Tr.Coz(deger), alan.Zorunlu);
                // Stored as yyyy-MM-dd in invariant culture; no date selected gives null.
                return new(t, alan, () => t.Deger?.ToString("yyyy-MM-dd", Inv));
            }
            case "zaman":
            {
                var d = Tr.Coz(deger);
                var t = Ui.Tarih(alan.Etiket, d, alan.Zorunlu);
                // Shows HH:mm unless the stored time has non-zero seconds; with no stored value
                // the box starts at 09:00.
                var saat = new TextBox { Text = d?.ToString(d.Value.Second == 0 ? "HH:mm" : "HH:mm:ss", Inv) ?? "09:00", Width = 64, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(6, 4, 6, 4) };
                // The picker is moved out of the wrapper and into a horizontal row beside the time
                // box, so date and time share one line.
                t.Children.Remove(t.Secici);
                t.Children.Add(Ui.Yatay(0, t.Secici, saat));
                // Accepts h:mm, h:mm:ss or a bare hour, e.g. "9" becomes 09:00:00 on the chosen
                // day; unparsable time falls back to 00:00:00; no date gives null.
                return new(t, alan, () => t.Deger is DateTime g && TimeSpan.TryParseExact(saat.Text.Trim(), new[] { @"h\:mm", @"h\:mm\:ss", "%h" }, Inv, out var ts)
                    ? g.Date.Add(ts).ToString("yyyy-MM-dd HH:mm:ss", Inv) : t.Deger?.ToString("yyyy-MM-dd 00:00:00", Inv));
            }
            case "secim":
            {
                // Secenekler is dereferenced without a check, so a secim field must define it.
                var s = Ui.Secim(alan.Etiket, alan.Secenekler!.Select(kv => new SecimOgesi(kv.Key, kv.Value)), m, "—");
                return new(s, alan, () => s.SeciliDeger);
            }
            case "fk":
            {
                // Offers at most the 1000 highest ids of the target table plus the current id, so
                // an older stored value stays selectable; with no value the id = NULL test matches
                // nothing. Items are sorted by display name, ignoring case.
                var ogeler = app.Db.KolonTam($"SELECT `id` FROM `{alan.Hedef}` WHERE `id` = ? OR `id` IN (SELECT `id` FROM `{alan.Hedef}` ORDER BY `id` DESC LIMIT 1000)", Cevir.Bos(deger) ? null : Cevir.Tam(deger))
                    .Select(id => new SecimOgesi(id.ToString(Inv), app.GorunumAdi(alan.Hedef!, id))).OrderBy(o => o.Etiket, StringComparer.Create(Tr.Kultur, true));
                var s = Ui.AramaliSecim(alan.Etiket, ogeler, Cevir.Bos(deger) ? null : m, "—");
                // The selected id text goes back through Cevir.Tam; no selection gives null.
                return new(s, alan, () => s.SeciliDeger is { } d ? Cevir.Tam(d) : null);
            }
            case "coklu":
            {
                // The stored form is a comma list of option keys, e.g. "a, b" becomes {a, b}, with
                // blank entries dropped.
                var secili = m.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
                var kutular = alan.Secenekler!.Select(kv => new CheckBox { Content = kv.Value, Tag = kv.Key, IsChecked = secili.Contains(kv.Key), Margin = new Thickness(0, 2, 12, 2) }).ToList();
                var p = new WrapPanel();
                kutular.ForEach(k => p.Children.Add(k));
                var y = Ui.Dikey(3, Ui.Yazi(alan.Etiket, soluk: true, boyut: 12), p);
                // Checked keys are joined in option order; if none is checked, the result is null
                // rather than an empty string.
                return new(y, alan, () => string.Join(",", kutular.Where(k => k.IsChecked == true).Select(k => (string)k.Tag)) is { Length: > 0 } v ? v : null);
            }
            case "bayrak":
            {
                var c = new CheckBox { Content = alan.Etiket, IsChecked = Cevir.Bool(deger), Margin = new Thickness(0, 20, 0, 0) };
                // Stored as 1L or 0L; an indeterminate box counts as 0.
                return new(c, alan, () => c.IsChecked == true ? 1L : 0L);
            }
            default:
            {
                // Any other type, including plain text, falls back to a single-line text box.
                var t = Ui.Metin(alan.Etiket, m, null, alan.Zorunlu);
                return new(t, alan, () => t.Deger);
            }
        }
    }
}
