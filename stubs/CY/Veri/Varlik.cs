// Stand-in for the shared shell CY (CY.Veri): the sector's entity definitions, read from its Varliklar.json.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CY.Veri;

/// <summary>Bir tablonun tanımı (Varliklar.json'daki bir giriş).</summary>
public sealed class VarlikTanimi
{
    [JsonIgnore] public string Ad { get; set; } = "";
    public string Baslik { get; set; } = "";
    /// <summary>GorunumAdi'nın gösterdiği alan.</summary>
    public string? Gorunum { get; set; }
    /// <summary>Eklemede otomatik numara alan alan ve öneki (ÖNEK-yyyy-00001).</summary>
    public string? Numara { get; set; }
    public string? Onek { get; set; }
    /// <summary>Kalemlerin tablosu; bağ kolonu "&lt;bu tablo&gt;_id".</summary>
    public string? Kalem { get; set; }
    /// <summary>Yazabilen roller (yönetici her zaman yazar).</summary>
    public List<string> Yazanlar { get; set; } = [];
    /// <summary>Belge adı → başlık.</summary>
    public OrderedDictionary<string, string> Belgeler { get; set; } = new();
    /// <summary>Kayıt işlemleri; sıra numarası IslemKosulu'nun numarasıdır.</summary>
    public List<IslemTanimi> Islemler { get; set; } = [];
    public OrderedDictionary<string, AlanTanimi> Alanlar { get; set; } = new();

    public AlanTanimi? Alan(string alan) => Alanlar.TryGetValue(alan, out var a) ? a : null;

    /// <summary>Programın gömülü Varliklar.json kaynağını okur.</summary>
    public static OrderedDictionary<string, VarlikTanimi> Oku(Assembly derleme)
    {
        using var akis = derleme.GetManifestResourceStream("Varliklar.json")
            ?? throw new InvalidOperationException("Varliklar.json kaynağı bulunamadı.");
        var sonuc = JsonSerializer.Deserialize<OrderedDictionary<string, VarlikTanimi>>(akis, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        foreach (var (ad, v) in sonuc)
        {
            v.Ad = ad;
            foreach (var (alanAd, a) in v.Alanlar) a.Ad = alanAd;
        }
        return sonuc;
    }
}

/// <summary>Bir kolonun tanımı. Tür: metin, tam, ondalik, tarih, tarihsaat, onay, ref (tablo ile), secim, coklu, dosya.</summary>
public sealed class AlanTanimi
{
    [JsonIgnore] public string Ad { get; set; } = "";
    public string Etiket { get; set; } = "";
    public string Tur { get; set; } = "metin";
    /// <summary>ref alanının gösterdiği tablo.</summary>
    public string? Tablo { get; set; }
    /// <summary>secim ve coklu alanların kod → etiket listesi.</summary>
    public OrderedDictionary<string, string>? Secenekler { get; set; }
    /// <summary>Seçim rozetinin kod → renk (kirmizi, sari, turuncu, yesil, mavi, mor); olmayan gri.</summary>
    public Dictionary<string, string>? Renkler { get; set; }
}

/// <summary>Kayıt ekranındaki işlem düğmesi. Hedef: "sayfa:ad"; sayfa v = tablo ve id = kayıt ile açılır.</summary>
public sealed class IslemTanimi
{
    public string Etiket { get; set; } = "";
    public string Hedef { get; set; } = "";
}
