// Stand-in for the shared shell CY (CY.Arayuz): the input fields that the Ui helpers return (choice, number,
// money, text, date, check box), each a label over a standard WPF control that holds and returns its value.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CY.Arayuz;

/// <summary>Etiketli alanların ortak kabı: üstte etiket (zorunluysa "*"), altında denetim.</summary>
public abstract class AlanTemeli : StackPanel
{
    protected AlanTemeli(string? etiket, bool zorunlu = false)
    {
        if (etiket is null) return;
        var yazi = new TextBlock { Text = etiket + (zorunlu ? " *" : ""), FontSize = 12, Margin = new Thickness(0, 0, 0, 4) };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Children.Add(yazi);
    }
}

/// <summary>Açılır seçim listesi. altyazi verilirse boş seçimi temsil eden ilk satırdır.</summary>
public sealed class SecimAlani : AlanTemeli
{
    readonly ComboBox _liste = new();

    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? altyazi, bool doldurma,
        Action<string?>? degisince, string? ipucu) : base(etiket)
    {
        if (!doldurma) HorizontalAlignment = HorizontalAlignment.Left;
        _liste.ToolTip = ipucu;
        // İçerik metindir: seçim kutusu hazır bir öğeyi ancak açılır liste bir kez çizildikten sonra gösterebilir.
        if (altyazi is not null)
        {
            var bos = new ComboBoxItem { Content = altyazi };
            bos.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
            _liste.Items.Add(bos);
        }
        foreach (var o in ogeler)
            _liste.Items.Add(new ComboBoxItem { Content = o.Metin, Tag = o.Deger, ContentTemplate = o.Renk is null ? null : RenkliSablon(o.Renk) });
        SeciliDeger = secili;
        if (degisince is not null) _liste.SelectionChanged += (_, _) => degisince(SeciliDeger);
        Children.Add(_liste);
    }

    /// <summary>Renkli öğe: metnin solunda renk noktası; şablon olduğundan seçim kutusunda da çizilir.</summary>
    static DataTemplate RenkliSablon(string renk)
    {
        var nokta = new FrameworkElementFactory(typeof(Ellipse));
        nokta.SetValue(WidthProperty, 9d);
        nokta.SetValue(HeightProperty, 9d);
        nokta.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
        nokta.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        nokta.SetValue(Shape.FillProperty, new SolidColorBrush(RenkAraclari.Coz(renk)));
        var yazi = new FrameworkElementFactory(typeof(TextBlock));
        yazi.SetBinding(TextBlock.TextProperty, new Binding());
        var satir = new FrameworkElementFactory(typeof(StackPanel));
        satir.SetValue(OrientationProperty, Orientation.Horizontal);
        satir.AppendChild(nokta);
        satir.AppendChild(yazi);
        return new DataTemplate { VisualTree = satir };
    }

    /// <summary>Seçili öğenin değeri; boş seçimde null. Listede olmayan değer seçimi kaldırır.</summary>
    public string? SeciliDeger
    {
        get => (_liste.SelectedItem as ComboBoxItem)?.Tag as string;
        set => _liste.SelectedItem = _liste.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == value);
    }
}

/// <summary>Sayı kutusu: virgül ya da nokta ondalık kabul eder, basamağa yuvarlar, min/maks'a kırpar.</summary>
public class SayiAlani : AlanTemeli
{
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    readonly TextBox _kutu = new() { TextAlignment = TextAlignment.Right };
    readonly int _basamak;
    readonly decimal? _min, _maks;

    public SayiAlani(string? etiket, decimal? deger, int basamak, string? birim, bool zorunlu, Action<decimal?>? degisince,
        string? ipucu, decimal? min, decimal? maks) : base(etiket, zorunlu)
    {
        _basamak = basamak;
        _min = min;
        _maks = maks;
        _kutu.ToolTip = ipucu;
        Deger = deger;
        // Odak çıkınca yazılan sayı biçimine getirilir; okunamayan metin olduğu gibi kalır (Deger null döner).
        _kutu.LostFocus += (_, _) => { if (Oku() is { } d) _kutu.Text = Bicimle(d); };
        if (degisince is not null) _kutu.TextChanged += (_, _) => degisince(Deger);
        var satir = new DockPanel();
        if (birim is not null)
        {
            var b = new TextBlock { Text = birim, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(b, Dock.Right);
            satir.Children.Add(b);
        }
        satir.Children.Add(_kutu);
        Children.Add(satir);
    }

    /// <summary>false ise gereksiz sıfırlar yazılmaz (12,50 yerine 12,5).</summary>
    public bool SabitBasamak { get; set; } = true;

    public decimal? Deger
    {
        get => Oku();
        set => _kutu.Text = value is { } d ? Bicimle(d) : "";
    }

    decimal? Oku()
    {
        var m = _kutu.Text.Trim().Replace(" ", "");
        if (m.Length == 0) return null;
        // "1.234,5" ve "1234,5" Türkçe; virgülsüz "12.5" noktalı ondalıktır.
        if (m.Contains(',')) m = m.Replace(".", "").Replace(',', '.');
        if (!decimal.TryParse(m, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return null;
        d = Math.Round(d, _basamak, MidpointRounding.AwayFromZero);
        if (_min is { } a && d < a) d = a;
        if (_maks is { } b && d > b) d = b;
        return d;
    }

    string Bicimle(decimal d)
        => d.ToString(_basamak == 0 ? "0" : "0." + new string(SabitBasamak ? '0' : '#', _basamak), Tr);
}

/// <summary>Para kutusu: iki basamaklı, ₺ birimli sayı alanı.</summary>
public sealed class ParaAlani(string? etiket, decimal? deger)
    : SayiAlani(etiket, deger, 2, "₺", false, null, null, null, null);

/// <summary>Metin kutusu (tek ya da çok satır); altyazi boşken kutuda silik ipucu olarak görünür.</summary>
public sealed class MetinAlani : AlanTemeli
{
    public MetinAlani(string? etiket, string? deger, string? altyazi, int? maksUzunluk, bool cokSatir, bool zorunlu)
        : base(etiket, zorunlu)
    {
        Kutu = new TextBox { Text = deger ?? "", MaxLength = maksUzunluk ?? 0 };
        if (cokSatir)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.MinHeight = 72;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        if (altyazi is null) { Children.Add(Kutu); return; }
        var ipucu = new TextBlock { Text = altyazi, IsHitTestVisible = false, Margin = new Thickness(5, 3, 5, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        ipucu.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        void Goster() => ipucu.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Kutu.TextChanged += (_, _) => Goster();
        Goster();
        Children.Add(new Grid { Children = { Kutu, ipucu } });
    }

    public TextBox Kutu { get; }
    public string Deger => Kutu.Text;
}

/// <summary>Tarih seçici.</summary>
public sealed class TarihAlani : AlanTemeli
{
    readonly DatePicker _secici;

    public TarihAlani(string? etiket, DateTime? deger, bool doldurma) : base(etiket)
    {
        if (!doldurma) HorizontalAlignment = HorizontalAlignment.Left;
        _secici = new DatePicker { SelectedDate = deger };
        Children.Add(_secici);
    }

    public DateTime? Deger => _secici.SelectedDate;
}

/// <summary>Onay kutusu; uzun etiket satıra sığmazsa kayar.</summary>
public sealed class OnayAlani : CheckBox
{
    public OnayAlani(string etiket, bool deger)
    {
        Content = new TextBlock { Text = etiket, TextWrapping = TextWrapping.Wrap };
        IsChecked = deger;
    }

    public bool Deger => IsChecked == true;
}
