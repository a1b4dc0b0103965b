/*
 * Small UI services: opening a link through the shell, running an action with errors shown in
 * message boxes, announcing table changes through a static event, and exporting rows to a CSV
 * file.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

public static class Ileti
{
    /// <summary>Bağlantıyı (WhatsApp, web) sistemin varsayılan programıyla açar.</summary>
    public static void Baglanti(string adres) => Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
}

public static class KayitIslemleri
{
    /// <summary>Açık ekranlara "bu tablo değişti" duyurusu.</summary>
    public static event Action<string, long>? Degisti;

    /// <summary>İşlemi çalıştırır; Hata kullanıcıya gösterilir ve false döner.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        // A Hata is shown as a warning and any other exception as an error; both return false
        // instead of propagating.
        try { islem(); return true; }
        catch (Hata h) { MessageBox.Show(h.Message, "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); }
        catch (Exception e) { MessageBox.Show(e.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        return false;
    }

    /// <summary>
    /// Static event: handlers stay referenced until they unsubscribe; id defaults to 0.
    /// </summary>
    public static void Duyur(string varlik, long id = 0) => Degisti?.Invoke(varlik, id);
}

public static class DisaAktar
{
    /// <summary>Satırları kullanıcının seçtiği CSV dosyasına yazar (Excel için ; ayraçlı, UTF-8).</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var d = new Microsoft.Win32.SaveFileDialog { FileName = dosyaAdi + ".csv", Filter = "CSV (*.csv)|*.csv", Title = baslik };
        // A cancelled dialog writes nothing and shows no notice.
        if (d.ShowDialog() != true) return;
        // Every cell is quoted and inner quotes doubled, e.g. ab"c becomes "ab""c", so semicolons
        // and line breaks stay inside one cell.
        static string H(object? x) => "\"" + Cevir.Metin(x).Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder().AppendLine(string.Join(";", basliklar.Select(H)));
        foreach (var s in satirlar) sb.AppendLine(string.Join(";", s.Select(H)));
        // UTF8Encoding(true) writes a byte-order mark, which lets Excel detect UTF-8.
        File.WriteAllText(d.FileName, sb.ToString(), new UTF8Encoding(true));
        app.Bildir("basari", baslik + " dışa aktarıldı: " + Path.GetFileName(d.FileName));
    }
}
