// Stand-in for the shared shell CY (CY.Arayuz): the window's opening screen. Brand panel (Marka, GirisBasligi,
// GirisMaddeleri); on an empty database the first-run choice (company and first administrator, or the demo),
// otherwise sign-in with e-mail and password. WPF; reached only from PencereUygulamasi.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;
using static CY.Arayuz.PencereOrtak;

namespace CY.Arayuz;

static class PencereGiris
{
    /// <summary>Açılış ekranı; oturum açılınca girildi çağrılır.</summary>
    public static UIElement Olustur(ArayuzSektoru sektor, Uygulama app, Action girildi)
    {
        var form = new ContentControl { Width = 380, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        if (app.Say("sistem_kullanici") == 0)
            form.Content = IlkKurulum(sektor, app, girildi, () => form.Content = GirisFormu(app, girildi, "Tanıtım verisi yüklendi; tanıtım kullanıcılarından biriyle girin."));
        else
            form.Content = GirisFormu(app, girildi, null);

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition());
        izgara.Children.Add(MarkaPaneli(sektor));
        Grid.SetColumn(form, 1);
        izgara.Children.Add(form);
        return izgara;
    }

    static UIElement MarkaPaneli(ArayuzSektoru sektor)
    {
        var m = sektor.Marka;
        var p = new StackPanel { Margin = new Thickness(40), VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(Beyaz(m.Ad, 32, true));
        p.Children.Add(Beyaz(m.Sektor, 14, false));
        p.Children.Add(Beyaz(m.Slogan, 13, false));
        var baslik = Beyaz(sektor.GirisBasligi, 16, true);
        baslik.Margin = new Thickness(0, 28, 0, 12);
        p.Children.Add(baslik);
        foreach (var madde in m.GirisMaddeleri)
        {
            var parca = madde.Split('|', 2);
            var satir = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var ikon = Beyaz(Ikon(parca[0]), 15, false);
            ikon.Width = 28;
            satir.Children.Add(ikon);
            satir.Children.Add(Beyaz(parca.Length > 1 ? parca[1] : parca[0], 13, false));
            p.Children.Add(satir);
        }
        var surum = Beyaz("Sürüm " + m.Surum, 11, false);
        surum.Margin = new Thickness(0, 28, 0, 0);
        surum.Opacity = 0.7;
        p.Children.Add(surum);
        return new Border { Child = p, Background = Firca(m.Renk) };
    }

    static TextBlock Beyaz(string metin, double boyut, bool kalin)
    {
        var t = Yazi(metin, boyut, kalin);
        t.Foreground = Brushes.White;
        t.Margin = new Thickness(0, 0, 0, 4);
        return t;
    }

    /// <summary>Giriş maddelerinin ikon adları; tanınmayan ad madde imidir.</summary>
    static string Ikon(string ad) => ad switch
    {
        "belge" => "📄",
        "harita" => "🗺",
        "kalkan" => "🛡",
        "kamyon" => "🚚",
        "takvim" => "📅",
        _ => "•",
    };

    static UIElement GirisFormu(Uygulama app, Action girildi, string? not)
    {
        var eposta = new TextBox();
        var sifre = new PasswordBox();
        var hata = HataYazisi();
        var gir = Buton("Giriş", () =>
        {
            if (app.Kimlik.Giris(eposta.Text.Trim(), sifre.Password)) girildi();
            else hata.Text = "E-posta ya da parola hatalı.";
        });
        gir.IsDefault = true;
        eposta.Loaded += (_, _) => eposta.Focus();
        return Ui.Dikey(0, Yazi("Giriş", 22, true), Ui.Ipucu(not ?? ""), Etiket("E-posta"), eposta, Etiket("Parola"), sifre, hata, gir);
    }

    static UIElement IlkKurulum(ArayuzSektoru sektor, Uygulama app, Action girildi, Action demoYuklendi)
    {
        var firma = new TextBox();
        var ad = new TextBox();
        var eposta = new TextBox();
        var sifre = new PasswordBox();
        var hata = HataYazisi();
        var kur = Buton("Başla", () =>
        {
            if (firma.Text.Trim().Length == 0 || ad.Text.Trim().Length == 0 || eposta.Text.Trim().Length == 0 || sifre.Password.Length == 0)
            {
                hata.Text = "Tüm alanları doldurun.";
                return;
            }
            try
            {
                app.AyarYaz("firma_adi", firma.Text.Trim());
                app.Kimlik.OturumAc(app.KullaniciOlustur(ad.Text.Trim(), eposta.Text.Trim(), sifre.Password, "yonetici"));
                girildi();
            }
            catch (Hata e) { hata.Text = e.Message; }
        });
        kur.IsDefault = true;
        var demo = Buton("", () =>
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try { app.Db.Islem(() => { foreach (var yukle in app.Davranis.Demolar) yukle(app); }); }
            catch (Exception e) { hata.Text = "Tanıtım verisi yüklenemedi: " + e.Message; return; }
            finally { Mouse.OverrideCursor = null; }
            demoYuklendi();
        });
        demo.Content = Yazi("Tanıtım verisiyle dene: " + sektor.DemoFirmaAdi);
        return Ui.Dikey(0, 
            Yazi("İlk kurulum", 22, true),
            Ui.Ipucu("Firmanızı ve ilk yöneticiyi kaydedin ya da tanıtım verisiyle deneyin."),
            Etiket(sektor.FirmaEtiketi), firma, Ui.Ipucu(sektor.FirmaOrnegi),
            Etiket("Yönetici adı"), ad, Etiket("E-posta"), eposta, Etiket("Parola"), sifre,
            hata, kur,
            Ui.Ipucu("ya da"), demo);
    }

    static TextBlock Etiket(string metin)
    {
        var t = Yazi(metin, 12, true);
        t.Margin = new Thickness(0, 10, 0, 3);
        return t;
    }

    static TextBlock HataYazisi()
    {
        var t = Yazi("");
        t.Margin = new Thickness(0, 10, 0, 10);
        t.Foreground = Brushes.Firebrick;
        return t;
    }
}
