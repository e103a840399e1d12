// Stand-in for the shared shell CY (CY.Arayuz): the window's small shared pieces (texts, buttons, cards, value
// display, row colours, the record table). WPF; reached only from PencereUygulamasi.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

static class PencereOrtak
{
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static TextBlock Yazi(string metin, double boyut = 13, bool kalin = false) => Ui.Yazi(metin, false, boyut, kalin, true);

    public static Button Buton(string metin, Action tikla)
    {
        var b = new Button { Content = metin, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 8) };
        b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>Tıklanınca çalışan bağlantı metni.</summary>
    public static TextBlock Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin));
        h.Click += (_, _) => tikla();
        return new TextBlock(h) { TextWrapping = TextWrapping.Wrap };
    }

    public static Border Kart(UIElement icerik)
    {
        var k = new Border { Child = icerik, Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        k.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        k.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return k;
    }

    public static ScrollViewer Kaydir(UIElement icerik) => new()
    {
        Content = icerik,
        Padding = new Thickness(16),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    /// <summary>Sayfa, rapor, pano ya da detay sonucunu (object?) gösterilecek öğeye çevirir.</summary>
    public static UIElement Icerik(object? sonuc) => sonuc switch
    {
        UIElement e => e,
        SayfaIcerigi s => SayfaPaneli(s),
        null => new TextBlock(),
        _ => Yazi(sonuc.ToString() ?? ""),
    };

    /// <summary>SayfaIcerigi: başlık ve alt başlık, sağda aksiyonlar, altında gövde.</summary>
    static UIElement SayfaPaneli(SayfaIcerigi s)
    {
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var aksiyonlar = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var a in s.Aksiyonlar) aksiyonlar.Children.Add(a);
        DockPanel.SetDock(aksiyonlar, Dock.Right);
        ust.Children.Add(aksiyonlar);
        var basliklar = new StackPanel();
        if (s.Baslik is { Length: > 0 } b) basliklar.Children.Add(new TextBlock { Text = b, FontSize = 20, FontWeight = FontWeights.SemiBold });
        if (s.AltBaslik is { Length: > 0 } altBaslik) basliklar.Children.Add(Yazi(altBaslik));
        ust.Children.Add(basliklar);
        var panel = new StackPanel();
        panel.Children.Add(ust);
        panel.Children.Add(s.Govde);
        return panel;
    }

    /// <summary>Kayıtlı sayfa ya da rapor adından başlık: "mm-masasi" → "Mm masasi".</summary>
    public static string Baslik(string ad)
    {
        var s = ad.Replace('-', ' ');
        return s.Length == 0 ? s : char.ToUpper(s[0], Tr) + s[1..];
    }

    public static SolidColorBrush Firca(string renk) => new(RenkAraclari.Coz(renk));

    /// <summary>Izgaraya bir satır ekler; hücreler sırayla sütunlara yerleşir.</summary>
    public static void Satir(Grid izgara, params UIElement[] hucreler)
    {
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < hucreler.Length; i++)
        {
            Grid.SetRow(hucreler[i], izgara.RowDefinitions.Count - 1);
            Grid.SetColumn(hucreler[i], i);
            izgara.Children.Add(hucreler[i]);
        }
    }

    /// <summary>SatirRengi'nin renk adının satır zemini; tanınmayan ad boyanmaz.</summary>
    public static Brush? SatirFircasi(string? renk) => renk switch
    {
        "kirmizi" => Firca("#FEE2E2"),
        "sari" => Firca("#FEF9C3"),
        "turuncu" => Firca("#FFEDD5"),
        "yesil" => Firca("#DCFCE7"),
        "mavi" => Firca("#DBEAFE"),
        "mor" => Firca("#EDE9FE"),
        "gri" => Firca("#F3F4F6"),
        _ => null,
    };

    /// <summary>Alan değerinin görünen metni: ref görünüm adı, seçim etiketi, Türkçe tarih ve sayı.</summary>
    public static string Goster(Uygulama app, string tablo, AlanTanimi a, object? v)
    {
        if (Cevir.NullVeyaBos(v)) return "";
        return a.Tur switch
        {
            "ref" => Cevir.Bos(v) || a.Tablo is null ? "" : app.GorunumAdi(a.Tablo, Cevir.Tam(v)),
            "secim" or "coklu" => app.Goster(tablo, a.Ad, v),
            "tarih" => TextFormat.TarihBicim(v),
            "tarihsaat" => TextFormat.TarihSaatBicim(v),
            "onay" => Cevir.Bos(v) ? "Hayır" : "Evet",
            "ondalik" => Cevir.Ondalik(v).ToString("#,0.####", Tr),
            _ => Cevir.Metin(v),
        };
    }

    /// <summary>Liste kolonları: görünüm alanı önde, dosyalar ve bağ kolonu hariç, en çok sekiz.</summary>
    public static List<AlanTanimi> ListeKolonlari(VarlikTanimi v, string? haric = null)
    {
        var l = v.Alanlar.Values.Where(a => a.Tur != "dosya" && a.Ad != haric).ToList();
        if (v.Gorunum is { } on && v.Alan(on) is { } a && l.Remove(a)) l.Insert(0, a);
        return l.Take(8).ToList();
    }

    /// <summary>Kayıtları tanımın kolonlarıyla, SatirRengi'ne göre boyanmış tablo olarak gösterir; çift tık ac'ı çağırır.</summary>
    public static ListView Tablo(Uygulama app, string tablo, IEnumerable<Kayit> satirlar, Action<long>? ac, string? haric = null)
    {
        var kolonlar = ListeKolonlari(app.Varlik(tablo), haric);
        var gorunum = new GridView();
        for (int i = 0; i < kolonlar.Count; i++)
            gorunum.Columns.Add(new GridViewColumn { Header = kolonlar[i].Etiket, DisplayMemberBinding = new Binding("[" + i + "]") });
        var liste = new ListView { View = gorunum };
        app.Davranis.SatirRenkleri.TryGetValue(tablo, out var renk);
        foreach (var r in satirlar)
        {
            var oge = new ListViewItem { Content = kolonlar.Select(a => Goster(app, tablo, a, r[a.Ad])).ToArray(), Tag = r.Id };
            if (SatirFircasi(renk?.Invoke(r, app)) is { } zemin) oge.Background = zemin;
            liste.Items.Add(oge);
        }
        if (ac is not null)
            liste.MouseDoubleClick += (_, _) => { if (liste.SelectedItem is ListViewItem s) ac((long)s.Tag); };
        return liste;
    }
}
