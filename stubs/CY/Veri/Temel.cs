// Stand-in for the shared shell CY (CY.Veri): records, conditions and the small value types of the data engine.
namespace CY.Veri;

/// <summary>Bir tablo satırı; olmayan alan null döner.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }
    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var v) ? v : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Cevir.Metin(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public decimal? OndalikVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Cevir.Ondalik(this[alan]);
    public bool Bool(string alan) => !Cevir.Bos(this[alan]);
    public Kayit Kopya() => new(this);
}

/// <summary>Sorgu koşulu: anahtar "alan" ya da "alan op" (op: != &lt; &lt;= &gt;); dizi IN, null IS NULL demektir.</summary>
public class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.Ordinal) { }

    public new object? this[string anahtar]
    {
        get => TryGetValue(anahtar, out var v) ? v : null;
        set => base[anahtar] = value;
    }

    public bool Var(string anahtar) => ContainsKey(anahtar);

    public static Kosul operator +(Kosul a, Kosul b)
    {
        var k = new Kosul();
        foreach (var (ad, deger) in a) k[ad] = deger;
        foreach (var (ad, deger) in b) k[ad] = deger;
        return k;
    }
}

/// <summary>Kullanıcıya gösterilen iş kuralı hatası; kaydı geri alır.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Alan bazında doğrulama hataları.</summary>
public class DogrulamaHatasi : Hata
{
    public Dictionary<string, string> Hatalar { get; }
    public DogrulamaHatasi(Dictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values)) => Hatalar = hatalar;
}

public class KaydetSecenek
{
    /// <summary>Değişiklik bildirimi gönderilmez.</summary>
    public bool Sessiz { get; set; }
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}

/// <summary>Uygulamanın saati.</summary>
public static class Saat
{
    public static DateTime Simdi => DateTime.Now;
    public static DateTime Bugun => DateTime.Today;
}

/// <summary><c>x.Bos()</c>: <see cref="Cevir.Bos"/>.</summary>
public static class VeriUzantilari
{
    public static bool Bos(this object? x) => Cevir.Bos(x);
}
