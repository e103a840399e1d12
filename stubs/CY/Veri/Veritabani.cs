// Stand-in for the shared shell CY (CY.Veri): the SQLite connection. "?" parameters, rows as Kayit, raw insert/update, nesting transactions (savepoints).
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>SQLite bağlantısı; "?" parametreler, iç içe işlem (savepoint).</summary>
public sealed class Veritabani
{
    readonly SqliteConnection _baglanti;
    readonly Dictionary<string, HashSet<string>> _sutunlar = new(StringComparer.Ordinal);
    int _derinlik;

    internal Veritabani(string dosya)
    {
        _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya }.ToString());
        _baglanti.Open();
    }

    public Kayit? Satir(string sql, params object?[] args) => Satirlar(sql, args).FirstOrDefault();

    public List<Kayit> Satirlar(string sql, params object?[] args) => Satirlar(sql, (IEnumerable<object?>)args);
    public List<Kayit> Satirlar(string sql, IEnumerable<object?> args)
    {
        using var komut = Komut(sql, args);
        using var okur = komut.ExecuteReader();
        var liste = new List<Kayit>();
        while (okur.Read())
        {
            var k = new Kayit();
            for (int i = 0; i < okur.FieldCount; i++) k[okur.GetName(i)] = okur.IsDBNull(i) ? null : okur.GetValue(i);
            liste.Add(k);
        }
        return liste;
    }

    public object? Deger(string sql, params object?[] args) => Deger(sql, (IEnumerable<object?>)args);
    public object? Deger(string sql, IEnumerable<object?> args)
    {
        using var komut = Komut(sql, args);
        return komut.ExecuteScalar() is { } v and not DBNull ? v : null;
    }

    public long DegerTam(string sql, params object?[] args) => Cevir.Tam(Deger(sql, args));
    public long DegerTam(string sql, IEnumerable<object?> args) => Cevir.Tam(Deger(sql, args));
    public string? DegerMetin(string sql, params object?[] args) => Deger(sql, args) is { } v ? Cevir.Metin(v) : null;
    public decimal DegerOndalik(string sql, params object?[] args) => Cevir.Ondalik(Deger(sql, args));
    public List<object?> Kolon(string sql, params object?[] args)
    {
        using var komut = Komut(sql, args);
        using var okur = komut.ExecuteReader();
        var liste = new List<object?>();
        while (okur.Read()) liste.Add(okur.IsDBNull(0) ? null : okur.GetValue(0));
        return liste;
    }
    public List<long> KolonTam(string sql, params object?[] args) => Kolon(sql, args).Select(Cevir.Tam).ToList();
    public int Sorgu(string sql, params object?[] args) => Sorgu(sql, (IEnumerable<object?>)args);
    public int Sorgu(string sql, IEnumerable<object?> args)
    {
        using var komut = Komut(sql, args);
        return komut.ExecuteNonQuery();
    }

    /// <summary>Kancasız ham ekleme; yeni id döner.</summary>
    public long Ekle(string tablo, IDictionary<string, object?> veri)
    {
        var alanlar = veri.Keys.Where(a => a != "id").ToList();
        var sql = $"INSERT INTO `{tablo}` ({string.Join(", ", alanlar.Select(a => $"`{a}`"))}) VALUES ({string.Join(", ", alanlar.Select(_ => "?"))})";
        Sorgu(sql, alanlar.Select(a => veri[a]));
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Kancasız ham güncelleme.</summary>
    public void Guncelle(string tablo, IDictionary<string, object?> veri, long id)
    {
        var alanlar = veri.Keys.Where(a => a != "id").ToList();
        if (alanlar.Count == 0) return;
        Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Select(a => $"`{a}` = ?"))} WHERE `id` = ?",
            alanlar.Select(a => veri[a]).Append(id));
    }

    /// <summary>İşlem; iç içe çağrılar savepoint olur. Hata fırlarsa bu düzeydeki her şey geri alınır.</summary>
    public void Islem(Action islem)
    {
        var ad = "sp" + ++_derinlik;
        Sorgu("SAVEPOINT " + ad);
        try
        {
            islem();
            Sorgu("RELEASE " + ad);
        }
        catch
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            throw;
        }
        finally { _derinlik--; }
    }

    /// <summary>Tablonun kolonları (yoksa boş).</summary>
    internal HashSet<string> Sutunlar(string tablo)
    {
        if (!_sutunlar.TryGetValue(tablo, out var s))
            _sutunlar[tablo] = s = Kolon($"SELECT name FROM pragma_table_info('{tablo.Replace("'", "''")}')").Select(Cevir.Metin).ToHashSet(StringComparer.Ordinal);
        return s;
    }

    SqliteCommand Komut(string sql, IEnumerable<object?> args)
    {
        var komut = _baglanti.CreateCommand();
        var sb = new StringBuilder(sql.Length + 16);
        char tirnak = '\0';
        int n = 0;
        foreach (var c in sql)
        {
            if (tirnak != '\0') { if (c == tirnak) tirnak = '\0'; }
            else if (c is '\'' or '"' or '`') tirnak = c;
            else if (c == '?') { sb.Append("@p").Append(n++); continue; }
            sb.Append(c);
        }
        komut.CommandText = sb.ToString();
        int i = 0;
        foreach (var a in args)
            komut.Parameters.AddWithValue("@p" + i++, a switch
            {
                null => DBNull.Value,
                decimal m => (double)m,
                _ => a,
            });
        return komut;
    }
}
