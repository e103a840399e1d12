// Stand-in for the shared shell CY (CY.Veri): the list query the list screen shows, and the translation of a Kosul into SQL.
using System.Collections;

namespace CY.Veri;

public sealed class ListeIstegi
{
    public Kosul? Kosul { get; set; }
    public int Adet { get; set; }
}

public sealed class ListeSonucu
{
    public List<Kayit> Kayitlar { get; init; } = [];
}

/// <summary>Liste ekranının sorgusu: tablonun ListeKosul'u ve sanal alanlar eklenir.</summary>
public sealed class VeriMotoru
{
    static readonly string[] Islecler = ["=", "!=", "<", "<=", ">"];
    readonly Uygulama _app;

    internal VeriMotoru(Uygulama app) => _app = app;

    public ListeSonucu ListeSorgula(string tablo, ListeIstegi istek)
    {
        var kosul = istek.Kosul ?? new Kosul();
        if (_app.Davranis.ListeKosullari.TryGetValue(tablo, out var ek)) kosul += ek(_app);
        return new ListeSonucu { Kayitlar = _app.Listele(tablo, kosul, "id DESC") };
    }

    /// <summary>" WHERE …" (koşul yoksa ""); değerler args'a eklenir. Dizi IN, null IS NULL, "!=" NULL'ları da kapsar.</summary>
    internal static string Nerede(Kosul? kosul, List<object?> args)
    {
        if (kosul is null || kosul.Count == 0) return "";
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in kosul)
        {
            var p = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var alan = $"`{p[0]}`";
            var op = p.Length > 1 ? p[1].Trim() : "=";
            if (!Islecler.Contains(op)) throw new ArgumentException("Geçersiz koşul işleci: " + anahtar);
            if (deger is IEnumerable dizi and not string)
            {
                var ogeler = dizi.Cast<object?>().ToList();
                args.AddRange(ogeler);
                parcalar.Add($"{alan} IN ({string.Join(", ", ogeler.Select(_ => "?"))})");
            }
            else if (deger is null && op is "=" or "!=") parcalar.Add(op == "=" ? $"{alan} IS NULL" : $"{alan} IS NOT NULL");
            else
            {
                args.Add(deger);
                parcalar.Add(op == "!=" ? $"{alan} IS NOT ?" : $"{alan} {op} ?");
            }
        }
        return " WHERE " + string.Join(" AND ", parcalar);
    }
}
