// Stand-in for the shared shell CY (CY.Veri): conversions of loose values (database cells, form input) to text, numbers and dates.
using System.Collections;
using System.Globalization;

namespace CY.Veri;

/// <summary>Gevşek değer dönüşümleri; boş/geçersiz değer 0, "" ya da null olur.</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] TarihBicimleri =
    [
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "dd.MM.yyyy", "dd.MM.yyyy HH:mm",
    ];

    public static string Metin(object? x) => x switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        double d => double.IsFinite(d) && Math.Abs(d) < 7.9e27 ? ((decimal)d).ToString(Inv) : d.ToString("R", Inv),
        float f => Metin((double)f),
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IEnumerable<string> dizi => string.Join(",", dizi),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? "",
    };

    /// <summary>Tam sayı; ondalık kısım atılır (PHP (int)).</summary>
    public static long Tam(object? x)
    {
        switch (x)
        {
            case null or DBNull: return 0;
            case long l: return l;
            case int i: return i;
            case bool b: return b ? 1 : 0;
            case string s:
                s = s.Trim();
                if (long.TryParse(s, NumberStyles.Integer, Inv, out var t)) return t;
                return (long)Math.Truncate(Ondalik(s));
            default:
                try { return (long)Math.Truncate(Ondalik(x)); } catch (OverflowException) { return 0; }
        }
    }

    public static decimal Ondalik(object? x)
    {
        switch (x)
        {
            case null or DBNull: return 0;
            case decimal m: return m;
            case bool b: return b ? 1 : 0;
            case double or float:
                var d = Convert.ToDouble(x, Inv);
                return double.IsFinite(d) && Math.Abs(d) < 7.9e27 ? (decimal)d : 0;
            case string s:
                s = s.Trim();
                if (decimal.TryParse(s, NumberStyles.Float, Inv, out var v)) return v;
                if (decimal.TryParse(s.Replace(',', '.'), NumberStyles.Float, Inv, out v)) return v;
                return 0;
            case IConvertible c:
                try { return c.ToDecimal(Inv); } catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return 0; }
            default: return 0;
        }
    }

    /// <summary>PHP empty(): null, DBNull, "", "0" ve sayısal 0 boştur.</summary>
    public static bool Bos(object? x) => x switch
    {
        null or DBNull => true,
        string s => s.Length == 0 || s == "0",
        bool b => !b,
        long or int or short or byte or decimal or double or float => Ondalik(x) == 0,
        ICollection c => c.Count == 0,
        _ => false,
    };

    /// <summary>Yalnızca null, DBNull ya da "" (0 bir değerdir).</summary>
    public static bool NullVeyaBos(object? x) => x is null or DBNull || x is string { Length: 0 };

    /// <summary>PHP is_numeric.</summary>
    public static bool SayisalMi(object? x) => x switch
    {
        null or DBNull or bool => false,
        string s => s.Trim().Length > 0 && double.TryParse(s, NumberStyles.Float, Inv, out _),
        long or int or short or byte or decimal or double or float => true,
        _ => false,
    };

    public static DateTime? Tarih(object? x)
    {
        switch (x)
        {
            case DateTime t: return t;
            case null or DBNull: return null;
        }
        var s = Metin(x).Trim();
        if (s.Length == 0) return null;
        if (DateTime.TryParseExact(s, TarihBicimleri, Inv, DateTimeStyles.None, out var d)) return d;
        return DateTime.TryParse(s, Inv, DateTimeStyles.None, out d) ? d : null;
    }
}
