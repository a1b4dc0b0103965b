/*
 * Starts the program in one of three modes. With "--test" it runs the sector's tests and prints
 * them to the console. With "--ekran" it renders every screen scenario to PNG files. Otherwise it
 * shows the login dialog and then the main window. The login dialog opens the real database under
 * the user's local application data and hands it on only after a successful sign-in; its Demo
 * button opens a separate demo database through DemoAc instead. DemoAc also feeds screenshot mode,
 * where each scenario is drawn off-screen at a fixed width of 1280.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Programın girişi: oturum penceresi ve ana pencere; "--test" ve "--ekran klasör" komutları.</summary>
public static class Baslat
{
    /// <summary>
    /// Lets this GUI process write to the console of the shell that started it; -1 selects the
    /// parent process.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int surec);

    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        // Both console modes return before any window opens; the screenshot mode returns the
        // number of failed scenarios as its exit code.
        if (args.Length > 0 && args[0] is "--test" or "--ekran")
        {
            if (OperatingSystem.IsWindows()) AttachConsole(-1);
            if (args[0] == "--test") return TestKosucu.Yazdir(sektor.TestleriCalistir(), Console.Out);
            // With no folder argument, images go to "ekranlar" relative to the working directory.
            return Ekranlar(sektor, args.Length > 1 ? args[1] : "ekranlar");
        }
        // Explicit shutdown keeps the application alive after the login dialog closes; the main
        // window's Closed handler ends it instead.
        var uygulama = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Tema.Uygula(uygulama.Resources, sektor.Marka.Renk);
        var giris = new GirisPenceresi(sektor);
        // A cancelled login or a missing App exits with code 0 without entering the message loop.
        if (giris.ShowDialog() != true || giris.App is null) return 0;
        var ana = new AnaPencere(sektor, giris.App);
        ana.Closed += (_, _) => uygulama.Shutdown();
        ana.Show();
        return uygulama.Run();
    }

    public static string Klasor(ArayuzSektoru sektor)
    {
        // One folder per brand under local application data; CreateDirectory does nothing if it
        // already exists.
        var k = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);
        Directory.CreateDirectory(k);
        return k;
    }

    /// <summary>Demo veritabanı: ayrı dosya; Başlangıç ve Demo kancalarıyla dolar, demo yöneticisiyle oturum açılır.</summary>
    public static Uygulama DemoAc(ArayuzSektoru sektor, string yol)
    {
        // demo: true makes UygulamaAc fill a newly created file from the Demo hooks.
        var app = sektor.UygulamaAc(yol, demo: true);
        // Signs in as the administrator with the lowest id; if there is none, one is created with
        // username and password "demo" and read back by id.
        var k = app.Db.Satir("SELECT * FROM `kullanici` WHERE `rol` = 'yonetici' ORDER BY `id` LIMIT 1");
        if (k is null)
        {
            long id = app.Kaydet("kullanici", new Kayit { ["ad_soyad"] = "Demo Yönetici", ["kullanici_adi"] = "demo", ["rol"] = "yonetici",
                ["sifre_ozeti"] = Oturum.SifreOzeti("demo"), ["aktif"] = 1 }, secenek: KaydetSecenek.SessizSecenek);
            k = app.Db.Satir("SELECT * FROM `kullanici` WHERE `id` = ?", id);
        }
        // k is non-null here: it was either found or just read back after insert.
        app.Kimlik.Giris(k!);
        return app;
    }

    /// <summary>Demo veritabanında her senaryoyu ekran dışında çizip klasor/Ad.png yazar.</summary>
    private static int Ekranlar(ArayuzSektoru sektor, string klasor)
    {
        Directory.CreateDirectory(klasor);
        // A unique temporary file, so each run starts from a freshly filled demo database.
        var yol = Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-ekran-" + Guid.NewGuid().ToString("N") + ".db");
        // This Application is never run; it exists so the theme brushes resolve for the off-screen
        // views, e.g. PageBrush below.
        var uygulama = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Tema.Uygula(uygulama.Resources, sektor.Marka.Renk);
        using var app = DemoAc(sektor, yol);
        int hata = 0;
        // Each scenario has its own try/catch: a failure is counted and printed, and the loop
        // moves on to the next one.
        foreach (var s in sektor.EkranSenaryolari(app).ToList())
        {
            try
            {
                // A fresh main window per scenario is used only as a host for content; it is not
                // shown here.
                var gorunum = new AnaPencere(sektor, app, false);
                // Hedef is a two-character prefix plus a name, e.g. "s:abc" gives prefix "s:" and
                // name "abc"; a Hedef shorter than 2 characters throws and counts as an error.
                var hedef = s.Hedef[2..];
                // "s:" opens a page, "r:" opens the same way with true as the last argument, and
                // anything else opens a record detail using Parametre as the id.
                switch (s.Hedef[..2])
                {
                    case "s:": gorunum.SayfaAc(hedef, new SayfaBaglami().Doldur(s.Parametre), false); break;
                    case "r:": gorunum.SayfaAc(hedef, new SayfaBaglami().Doldur(s.Parametre), true); break;
                    default: gorunum.DetayAc(hedef, Cevir.Tam(s.Parametre)); break;
                }
                // The content is detached from the window first, because a WPF element can have
                // only one logical parent and it is re-parented into the Border.
                var icerik = gorunum.Icerik.Content as UIElement;
                gorunum.Icerik.Content = null;
                var e = new Border { Width = 1280, Child = icerik, Padding = new Thickness(20) };
                e.SetResourceReference(Border.BackgroundProperty, "PageBrush");
                // Unbounded height lets the bitmap height follow the content, with a 200-pixel
                // minimum.
                e.Measure(new Size(1280, double.PositiveInfinity));
                e.Arrange(new Rect(e.DesiredSize));
                e.UpdateLayout();
                // At 96 DPI, one device-independent unit is one pixel, so the image is exactly
                // 1280 wide.
                var bmp = new RenderTargetBitmap(1280, (int)Math.Max(e.ActualHeight, 200), 96, 96, PixelFormats.Pbgra32);
                bmp.Render(e);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bmp));
                using var f = File.Create(Path.Combine(klasor, s.Ad + ".png"));
                png.Save(f);
                Console.WriteLine("ekran  " + s.Ad);
            }
            catch (Exception e) { hata++; Console.WriteLine("HATA   " + s.Ad + " — " + e.Message); }
        }
        return hata;
    }
}

/// <summary>Oturum penceresi: solda marka, sağda ilk kurulum ya da kullanıcı adı/parola; Demo düğmesi.</summary>
public sealed class GirisPenceresi : Window
{
    private readonly ArayuzSektoru sektor;
    /// <summary>
    /// The real database, opened in the constructor; it is kept only when it becomes App.
    /// </summary>
    private readonly Uygulama asil;
    /// <summary>
    /// Set only by a successful sign-in or a demo open; null means the dialog closed without a
    /// session.
    /// </summary>
    public Uygulama? App { get; private set; }

    public GirisPenceresi(ArayuzSektoru sektor)
    {
        this.sektor = sektor;
        var m = sektor.Marka;
        // Opened immediately so that Form can count users to decide between first-time setup and
        // sign-in.
        asil = sektor.UygulamaAc(Path.Combine(Baslat.Klasor(sektor), m.AsciiAd + ".db"));
        Title = m.Ad + " — Giriş";
        Width = 920; Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var marka = Ui.Dikey(14, Ui.Yazi(Tema.Simge(m.Ikon) + "  " + m.Ad, boyut: 28, kalin: true), Ui.Yazi(m.Sektor, boyut: 14),
            Ui.Yazi(sektor.GirisBasligi, boyut: 16, sar: true));
        foreach (var madde in m.GirisMaddeleri)
        {
            // Each entry is "icon|text"; without a bar the whole entry serves as both icon name
            // and text.
            var p = madde.Split('|', 2);
            marka.Children.Add(Ui.Yatay(10, Ui.SimgeKarosu(p[0], "#ffffff"), Ui.Yazi(p.Length > 1 ? p[1] : p[0], sar: true)));
        }
        // TextBlocks reachable through nested panels turn white so they read on the brand colour.
        foreach (var t in marka.Children.OfType<FrameworkElement>().SelectMany(Yazilar)) t.Foreground = Brushes.White;
        var sol = new Border { Background = RenkAraclari.Firca(m.Renk), Padding = new Thickness(36), Child = marka, Width = 440 };
        DockPanel.SetDock(sol, Dock.Left);
        var kok = new DockPanel();
        kok.Children.Add(sol);
        kok.Children.Add(new Border { Padding = new Thickness(36), Child = Form(), VerticalAlignment = VerticalAlignment.Center });
        Content = kok;
        Closed += (_, _) => { if (App != asil) asil.Dispose(); };
    }

    /// <summary>
    /// Descends only into Panels; TextBlocks inside a Border or other non-panel container are not
    /// found.
    /// </summary>
    private static IEnumerable<TextBlock> Yazilar(FrameworkElement e)
        => e is TextBlock t ? [t] : e is Panel p ? p.Children.OfType<FrameworkElement>().SelectMany(Yazilar) : [];

    private UIElement Form()
    {
        // An empty user table means first-time setup: the form also asks for company and
        // administrator name, and the button creates the administrator before signing in.
        bool ilk = asil.Db.DegerTam("SELECT COUNT(*) FROM `kullanici`") == 0;
        var firma = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi, true, 0);
        var ad = Ui.Metin("Yöneticinin adı soyadı", null, null, true, 0);
        var kadi = Ui.Metin("Kullanıcı adı", null, null, true, 0);
        var sifre = new PasswordBox { Padding = new Thickness(6, 4, 6, 4) };
        var form = Ui.Dikey(10, Ui.Yazi(ilk ? "İlk kurulum" : "Giriş", boyut: 20, kalin: true),
            ilk ? firma : null, ilk ? ad : null, kadi, Ui.Dikey(3, Ui.Yazi("Parola", soluk: true, boyut: 12), sifre));
        form.Children.Add(GrDugmeler(
            Ui.Buton(ilk ? "Kur ve giriş yap" : "Giriş yap", "ana", "giris", () => KayitIslemleri.Dene(asil, () =>
            {
                if (ilk)
                {
                    // Setup needs company, username and a password of at least 4 characters; a
                    // Hata thrown here is shown as a warning by KayitIslemleri.Dene.
                    if (string.IsNullOrWhiteSpace(firma.Deger) || string.IsNullOrWhiteSpace(kadi.Deger) || sifre.Password.Length < 4)
                        throw new Hata(sektor.FirmaEtiketi + ", kullanıcı adı ve en az 4 karakterli parola gerekli.");
                    asil.AyarYaz("firma_adi", firma.Deger!.Trim());
                    asil.Kaydet("kullanici", new Kayit { ["ad_soyad"] = ad.Deger, ["kullanici_adi"] = kadi.Deger!.Trim(), ["rol"] = "yonetici",
                        ["sifre_ozeti"] = Oturum.SifreOzeti(sifre.Password), ["aktif"] = 1 });
                }
                // Only active users match, and the username is trimmed the same way it was stored.
                var k = asil.Db.Satir("SELECT * FROM `kullanici` WHERE `kullanici_adi` = ? AND `aktif` = 1", (kadi.Deger ?? "").Trim());
                // An unknown user and a wrong password give the same message.
                if (k is null || !Oturum.SifreDogru(sifre.Password, k.Metin("sifre_ozeti"))) throw new Hata("Kullanıcı adı ya da parola hatalı.");
                asil.Kimlik.Giris(k);
                App = asil;
                // Setting DialogResult to true closes the modal dialog, so ShowDialog returns
                // true.
                DialogResult = true;
            })),
            Ui.Buton("Demo", "ikincil", "dunya", () => KayitIslemleri.Dene(asil, () =>
            {
                // The demo database is a separate "-demo" file in the same folder as the real one.
                App = Baslat.DemoAc(sektor, Path.Combine(Baslat.Klasor(sektor), sektor.Marka.AsciiAd + "-demo.db"));
                asil.Dispose();
                DialogResult = true;
            }))));
        if (!ilk) form.Children.Add(Ui.Ipucu("Demo, " + sektor.DemoFirmaAdi + " örnek verileriyle ayrı bir veritabanı açar."));
        return form;
    }

    internal static WrapPanel GrDugmeler(params UIElement?[] dugmeler)
    {
        var p = new WrapPanel();
        // Null and non-FrameworkElement entries are skipped; each button gets the same spacing
        // margin.
        foreach (var d in dugmeler.OfType<FrameworkElement>()) { d.Margin = new Thickness(0, 4, 8, 4); p.Children.Add(d); }
        return p;
    }
}
