// Stand-in for the shared shell CY (CY.Arayuz): the main window. After sign-in: navigation to the dashboard,
// the registered pages and reports, a list per entity and the settings page; it answers Gezgin's calls (IPencere):
// pages and reports with their parameters, lists, the record view, the editor, files and refreshes.
// WPF; reached only from PencereUygulamasi.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;
using static CY.Arayuz.PencereOrtak;

namespace CY.Arayuz;

sealed class PencereAna : Window, IPencere
{
    /// <summary>Açık görünüm: başlığı ve onu (güncel verilerle) çizen işlev.</summary>
    sealed record Gorunum(string Baslik, Func<UIElement> Ciz);

    readonly ArayuzSektoru _sektor;
    readonly Uygulama _app;
    readonly ContentControl _govde = new();
    readonly TextBlock _durum = Yazi("");
    ContentControl _icerik = new();
    TextBlock _baslik = new();
    Button _geri = new();
    readonly Stack<Gorunum> _gecmis = new();
    Gorunum? _acik;
    bool _ciziliyor;

    public PencereAna(ArayuzSektoru sektor, Uygulama app)
    {
        _sektor = sektor;
        _app = app;
        Title = PencereUygulamasi.Baslik(sektor.Marka);
        Width = 1320;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var durumSeridi = new Border { Child = _durum, Padding = new Thickness(12, 4, 12, 4), BorderThickness = new Thickness(0, 1, 0, 0) };
        durumSeridi.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var kok = new DockPanel();
        DockPanel.SetDock(durumSeridi, Dock.Bottom);
        kok.Children.Add(durumSeridi);
        kok.Children.Add(_govde);
        kok.SetResourceReference(Panel.BackgroundProperty, "CardAltBrush");
        Content = kok;

        app.Bildirim += Bildir;
        _govde.Content = PencereGiris.Olustur(sektor, app, Kabuk);
    }

    /// <summary>Uygulama.Bildir: hata ileti kutusunda, diğerleri durum şeridinde.</summary>
    void Bildir(string tur, string mesaj)
    {
        if (tur == "hata")
        {
            MessageBox.Show(this, mesaj, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _durum.Text = mesaj;
        _durum.Foreground = tur switch { "basari" => Brushes.DarkGreen, "uyari" => Brushes.DarkOrange, _ => Brushes.Black };
    }

    /// <summary>Oturum açıldı: üst şerit, gezinti ve içerik alanı kurulur, pano açılır.</summary>
    void Kabuk()
    {
        var m = _sektor.Marka;
        var firma = Cevir.Metin(_app.Ayar("firma_adi", ""));
        Title = m.Ad + (firma.Length > 0 ? " — " + firma : "") + " · " + m.Surum;

        var kullanici = _app.Kimlik.Kullanici;
        var ust = new DockPanel { LastChildFill = false };
        var cikis = Buton("Çıkış", () =>
        {
            _app.Kimlik.OturumKapat();
            Gezgin.Pencere = null;
            _gecmis.Clear();
            _acik = null;
            Title = PencereUygulamasi.Baslik(m);
            _govde.Content = PencereGiris.Olustur(_sektor, _app, Kabuk);
        });
        cikis.Margin = new Thickness(0);
        DockPanel.SetDock(cikis, Dock.Right);
        ust.Children.Add(cikis);
        var kimlik = Beyaz(kullanici is null ? "" : kullanici.Metin("ad") + " · " + kullanici.Metin("rol"), 13);
        kimlik.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(kimlik, Dock.Right);
        ust.Children.Add(kimlik);
        ust.Children.Add(Beyaz(m.Ad, 18, true));
        ust.Children.Add(Beyaz(firma.Length > 0 ? "   " + firma : "   " + m.Sektor, 13));
        var ustSerit = new Border { Child = ust, Padding = new Thickness(16, 8, 16, 8) };
        ustSerit.SetResourceReference(Border.BackgroundProperty, "AccentBrush");

        var gezinti = new StackPanel { Margin = new Thickness(10) };
        gezinti.Children.Add(Gezinti("Pano", () => Git("Pano", PanoGorunumu)));
        if (_app.Davranis.Sayfalar.Count > 0) gezinti.Children.Add(Bolum("Sayfalar"));
        foreach (var ad in _app.Davranis.Sayfalar.Keys)
            gezinti.Children.Add(Gezinti(Baslik(ad), () => Sayfa(ad, new())));
        if (_app.Davranis.Raporlar.Count > 0) gezinti.Children.Add(Bolum("Raporlar"));
        foreach (var ad in _app.Davranis.Raporlar.Keys)
            gezinti.Children.Add(Gezinti(Baslik(ad), () => Rapor(ad, new())));
        gezinti.Children.Add(Bolum("Kayıtlar"));
        var kalemTablolari = _app.Varliklar.Values.Select(v => v.Kalem).ToHashSet();
        foreach (var (tablo, v) in _app.Varliklar)
            if (!kalemTablolari.Contains(tablo))
                gezinti.Children.Add(Gezinti(v.Baslik, () => Liste(tablo, null)));
        gezinti.Children.Add(Bolum("Sistem"));
        gezinti.Children.Add(Gezinti("Ayarlar", () => Sayfa("__ayarlar", new())));
        var solSerit = new Border { Child = new ScrollViewer { Content = gezinti, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Width = 240, BorderThickness = new Thickness(0, 0, 1, 0) };
        solSerit.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        solSerit.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        _icerik = new ContentControl();
        _baslik = Yazi("", 20, true);
        _geri = Buton("← Geri", () => { if (_gecmis.Count > 0) { _acik = _gecmis.Pop(); Ciz(); } });
        var baslikSeridi = new DockPanel { Margin = new Thickness(16, 12, 16, 0) };
        _geri.VerticalAlignment = VerticalAlignment.Center;
        _geri.Margin = new Thickness(0, 0, 12, 0);
        baslikSeridi.Children.Add(_geri);
        baslikSeridi.Children.Add(_baslik);
        var orta = new DockPanel();
        DockPanel.SetDock(baslikSeridi, Dock.Top);
        orta.Children.Add(baslikSeridi);
        orta.Children.Add(_icerik);

        var kabuk = new DockPanel();
        DockPanel.SetDock(ustSerit, Dock.Top);
        DockPanel.SetDock(solSerit, Dock.Left);
        kabuk.Children.Add(ustSerit);
        kabuk.Children.Add(solSerit);
        kabuk.Children.Add(orta);
        _govde.Content = kabuk;

        Gezgin.Pencere = this;
        Git("Pano", PanoGorunumu);
    }

    static TextBlock Beyaz(string metin, double boyut, bool kalin = false)
    {
        var t = Yazi(metin, boyut, kalin);
        t.Foreground = Brushes.White;
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>Gezinti düğmesi: geçmişi silip görünümü açar.</summary>
    Button Gezinti(string metin, Action ac)
    {
        var b = Buton(metin, () => { _gecmis.Clear(); _acik = null; ac(); });
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Background = Brushes.Transparent;
        b.BorderThickness = new Thickness(0);
        b.Margin = new Thickness(0, 0, 0, 2);
        return b;
    }

    static TextBlock Bolum(string metin)
    {
        var t = Ui.Ipucu(metin.ToUpper(Tr));
        t.Margin = new Thickness(8, 14, 0, 4);
        return t;
    }

    // ── görünümler ─────────────────────────────────────────────────────────────

    /// <summary>Yeni görünüm açar; açık olan geçmişe girer.</summary>
    void Git(string baslik, Func<UIElement> ciz)
    {
        if (_acik is not null) _gecmis.Push(_acik);
        _acik = new Gorunum(baslik, ciz);
        Ciz();
    }

    /// <summary>Açık görünümü yeniden çizer. Çizim sırasında gelen tazeleme (örn. çizerken kaydeden sayfa) atlanır.</summary>
    void Ciz()
    {
        if (_acik is null || _ciziliyor) return;
        _ciziliyor = true;
        _yenilenecek = false;
        _baslik.Text = _acik.Baslik;
        _geri.Visibility = _gecmis.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        try { _icerik.Content = _acik.Ciz(); }
        catch (Exception e) { _icerik.Content = Kaydir(Yazi(e.Message)); }
        finally { _ciziliyor = false; }
    }

    UIElement PanoGorunumu()
    {
        var kok = new StackPanel();
        foreach (var ciz in _app.Davranis.Panolar.Values)
            if (ciz(_app) is { } oge) kok.Children.Add(Kart(Icerik(oge)));
        return Kaydir(kok);
    }

    /// <summary>Sayfa ya da rapor: aynı bağlamla çizilir, böylece bağlamın parametre değişiklikleri Yenile'de kalır.</summary>
    Func<UIElement> SayfaCizici(Func<Uygulama, SayfaBaglami, object?> ciz, Dictionary<string, object?> parametreler)
    {
        var baglam = new SayfaBaglami(parametreler, Yenile);
        return () => Kaydir(Icerik(ciz(_app, baglam)));
    }

    public void Sayfa(string ad, Dictionary<string, object?> parametreler)
    {
        if (ad == "__ayarlar") Git("Ayarlar", () => Kaydir(PencereAyarlar.Olustur(_app)));
        else if (_app.Davranis.Sayfalar.TryGetValue(ad, out var ciz)) Git(Baslik(ad), SayfaCizici(ciz, parametreler));
        else _app.Bildir("hata", "Sayfa bulunamadı: " + ad);
    }

    public void Rapor(string ad, Dictionary<string, object?> parametreler)
    {
        if (_app.Davranis.Raporlar.TryGetValue(ad, out var ciz)) Git(Baslik(ad), SayfaCizici(ciz, parametreler));
        else _app.Bildir("hata", "Rapor bulunamadı: " + ad);
    }

    public void Liste(string tablo, Kosul? filtre) => Git(_app.Varlik(tablo).Baslik, () =>
    {
        var satirlar = _app.Motor.ListeSorgula(tablo, new ListeIstegi { Kosul = filtre }).Kayitlar;
        var ust = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        if (_app.Kimlik.Izin(tablo, "yaz")) ust.Children.Add(Buton("Yeni kayıt", () => YeniKayit(tablo, new Dictionary<string, object?>())));
        if (filtre is { Count: > 0 })
        {
            ust.Children.Add(Buton("Süzgeci kaldır", () => { _acik = null; Liste(tablo, null); }));
            ust.Children.Add(Ui.Ipucu("Süzgeç: " + string.Join(", ", filtre.Select(k => k.Key + " = " + Cevir.Metin(k.Value)))));
        }
        ust.Children.Add(Ui.Ipucu(satirlar.Count + " kayıt · açmak için çift tıklayın"));
        var kok = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(ust, Dock.Top);
        kok.Children.Add(ust);
        kok.Children.Add(Tablo(_app, tablo, satirlar, id => Ac(tablo, id)));
        return kok;
    });

    public void Ac(string tablo, long id) => Git(_app.Varlik(tablo).Baslik + " · " + _app.GorunumAdi(tablo, id), () => KayitGorunumu(tablo, id));

    /// <summary>Kayıt görünümü: işlemler ("sayfa:ad", v=tablo ve id ile) ve belgeler, etiketli alanlar, DetayEk panelleri, kalemler.</summary>
    UIElement KayitGorunumu(string tablo, long id)
    {
        var v = _app.Varlik(tablo);
        if (_app.Bul(tablo, id) is not { } k) return Kaydir(Yazi("Kayıt bulunamadı."));
        var kok = new StackPanel();

        var arac = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        if (_app.Kimlik.Izin(tablo, "yaz"))
        {
            arac.Children.Add(Buton("Düzenle", () => Duzenle(tablo, id)));
            arac.Children.Add(Buton("Sil", () => Sil(tablo, id)));
        }
        for (int i = 0; i < v.Islemler.Count; i++)
        {
            var islem = v.Islemler[i];
            if (_app.Davranis.IslemKosullari.TryGetValue((tablo, i), out var kosul) && !kosul(k, _app)) continue;
            arac.Children.Add(Buton(islem.Etiket, () => Sayfa(islem.Hedef[6..], new() { ["v"] = tablo, ["id"] = id })));
        }
        foreach (var (belge, baslik) in v.Belgeler)
        {
            if (_app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(k, _app)) continue;
            arac.Children.Add(Buton("🖨 " + baslik, () => Gezgin.Yazdir(tablo, id, belge)));
        }
        kok.Children.Add(arac);

        var alanlar = new Grid();
        alanlar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        alanlar.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var a in v.Alanlar.Values)
        {
            var deger = k[a.Ad];
            var d = a.Tur == "ref" && a.Tablo is { } hedef && _app.Varliklar.ContainsKey(hedef) && !Cevir.Bos(deger)
                ? Baglanti(Goster(_app, tablo, a, deger), () => Ac(hedef, Cevir.Tam(deger)))
                : a.Tur == "dosya" && !Cevir.NullVeyaBos(deger)
                    ? Baglanti(Cevir.Metin(deger), () => Ileti.Baglanti(_app.DosyaYolu(Cevir.Metin(deger))))
                    : Yazi(Goster(_app, tablo, a, deger) is { Length: > 0 } s ? s : "—");
            var etiket = Ui.Ipucu(a.Etiket);
            etiket.Margin = new Thickness(0, 3, 12, 3);
            d.Margin = new Thickness(0, 3, 0, 3);
            Satir(alanlar, etiket, d);
        }
        kok.Children.Add(Kart(alanlar));

        foreach (var ek in Davranis.Al(_app.Davranis.DetayEkleri, tablo))
            if (ek(k, _app) is { } oge) kok.Children.Add(Kart(Icerik(oge)));

        if (v.Kalem is { } kalem)
        {
            var p = new StackPanel();
            p.Children.Add(Yazi(_app.Varlik(kalem).Baslik, 14, true));
            p.Children.Add(Tablo(_app, kalem, _app.Kalemler(tablo, id), null, tablo + "_id"));
            kok.Children.Add(Kart(p));
        }
        return Kaydir(kok);
    }

    void Sil(string tablo, long id)
    {
        if (MessageBox.Show(this, "Bu kayıt silinsin mi?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { _app.Sil(tablo, id); }
        catch (Hata e)
        {
            MessageBox.Show(this, e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_gecmis.Count > 0) { _acik = _gecmis.Pop(); Ciz(); }
        else Liste(tablo, null);
    }

    public bool Duzenle(string tablo, long id)
        => YazabilirMi(tablo) && PencereDuzenleyici.Ac(this, _app, tablo, id, null) is not null;

    public void YeniKayit(string tablo, IDictionary<string, object?> varsayilanlar)
    {
        if (YazabilirMi(tablo) && PencereDuzenleyici.Ac(this, _app, tablo, null, varsayilanlar) is { } id) Ac(tablo, id);
    }

    /// <summary>Motor yetkiyi denetlemez: düzenleyici açılmadan önce burada bakılır.</summary>
    bool YazabilirMi(string tablo)
    {
        if (_app.Kimlik.Izin(tablo, "yaz")) return true;
        _app.Bildir("hata", _app.Varlik(tablo).Baslik + ": kayıt yazma yetkiniz yok.");
        return false;
    }

    bool _yenilenecek;

    /// <summary>Tazeleme isteği (KayitIslemleri.Duyur, SayfaBaglami.Yenile): bir tıklamanın istekleri tek çizimde birleşir.</summary>
    public void Yenile()
    {
        if (_ciziliyor || _yenilenecek) return;
        _yenilenecek = true;
        Dispatcher.BeginInvoke(() => { if (_yenilenecek) Ciz(); });
    }
}
