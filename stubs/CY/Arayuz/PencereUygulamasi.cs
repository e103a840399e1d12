// Stand-in for the shared shell CY (CY.Arayuz): the window's two entry points. Ac runs the WPF application
// (sign-in, then the main window); EkranKaydet renders each screen scenario off-screen and saves it as PNG.
// All WPF code of the shell sits in the Pencere* classes and is reached only from here (headless rule).
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

public static class PencereUygulamasi
{
    /// <summary>Pencereyi açar: ilk kurulum ya da giriş, sonra ana pencere. Pencere kapanınca döner.</summary>
    public static int Ac(ArayuzSektoru sektor, string klasor)
    {
        var app = Baslat.Hazirla(sektor, klasor);
        var uyg = Uygulamasi(sektor.Marka);
        uyg.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
        var sonuc = uyg.Run(new PencereAna(sektor, app));
        Gezgin.Pencere = null;
        return sonuc;
    }

    /// <summary>ekran komutu: her senaryonun sayfa ya da raporunu parametreleriyle çizip &lt;Ad&gt;.png olarak kaydeder;
    /// çıkış kodu çizilemeyen senaryo sayısıdır.</summary>
    public static int EkranKaydet(ArayuzSektoru sektor, string klasor, string cikisKlasoru)
    {
        var app = Baslat.Hazirla(sektor, klasor);
        Uygulamasi(sektor.Marka);
        Directory.CreateDirectory(cikisKlasoru);
        int hatali = 0;
        foreach (var s in sektor.EkranSenaryolari(app))
        {
            try
            {
                var ad = s.Hedef[2..];
                var ciz = s.Hedef.StartsWith("r:") ? app.Davranis.Raporlar[ad] : app.Davranis.Sayfalar[ad];
                var govde = new StackPanel { Width = 1280, Margin = new Thickness(16) };
                govde.Children.Add(PencereOrtak.Yazi(PencereOrtak.Baslik(ad), 20, true));
                govde.Children.Add(PencereOrtak.Icerik(ciz(app, new SayfaBaglami(Gezgin.Parametreler(s.Parametreler)))));
                var kok = new Border { Child = govde };
                kok.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
                PngKaydet(kok, Path.Combine(cikisKlasoru, s.Ad + ".png"));
                Console.WriteLine(s.Ad + ".png");
            }
            catch (Exception e)
            {
                hatali++;
                Console.Error.WriteLine(s.Ad + ": " + e.Message);
            }
        }
        return hatali;
    }

    /// <summary>Pencere başlığı: marka adı, sektörü ve sürümü.</summary>
    internal static string Baslik(Marka m) => $"{m.Ad} — {m.Sektor} · {m.Surum}";

    /// <summary>WPF uygulaması ve src/'nin SetResourceReference ile andığı tema fırçaları.</summary>
    static Application Uygulamasi(Marka m)
    {
        var uyg = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        foreach (var (ad, renk) in new[]
        {
            ("CardBrush", "#FFFFFF"), ("CardAltBrush", "#F8FAFC"), ("LineBrush", "#E5E7EB"), ("LineStrongBrush", "#CBD5E1"),
            ("MutedBrush", "#6B7280"), ("AccentBrush", m.Renk), ("OkLightBrush", "#DCFCE7"), ("WarnBrush", "#B45309"),
        })
            uyg.Resources[ad] = PencereOrtak.Firca(renk);
        return uyg;
    }

    static void PngKaydet(FrameworkElement oge, string yol)
    {
        oge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        oge.Arrange(new Rect(oge.DesiredSize));
        oge.UpdateLayout();
        var resim = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(oge.ActualWidth)), Math.Max(1, (int)Math.Ceiling(oge.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
        resim.Render(oge);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(resim));
        using var dosya = File.Create(yol);
        png.Save(dosya);
    }
}
