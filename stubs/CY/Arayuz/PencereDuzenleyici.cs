// Stand-in for the shared shell CY (CY.Arayuz): the record editor, a modal window with one input per column of the
// definitions (by type) and the child items as editable rows; saves through Uygulama.Kaydet and shows a Hata.
// WPF; reached only from PencereUygulamasi.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using static CY.Arayuz.PencereOrtak;

namespace CY.Arayuz;

sealed class PencereDuzenleyici : Window
{
    /// <summary>Bir kalem satırı: saklanan kalem (id'siz) ve girdileri.</summary>
    sealed class KalemSatiri(Kayit taban)
    {
        public Kayit Taban { get; } = taban;
        public List<(string Alan, Func<object?> Oku)> Girdiler { get; } = [];
    }

    readonly Uygulama _app;
    readonly string _tablo;
    readonly long? _id;
    /// <summary>Yeni kayıtta girdisi olmayan varsayılanlar da yazılır (örn. tur).</summary>
    readonly Kayit _ek = new();
    readonly List<(string Alan, Func<object?> Oku)> _girdiler = [];
    readonly List<KalemSatiri>? _kalemler;
    readonly StackPanel _kalemPaneli = new();
    readonly Dictionary<string, List<(object Id, string Ad)>> _refler = new();
    long? _kaydedilen;

    /// <summary>Düzenleyiciyi kalıcı pencere olarak açar (id null ise yeni kayıt); kaydedilirse kaydın id'si döner.</summary>
    public static long? Ac(Window sahip, Uygulama app, string tablo, long? id, IDictionary<string, object?>? varsayilanlar)
    {
        var p = new PencereDuzenleyici(app, tablo, id, varsayilanlar) { Owner = sahip };
        return p.ShowDialog() == true ? p._kaydedilen : null;
    }

    PencereDuzenleyici(Uygulama app, string tablo, long? id, IDictionary<string, object?>? varsayilanlar)
    {
        _app = app;
        _tablo = tablo;
        _id = id;
        var v = app.Varlik(tablo);
        Title = (id is null ? "Yeni kayıt · " : "Düzenle · ") + v.Baslik;
        Width = 920;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Kayit deger;
        if (id is { } i) deger = app.Bul(tablo, i) ?? new Kayit();
        else
        {
            deger = new Kayit();
            if (app.Davranis.Varsayilanlar.TryGetValue(tablo, out var kayitli))
                foreach (var (alan, hesapla) in kayitli) deger[alan] = hesapla(app);
            foreach (var (alan, d) in varsayilanlar!)
                if (d is not null) deger[alan] = _ek[alan] = d;
        }

        var form = new Grid();
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        form.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var a in v.Alanlar.Values)
        {
            if (a.Ad == v.Numara) continue;
            var (kutu, oku) = Girdi(tablo, a, deger[a.Ad]);
            _girdiler.Add((a.Ad, oku));
            var etiket = Yazi(a.Etiket);
            etiket.Margin = new Thickness(0, 4, 12, 4);
            kutu.Margin = new Thickness(0, 3, 0, 3);
            Satir(form, etiket, kutu);
        }
        var kok = new StackPanel { Margin = new Thickness(16) };
        kok.Children.Add(form);

        if (v.Kalem is { } kalemTablo)
        {
            _kalemler = [];
            var kalemVarlik = app.Varlik(kalemTablo);
            var kolonlar = kalemVarlik.Alanlar.Values.Where(a => a.Ad != tablo + "_id" && a.Ad != kalemVarlik.Numara).ToList();
            var basliklar = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var a in kolonlar) basliklar.Children.Add(new TextBlock { Text = a.Etiket, Width = 156, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            var kalemAlani = new StackPanel();
            kalemAlani.Children.Add(basliklar);
            kalemAlani.Children.Add(_kalemPaneli);
            foreach (var k in id is { } kayitId ? app.Kalemler(tablo, kayitId) : new List<Kayit>()) KalemEkle(kalemTablo, kolonlar, k);
            var baslik = Yazi(kalemVarlik.Baslik, 15, true);
            baslik.Margin = new Thickness(0, 16, 0, 6);
            kok.Children.Add(baslik);
            kok.Children.Add(new ScrollViewer { Content = kalemAlani, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
            kok.Children.Add(Buton("Kalem ekle", () => KalemEkle(kalemTablo, kolonlar, new Kayit())));
        }

        var kaydet = Buton("Kaydet", Kaydet);
        kaydet.IsDefault = true;
        var vazgec = Buton("Vazgeç", () => DialogResult = false);
        vazgec.IsCancel = true;
        var alt = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16, 8, 8, 8) };
        alt.Children.Add(kaydet);
        alt.Children.Add(vazgec);
        var govde = new DockPanel();
        DockPanel.SetDock(alt, Dock.Bottom);
        govde.Children.Add(alt);
        govde.Children.Add(new ScrollViewer { Content = kok, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = govde;
    }

    void KalemEkle(string kalemTablo, List<AlanTanimi> kolonlar, Kayit kalem)
    {
        var s = new KalemSatiri(kalem.Kopya());
        s.Taban.Remove("id");
        var satir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        foreach (var a in kolonlar)
        {
            var (kutu, oku) = Girdi(kalemTablo, a, kalem[a.Ad]);
            kutu.Width = 150;
            kutu.Margin = new Thickness(0, 0, 6, 0);
            satir.Children.Add(kutu);
            s.Girdiler.Add((a.Ad, oku));
        }
        var sil = Buton("Sil", () => { _kalemPaneli.Children.Remove(satir); _kalemler!.Remove(s); });
        sil.Margin = new Thickness(0);
        satir.Children.Add(sil);
        _kalemPaneli.Children.Add(satir);
        _kalemler!.Add(s);
    }

    /// <summary>Alanın türüne göre girdi ve değerini okuyan işlev (boş girdi null).</summary>
    (FrameworkElement Kutu, Func<object?> Oku) Girdi(string tablo, AlanTanimi a, object? deger)
    {
        switch (a.Tur)
        {
            case "onay":
            {
                var c = new CheckBox { IsChecked = !Cevir.Bos(deger), VerticalAlignment = VerticalAlignment.Center };
                return (c, () => c.IsChecked == true ? 1 : 0);
            }
            case "tarih":
            {
                var d = new DatePicker { SelectedDate = Cevir.Tarih(deger) };
                return (d, () => d.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            case "secim":
                return Secim((a.Secenekler ?? new()).Select(s => ((object)s.Key, s.Value)), Cevir.Metin(deger));
            case "ref":
                return Secim(a.Tablo is null ? [] : RefSatirlari(a.Tablo), Cevir.Bos(deger) ? null : Cevir.Tam(deger));
            case "coklu":
            {
                var secili = Cevir.Metin(deger).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
                var w = new WrapPanel();
                foreach (var (kod, etiket) in a.Secenekler ?? new())
                    w.Children.Add(new CheckBox { Content = etiket, Tag = kod, IsChecked = secili.Contains(kod), Margin = new Thickness(0, 2, 12, 2) });
                return (w, () =>
                {
                    // Saklı kodlar saklı sırasını korur (dokunulmayan alan aynen geri okunur); yeni işaretlenenler arkaya eklenir.
                    var isaretli = w.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
                    var kodlar = secili.Where(isaretli.Contains).Concat(isaretli.Except(secili)).ToList();
                    return kodlar.Count == 0 ? null : string.Join(",", kodlar);
                });
            }
            case "tam":
            case "ondalik":
            {
                var t = new TextBox { TextAlignment = TextAlignment.Right };
                if (!Cevir.NullVeyaBos(deger)) t.Text = a.Tur == "tam" ? Cevir.Tam(deger).ToString(Tr) : Cevir.Ondalik(deger).ToString(Tr);
                return (t, () => Sayi(a, t.Text.Trim()));
            }
            default:
            {
                var t = new TextBox { Text = Cevir.Metin(deger) };
                if (a.Tur == "tarihsaat") t.ToolTip = "yyyy-aa-gg ss:dd:nn";
                return (t, () => t.Text.Trim() is { Length: > 0 } s ? s : null);
            }
        }
    }

    /// <summary>Sayı kutusunun değeri: Türkçe ya da noktalı yazım; boş null.</summary>
    static object? Sayi(AlanTanimi a, string metin)
    {
        if (metin.Length == 0) return null;
        if (a.Tur == "tam" && long.TryParse(metin, NumberStyles.Integer, Tr, out var tam)) return tam;
        if (a.Tur == "ondalik" && decimal.TryParse(metin, NumberStyles.Number, metin.Contains(',') ? Tr : CultureInfo.InvariantCulture, out var d)) return d;
        throw new Hata(a.Etiket + ": sayı girin.");
    }

    /// <summary>Seçim kutusu: boş seçenek ve öğeler; okunan değer seçilen öğenin değeri.</summary>
    static (FrameworkElement, Func<object?>) Secim(IEnumerable<(object Deger, string Etiket)> ogeler, object? secili)
    {
        var c = new ComboBox();
        c.Items.Add(new ComboBoxItem { Content = "—" });
        foreach (var (d, e) in ogeler)
        {
            var oge = new ComboBoxItem { Content = e, Tag = d };
            c.Items.Add(oge);
            if (Equals(d, secili)) c.SelectedItem = oge;
        }
        if (c.SelectedItem is null) c.SelectedIndex = 0;
        return (c, () => (c.SelectedItem as ComboBoxItem)?.Tag);
    }

    /// <summary>ref alanının seçenekleri: bağlı tablonun satırları görünüm alanıyla (pencere başına bir kez okunur).</summary>
    List<(object Id, string Ad)> RefSatirlari(string tablo)
    {
        if (_refler.TryGetValue(tablo, out var l)) return l;
        var g = _app.Varlik(tablo).Gorunum;
        l = g is null
            ? _app.Db.KolonTam($"SELECT `id` FROM `{tablo}` ORDER BY `id`").Select(id => ((object)id, _app.GorunumAdi(tablo, id))).ToList()
            : _app.Db.Satirlar($"SELECT `id`, `{g}` FROM `{tablo}` ORDER BY `{g}`").Select(r => ((object)r.Id, r.Metin(g))).ToList();
        return _refler[tablo] = l;
    }

    void Kaydet()
    {
        try
        {
            var veri = _ek.Kopya();
            foreach (var (alan, oku) in _girdiler)
            {
                var d = oku();
                if (_id is null && d is null) { veri.Remove(alan); continue; }
                veri[alan] = d;
            }
            var kalemler = _kalemler?.Select(s =>
            {
                var k = s.Taban.Kopya();
                foreach (var (alan, oku) in s.Girdiler) k[alan] = oku();
                return k;
            }).ToList();
            _kaydedilen = _app.Kaydet(_tablo, veri, _id, kalemler);
            DialogResult = true;
        }
        catch (Hata e) { MessageBox.Show(this, e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
