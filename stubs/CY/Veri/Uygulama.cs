// Stand-in for the shared shell CY (CY.Veri): the application. Opens the data folder's SQLite file, creates the schema
// from the sector's definitions, and runs the record engine (Kaydet, Sil, Bul, Listele) with the sector's hooks; settings.
using System.Globalization;
using System.IO;
using CY.Arayuz;

namespace CY.Veri;

/// <summary>Uygulama: veritabanı, kimlik, tanımlar ve sektörün kancaları.</summary>
public sealed class Uygulama
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    Dictionary<string, object?>? _ayarlar;

    /// <summary>Klasördeki veri.db'yi açar (yoksa kurar) ve şemayı tanımlardan oluşturur.</summary>
    public Uygulama(string klasor, OrderedDictionary<string, VarlikTanimi> varliklar, Davranis davranis)
    {
        Directory.CreateDirectory(klasor);
        Klasor = Path.GetFullPath(klasor);
        Varliklar = varliklar;
        Davranis = davranis;
        Db = new Veritabani(Path.Combine(Klasor, "veri.db"));
        Kimlik = new Kimlik(this);
        Motor = new VeriMotoru(this);
        SemaKur();
    }

    public string Klasor { get; }
    public Davranis Davranis { get; }
    public OrderedDictionary<string, VarlikTanimi> Varliklar { get; }
    public Veritabani Db { get; }
    public Kimlik Kimlik { get; }
    public VeriMotoru Motor { get; }
    /// <summary>Pencere açıkken Bildir'i gösterir; yoksa standart hataya yazılır.</summary>
    public event Action<string, string>? Bildirim;

    /// <summary>
    /// Tek işlemde: saklı satır (eski) üstüne veri; eklemede varsayılanlar, numara ve denetim kolonları; KaydetOnce
    /// kancaları; tablonun kolonları yazılır; kalemler verildiyse alt satırlar yenilenir; KaydetSonra kancaları.
    /// Bir kancanın Hata'sı kaydın tamamını geri alır. Kaydın id'sini döner.
    /// </summary>
    public long Kaydet(string tablo, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var v = Varlik(tablo);
        var liste = kalemler?.ToList();
        long kayitId = 0;
        Db.Islem(() =>
        {
            var eski = id is { } i && i != 0 ? Db.Satir($"SELECT * FROM `{tablo}` WHERE `id` = ?", i) ?? throw new Hata($"Kayıt bulunamadı ({tablo} #{i}).") : null;
            var k = eski?.Kopya() ?? new Kayit();
            foreach (var (alan, deger) in veri) k[alan] = deger;
            var simdi = TextFormat.Simdi();
            if (eski is null)
            {
                k.Remove("id");
                if (Davranis.Varsayilanlar.TryGetValue(tablo, out var varsayilanlar))
                    foreach (var (alan, deger) in varsayilanlar)
                        if (Cevir.NullVeyaBos(k[alan])) k[alan] = deger(this);
                if (v.Numara is { } numara && Cevir.NullVeyaBos(k[numara])) k[numara] = SonrakiNumara(tablo, numara, v.Onek!);
                k["olusturma"] = simdi;
                k["olusturan_id"] = Kimlik.KullaniciId;
            }
            else k["id"] = eski.Id;
            k["guncelleme"] = simdi;

            foreach (var kanca in Davranis.Al(Davranis.KaydetOnceler, tablo)) k = kanca(k, eski, this, liste);

            if (eski is null) kayitId = Db.Ekle(tablo, Yazilacak(tablo, k));
            else Db.Guncelle(tablo, Yazilacak(tablo, k), kayitId = eski.Id);
            k["id"] = kayitId;

            if (liste is not null && v.Kalem is { } alt)
            {
                var bag = tablo + "_id";
                Db.Sorgu($"DELETE FROM `{alt}` WHERE `{bag}` = ?", kayitId);
                foreach (var kalem in liste)
                    Db.Ekle(alt, Yazilacak(alt, new Kayit(kalem)
                    {
                        [bag] = kayitId, ["olusturma"] = simdi, ["guncelleme"] = simdi, ["olusturan_id"] = Kimlik.KullaniciId,
                    }));
            }

            foreach (var kanca in Davranis.Al(Davranis.KaydetSonralar, tablo)) kanca(k, eski, this, liste);
        });
        if (secenek?.Sessiz != true) KayitIslemleri.Duyur(tablo, kayitId);
        return kayitId;
    }

    /// <summary>Tek işlemde: SilOnce kancaları, alt satırlar, satır, SilSonra kancaları.</summary>
    public void Sil(string tablo, long id)
    {
        Db.Islem(() =>
        {
            var k = Db.Satir($"SELECT * FROM `{tablo}` WHERE `id` = ?", id) ?? throw new Hata($"Kayıt bulunamadı ({tablo} #{id}).");
            foreach (var kanca in Davranis.Al(Davranis.SilOnceler, tablo)) kanca(k, this);
            if (Varlik(tablo).Kalem is { } alt) Db.Sorgu($"DELETE FROM `{alt}` WHERE `{tablo}_id` = ?", id);
            Db.Sorgu($"DELETE FROM `{tablo}` WHERE `id` = ?", id);
            foreach (var kanca in Davranis.Al(Davranis.SilSonralar, tablo)) kanca(k, this);
        });
        KayitIslemleri.Duyur(tablo, id);
    }

    /// <summary>Satır ve sanal alanları; yoksa null.</summary>
    public Kayit? Bul(string tablo, long id)
        => Db.Satir($"SELECT * FROM `{tablo}` WHERE `id` = ?", id) is { } k ? Sanallar(tablo, k) : null;

    /// <summary>Koşula uyan satırlar ve sanal alanları (ListeKosul eklenmez). sira bir ORDER BY parçasıdır.</summary>
    public List<Kayit> Listele(string tablo, Kosul? kosul = null, string? sira = null, int? limit = null)
    {
        var args = new List<object?>();
        var sql = $"SELECT * FROM `{tablo}`" + VeriMotoru.Nerede(kosul, args)
            + (string.IsNullOrWhiteSpace(sira) ? "" : " ORDER BY " + sira) + (limit is { } n ? " LIMIT " + n.ToString(Inv) : "");
        return Db.Satirlar(sql, args).Select(k => Sanallar(tablo, k)).ToList();
    }

    public long Say(string tablo, Kosul? kosul = null)
    {
        var args = new List<object?>();
        return Db.DegerTam($"SELECT COUNT(*) FROM `{tablo}`" + VeriMotoru.Nerede(kosul, args), args);
    }

    /// <summary>Kaydın kalem tablosundaki satırları (bağ kolonu "&lt;tablo&gt;_id").</summary>
    public List<Kayit> Kalemler(string tablo, long id)
        => Varlik(tablo).Kalem is { } alt ? Db.Satirlar($"SELECT * FROM `{alt}` WHERE `{tablo}_id` = ? ORDER BY `id`", id) : [];

    /// <summary>Ayar değeri (metin); yoksa ya da boşsa varsayılan.</summary>
    public object? Ayar(string anahtar, object? varsayilan = null)
    {
        _ayarlar ??= Db.Satirlar("SELECT `anahtar`, `deger` FROM `sistem_ayar`").ToDictionary(r => r.Metin("anahtar"), r => r["deger"]);
        return _ayarlar.TryGetValue(anahtar, out var d) && !Cevir.NullVeyaBos(d) ? d : varsayilan;
    }

    public void AyarYaz(string anahtar, object? deger)
    {
        var metin = deger is null ? null : Cevir.Metin(deger);
        Db.Sorgu("INSERT OR REPLACE INTO `sistem_ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, metin);
        if (_ayarlar is not null) _ayarlar[anahtar] = metin;
    }

    public void AyarOnbellegiTemizle() => _ayarlar = null;

    /// <summary>Sektör ayarı: "sektor_" + anahtar.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan = null) => Ayar("sektor_" + anahtar, varsayilan);
    public long SektorAyarTam(string anahtar, long varsayilan) => Cevir.Tam(SektorAyar(anahtar, varsayilan));
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => Cevir.Ondalik(SektorAyar(anahtar, varsayilan));

    /// <summary>Kullanıcıya bildirim (tur: basari, bilgi, uyari, hata).</summary>
    public void Bildir(string tur, string mesaj)
    {
        if (Bildirim is { } b) b(tur, mesaj);
        else Console.Error.WriteLine(tur + ": " + mesaj);
    }

    /// <summary>Saklı göreli dosya yolunu veri klasörü altında çözer.</summary>
    public string DosyaYolu(string goreliYol) => Path.GetFullPath(Path.Combine(Klasor, goreliYol));

    /// <summary>Satırın görünen adı (tanımdaki görünüm alanı, yoksa "#" + id; kullanıcıda ad).</summary>
    public string GorunumAdi(string tablo, long id)
    {
        var v = Varlik(tablo);
        return (tablo == "sistem_kullanici" ? "ad" : v.Gorunum) is { } alan ? Db.DegerMetin($"SELECT `{alan}` FROM `{tablo}` WHERE `id` = ?", id) ?? "" : "#" + id.ToString(Inv);
    }

    /// <summary>Seçenekli alanda kodun etiketi (çoklu alanda her öğenin); değilse değerin kendisi.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        var a = Varlik(tablo).Alan(alan);
        if (a?.Secenekler is not { } secenekler) return Cevir.Metin(deger);
        string Etiket(string kod) => secenekler.TryGetValue(kod, out var e) ? e : kod;
        return a.Tur == "coklu"
            ? string.Join(", ", Cevir.Metin(deger).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(Etiket))
            : Etiket(Cevir.Metin(deger));
    }

    /// <summary>Parolayı tuzlu özetle saklayarak kullanıcı ekler.</summary>
    public long KullaniciOlustur(string ad, string eposta, string sifre, string rol)
        => Kaydet("sistem_kullanici", new Kayit { ["ad"] = ad, ["eposta"] = eposta.Trim(), ["rol"] = rol, ["sifre"] = Kimlik.SifreOzeti(sifre), ["aktif"] = 1 },
            secenek: KaydetSecenek.SessizSecenek);

    /// <summary>Öz test doğrulaması: koşul tutmazsa test başarısız olur.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new InvalidOperationException(mesaj);
    }

    /// <summary>Tablonun tanımı; tanımsız tabloda boş tanım.</summary>
    public VarlikTanimi Varlik(string tablo) => Varliklar.TryGetValue(tablo, out var v) ? v : new VarlikTanimi { Ad = tablo };

    Kayit Sanallar(string tablo, Kayit k)
    {
        foreach (var (alan, hesapla) in Davranis.Al(Davranis.Sanallar, tablo)) k[alan] = hesapla(k, this);
        return k;
    }

    /// <summary>ÖNEK-yyyy-00001: yılın en büyük numarasının bir fazlası.</summary>
    string SonrakiNumara(string tablo, string alan, string onek)
    {
        var bas = onek + "-" + Saat.Simdi.Year.ToString(Inv) + "-";
        var son = Db.DegerMetin($"SELECT MAX(`{alan}`) FROM `{tablo}` WHERE `{alan}` LIKE ?", bas + "%") ?? "";
        var sira = son.Length > bas.Length && long.TryParse(son[bas.Length..], NumberStyles.None, Inv, out var s) ? s + 1 : 1;
        return bas + sira.ToString("00000", Inv);
    }

    /// <summary>Kaydın tablo kolonlarına yazılacak alanları.</summary>
    Dictionary<string, object?> Yazilacak(string tablo, Kayit k)
    {
        var sutunlar = Db.Sutunlar(tablo);
        return k.Where(p => sutunlar.Contains(p.Key)).ToDictionary(StringComparer.Ordinal);
    }

    /// <summary>Tanımlardan tablolar (CREATE TABLE IF NOT EXISTS) ve motorun kendi tabloları.</summary>
    void SemaKur()
    {
        Tablo("sistem_kullanici", [("ad", "TEXT"), ("eposta", "TEXT"), ("rol", "TEXT"), ("sifre", "TEXT"), ("aktif", "INTEGER")]);
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `sistem_ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        foreach (var (ad, v) in Varliklar)
        {
            var kolonlar = v.Alanlar.Values.Select(a => (a.Ad, a.Tur switch { "tam" or "onay" or "ref" => "INTEGER", "ondalik" => "NUMERIC", _ => "TEXT" })).ToList();
            Tablo(ad, kolonlar);
        }
    }

    void Tablo(string ad, List<(string Ad, string Tur)> kolonlar)
    {
        var hepsi = kolonlar.Concat<(string Ad, string Tur)>([("olusturma", "TEXT"), ("guncelleme", "TEXT"), ("olusturan_id", "INTEGER")]);
        Db.Sorgu($"CREATE TABLE IF NOT EXISTS `{ad}` (`id` INTEGER PRIMARY KEY{string.Concat(hepsi.Select(k => $", `{k.Ad}` {k.Tur}"))})");
    }
}
