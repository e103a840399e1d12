/*
 * Static helpers for biocide site visits, stations and site sketches: value normalisation, role
 * checks and SQL scoping filters for technicians, station numbering and QR code generation, save
 * hooks for station records, sketch revision tracking, and SVG rendering of the sketch plane.
 * IstasyonOnce prepares a station row before it is saved. IstasyonSonra then compares the saved
 * row with the old one and may call KrokiRevizyon, which stores a JSON snapshot of the positions
 * before the change. KrokiHesapla builds a KrokiVerisi from the database. RenderSketchSvg and
 * KrokiLejanti turn that data into markup and legend text without further database access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using CY.Veri;

namespace BiyoKroki;

/// <summary>Biyosidal ziyaret, istasyon ve kroki yardımcıları.</summary>
public static partial class BiocideVisitHelper
{
    // --- Yardımcılar ---------------------------------------------------------
    /// <summary>PHP round modu: uzaklaştır (MidpointRounding.AwayFromZero).</summary>
    public static decimal RoundHalfAway(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Null and DBNull become an empty string; any other value is converted by Cevir.Metin and
    /// trimmed, so every caller gets a non-null, trimmed string.
    /// </summary>
    public static string Metin(object? x) => x is null or DBNull ? string.Empty : Cevir.Metin(x).Trim();

    /// <summary>
    /// Accepts either a string sequence or a comma-separated text; in both cases items are trimmed
    /// and empty ones dropped, so " a, ,b " yields ["a", "b"] and null yields an empty list.
    /// </summary>
    public static List<string> Coklu(object? d)
    {
        if (d is IEnumerable<string> dizi && d is not string)
            return dizi.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        string m = Metin(d);
        return m.Length == 0 ? new List<string>() : m.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }

    /// <summary>
    /// Keeps only the first ten characters, so a date-time text in yyyy-MM-dd HH:mm:ss form is
    /// reduced to its date part; shorter values pass through unchanged.
    /// </summary>
    public static string Tarih(object? x)
    {
        string m = Metin(x);
        return m.Length > 10 ? m[..10] : m;
    }

    /// <summary>
    /// Both arguments are cut to their date part before the day difference is taken, so time parts
    /// never affect the result.
    /// </summary>
    public static int GunFark(object? a, object? b) => TextFormat.GunFarki(Tarih(a), Tarih(b));

    /// <summary>number_format(x, n, ',', '.') sade hali.</summary>
    public static string FormatNumber(object? x, int basamak = 2)
    {
        // Rounds half away from zero before formatting. The zero trimming only runs when a comma
        // decimal separator is present, so "12,50" becomes "12,5" and "12,00" becomes "12". With
        // zero decimals an integer such as "100" keeps its zeros.
        string m = TextFormat.SayiBicim(RoundHalfAway(Cevir.Ondalik(x), basamak), basamak);
        return m.Contains(',') ? m.TrimEnd('0').TrimEnd(',') : m;
    }

    /// <summary>
    /// Brings values of different kinds to one comparable text form: null-like values give an empty
    /// string, and string sequences are joined with commas.
    /// </summary>
    private static string FarkMetni(object? v) => v switch
    {
        null or DBNull => string.Empty,
        string s => s.Trim(),
        IEnumerable<string> d => string.Join(',', d),
        _ => Cevir.Metin(v).Trim(),
    };

    /// <summary>Kayıt kaydında gürültüsüz alan farkı.</summary>
    public static bool Farkli(object? a, object? b)
    {
        // Both sides are normalised first, so a list and its comma-joined text compare as equal.
        string x = FarkMetni(a), y = FarkMetni(b);
        // Numeric texts are compared by value with a 0.0001 tolerance, so "1.5" and "1.50" are not
        // reported as different.
        if (Cevir.SayisalMi(x) && Cevir.SayisalMi(y))
            return Math.Abs(Cevir.Ondalik(x) - Cevir.Ondalik(y)) > 0.0001m;
        // When both sides match the date-time pattern, only the first 16 characters are compared
        // with 'T' read as a space, so seconds and the ISO separator form are ignored.
        if (TarihSaatDeseni.IsMatch(x) && TarihSaatDeseni.IsMatch(y))
            return x[..16].Replace('T', ' ') != y[..16].Replace('T', ' ');
        return x != y;
    }

    /// <summary>
    /// Returns null when no user is signed in, so the role checks below handle that case through
    /// their own first clause.
    /// </summary>
    public static string? GetRole(Uygulama app) => app.Kimlik.Kullanici is null ? null : app.Kimlik.Rol;

    /// <summary>Mesul müdür işlemleri yetkisi.</summary>
    public static bool CanManageMm(Uygulama app)
        => app.Kimlik.Kullanici is null || app.Kimlik.Yonetici || GetRole(app) is "yonetici" or "mesul_mudur";

    /// <summary>Fiyat/ücret görünürlüğü.</summary>
    public static bool ParaGorur(Uygulama app)
        => app.Kimlik.Kullanici is null || app.Kimlik.Yonetici || GetRole(app) is "yonetici" or "muhasebe" or "operasyon";

    /// <summary>
    /// Falls back from the name to the e-mail, then to a generic label; with no signed-in user it
    /// returns "Sistem".
    /// </summary>
    public static string KullaniciAdi(Uygulama app)
    {
        var k = app.Kimlik.Kullanici;
        if (k is null) return "Sistem";
        string ad = k.Metin("ad");
        if (ad.Length == 0) ad = k.Metin("eposta");
        return ad.Length == 0 ? "Kullanıcı" : ad;
    }

    /// <summary>Oturumdaki kullanıcının personel kaydı.</summary>
    public static long? PersonelId(Uygulama app)
    {
        // A missing user id and an id of 0 are treated alike, and no query is run for either.
        long kul = app.Kimlik.KullaniciId ?? 0;
        if (kul == 0) return null;
        // If several personnel rows point to the same user, the one with the lowest id is used; a
        // result of 0 is read as no record.
        long id = app.Db.DegerTam("SELECT `id` FROM `personel` WHERE `kullanici_id` = ? ORDER BY `id` LIMIT 1", kul);
        return id == 0 ? null : id;
    }

    /// <summary>Ziyaret ekranı/raporu kapsamı: teknisyen kendi ziyaretleri.</summary>
    public static Kosul ZiyaretKosul(Uygulama app) => GetRole(app) == "teknisyen"
        ? new Kosul { ["teknisyen_id"] = PersonelId(app) ?? -1L } : new Kosul();

    /// <summary>Ziyaret alt kayıtları (istasyon/bölüm kontrolü).</summary>
    public static Kosul KontrolKosul(Uygulama app)
    {
        // Roles other than technician get an empty condition, so the caller applies no filter.
        if (GetRole(app) != "teknisyen") return new Kosul();
        var idler = app.Db.KolonTam("SELECT `id` FROM `ziyaret` WHERE `teknisyen_id` = ?", PersonelId(app) ?? -1L);
        // When the technician has no visits, or no personnel record (the query then looks up -1),
        // the filter still holds a single -1 value and is never an empty list.
        return new Kosul { ["ziyaret_id"] = idler.Count > 0 ? idler.ToArray() : new long[] { -1 } };
    }

    /// <summary>Teknisyen yalnız kendisine atanmış araç deposunu görür.</summary>
    public static Kosul DepoKosul(Uygulama app)
    {
        // Only technicians are limited to the depot stored as arac_depo_id on their personnel row.
        if (GetRole(app) != "teknisyen") return new Kosul();
        long pid = PersonelId(app) ?? 0;
        long arac = pid == 0 ? 0 : app.Db.DegerTam("SELECT `arac_depo_id` FROM `personel` WHERE `id` = ?", pid);
        // A missing personnel record or an unset vehicle depot gives -1, which keeps the condition
        // present.
        return new Kosul { ["id"] = arac == 0 ? -1 : arac };
    }

    public static long? AnaDepo(Uygulama app)
    {
        // Picks the active main depot with the lowest id; 0 from the query is returned as null.
        long id = app.Db.DegerTam("SELECT `id` FROM `depo` WHERE `tur` = 'ana_depo' AND `aktif` = 1 ORDER BY `id` LIMIT 1");
        return id == 0 ? null : id;
    }

    /// <summary>Ayarlar'daki tatil listesi (tek satıra, virgülle veya satır satır) → Y-m-d kümesi.</summary>
    public static HashSet<string> Tatiller(Uygulama app)
    {
        // An ordinal set, so dates match only on their exact text form.
        var kume = new HashSet<string>(StringComparer.Ordinal);
        // The setting may be separated by whitespace, commas or semicolons; tokens that do not
        // match the day pattern are silently dropped.
        foreach (string p in Regex.Split(Metin(app.SektorAyar("tatiller", "")), @"[\s,;]+"))
            if (GunDeseni.IsMatch(p)) kume.Add(p);
        return kume;
    }

    /// <summary>Bu tarih ya da sonraki ilk iş günü (en çok 30 gün ileri).</summary>
    public static string IsGunu(string tarih, ISet<string>? tatiller = null)
    {
        // Only the date part is parsed, and it must be exactly yyyy-MM-dd, otherwise ParseExact
        // throws a FormatException.
        var t = DateTime.ParseExact(Tarih(tarih), "yyyy-MM-dd", Inv);
        // Skips Saturdays, Sundays and listed holidays one day at a time, for at most 30 steps; a
        // Saturday becomes the following Monday unless that Monday is a holiday. After 30 steps
        // the day reached is returned even if it is not a working day.
        for (int i = 0; i < 30 && (t.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday || (tatiller?.Contains(t.ToString("yyyy-MM-dd", Inv)) ?? false)); i++)
            t = t.AddDays(1);
        return t.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>
    /// Haversine great-circle distance between two latitude/longitude pairs given in degrees,
    /// rounded half away from zero to an integer.
    /// </summary>
    public static int MesafeM(double e1, double b1, double e2, double b2)
    {
        double Rad(double x) => x * Math.PI / 180.0;
        double dLat = Rad(e2 - e1), dLon = Rad(b2 - b1);
        double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Rad(e1)) * Math.Cos(Rad(e2)) * Math.Pow(Math.Sin(dLon / 2), 2);
        return (int)Math.Round(12742000.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a)), MidpointRounding.AwayFromZero);
    }

    /// <summary>O tarihte gerçekten MM olan personel (belge no + geçerlilik).</summary>
    public static Kayit? GecerliMm(Uygulama app, string tarih) => app.Db.Satir(
        "SELECT * FROM `personel` WHERE `gorev` = 'mesul_mudur' AND `aktif` = 1"
        + " AND `mesul_mudur_belge_no` IS NOT NULL AND `mesul_mudur_belge_no` <> ''"
        + " AND (`mesul_mudur_belge_gecerlilik` IS NULL OR `mesul_mudur_belge_gecerlilik` >= ?) ORDER BY `id` LIMIT 1", tarih);

    /// <summary>Yapılan Hizmet kodları → ad (raporlar/MM formu).</summary>
    public static string HizmetAdlari(object? hizmetler) => string.Join(", ",
        Coklu(hizmetler).Select(x => Hizmetler.TryGetValue(x, out var ad) ? ad : x));

    /// <summary>
    /// Unknown codes in this lookup and the next two are returned as the trimmed input text, so a
    /// new code still shows something.
    /// </summary>
    public static string StationTypeName(object? tip) => IstasyonTipleri.TryGetValue(Metin(tip), out var ad) ? ad : Metin(tip);
    public static string SonucAdi(object? s) => Sonuclar.TryGetValue(Metin(s), out var ad) ? ad : Metin(s);
    public static string YontemAdi(object? y) => Yontemler.TryGetValue(Metin(y), out var ad) ? ad : Metin(y);
    /// <summary>
    /// Unlike the other lookups, an unknown unit returns an empty string rather than the code.
    /// </summary>
    public static string DozBirimAdi(object? b) => DozBirimleri.TryGetValue(Metin(b), out var ad) ? ad : string.Empty;
    /// <summary>
    /// Null, DBNull and blank values give a dash; 12.25 becomes "%" followed by FormatNumber's text
    /// for 12.3.
    /// </summary>
    public static string FormatPercent(object? x, int basamak = 1) => x is null or DBNull || Metin(x).Length == 0 ? "—" : "%" + FormatNumber(x, basamak);

    // --- Numara/QR üretimi ---------------------------------------------------
    /// <summary>Tesis içinde sonraki istasyon numarası: K-001 / EFK-01.</summary>
    public static string IstasyonNo(Uygulama app, long tesisId, string tip)
    {
        // Types missing from IstasyonOnek use the prefix "S"; the EFK prefix is padded to two
        // digits and all others to three.
        string onek = IstasyonOnek.TryGetValue(tip, out var o) ? o : "S";
        int pad = onek == "EFK" ? 2 : 3;
        long max = 0;
        // Only numbers of the exact form prefix, dash and digits count, so K-007 is read while
        // K-7A or another prefix is ignored.
        var re = new Regex("^" + Regex.Escape(onek) + "-(\\d+)$");
        foreach (object n in app.Db.Kolon("SELECT `no` FROM `istasyon` WHERE `tesis_id` = ?", tesisId))
        {
            var m = re.Match(Cevir.Metin(n));
            if (m.Success) max = Math.Max(max, long.Parse(m.Groups[1].Value, Inv));
        }
        // Numbering continues after the highest existing number, not from gaps: with K-001 and
        // K-007 present the next one is K-008.
        return onek + "-" + (max + 1).ToString(Inv).PadLeft(pad, '0');
    }

    /// <summary>8 karakterlik benzersiz istasyon kodu (kriptografik rasgele).</summary>
    public static string GenerateQrCode(Uygulama app)
    {
        // 29 symbols; some letters and the digits 0 and 1 are left out.
        const string abece = "ABCDEFGHJKLMNPRSTUVYZ23456789";
        // Up to 20 random 8-symbol codes are tried, and the first one not yet present in
        // istasyon.qr_kod is returned.
        for (int i = 0; i < 20; i++)
        {
            string kod = new(Enumerable.Range(0, 8).Select(_ => abece[RandomNumberGenerator.GetInt32(abece.Length)]).ToArray());
            if (app.Db.DegerTam("SELECT `id` FROM `istasyon` WHERE `qr_kod` = ?", kod) == 0) return kod;
        }
        // The fallback is 10 hex characters from 5 random bytes and is not checked against the
        // table.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(5)); // nadir çakışmada yedek
    }

    // --- Kayıt kancaları -----------------------------------------------------
    /// <summary>Tesis içi istasyon numarası benzersizliğini ve alan sınırlarını sağlar ("Önce" kancası).</summary>
    public static Kayit IstasyonOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A station without a facility is neither auto-numbered nor checked for duplicates.
        long tesis = k.Tam("tesis_id");
        // The number is trimmed and upper-cased with TrBuyuk before any lookup, so the uniqueness
        // check below compares the normalised form.
        k["no"] = TextFormat.TrBuyuk(Metin(k["no"]));
        if (k.Metin("no").Length == 0 && tesis != 0) k["no"] = IstasyonNo(app, tesis, k.Metin("tip"));
        string no = k.Metin("no");
        // The row's own id is excluded when updating; on insert eski is null and 0 is used, so
        // every existing row with the same number counts.
        if (tesis != 0 && no.Length > 0 && app.Db.DegerTam("SELECT `id` FROM `istasyon` WHERE `tesis_id` = ? AND `no` = ? AND `id` <> ?", tesis, no, eski?.Id ?? 0) != 0)
            throw new Hata($"Bu tesiste {no} numaralı istasyon zaten var; istasyon numarası tesis içinde benzersiz olmalı.");
        if (Metin(k["qr_kod"]).Length == 0) k["qr_kod"] = GenerateQrCode(app);
        // Positions are percentages of the sketch plane: they are clamped to 0–100 and rounded to
        // one decimal, so 104.26 becomes 100 and 37.25 becomes 37.3. Empty values stay empty.
        foreach (string a in new[] { "konum_x", "konum_y" })
            if (!Cevir.NullVeyaBos(k[a])) k[a] = RoundHalfAway(Math.Max(0, Math.Min(100, k.Ondalik(a))), 1);
        // The next lamp and pheromone dates are recomputed on each save from the last change date,
        // using the sector settings, which default to 365 and 42 days.
        if (!Cevir.Bos(k["efk_lamba_degisim"])) k["sonraki_lamba"] = TextFormat.TarihEkle(Tarih(k["efk_lamba_degisim"]), (int)app.SektorAyarTam("efk_lamba_omur_gun", 365), "day");
        if (!Cevir.Bos(k["feromon_degisim"])) k["sonraki_feromon"] = TextFormat.TarihEkle(Tarih(k["feromon_degisim"]), (int)app.SektorAyarTam("feromon_omur_gun", 42), "day");
        return k;
    }

    /// <summary>"Sonra" kancası: görünür olay varsa krokiyi kontrollü revizyona alır.</summary>
    public static void IstasyonSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Runs after the save, so queries here already see the new row; the old state comes only
        // from eski.
        long tesis = k.Tam("tesis_id");
        bool konumlu = !Cevir.NullVeyaBos(k["konum_x"]) && !Cevir.NullVeyaBos(k["konum_y"]);
        string? neden = null;
        // A revision is triggered only by a visible change: a positioned active station is added,
        // a station leaves or returns to "aktif", or an active station's position appears or moves
        // by more than 5 units on either axis. Smaller moves and edits to other fields trigger nothing.
        if (eski is null)
        {
            // A new station without a position, or one that is not active, causes no revision.
            if (konumlu && k.Metin("durum") == "aktif") neden = "İstasyon eklendi: " + k.Metin("no");
        }
        else if (eski.Metin("durum") == "aktif" && k.Metin("durum") != "aktif") neden = "İstasyon kaldırıldı: " + k.Metin("no");
        else if (eski.Metin("durum") != "aktif" && k.Metin("durum") == "aktif") neden = "İstasyon yeniden etkin: " + k.Metin("no");
        else if (konumlu && k.Metin("durum") == "aktif" && (Cevir.NullVeyaBos(eski["konum_x"]) || Cevir.NullVeyaBos(eski["konum_y"])
            || Math.Abs(k.Ondalik("konum_x") - eski.Ondalik("konum_x")) > 5
            || Math.Abs(k.Ondalik("konum_y") - eski.Ondalik("konum_y")) > 5)) neden = "Konum değişti: " + k.Metin("no");
        // No visible change means no query and no revision.
        if (neden is null) return;
        // Revizyona alınacak ÖNCEKİ hal: aktif noktaların o andaki konumları.
        var onceki = new List<SketchPoint>();
        // The loop rebuilds the facility's state from before the change: other stations are read
        // as stored, while the edited station is replaced by its old values.
        foreach (Kayit row in app.Db.Satirlar("SELECT `id`, `no`, `tip`, `konum_x`, `konum_y`, `durum` FROM `istasyon` WHERE `tesis_id` = ? ORDER BY `no`", tesis))
        {
            var satir = row;
            if (satir.Id == k.Id)
            {
                if (eski is null) continue; // eklenen noktanın önceki hali yok
                satir = new Kayit { ["no"] = eski["no"], ["tip"] = eski["tip"], ["konum_x"] = eski["konum_x"], ["konum_y"] = eski["konum_y"], ["durum"] = eski["durum"] };
            }
            // Only stations that were active before the change go into the snapshot, so a station
            // that has just been reactivated is left out.
            if (satir.Metin("durum") != "aktif") continue;
            onceki.Add(new SketchPoint(satir.Metin("no"), satir.Metin("tip"),
                Cevir.NullVeyaBos(satir["konum_x"]) ? null : RoundHalfAway(satir.Ondalik("konum_x"), 1),
                Cevir.NullVeyaBos(satir["konum_y"]) ? null : RoundHalfAway(satir.Ondalik("konum_y"), 1)));
        }
        // The snapshot is passed as dictionaries with keys no, tip, x and y; x and y may be null.
        KrokiRevizyon(app, tesis, neden, onceki.Select(n => new Dictionary<string, object?> { ["no"] = n.No, ["tip"] = n.Tip, ["x"] = n.X, ["y"] = n.Y }).ToList());
    }

    /// <summary>Kroki revizyonu: bekleyen varken birikir; onay sonrası yeniden +1.</summary>
    public static void KrokiRevizyon(Uygulama app, long tesisId, string neden, List<Dictionary<string, object?>> onceki)
    {
        // An unknown facility id ends the call without any update.
        var t = app.Db.Satir("SELECT `kroki_revizyon`, `kroki_onay`, `kroki_revizyon_nedeni` FROM `tesis` WHERE `id` = ?", tesisId);
        if (t is null) return;
        // While a revision is awaiting approval, later reasons are appended. The revision number,
        // date and stored snapshot are left unchanged, so the snapshot still shows the state
        // before the first pending change.
        if (t.Metin("kroki_onay") == "onay_bekliyor")
        {
            // Trimming removes the leading "; " when there was no earlier reason; the joined text
            // is cut to 1000 characters.
            string birikim = (t.Metin("kroki_revizyon_nedeni") + "; " + neden).Trim(';', ' ');
            app.Db.Guncelle("tesis", new Kayit { ["kroki_revizyon_nedeni"] = TextFormat.AltMetin(birikim, 0, 1000) }, tesisId);
        }
        else app.Db.Guncelle("tesis", new Kayit
        {
            ["kroki_revizyon"] = t.Tam("kroki_revizyon") + 1, ["kroki_revizyon_tarihi"] = TextFormat.Bugun(),
            ["kroki_revizyon_nedeni"] = neden, ["kroki_onay"] = "onay_bekliyor", ["kroki_onaylayan"] = null,
            ["kroki_anlik"] = JsonSerializer.Serialize(onceki, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
        }, tesisId);
    }

    /// <summary>Anlık görüntüdeki nokta sayısı.</summary>
    public static int? AnlikSayisi(object? json)
    {
        // Empty input, malformed JSON and a root that is not an array all return null rather than
        // throwing.
        string m = Metin(json);
        if (m.Length == 0) return null;
        try { using var dok = JsonDocument.Parse(m); return dok.RootElement.ValueKind == JsonValueKind.Array ? dok.RootElement.GetArrayLength() : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>Aktivite yoğunluğu renk ölçeği.</summary>
    public static string IsiRenk(int n, int enCok)
    {
        // Zero activity, or no activity anywhere, is green. Otherwise the ratio to the maximum
        // picks the color: 3 of 10 (0.3) is yellow, 5 of 10 orange, 7 of 10 red.
        if (n <= 0 || enCok <= 0) return "#22c55e";
        double oran = (double)n / enCok;
        return oran < 0.34 ? "#facc15" : oran < 0.67 ? "#f97316" : "#dc2626";
    }

    // --- Kroki verisi / SVG --------------------------------------------------
    public static KrokiVerisi KrokiHesapla(Uygulama app, Kayit tesis, string mod = "durum", string? bas = null, string? bit = null)
    {
        // Only active stations are drawn, ordered by number; inactive ones appear neither on the
        // sketch nor in the list of stations without a position.
        var rows = app.Db.Satirlar("SELECT * FROM `istasyon` WHERE `tesis_id` = ? AND `durum` = 'aktif' ORDER BY `no`", tesis.Id);
        var sayilar = new Dictionary<long, int>();
        // Without given bounds the period is the last 90 days up to today.
        bas = string.IsNullOrEmpty(bas) ? TextFormat.TarihEkle(TextFormat.Bugun(), -90, "day") : bas;
        bit = string.IsNullOrEmpty(bit) ? TextFormat.Bugun() : bit;
        // Counts are only gathered in "isi" mode; the period is widened to whole days, from bas
        // 00:00:00 to bit 23:59:59.
        if (mod == "isi")
            foreach (Kayit k in app.Db.Satirlar("SELECT k.`istasyon_id`, COUNT(*) AS n FROM `istasyon_kontrol` k JOIN `istasyon` i ON i.`id` = k.`istasyon_id`"
                + " WHERE i.`tesis_id` = ? AND k.`aktivite_var` = 1 AND k.`kontrol_zamani` >= ? AND k.`kontrol_zamani` <= ? GROUP BY k.`istasyon_id`",
                tesis.Id, bas + " 00:00:00", bit + " 23:59:59"))
                sayilar[k.Tam("istasyon_id")] = (int)k.Tam("n");
        // The largest count sets the scale for colors and sizes; with no counts it is 0, and every
        // station then gets the base size and green.
        int enCok = sayilar.Count == 0 ? 0 : sayilar.Values.Max();
        var noktalar = new List<KrokiIstasyonu>();
        var konumsuz = new List<string>();
        foreach (Kayit satir in rows)
        {
            // Stations lacking either coordinate are listed by number instead of being drawn.
            if (Cevir.NullVeyaBos(satir["konum_x"]) || Cevir.NullVeyaBos(satir["konum_y"]))
            {
                konumsuz.Add(satir.Metin("no"));
                continue;
            }
            double x = (double)RoundHalfAway(satir.Ondalik("konum_x"), 1), y = (double)RoundHalfAway(satir.Ondalik("konum_y"), 1);
            string renk, baslik;
            double boy;
            if (mod == "isi")
            {
                int n = sayilar.TryGetValue(satir.Id, out var v) ? v : 0;
                renk = IsiRenk(n, enCok);
                // Size grows from 14 to 30 with activity: 5 of a maximum of 10 gives 14 + 8 = 22.
                boy = 14 + (enCok > 0 ? Math.Round(16.0 * n / enCok, MidpointRounding.AwayFromZero) : 0);
                baslik = satir.Metin("no") + " · " + n + " aktivite";
            }
            else
            {
                string son = satir.Metin("son_durum");
                // An unknown or empty last result gives grey and the "Henüz kontrol yok" title.
                renk = SonucHex.TryGetValue(son, out var r) ? r : "#94a3b8";
                boy = 16;
                baslik = satir.Metin("no") + " · " + (Sonuclar.TryGetValue(son, out var ad) ? ad : "Henüz kontrol yok")
                    + (Cevir.Bos(satir["son_kontrol"]) ? string.Empty : " · " + TextFormat.TarihBicim(satir["son_kontrol"]));
            }
            // Rodent types are drawn as circles; in "isi" mode stations with activity carry their
            // count in the label, for example "K-003 (4)".
            noktalar.Add(new KrokiIstasyonu(satir.Id, satir.Metin("no"), satir.Metin("tip"), x, y, renk, boy, baslik,
                satir.Bool("kronik"), Kemirgen.Contains(satir.Metin("tip")), mod == "isi" && sayilar.TryGetValue(satir.Id, out var c) && c > 0 ? satir.Metin("no") + " (" + c + ")" : satir.Metin("no")));
        }
        string? resim = null;
        string res = Metin(tesis["kroki_resim"]);
        if (res.Length > 0)
        {
            // Any failure to resolve the plan image path, or a missing file, leaves the sketch
            // without an image.
            try { string yol = app.DosyaYolu(res); if (File.Exists(yol)) resim = yol; }
            catch (Exception) { resim = null; }
        }
        return new KrokiVerisi(tesis, mod, bas, bit, noktalar, konumsuz, resim);
    }

    /// <summary>Kroki düzleminin 1000×620 SVG çizimi; metinler kaçışlı.</summary>
    public static string RenderSketchSvg(KrokiVerisi v)
    {
        var svg = new StringBuilder();
        const double Genislik = BkArayuz.KrokiGenislik, Yukseklik = BkArayuz.KrokiYukseklik;
        // Appends with the invariant culture so that numbers in the markup always use a decimal
        // point.
        svg.Append(Inv, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{Genislik:0}\" height=\"{Yukseklik:0}\" viewBox=\"0 0 {Genislik:0} {Yukseklik:0}\">");
        svg.Append("<rect x=\"1\" y=\"1\" width=\"998\" height=\"618\" rx=\"10\" fill=\"#f8fafc\" stroke=\"#cbd5e1\" stroke-width=\"2\"/>");
        if (v.ResimYolu is not null)
        {
            // Only jpg, jpeg and png are embedded as base64 data URIs. With any other extension
            // neither an image nor the default grid is drawn, since the grid only appears when
            // there is no image path.
            string uzanti = Path.GetExtension(v.ResimYolu).TrimStart('.').ToLowerInvariant();
            string? tip = uzanti is "jpg" or "jpeg" ? "image/jpeg" : uzanti == "png" ? "image/png" : null;
            if (tip is not null)
                svg.Append("<image x=\"0\" y=\"0\" width=\"1000\" height=\"620\" preserveAspectRatio=\"xMidYMid meet\" href=\"data:").Append(tip)
                    .Append(";base64,").Append(Convert.ToBase64String(File.ReadAllBytes(v.ResimYolu))).Append("\"/>");
        }
        else
        {
            // Plan resmi yoksa varsayılan ızgara zemini.
            var zemin = new StringBuilder();
            // 19 vertical lines every 50 units, and then 12 horizontal lines every 49.6 units.
            for (int i = 1; i < 20; i++) zemin.Append(Inv, $"M{i * 50} 0 V{Yukseklik} ");
            for (int i = 1; i < 13; i++) zemin.Append(Inv, $"M0 {i * 49.6:0.#} H{Genislik} ");
            svg.Append("<path d=\"").Append(zemin.ToString().Trim()).Append("\" fill=\"none\" stroke=\"#e8edf3\" stroke-width=\"1\"/>");
            svg.Append("<rect x=\"40\" y=\"37\" width=\"920\" height=\"546\" rx=\"4\" fill=\"none\" stroke=\"#94a3b8\" stroke-width=\"5\"/>");
            svg.Append("<rect x=\"220\" y=\"136\" width=\"560\" height=\"348\" fill=\"none\" stroke=\"#cbd5e1\" stroke-width=\"3\" stroke-dasharray=\"10 8\"/>");
            // The facility name is XML-escaped with SecurityElement.Escape before it goes into the
            // text element.
            svg.Append("<text x=\"500\" y=\"515\" text-anchor=\"middle\" font-family=\"Segoe UI, Arial\" font-size=\"18\" font-weight=\"600\" fill=\"#94a3b8\">")
                .Append(SecurityElement.Escape(v.Tesis.Metin("ad") + " · plan resmi yüklenmedi")).Append("</text>");
        }
        foreach (KrokiIstasyonu n in v.Noktalar)
        {
            // Percent coordinates are scaled to the plane; on the 1000×620 plane, X 50 and Y 25
            // give (500, 155). A size of 16 gives a radius of 14.4.
            double px = n.X / 100.0 * Genislik, py = n.Y / 100.0 * Yukseklik, r = n.Boy * 0.9;
            // Chronic stations get a translucent red halo 7 units wider, drawn first so the marker
            // covers its centre.
            if (n.Kronik) svg.Append(Inv, $"<circle cx=\"{px:0.#}\" cy=\"{py:0.#}\" r=\"{r + 7:0.#}\" fill=\"#dc2626\" fill-opacity=\"0.3\"/>");
            if (n.Yuvarlak) svg.Append(Inv, $"<circle cx=\"{px:0.#}\" cy=\"{py:0.#}\" r=\"{r:0.#}\" fill=\"{n.Renk}\" stroke=\"#ffffff\" stroke-width=\"3\"/>");
            else svg.Append(Inv, $"<rect x=\"{px - r:0.#}\" y=\"{py - r:0.#}\" width=\"{2 * r:0.#}\" height=\"{2 * r:0.#}\" rx=\"4\" fill=\"{n.Renk}\" stroke=\"#ffffff\" stroke-width=\"3\"/>");
            // Etiket: sağ kenara sığmıyorsa sola taşınır.
            double w = n.Etiket.Length * 9.5 + 6;
            // Label width is estimated at 9.5 per character plus 6. At px 950 with r 14.4, "K-001"
            // (w 53.5) would reach 1021.9, past 996, so it is placed at 878.1, left of the marker.
            double tx = px + r + 4 + w > Genislik - 4 ? px - r - 4 - w : px + r + 4;
            svg.Append(Inv, $"<rect x=\"{tx - 2:0.#}\" y=\"{py - 10:0.#}\" width=\"{w:0.#}\" height=\"20\" rx=\"3\" fill=\"#ffffff\" fill-opacity=\"0.85\"/>");
            svg.Append(Inv, $"<text x=\"{tx + 1:0.#}\" y=\"{py + 5:0.#}\" font-family=\"Segoe UI, Arial\" font-size=\"15\" font-weight=\"600\" fill=\"#0f172a\">")
                .Append(SecurityElement.Escape(n.Etiket)).Append("</text>");
        }
        svg.Append("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// The legend text follows the mode; only the heat legend shows the counting period.
    /// </summary>
    public static string KrokiLejanti(KrokiVerisi v) => v.Mod == "isi"
        ? "Yeşil: aktivite yok · Sarı: düşük · Turuncu: orta · Kırmızı: yüksek · Dönem: " + TextFormat.TarihBicim(v.Bas) + " – " + TextFormat.TarihBicim(v.Bit) + " · Yuvarlak: kemirgen, kare: böcek/EFK/feromon"
        : "Yeşil: temiz · Kırmızı: aktivite · Turuncu: hasarlı · Mor: kayıp · Sarı: yeri değişmiş · Gri: erişilemedi / kontrol yok · Kırmızı halka: kronik · Yuvarlak: kemirgen, kare: böcek/EFK/feromon";
}
