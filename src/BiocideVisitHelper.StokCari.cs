/*
 * Applies stock and account rules for visits and stock slips. FefoSarf totals a visit's product
 * usage, draws it from the lots that StokBakiye returns for the technician's vehicle depot (or
 * AnaDepo), saves one consumption slip and writes per-product lot notes back to the visit.
 * StokOnce, StokSonra and StokSilOnce run before saving, after saving and before deleting a stock
 * slip: they check depot fields and balances, fill missing expiry dates and keep the average unit
 * cost current. CariOnce derives the debit and credit amounts of an account entry.
 * TahakkukSatirlari builds a period's billing preview keyed "s{id}" and "z{id}", which
 * TahakkukOlustur then saves for the keys the caller selects.
 */
using System.Globalization;
using CY.Veri;

namespace BiyoKroki;

/// <summary>Depo-Kroki uygulama kuralları — FEFO stok düşümü, cari/hakediş hesabı, fiş doğrulama.</summary>
public static partial class BiocideVisitHelper
{
    // ─── Stok (FEFO) ────────────────────────────────────────────────────────

    /// <summary>Ziyaretin sarf edilen kullanım miktarlarını skt'si dolmadan çıkan lottan tüketerek ziyaretin stok fişini kurar.</summary>
    public static void FefoSarf(Uygulama app, Kayit z, Kayit? teknisyen, string tarih)
    {
        // Sums quantities per product across the visit's usage rows; rows with no product or a
        // quantity of zero or less are dropped, so a product used twice (2 + 3) becomes one need
        // of 5.
        var kullanimlar = new OrderedDictionary<long, decimal>();
        foreach (var k in app.Db.Satirlar(
                     "SELECT `urun_id`, `miktar_birim` FROM `ziyaret_uygulama` WHERE `ziyaret_id` = ?", z.Id))
            if (k.Ondalik("miktar_birim") > 0 && !Cevir.Bos(k["urun_id"]))
            {
                var uid = k.Tam("urun_id");
                kullanimlar[uid] = (kullanimlar.TryGetValue(uid, out var o) ? o : 0m) + k.Ondalik("miktar_birim");
            }

        // With nothing to consume, no slip is created and the lot notes are left untouched.
        if (kullanimlar.Count == 0) return;
        var deposu = teknisyen?.Tam("arac_depo_id") ?? 0;
        // A missing technician or a technician without a vehicle depot falls back to AnaDepo; if
        // that also gives nothing, the error below stops the whole consumption.
        deposu = deposu != 0 ? deposu : AnaDepo(app) ?? 0;
        if (deposu == 0) throw new Hata("Stok düşümü için depo bulunamadı: uygulayıcıya araç deposu tanımlayın.");
        var depoAd = app.Db.DegerMetin("SELECT `ad` FROM `depo` WHERE `id` = ?", deposu) ?? "";
        var kalemler = new List<Kayit>();
        var bilgi = new OrderedDictionary<long, List<string>>();
        foreach (var (uid, miktar) in kullanimlar)
        {
            var urun = app.Db.Satir("SELECT `ticari_ad`, `birim`, `birim_maliyet` FROM `urun` WHERE `id` = ?", uid);
            var birim = urun?.Metin("birim") ?? "";
            // Quantities are handled at 4 decimals, and 0.00005 (half of the fourth decimal) is
            // used as the zero tolerance throughout.
            var kalan = RoundHalfAway(miktar, 4);
            var skttenOturu = 0m;
            // Lots are consumed in the order StokBakiye returns them. Example: need 5, lots A
            // (expired, 2), B (3), C (4) gives A skipped and counted as expired, 3 from B, then 2
            // from C.
            foreach (var lot in StokBakiye(app, deposu, uid))
            {
                if (kalan <= 0.00005m) break;
                if (lot.Miktar <= 0.00005m) continue;
                // Expiry is compared to the visit date as text, and the skipped amount is reported
                // in the shortage message so the user sees why stock looked sufficient.
                if (lot.Skt is not null && string.CompareOrdinal(lot.Skt, tarih) < 0) { skttenOturu += lot.Miktar; continue; }
                // Each slip line takes the smaller of what is still needed and what the lot holds,
                // priced at the product's current unit cost.
                var dusen = RoundHalfAway(Math.Min(kalan, lot.Miktar), 4);
                kalemler.Add(new Kayit
                {
                    ["urun_id"] = uid,
                    ["lot_no"] = lot.LotNo.Length > 0 ? lot.LotNo : null,
                    ["skt"] = lot.Skt,
                    ["miktar"] = dusen,
                    ["birim_fiyat"] = urun?.Ondalik("birim_maliyet") ?? 0m,
                });
                // Builds the text later stored in lot_bilgi, such as "L12: 3.0000 kg"; lots with
                // an empty number appear as "lotsuz".
                if (!bilgi.TryGetValue(uid, out var liste)) bilgi[uid] = liste = [];
                liste.Add((lot.LotNo.Length > 0 ? lot.LotNo : "lotsuz") + ": " + FormatNumber(dusen, 4) + " " + birim);
                kalan = RoundHalfAway(kalan - dusen, 4);
            }
            // Any shortage throws before the slip is saved, so a visit either consumes every
            // product in full or nothing is written.
            if (kalan > 0.00005m)
                throw new Hata((urun?.Metin("ticari_ad") ?? "Ürün") + ": araç stoğu yetersiz (" + depoAd + "; eksik " + FormatNumber(kalan, 4) + " " + birim
                    + (skttenOturu > 0 ? "; son kullanma tarihi geçmiş " + FormatNumber(skttenOturu, 4) + " " + birim + " kullanılamaz" : "") + "). Ana depodan transfer gerekli.");
        }
        // The slip has only a source depot and carries the visit id, which StokOnce and
        // StokSilOnce use to block depot changes and deletion of this slip.
        app.Kaydet("stok_fis", new Kayit
        {
            ["tur"] = "sarf",
            ["tarih"] = tarih,
            ["kaynak_depo_id"] = deposu,
            ["ziyaret_id"] = z.Id,
            ["aciklama"] = "Ziyaret " + z.Metin("ziyaret_no") + " sarfı (FEFO, otomatik)",
        }, kalemler: kalemler, secenek: KaydetSecenek.SessizSecenek);
        // Each product's lot notes are joined with "; " and passed through TextFormat.AltMetin
        // with 0 and 250 before being stored on the visit's usage rows for that product.
        foreach (var (uid, liste) in bilgi)
            app.Db.Sorgu("UPDATE `ziyaret_uygulama` SET `lot_bilgi` = ? WHERE `ziyaret_id` = ? AND `urun_id` = ?",
                TextFormat.AltMetin(string.Join("; ", liste), 0, 250), z.Id, uid);
    }

    // ─── Stok fişi hooklari (opsiyonel) ─────────────────────────────────────

    /// <summary>Fişin depo alanlarını türüne göre normalize eder; çıkış ve transfer fişlerinde yetersiz stok ve
    /// son kullanma tarihi geçmiş lottan sarf doğrulamasını yapar; ziyaretten oluşan sarf fişinin depo değişikliğini engeller.</summary>
    public static Kayit StokOnce(Kayit f, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // A slip without a type is handled as an incoming purchase.
        var t = f.MetinVeyaNull("tur") ?? "alis";
        var gelisTuru = t is "alis" or "sayim_arti";
        var cikisTuru = t is "sarf" or "sayim_eksi" or "imha";
        if (gelisTuru)
        {
            // Incoming slips clear the source depot and require a target; outgoing types do the
            // reverse; any type not listed clears both.
            f["kaynak_depo_id"] = null;
            if (Cevir.Bos(f["hedef_depo_id"])) throw new Hata("Girişin yapılacağı depoyu seçin.");
        }
        else if (cikisTuru)
        {
            f["hedef_depo_id"] = null;
            if (Cevir.Bos(f["kaynak_depo_id"])) throw new Hata("Çıkışın yapılacağı depoyu seçin.");
        }
        else if (t == "transfer")
        {
            if (Cevir.Bos(f["kaynak_depo_id"]) || Cevir.Bos(f["hedef_depo_id"])) throw new Hata("Transferde kaynak ve hedef depo seçilmelidir.");
            if (f.Tam("kaynak_depo_id") == f.Tam("hedef_depo_id")) throw new Hata("Kaynak ve hedef depo aynı olamaz.");
        }
        else
        {
            f["kaynak_depo_id"] = null;
            f["hedef_depo_id"] = null;
        }
        // The check uses the old record, so a visit-created consumption slip cannot be moved to
        // another depot even when its type is changed.
        if (eski is not null && !Cevir.Bos(eski["ziyaret_id"]) && eski.Metin("tur") == "sarf" && Farkli(eski["kaynak_depo_id"], f["kaynak_depo_id"]))
            throw new Hata("Ziyaretten oluşan sarf fişinin deposu değiştirilemez.");
        // If no lines are passed in, an edit falls back to the saved lines; a new slip with no
        // lines skips the stock check.
        kalemler ??= eski is not null ? app.Kalemler("stok_fis", eski.Id) : null;
        if ((cikisTuru || t == "transfer") && kalemler is { Count: > 0 })
        {
            var kaynak = f.Tam("kaynak_depo_id");
            var gerek = new OrderedDictionary<string, decimal>();
            foreach (var k in kalemler)
                if (!Cevir.Bos(k["urun_id"]))
                {
                    // Needs and balances are keyed "productId|lot", so lines for the same product
                    // and lot add up into one need.
                    var kimlik = k.Tam("urun_id").ToString(Inv) + "|" + Metin(k["lot_no"]);
                    gerek[kimlik] = (gerek.TryGetValue(kimlik, out var o) ? o : 0m) + k.Ondalik("miktar");
                }
            var mevcut = new Dictionary<string, (string? Skt, decimal Miktar)>();
            foreach (var l in StokBakiye(app, kaynak))
                mevcut[l.UrunId.ToString(Inv) + "|" + l.LotNo] = (l.Skt, l.Miktar);
            // When editing with the same source depot, the old slip's lines are added back to the
            // balance, so what the saved version already took counts as available again instead of
            // being subtracted twice.
            if (eski is not null && eski.Tam("kaynak_depo_id") == kaynak)
                foreach (var k in app.Kalemler("stok_fis", eski.Id))
                {
                    var kimlik = k.Tam("urun_id").ToString(Inv) + "|" + Metin(k["lot_no"]);
                    var (sktE, mikE) = mevcut.TryGetValue(kimlik, out var o) ? o : (null, 0m);
                    mevcut[kimlik] = (sktE, mikE + k.Ondalik("miktar"));
                }
            // A slip without a date is checked against today's date for expiry.
            var tarih = Tarih(f["tarih"]);
            if (tarih.Length == 0) tarih = TextFormat.Bugun();
            foreach (var (kimlik, gereken) in gerek)
            {
                var parca = kimlik.Split('|', 2);
                var uid = long.Parse(parca[0], Inv);
                var lot = parca[1];
                var mevcutMiktar = mevcut.TryGetValue(kimlik, out var o) ? o.Miktar : 0m;
                // Example: balance 4.0000 and need 4.00004 passes within the tolerance, while a
                // need of 4.0001 throws.
                if (gereken > mevcutMiktar + 0.00005m)
                {
                    var ad = app.Db.DegerMetin("SELECT `ticari_ad` FROM `urun` WHERE `id` = ?", uid) ?? "";
                    throw new Hata(ad + (lot.Length > 0 ? " (lot " + lot + ")" : "") + ": depoda yeterli stok yok (mevcut " + FormatNumber(mevcutMiktar, 4) + ", istenen " + FormatNumber(gereken, 4) + ").");
                }
                // Only consumption slips are refused for expired lots, so disposal and transfer
                // can still move expired stock; a key missing from the balance gets no expiry
                // check.
                if (t == "sarf" && mevcut.TryGetValue(kimlik, out var lotB) && !string.IsNullOrEmpty(lotB.Skt) && string.CompareOrdinal(lotB.Skt, tarih) < 0)
                    throw new Hata((app.Db.DegerMetin("SELECT `ticari_ad` FROM `urun` WHERE `id` = ?", uid) ?? "") + " (lot " + lot + "): son kullanma tarihi geçmiş lottan sarf yapılamaz; imha fişi düzenleyin.");
            }
        }
        return f;
    }

    /// <summary>Lot numarası olup SKT'si boş kalemlere aynı ürün ve lotun bilinen en erken SKT'sini yazar;
    /// alış fişlerinde ürünün birim maliyetini tüm alışların ağırlıklı ortalamasıyla günceller.</summary>
    public static void StokSonra(Kayit f, Kayit? eski, Uygulama app)
    {
        // Lines that carry a lot number but no expiry take the earliest expiry recorded for the
        // same product and lot on any slip line; a lot never given an expiry stays empty.
        foreach (var k in app.Db.Satirlar(
                     "SELECT `id`, `urun_id`, `lot_no` FROM `stok_fis_kalem` WHERE `stok_fis_id` = ? AND `skt` IS NULL AND `lot_no` IS NOT NULL AND `lot_no` <> ''", f.Id))
        {
            var skt = app.Db.DegerMetin("SELECT MIN(`skt`) FROM `stok_fis_kalem` WHERE `urun_id` = ? AND `lot_no` = ? AND `skt` IS NOT NULL",
                k.Tam("urun_id"), k.Metin("lot_no"));
            if (!string.IsNullOrEmpty(skt))
                app.Db.Guncelle("stok_fis_kalem", new Kayit { ["skt"] = Tarih(skt) }, k.Id);
        }
        // Cost averaging runs only for purchase slips, once for each distinct product on the slip.
        if (f.Metin("tur") != "alis") return;
        foreach (var uid in app.Db.KolonTam(
                     "SELECT `urun_id` FROM `stok_fis_kalem` WHERE `stok_fis_id` = ?", f.Id).Distinct())
        {
            // Uses every purchase line of the product with a positive price. Example: 10 at 5 and
            // 30 at 7 give (50 + 210) / 40 = 6.50 as the new unit cost.
            var r = app.Db.Satir(
                "SELECT COALESCE(SUM(k.`miktar` * k.`birim_fiyat`), 0) AS t, COALESCE(SUM(k.`miktar`), 0) AS m " +
                "FROM `stok_fis_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` " +
                "WHERE f.`tur` = 'alis' AND k.`urun_id` = ? AND k.`birim_fiyat` > 0", uid);
            if (r is not null && r.Ondalik("m") > 0)
                app.Db.Guncelle("urun", new Kayit { ["birim_maliyet"] = RoundHalfAway(r.Ondalik("t") / r.Ondalik("m"), 2) }, uid);
        }
    }

    /// <summary>
    /// Runs before a stock slip is deleted: it refuses visit-created consumption slips, refuses
    /// deletion when the stock the slip brought in is no longer fully in its target depot, then
    /// removes the slip's lines.
    /// </summary>
    public static void StokSilOnce(Kayit f, Uygulama app)
    {
        if (!Cevir.Bos(f["ziyaret_id"]) && f.Metin("tur") == "sarf")
            throw new Hata("Ziyaretten oluşan sarf fişi silinemez; ziyareti (yönetici) iptal edin.");
        if (!Cevir.Bos(f["hedef_depo_id"]))
        {
            // Balance of the target depot keyed "productId|lot", so each line is checked against
            // what is still there.
            var mevcut = StokBakiye(app, f.Tam("hedef_depo_id")).ToDictionary(l => l.UrunId.ToString(Inv) + "|" + l.LotNo, l => l.Miktar);
            foreach (var k in app.Kalemler("stok_fis", f.Id))
            {
                var kimlik = k.Tam("urun_id").ToString(Inv) + "|" + Metin(k["lot_no"]);
                var m = mevcut.TryGetValue(kimlik, out var o) ? o : 0m;
                if (m - k.Ondalik("miktar") < -0.00005m)
                    throw new Hata("Bu fişle giren ürünün bir kısmı kullanılmış ya da transfer edilmiş; silinirse stok eksiye düşer. Sayım farkı fişi kullanın.");
                // The balance is reduced as lines are checked, so two lines for the same lot
                // cannot both be covered by the same remaining stock.
                mevcut[kimlik] = m - k.Ondalik("miktar");
            }
        }
        app.Db.Sorgu("DELETE FROM `stok_fis_kalem` WHERE `stok_fis_id` = ?", f.Id);
    }

    // ─── Cari hooklari (opsiyonel) ────────────────────────────────────────────

    /// <summary>Müşteri bakiyesi (borç − alacak).</summary>
    public static decimal MusteriBakiye(Uygulama app, long id)
        => RoundHalfAway(app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`borc`), 0) - COALESCE(SUM(`alacak`), 0) FROM `cari_hareket` WHERE `musteri_id` = ?", id), 2);

    /// <summary>Cari hareket fişten tutar türetildi, borç/alacak sınıflandırıldı, KDV/vade belirlendi; ziyaret ücretinin
    /// tekrar yazılması engellendi.</summary>
    public static Kayit CariOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // An entry without a type is handled as a payment.
        var tur = h.MetinVeyaNull("tur") ?? "tahsilat";
        var tutar = h.Ondalik("tutar");
        var iskonto = h.Ondalik("iskonto");
        // The discount check runs before payments and discount entries have their discount reset
        // to zero.
        if (iskonto > tutar) throw new Hata("İskonto tutardan büyük olamaz.");
        if (tur is "tahsilat" or "iskonto")
        {
            // Payments carry no VAT; discount entries keep their rate, and neither keeps a
            // separate discount.
            h["kdv_orani"] = tur == "tahsilat" ? 0m : h.Ondalik("kdv_orani");
            h["iskonto"] = 0m;
            iskonto = 0m;
        }
        // Example: amount 1000, discount 100, VAT 20 gives base 900, VAT 180, gross 1080, stored
        // as debit for the debit types and as credit for the rest.
        var matrah = tutar - iskonto;
        var kdv = RoundHalfAway(matrah * h.Ondalik("kdv_orani") / 100, 2);
        var brutTutar = RoundHalfAway(matrah + kdv, 2);
        var borc = tur is "tahakkuk" or "ek_is" or "iade" or "devir";
        h["borc"] = borc ? brutTutar : 0m;
        h["alacak"] = borc ? 0m : brutTutar;
        h["kdv_tutar"] = kdv; h["genel_toplam"] = brutTutar;
        // A debit without a due date gets the entry date (or today) plus the customer's payment
        // days, using 30 when that value is zero or missing.
        if (borc && Cevir.Bos(h["vade"]) && !Cevir.Bos(h["musteri_id"]))
        {
            var vade = app.Db.DegerTam("SELECT `odeme_vadesi_gun` FROM `musteri` WHERE `id` = ?", h.Tam("musteri_id"));
            var tar = Tarih(h["tarih"]);
            h["vade"] = TextFormat.TarihEkle(tar.Length > 0 ? tar : TextFormat.Bugun(), (int)(vade != 0 ? vade : 30), "day");
        }
        // One accrual per contract and period; the entry's own id is excluded so saving it again
        // does not trip the check.
        if (tur == "tahakkuk" && !Cevir.Bos(h["sozlesme_id"]) && Metin(h["donem"]).Length > 0
            && app.Db.DegerTam("SELECT `id` FROM `cari_hareket` WHERE `tur` = 'tahakkuk' AND `sozlesme_id` = ? AND `donem` = ? AND `id` <> ?",
                   h.Tam("sozlesme_id"), h.Metin("donem"), eski?.Id ?? 0) != 0)
            throw new Hata("Bu sözleşme için " + h.Metin("donem") + " dönemi zaten tahakkuk edildi.");
        // Prevents the same visit's fee from being written twice as extra work.
        if (!Cevir.Bos(h["ziyaret_id"]) && tur == "ek_is"
            && app.Db.DegerTam("SELECT `id` FROM `cari_hareket` WHERE `tur` = 'ek_is' AND `ziyaret_id` = ? AND `id` <> ?",
                h.Tam("ziyaret_id"), eski?.Id ?? 0) != 0)
            throw new Hata("Bu ziyaretin ücreti zaten cariye yazıldı.");
        // Credit entries never need an invoice; debit entries keep the status they were given.
        if (!borc) h["fatura_durum"] = "gerekmez";
        return h;
    }

    /// <summary>Dönem → ilk/son gün; geçersizse bir önceki ay.</summary>
    public static DonemBilgisi DonemAralik(string? donem)
    {
        // Any value not matching AyDeseni becomes last month's "yyyy-MM", taken from the first day
        // of the current month minus one month.
        if (donem is null || !AyDeseni.IsMatch(donem))
            donem = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1).ToString("yyyy-MM", Inv);
        // Example: "2026-02" gives 2026-02-01 to 2026-02-28 with 28 days.
        var bas = DateTime.ParseExact(donem + "-01", "yyyy-MM-dd", Inv);
        var son = bas.AddMonths(1).AddDays(-1);
        return new DonemBilgisi(donem, bas.ToString("yyyy-MM-dd", Inv), son.ToString("yyyy-MM-dd", Inv), son.Day);
    }

    /// <summary>Dönem etiketi (Kasım 2026 gibi).</summary>
    public static string DonemAdi(string donem)
        => donem.Length >= 7 && int.TryParse(donem.AsSpan(5, 2), NumberStyles.Integer, Inv, out var ay) && ay is >= 1 and <= 12
            ? Aylar[ay] + " " + donem[..4]
            : donem;

    /// <summary>Dönem için hakediş hesaplama önizlemesi: aylık bedelli sözleşmelerde dönemle kesişen günlere göre (kıst)
    /// bedel; ziyaret başı ödemeli sözleşmelerde dönem içi tamamlanan garanti dışı ziyaretler; ayrıca henüz cariye
    /// yazılmamış ücretli tamamlanan ziyaretler. Kalem anahtarları: s{sozlesme_id} tahakkuk kalemi, z{ziyaret_id} ek iş.</summary>
    public static TahakkukHesabi TahakkukSatirlari(Uygulama app, string? donem0)
    {
        // The contract query takes those that started by the period's last day and have not ended
        // before its first day.
        var (donem, bas, son, gunSayisi) = DonemAralik(donem0);
        var adi = DonemAdi(donem);
        var satirlar = new OrderedDictionary<string, TahakkukSatiri>();
        var mevcut = 0;
        var sozlesmeler = app.Db.Satirlar(
            "SELECT * FROM `sozlesme` WHERE `durum` IN ('aktif', 'sona_erdi') " +
            "AND `baslangic` IS NOT NULL AND `baslangic` <= ? AND (`bitis` IS NULL OR `bitis` >= ?) ORDER BY `id`", son, bas);
        foreach (var s in sozlesmeler)
        {
            var ftip = s.Metin("fiyat_tipi");
            if (ftip == "tek_seferlik") continue;
            // Contracts already accrued for this period are counted in mevcut and left out of the
            // lines.
            if (app.Db.DegerTam("SELECT `id` FROM `cari_hareket` WHERE `tur` = 'tahakkuk' AND `sozlesme_id` = ? AND `donem` = ?", s.Id, donem) != 0) { mevcut++; continue; }
            var m = app.Db.Satir("SELECT `unvan`, `iskonto_yuzde` FROM `musteri` WHERE `id` = ?", s.Tam("musteri_id"));
            decimal tutar; string aciklama, gunBilgi;
            if (ftip == "ziyaret_basi")
            {
                var ziyaretler = app.Db.Satirlar("SELECT `ucret` FROM `ziyaret` WHERE `sozlesme_id` = ? AND `durum` = 'tamamlandi' " +
                    "AND `planlanan_tarih` >= ? AND `planlanan_tarih` <= ? AND `kaynak` <> 'garanti'", s.Id, bas, son);
                // A per-visit contract with no completed, non-warranty visit in the period
                // produces no line.
                if (ziyaretler.Count == 0) continue;
                var varsayilanUcret = app.Db.DegerOndalik("SELECT COALESCE(SUM(`ziyaret_basi_ucret`), 0) FROM `sozlesme_kalem` WHERE `sozlesme_id` = ?", s.Id);
                // A visit with its own positive fee uses it, others use the summed per-visit fee
                // of the contract items. Example: fees 300, 0, 0 with default 250 give 800.
                tutar = ziyaretler.Sum(r => r.Ondalik("ucret") > 0 ? r.Ondalik("ucret") : varsayilanUcret);
                aciklama = adi + " haşere kontrol hizmet bedeli (" + ziyaretler.Count + " ziyaret × ziyaret başı ücret)"; gunBilgi = ziyaretler.Count + " ziyaret";
            }
            else
            {
                // The billed span is clipped to the period: the later of start and period start,
                // to the earlier of end and period end.
                var bitis = Cevir.Bos(s["bitis"]) ? son : (Tarih(s["bitis"]) is var z && string.CompareOrdinal(z, son) < 0 ? z : son);
                var basl = Tarih(s["baslangic"]);
                var iBas = string.CompareOrdinal(basl, bas) > 0 ? basl : bas;
                // If GunFark gives 19 for the 11th to the 30th of a 30-day month, gun is 20 and a
                // 3000 monthly fee becomes 3000 × 20 / 30 = 2000.
                var gun = GunFark(iBas, bitis) + 1;
                if (gun <= 0) continue;
                tutar = RoundHalfAway(app.Db.DegerOndalik("SELECT COALESCE(SUM(`aylik_tutar`), 0) FROM `sozlesme_kalem` WHERE `sozlesme_id` = ?", s.Id) * gun / gunSayisi, 2);
                aciklama = adi + " periyodik haşere kontrol hizmet bedeli" + (gun < gunSayisi ? " (kıst: " + gun + "/" + gunSayisi + " gün)" : ""); gunBilgi = gun < gunSayisi ? gun + "/" + gunSayisi + " gün" : "tam ay";
            }
            // Lines with a zero or negative amount are dropped.
            if (tutar <= 0) continue;
            var anahtar = "s" + s.Id.ToString(Inv);
            // The discount uses the customer's percentage; VAT uses the contract's rate, or the
            // sector setting with 20 when the contract has none.
            satirlar[anahtar] = new TahakkukSatiri(anahtar, "tahakkuk", s.Tam("musteri_id"), m?.Metin("unvan") ?? "", s.Id, s.MetinVeyaNull("sozlesme_no"), null,
                aciklama, gunBilgi, RoundHalfAway(tutar, 2), RoundHalfAway(tutar * (m?.Ondalik("iskonto_yuzde") ?? 0) / 100, 2),
                Cevir.NullVeyaBos(s["kdv_orani"]) ? app.SektorAyarOndalik("kdv_orani", 20m) : s.Ondalik("kdv_orani"));
        }
        // Paid completed visits in the period are added whether or not they belong to a contract;
        // the "z" prefix keeps their keys apart from contract keys.
        var ekler = app.Db.Satirlar(
            "SELECT * FROM `ziyaret` WHERE `ucretli` = 1 AND `durum` = 'tamamlandi' AND `ucret` > 0 " +
            "AND `planlanan_tarih` >= ? AND `planlanan_tarih` <= ? ORDER BY `planlanan_tarih`", bas, son);
        foreach (var z in ekler)
        {
            // Visits already written as extra work are skipped.
            if (app.Db.DegerTam("SELECT `id` FROM `cari_hareket` WHERE `ziyaret_id` = ? AND `tur` = 'ek_is'", z.Id) != 0) continue;
            var m = app.Db.Satir("SELECT `unvan`, `iskonto_yuzde` FROM `musteri` WHERE `id` = ?", z.Tam("musteri_id"));
            var tesis = app.Db.DegerMetin("SELECT `ad` FROM `tesis` WHERE `id` = ?", z.Tam("tesis_id")) ?? "";
            var anahtar = "z" + z.Id.ToString(Inv);
            satirlar[anahtar] = new TahakkukSatiri(anahtar, "ek_is", z.Tam("musteri_id"), m?.Metin("unvan") ?? "",
                Cevir.Bos(z["sozlesme_id"]) ? null : z.Tam("sozlesme_id"), null, z.Id,
                "İlaçlama hizmeti " + TextFormat.TarihBicim(z["planlanan_tarih"]) + " — " + tesis + " (" + z.Metin("ziyaret_no") + ")", "ek iş",
                RoundHalfAway(z.Ondalik("ucret"), 2), RoundHalfAway(z.Ondalik("ucret") * (m?.Ondalik("iskonto_yuzde") ?? 0) / 100, 2),
                app.SektorAyarOndalik("kdv_orani", 20m));
        }
        // Lines keep insertion order: contracts by id, then visits by planned date.
        return new TahakkukHesabi(donem, bas, son, satirlar, mevcut);
    }

    /// <summary>Seçilen tahakkuk kalemlerini dönemin son gününde (en geç bugün) tarihli borç hareketi yapar;
    /// <paramref name="duzeltme"/>de tutar düzeltmesi olan kalemlerde o tutar ve orantılı iskonto kullanılır.</summary>
    public static int TahakkukOlustur(Uygulama app, TahakkukHesabi hesap, IReadOnlyCollection<string> secili,
        IReadOnlyDictionary<string, decimal>? duzeltme = null)
    {
        var n = 0;
        // Entries are dated at the period's end or today, whichever is earlier, so a running month
        // is not dated in the future.
        var tarih = string.CompareOrdinal(hesap.Son, TextFormat.Bugun()) < 0 ? hesap.Son : TextFormat.Bugun();
        app.Db.Islem(() =>
        {
            // Only preview keys found in secili are saved; selected keys not in the preview are
            // ignored.
            foreach (var (anahtar, sat) in hesap.Satirlar)
                if (secili.Contains(anahtar))
                {
                    // A correction replaces the amount only when positive; zero or negative
                    // corrections keep the calculated amount.
                    var tutar = duzeltme is not null && duzeltme.TryGetValue(anahtar, out var d) && d > 0 ? RoundHalfAway(d, 2) : sat.Tutar;
                    // The discount is scaled to the corrected amount. Example: amount 2000 with
                    // discount 200 corrected to 1500 gives 150.
                    var iskonto = sat.Tutar > 0 ? RoundHalfAway(sat.Iskonto * tutar / sat.Tutar, 2) : 0m;
                    // Each entry goes through Kaydet, so the checks in CariOnce (such as duplicate
                    // accrual per period) apply, all inside the same app.Db.Islem call.
                    app.Kaydet("cari_hareket", new Kayit
                    {
                        ["tarih"] = tarih,
                        ["musteri_id"] = sat.MusteriId,
                        ["sozlesme_id"] = sat.SozlesmeId,
                        ["ziyaret_id"] = sat.ZiyaretId,
                        ["tur"] = sat.Tur,
                        ["donem"] = hesap.Donem,
                        ["aciklama"] = sat.Aciklama,
                        ["tutar"] = tutar,
                        ["iskonto"] = iskonto,
                        ["kdv_orani"] = sat.KdvOrani,
                        ["fatura_durum"] = "kesilecek",
                    }, kalemler: null, secenek: KaydetSecenek.SessizSecenek);
                    n++;
                }
        });
        // Returns how many entries were saved.
        return n;
    }
}
