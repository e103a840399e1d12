// Stand-in for the shared shell CY (CY.Arayuz): the Ui helpers that pages, reports and record panels build their
// screens with (text, badges, buttons, stacks, cards, grids, tables, charts, forms and fields), each made plainly
// from standard WPF controls and the window's theme brushes (CardBrush, CardAltBrush, LineBrush, LineStrongBrush,
// MutedBrush, AccentBrush, ...). Colours: kirmizi, sari, turuncu, yesil, mavi, mor, gri. Button styles: ana,
// ikincil, hayalet, basari, tehlike.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static class Ui
{
    // ── yazı ────────────────────────────────────────────────────────────────

    /// <summary>Metin. gri: ikincil renk; sar: satıra sığmazsa kayar.</summary>
    public static TextBlock Yazi(string metin, bool gri = false, double boyut = 13, bool kalin = false, bool sar = false)
    {
        var t = new TextBlock
        {
            Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        if (gri) t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return t;
    }

    public static TextBlock Kalin(string metin) => Yazi(metin, kalin: true);

    /// <summary>Küçük, açıklayıcı not.</summary>
    public static TextBlock Ipucu(string metin) => Yazi(metin, true, 12, false, true);

    /// <summary>Bölüm içi ara başlık.</summary>
    public static UIElement UstBaslik(string metin) => Yazi(metin, false, 14, true);

    /// <summary>Üst üste iki satır; alt satır silik. renk bir tema fırçası anahtarıdır (ör. "WarnBrush").</summary>
    public static UIElement IkiSatir(string ust, string? alt, bool kalin = true, string? renk = null)
    {
        var panel = new StackPanel();
        var u = Yazi(ust, false, 13, kalin);
        panel.Children.Add(u);
        if (!string.IsNullOrEmpty(alt))
        {
            var a = Yazi(alt, renk is null, 12, false, true);
            panel.Children.Add(a);
            if (renk is not null) a.SetResourceReference(TextBlock.ForegroundProperty, renk);
        }
        if (renk is not null) u.SetResourceReference(TextBlock.ForegroundProperty, renk);
        return panel;
    }

    /// <summary>Düz ve kalın parçalardan bir satır: her parça string ya da (metin, kalin).</summary>
    public static UIElement ZenginYazi(params object[] parcalar)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap };
        foreach (var p in parcalar)
        {
            var (metin, kalin) = p is ValueTuple<string, bool> v ? v : (Convert.ToString(p) ?? "", false);
            t.Inlines.Add(new Run(metin) { FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal });
        }
        return t;
    }

    /// <summary>Renkli etiket.</summary>
    public static Border Rozet(string metin, string renk, bool kompakt = false)
    {
        var c = RenkAraclari.Coz(renk);
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x24, c.R, c.G, c.B)),
            CornerRadius = new CornerRadius(kompakt ? 4 : 6),
            Padding = kompakt ? new Thickness(6, 1, 6, 1) : new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = metin, FontSize = kompakt ? 11.5 : 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(c) },
        };
    }

    /// <summary>Seçim alanının etiketini (app.Goster) değerine uygun renkte rozet olarak gösterir; boş değer "—".</summary>
    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger)
    {
        if (Cevir.NullVeyaBos(deger)) return Yazi("—", gri: true);
        var renkler = app.Varlik(tablo).Alan(alan)?.Renkler;
        return Rozet(app.Goster(tablo, alan, deger), renkler?.GetValueOrDefault(Cevir.Metin(deger)) ?? "gri", true);
    }

    // ── düğmeler ────────────────────────────────────────────────────────────

    /// <summary>Düğme; stil: ana, ikincil, hayalet, basari, tehlike. ikon adı bu yedekte çizilmez.</summary>
    public static Button Buton(string metin, string stil, string ikon, Action tikla, string? ipucu = null)
    {
        var b = new Button
        {
            Content = metin, Template = DugmeKalibi, Padding = new Thickness(12, 6, 12, 6), BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, ToolTip = ipucu, FontWeight = FontWeights.SemiBold,
            Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
        };
        switch (stil)
        {
            case "ana": b.SetResourceReference(Control.BackgroundProperty, "AccentBrush"); b.Foreground = Brushes.White; break;
            case "basari": b.Background = new SolidColorBrush(RenkAraclari.Coz("yesil")); b.Foreground = Brushes.White; break;
            case "tehlike": b.Background = new SolidColorBrush(RenkAraclari.Coz("kirmizi")); b.Foreground = Brushes.White; break;
            case "hayalet": b.SetResourceReference(Control.ForegroundProperty, "AccentBrush"); break;
            default:
                b.SetResourceReference(Control.BackgroundProperty, "CardBrush");
                b.SetResourceReference(Control.BorderBrushProperty, "LineStrongBrush");
                break;
        }
        b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>Metin bağlantısı (içeriği TextBlock).</summary>
    public static Button Baglanti(string metin, Action tikla)
    {
        var yazi = new TextBlock { Text = metin, TextDecorations = TextDecorations.Underline };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var b = new Button { Content = yazi, Template = DugmeKalibi, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
        b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>Düğmelerin sade kalıbı: arka planlı yuvarlak kenarlık; üzerindeyken hafif soluk, kapalıyken yarı saydam.</summary>
    static readonly ControlTemplate DugmeKalibi = DugmeKalibiYap();

    static ControlTemplate DugmeKalibiYap()
    {
        var kenar = new FrameworkElementFactory(typeof(Border));
        kenar.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        kenar.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kenar.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kenar.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kenar.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kenar.AppendChild(icerik);
        var kalip = new ControlTemplate(typeof(Button)) { VisualTree = kenar };
        kalip.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.85) } });
        kalip.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.5) } });
        kalip.Seal();
        return kalip;
    }

    /// <summary>Seçili olanı vurgulu düğme grubu.</summary>
    public static UIElement Segment(IEnumerable<(string Etiket, bool Secili, Action Tikla)> secenekler)
    {
        var panel = Yatay(4);
        foreach (var (etiket, secili, tikla) in secenekler) panel.Children.Add(Buton(etiket, secili ? "ana" : "ikincil", "", tikla));
        return panel;
    }

    // ── yerleşim ────────────────────────────────────────────────────────────

    /// <summary>Alt alta dizilen öğeler, aralarında bosluk; null öğeler atlanır.</summary>
    public static YiginPaneli Dikey(double bosluk, params UIElement?[] ogeler) => Yigin(Orientation.Vertical, bosluk, ogeler);

    /// <summary>Yan yana dizilen öğeler, aralarında bosluk; null öğeler atlanır.</summary>
    public static YiginPaneli Yatay(double bosluk, params UIElement?[] ogeler) => Yigin(Orientation.Horizontal, bosluk, ogeler);

    static YiginPaneli Yigin(Orientation yon, double bosluk, UIElement?[] ogeler)
    {
        var panel = new YiginPaneli { Yon = yon, Bosluk = bosluk };
        foreach (var o in ogeler) if (o is not null) panel.Children.Add(o);
        return panel;
    }

    /// <summary>Kart: başlık (ve açıklama, sağda bir aksiyon) ile çerçeveli içerik.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null, string? aciklama = null)
    {
        var govde = Dikey(12);
        if (baslik is not null || aksiyon is not null || aciklama is not null)
        {
            var ust = new DockPanel();
            if (aksiyon is not null)
            {
                DockPanel.SetDock(aksiyon, Dock.Right);
                if (aksiyon is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Top;
                ust.Children.Add(aksiyon);
            }
            ust.Children.Add(Dikey(2, baslik is null ? null : Yazi(baslik, false, 15, true, true),
                aciklama is null ? null : Ipucu(aciklama)));
            govde.Children.Add(ust);
        }
        govde.Children.Add(icerik);
        var kart = new Border { Child = govde, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(16) };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kart;
    }

    /// <summary>Başlıklı bölüm (kayıt ekranındaki ek paneller).</summary>
    public static UIElement Bolum(string baslik, UIElement icerik) => Dikey(8, UstBaslik(baslik), icerik);

    /// <summary>Boş durum metni. ikon adı bu yedekte çizilmez.</summary>
    public static UIElement Bos(string metin, string? ikon = null)
    {
        var t = Yazi(metin, true, 13, false, true);
        t.TextAlignment = TextAlignment.Center;
        t.Margin = new Thickness(16, 24, 16, 24);
        return t;
    }

    /// <summary>Uyarı kutusu; tur: hata, uyari, bilgi, basari.</summary>
    public static UIElement Uyari(string metin, string tur = "uyari")
    {
        var c = RenkAraclari.Coz(tur switch { "hata" => "kirmizi", "bilgi" => "mavi", "basari" => "yesil", _ => "turuncu" });
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x1c, c.R, c.G, c.B)),
            BorderBrush = new SolidColorBrush(c), BorderThickness = new Thickness(4, 0, 0, 0),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 8, 12, 8),
            Child = new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap },
        };
    }

    /// <summary>Sayı kartı: başlık, büyük değer, isteğe bağlı alt not; renk sol çizgi ve değerdedir. ikon çizilmez.</summary>
    public static UIElement Istatistik(string baslik, string deger, string ikon, string? renk = null, string? alt = null)
    {
        var d = Yazi(deger, false, 22, true);
        var kart = new Border
        {
            BorderThickness = new Thickness(4, 1, 1, 1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10),
            Child = Dikey(2, Yazi(baslik, true, 12), d, alt is null ? null : Yazi(alt, true, 11.5, false, true)),
        };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        if (renk is null)
        {
            kart.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            d.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        }
        else kart.BorderBrush = d.Foreground = new SolidColorBrush(RenkAraclari.Coz(renk));
        return kart;
    }

    /// <summary>sutun sütunlu ızgara; sütun minGenislik'ten darsa sütun sayısı azalır.</summary>
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk, double minGenislik)
        => IzgaraYap(ogeler, sutun, bosluk, minGenislik, false);

    /// <summary>Izgara gibi; sütun azalınca satırlar dengeli dolar (4 öğe: 4, 2+2, 1).</summary>
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double bosluk = 16, double minGenislik = 200)
        => IzgaraYap(ogeler, sutun, bosluk, minGenislik, true);

    static IzgaraPaneli IzgaraYap(IEnumerable<UIElement> ogeler, int sutun, double bosluk, double minGenislik, bool dengeli)
    {
        var panel = new IzgaraPaneli { Sutun = sutun, Bosluk = bosluk, MinGenislik = minGenislik, Dengeli = dengeli };
        foreach (var o in ogeler) panel.Children.Add(o);
        return panel;
    }

    /// <summary>Etiket-değer listesi, sutun sütunlu; değeri null ya da boş olan satırlar gizlenir.</summary>
    public static UIElement TanimListesi(IEnumerable<KeyValuePair<string, object?>> satirlar, int sutun)
    {
        var ogeler = new List<UIElement>();
        foreach (var (etiket, deger) in satirlar)
        {
            if (deger is null || deger is string { Length: 0 }) continue;
            ogeler.Add(Dikey(2, Yazi(etiket, true, 12), deger as UIElement ?? Yazi(Cevir.Metin(deger), false, 13, false, true)));
        }
        return IzgaraYap(ogeler, sutun, 12, 0, false);
    }

    public static UIElement TanimListesi(params (string Etiket, object? Deger)[] satirlar)
        => TanimListesi(satirlar.Select(s => new KeyValuePair<string, object?>(s.Etiket, s.Deger)), 2);

    // ── tablo ───────────────────────────────────────────────────────────────

    /// <summary>Tablo. Hücre string, sayı ya da UIElement olabilir; onSatir satıra tıklanınca satır sırasıyla çağrılır;
    /// altBilgi kalın toplam satırıdır; satır yoksa bos metni gösterilir.</summary>
    public static UIElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar,
        IEnumerable<object?>? altBilgi = null, Action<int>? onSatir = null, string? bos = null)
    {
        var s = sutunlar.ToList();
        var izgara = new Grid();
        foreach (var c in s)
        {
            var o = c.O is null ? new GridLength(1, GridUnitType.Star) : (GridLength)new GridLengthConverter().ConvertFromInvariantString(c.O)!;
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = o, MinWidth = c.MinWidth });
        }

        TabloSatiri(izgara, s, s.Select(c => (object?)Yazi(c.Baslik, true, 12, true)).ToArray(), "CardAltBrush", null);
        var n = 0;
        foreach (var satir in satirlar)
        {
            var i = n++;
            TabloSatiri(izgara, s, satir, null, onSatir is null ? null : () => onSatir(i));
        }
        if (n == 0)
        {
            izgara.RowDefinitions.Add(new RowDefinition());
            var b = Bos(bos ?? "Kayıt yok.");
            Grid.SetRow(b, izgara.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(b, Math.Max(1, s.Count));
            izgara.Children.Add(b);
        }
        if (altBilgi is not null) TabloSatiri(izgara, s, altBilgi.ToArray(), "CardAltBrush", null);
        return izgara;
    }

    static void TabloSatiri(Grid izgara, List<TabloSutunu> sutunlar, object?[] hucreler, string? zemin, Action? tikla)
    {
        var r = izgara.RowDefinitions.Count;
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var arka = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Background = Brushes.Transparent };
        arka.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        if (zemin is not null) arka.SetResourceReference(Border.BackgroundProperty, zemin);
        Grid.SetRow(arka, r);
        Grid.SetColumnSpan(arka, Math.Max(1, sutunlar.Count));
        izgara.Children.Add(arka);
        Tiklanir(arka, tikla);
        for (var k = 0; k < Math.Min(hucreler.Length, sutunlar.Count); k++)
        {
            if (hucreler[k] is null) continue;
            var sutun = sutunlar[k];
            var icerik = hucreler[k] as UIElement ?? new TextBlock
            {
                Text = Cevir.Metin(hucreler[k]),
                TextWrapping = sutun.Sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = sutun.Sar ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            };
            var hucre = new Border
            {
                Child = icerik, Padding = new Thickness(8, 7, 8, 7), VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = sutun.Sayi ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
            };
            Grid.SetRow(hucre, r);
            Grid.SetColumn(hucre, k);
            izgara.Children.Add(hucre);
            Tiklanir(hucre, tikla);
        }
    }

    /// <summary>Satır tıklaması; içindeki düğmeler kendi tıklamalarını tüketir.</summary>
    static void Tiklanir(FrameworkElement oge, Action? tikla)
    {
        if (tikla is null) return;
        oge.Cursor = Cursors.Hand;
        oge.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
    }

    /// <summary>Geniş tablo: en az minGenislik genişlikte, sığmazsa yatay kaydırılır.</summary>
    public static UIElement GenisTablo(UIElement tablo, double minGenislik = 900)
    {
        var kaydirici = new ScrollViewer
        {
            Content = tablo, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Kaydırıcı içeriği sınırsız genişlikte ölçer (yıldızlı sütunlar paylaşılmaz, Sar sütunları kaymaz): tablo
        // görünen genişliğe, en az minGenislik'e sabitlenir.
        if (tablo is FrameworkElement f) kaydirici.SizeChanged += (_, e) => f.Width = Math.Max(minGenislik, e.NewSize.Width);
        // İç kaydırıcı fare tekerini yutmasın: sayfa dikey kayabilsin.
        kaydirici.PreviewMouseWheel += (_, e) =>
        {
            if (VisualTreeHelper.GetParent(kaydirici) is not UIElement ust) return;
            e.Handled = true;
            ust.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent });
        };
        return kaydirici;
    }

    /// <summary>Dikey çubuk grafik; bicim "para" ise değerler para, değilse sayı olarak yazılır.</summary>
    public static UIElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> noktalar, string bicim, double yukseklik)
    {
        var liste = noktalar.ToList();
        var enBuyuk = Math.Max(liste.Select(p => p.Deger).DefaultIfEmpty(0).Max(), double.Epsilon);
        var izgara = new Grid();
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        izgara.RowDefinitions.Add(new RowDefinition { Height = new GridLength(yukseklik) });
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < liste.Count; i++)
        {
            var (etiket, deger) = liste[i];
            var yazi = bicim == "para" ? TextFormat.ParaBicim((decimal)deger) : TextFormat.SayiKisa((decimal)deger);
            izgara.ColumnDefinitions.Add(new ColumnDefinition());
            var ustYazi = Yazi(yazi, false, 11);
            ustYazi.HorizontalAlignment = HorizontalAlignment.Center;
            var cubuk = new Border
            {
                Height = Math.Max(0, deger) / enBuyuk * yukseklik, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(3, 0, 3, 0), CornerRadius = new CornerRadius(3, 3, 0, 0), ToolTip = etiket + ": " + yazi,
            };
            cubuk.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            var altYazi = Yazi(etiket, true, 10);
            altYazi.HorizontalAlignment = HorizontalAlignment.Center;
            altYazi.TextTrimming = TextTrimming.CharacterEllipsis;
            foreach (var (oge, satir) in new (UIElement, int)[] { (ustYazi, 0), (cubuk, 1), (altYazi, 2) })
            {
                Grid.SetRow(oge, satir);
                Grid.SetColumn(oge, i);
                izgara.Children.Add(oge);
            }
        }
        return izgara;
    }

    // ── form ve alanlar ─────────────────────────────────────────────────────

    /// <summary>12 sütunluk form: her alan genişliği kadar yer kaplar, satır dolunca alttan devam eder.</summary>
    public static UIElement Form(params (FrameworkElement Alan, int Genislik)[] alanlar)
    {
        var izgara = new Grid { Margin = new Thickness(-6, 0, -6, -10) };
        for (var k = 0; k < 12; k++) izgara.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, sutun = 12;
        foreach (var (alan, genislik) in alanlar)
        {
            if (sutun + genislik > 12) { izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); satir++; sutun = 0; }
            alan.Margin = new Thickness(6, 0, 6, 10);
            Grid.SetRow(alan, satir);
            Grid.SetColumn(alan, sutun);
            Grid.SetColumnSpan(alan, genislik);
            izgara.Children.Add(alan);
            sutun += genislik;
        }
        return izgara;
    }

    public static UIElement Form(params (FrameworkElement Alan, AlanGenisligi Genislik)[] alanlar)
        => Form(alanlar.Select(a => (a.Alan, (int)a.Genislik)).ToArray());

    /// <summary>Seçim listesi. altyazi: boş seçimin metni; doldurma false ise alan sola yaslanır (genişlemez).</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? altyazi = null,
        bool doldurma = true, Action<string?>? degisince = null, string? ipucu = null)
        => new(etiket, ogeler, secili, altyazi, doldurma, degisince, ipucu);

    public static SecimAlani Secim(string? etiket, IEnumerable<KeyValuePair<string, string>> ogeler, string? secili = null)
        => Secim(etiket, ogeler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), secili);

    /// <summary>Sayı alanı: basamak ondalık hane, birim kutunun sağında, min/maks sınırları.</summary>
    public static SayiAlani Sayi(string? etiket, decimal? deger = null, int basamak = 0, string? birim = null, bool zorunlu = false,
        Action<decimal?>? degisince = null, string? ipucu = null, decimal? min = null, decimal? maks = null)
        => new(etiket, deger, basamak, birim, zorunlu, degisince, ipucu, min, maks);

    /// <summary>Tek satır metin; altyazi kutu boşken görünen ipucudur.</summary>
    public static MetinAlani Metin(string? etiket = null, string? deger = null, string? altyazi = null, int? maksUzunluk = null)
        => new(etiket, deger, altyazi, maksUzunluk, false, false);

    /// <summary>Çok satırlı metin; zorunlu ise etikette "*".</summary>
    public static MetinAlani UzunMetin(string etiket, string? deger = null, string? altyazi = null, bool zorunlu = false)
        => new(etiket, deger, altyazi, null, true, zorunlu);

    public static TarihAlani Tarih(string? etiket, DateTime? deger = null, bool doldurma = true) => new(etiket, deger, doldurma);

    public static ParaAlani Para(string? etiket, decimal? deger = null) => new(etiket, deger);

    public static OnayAlani OnayKutusu(string etiket, bool deger = false) => new(etiket, deger);
}

/// <summary>Öğeleri aralarında sabit boşlukla alt alta ya da yan yana dizen panel (Ui.Dikey, Ui.Yatay).</summary>
public sealed class YiginPaneli : Panel
{
    public Orientation Yon { get; init; }
    public double Bosluk { get; init; }

    protected override Size MeasureOverride(Size kisit)
    {
        var dikey = Yon == Orientation.Vertical;
        var ic = dikey ? new Size(kisit.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, kisit.Height);
        double boy = 0, en = 0;
        var n = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(ic);
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            boy += (n++ > 0 ? Bosluk : 0) + (dikey ? d.Height : d.Width);
            en = Math.Max(en, dikey ? d.Width : d.Height);
        }
        return dikey ? new Size(en, boy) : new Size(boy, en);
    }

    protected override Size ArrangeOverride(Size son)
    {
        double k = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            if (Yon == Orientation.Vertical) { c.Arrange(new Rect(0, k, son.Width, d.Height)); k += d.Height + Bosluk; }
            else { c.Arrange(new Rect(k, 0, d.Width, son.Height)); k += d.Width + Bosluk; }
        }
        return son;
    }
}

/// <summary>Eşit sütunlu ızgara (Ui.Izgara, Ui.DengeliIzgara): sütun en az MinGenislik olacak kadar sütun; Dengeli
/// ise satırlar eşit dolacak biçimde sütun azaltılır.</summary>
public sealed class IzgaraPaneli : Panel
{
    public int Sutun { get; init; } = 1;
    public double Bosluk { get; init; }
    public double MinGenislik { get; init; }
    public bool Dengeli { get; init; }

    int SutunSayisi(double genislik)
    {
        var s = Math.Max(1, Sutun);
        if (MinGenislik > 0 && !double.IsInfinity(genislik))
            s = Math.Clamp((int)((genislik + Bosluk) / (MinGenislik + Bosluk)), 1, s);
        var n = InternalChildren.Count;
        if (Dengeli && n > 0)
        {
            var satir = (n + s - 1) / s;
            s = (n + satir - 1) / satir;
        }
        return s;
    }

    protected override Size MeasureOverride(Size kisit)
    {
        var s = SutunSayisi(kisit.Width);
        var en = double.IsInfinity(kisit.Width) ? double.PositiveInfinity : Math.Max(0, (kisit.Width - Bosluk * (s - 1)) / s);
        double enGenis = 0, boy = 0;
        for (var bas = 0; bas < InternalChildren.Count; bas += s)
        {
            double satirBoy = 0;
            for (var i = bas; i < Math.Min(bas + s, InternalChildren.Count); i++)
            {
                InternalChildren[i].Measure(new Size(en, double.PositiveInfinity));
                enGenis = Math.Max(enGenis, InternalChildren[i].DesiredSize.Width);
                satirBoy = Math.Max(satirBoy, InternalChildren[i].DesiredSize.Height);
            }
            boy += (bas > 0 ? Bosluk : 0) + satirBoy;
        }
        return new Size(double.IsInfinity(en) ? enGenis * s + Bosluk * (s - 1) : kisit.Width, boy);
    }

    protected override Size ArrangeOverride(Size son)
    {
        var s = SutunSayisi(son.Width);
        var en = Math.Max(0, (son.Width - Bosluk * (s - 1)) / s);
        double y = 0;
        for (var bas = 0; bas < InternalChildren.Count; bas += s)
        {
            var bitis = Math.Min(bas + s, InternalChildren.Count);
            double satirBoy = 0;
            for (var i = bas; i < bitis; i++) satirBoy = Math.Max(satirBoy, InternalChildren[i].DesiredSize.Height);
            for (var i = bas; i < bitis; i++) InternalChildren[i].Arrange(new Rect((i - bas) * (en + Bosluk), y, en, satirBoy));
            y += satirBoy + Bosluk;
        }
        return son;
    }
}
