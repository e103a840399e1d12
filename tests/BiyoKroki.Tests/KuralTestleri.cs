/*
 * Checks sector rules on a fresh application per test, built by Ortam.Sektor rather than the
 * shared demo. Records go in through app.Kaydet and Sil, so the sector's save and delete rules
 * run, and are read back with Bul to see derived columns. Rejections are checked as Hata
 * exceptions by a word in the message. The fixed dates and amounts make each expected value
 * traceable by hand.
 */
using CY.Veri;
using Xunit;

namespace BiyoKroki.Tests;

/// <summary>Öz testlerin ulaşmadığı sektör kuralları.</summary>
public class KuralTestleri
{
    /// <summary>
    /// Read once when the class is first used, so every test here sees the same date.
    /// </summary>
    static readonly string Bugun = TextFormat.Bugun();

    [Fact]
    public void Cari_hareket_KDV_brut_borc_alacak_ve_vade_hesaplar()
    {
        var app = Ortam.Sektor();
        var m15 = app.Kaydet("musteri", new Kayit { ["unvan"] = "On beş gün", ["odeme_vadesi_gun"] = 15 });
        var m0 = app.Kaydet("musteri", new Kayit { ["unvan"] = "Vadesiz", ["odeme_vadesi_gun"] = 0 });
        // Saves and then re-reads the movement, so values filled in on save are visible; each
        // movement has a 2026-03-01 date and a 20% VAT rate.
        Kayit Hareket(long musteri, string tur, decimal tutar, decimal iskonto = 0) => app.Bul("cari_hareket", app.Kaydet("cari_hareket", new Kayit
        {
            ["tarih"] = "2026-03-01", ["musteri_id"] = musteri, ["tur"] = tur, ["tutar"] = tutar, ["iskonto"] = iskonto, ["kdv_orani"] = 20,
        }))!;

        var tahakkuk = Hareket(m15, "tahakkuk", 1000, 100);
        // 1000 less 100 discount is 900, VAT 20% is 180, debit 900 + 180 = 1080; the due date is
        // 15 days after 2026-03-01.
        Assert.Equal((1080m, 0m, 180m, "2026-03-16"), (tahakkuk.Ondalik("borc"), tahakkuk.Ondalik("alacak"), tahakkuk.Ondalik("kdv_tutar"), tahakkuk.Metin("vade")));
        var ekIs = Hareket(m0, "ek_is", 100);
        // 100 plus 20 VAT; a customer with 0 payment days gets 2026-03-31, not the movement's own
        // date.
        Assert.Equal((120m, "2026-03-31"), (ekIs.Ondalik("borc"), ekIs.Metin("vade")));
        var tahsilat = Hareket(m15, "tahsilat", 500, 50);
        // A collection goes to credit at its full amount, with VAT rate 0 and no invoice needed.
        Assert.Equal((0m, 500m, 0m, "gerekmez"), (tahsilat.Ondalik("borc"), tahsilat.Ondalik("alacak"), tahsilat.Ondalik("kdv_orani"), tahsilat.Metin("fatura_durum")));
        // 1080 debit less 500 credit; the movement of the other customer does not count.
        Assert.Equal(580m, BiocideVisitHelper.MusteriBakiye(app, m15));
        // A discount larger than the amount is rejected.
        Assert.Contains("İskonto", Assert.Throws<Hata>(() => Hareket(m15, "tahakkuk", 100, 150)).Message);
    }

    [Fact]
    public void Stok_sonrasi_lotun_SKTsini_doldurur_ve_agirlikli_maliyeti_yazar()
    {
        var app = Ortam.Sektor();
        var depo = app.Kaydet("depo", new Kayit { ["ad"] = "Ana", ["tur"] = "ana_depo", ["aktif"] = 1 });
        var urun = app.Kaydet("urun", new Kayit { ["ticari_ad"] = "Jel", ["tur"] = "biyosidal", ["ruhsat_no"] = "R-1" });
        Kayit Alis(decimal miktar, decimal fiyat, string? skt) => new() { ["urun_id"] = urun, ["lot_no"] = "L1", ["skt"] = skt, ["miktar"] = miktar, ["birim_fiyat"] = fiyat };
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "alis", ["tarih"] = Bugun, ["hedef_depo_id"] = depo }, kalemler: [Alis(10, 5, "2027-05-01")]);
        var ikinci = app.Kaydet("stok_fis", new Kayit { ["tur"] = "alis", ["tarih"] = Bugun, ["hedef_depo_id"] = depo }, kalemler: [Alis(30, 7, null)]);

        // The second purchase of lot L1 came without an expiry date and takes the lot's
        // 2027-05-01.
        Assert.Equal("2027-05-01", Assert.Single(app.Kalemler("stok_fis", ikinci)).Metin("skt"));
        // Weighted cost (10×5 + 30×7) / 40 = 260 / 40 = 6.5.
        Assert.Equal(6.5m, app.Bul("urun", urun)!.Ondalik("birim_maliyet"));
    }

    [Fact]
    public void Ziyaret_sarfi_ve_kullanilmis_giris_silinmez_bos_ambalaj_sayilir()
    {
        var app = Ortam.Sektor();
        var depo = app.Kaydet("depo", new Kayit { ["ad"] = "Araç", ["tur"] = "arac", ["aktif"] = 1 });
        var urun = app.Kaydet("urun", new Kayit { ["ticari_ad"] = "Sıvı", ["tur"] = "biyosidal", ["ruhsat_no"] = "R-2", ["ambalaj_miktari"] = 0.5m });
        var monitor = app.Kaydet("urun", new Kayit { ["ticari_ad"] = "Blok", ["tur"] = "monitor_blok", ["ambalaj_miktari"] = 0.5m });
        // One-line slip; the same vehicle depot is used as both source and target.
        long Fis(string tur, string lot, decimal miktar, long? ziyaret = null, int? ambalaj = null, long? u = null) => app.Kaydet("stok_fis",
            new Kayit { ["tur"] = tur, ["tarih"] = Bugun, ["hedef_depo_id"] = depo, ["kaynak_depo_id"] = depo, ["ziyaret_id"] = ziyaret },
            kalemler: [new Kayit { ["urun_id"] = u ?? urun, ["lot_no"] = lot, ["miktar"] = miktar, ["ambalaj_adet"] = ambalaj }]);
        var alis1 = Fis("alis", "L1", 10);
        var alis2 = Fis("alis", "L2", 4);
        var sarf = Fis("sarf", "L1", 6, ziyaret: 99);
        Fis("alis", "M1", 3, u: monitor);
        Fis("sarf", "M1", 3, u: monitor);
        Fis("bos_ambalaj_teslim", "", 0, ambalaj: 5);

        // Consumption tied to a visit can't be deleted.
        Assert.Contains("silinemez", Assert.Throws<Hata>(() => app.Sil("stok_fis", sarf)).Message);
        // Without this purchase, lot L1 would drop to 0 − 6 after the consumption, so the delete
        // is refused.
        Assert.Contains("eksiye", Assert.Throws<Hata>(() => app.Sil("stok_fis", alis1)).Message);
        // The refused delete leaves the slip's line in place.
        Assert.Single(app.Kalemler("stok_fis", alis1));
        // Lot L2 was never used, so its purchase can go, together with its lines.
        app.Sil("stok_fis", alis2);
        Assert.Equal((0, 0L), (app.Kalemler("stok_fis", alis2).Count, app.Say("stok_fis", new Kosul { ["id"] = alis2 })));
        Assert.DoesNotContain(BiocideVisitHelper.StokBakiye(app, depo, urun), l => l.LotNo == "L2");
        // Consumption of 6 in 0.5 packs makes 12 empty packs, less the 5 handed back gives 7; the
        // monitor block product counts 0.
        Assert.Equal((7L, 0L), (BiocideVisitHelper.BosAmbalaj(app, urun), BiocideVisitHelper.BosAmbalaj(app, monitor)));

        // Bir lot iki satırda: satırlar lotun kalanından birlikte düşülür.
        Kayit L3(decimal miktar) => new() { ["urun_id"] = urun, ["lot_no"] = "L3", ["miktar"] = miktar };
        // Lot L3 holds 5 + 5 = 10; after using 3, each line alone could go but both together would
        // leave −3.
        var ikiSatir = app.Kaydet("stok_fis", new Kayit { ["tur"] = "alis", ["tarih"] = Bugun, ["hedef_depo_id"] = depo }, kalemler: [L3(5), L3(5)]);
        Fis("sarf", "L3", 3);
        Assert.Contains("eksiye", Assert.Throws<Hata>(() => app.Sil("stok_fis", ikiSatir)).Message);
    }

    [Fact]
    public void Istasyon_numarasi_tesis_icinde_sirali_ve_benzersiz()
    {
        var app = Ortam.Sektor();
        var t1 = app.Kaydet("tesis", new Kayit { ["ad"] = "Bir" });
        var t2 = app.Kaydet("tesis", new Kayit { ["ad"] = "İki" });
        Kayit Istasyon(long tesis, string? no = null, Kayit? ek = null)
        {
            // Starts from the extra fields, then sets facility, type and number over them.
            var k = new Kayit(ek ?? new Kayit()) { ["tesis_id"] = tesis, ["tip"] = "kemirgen_dis", ["no"] = no };
            return app.Bul("istasyon", app.Kaydet("istasyon", k))!;
        }

        var ilk = Istasyon(t1);
        // The first station of a facility is numbered automatically, with an 8-character QR code.
        Assert.Equal(("D-001", 8), (ilk.Metin("no"), ilk.Metin("qr_kod").Length));
        var elle = Istasyon(t1, "d-007", new Kayit { ["konum_x"] = 150, ["konum_y"] = -3, ["efk_lamba_degisim"] = "2026-01-01" });
        // A manual number is upper-cased, x 150 becomes 100, y −3 becomes 0, and the next lamp
        // change is one year after the last.
        Assert.Equal(("D-007", 100m, 0m, "2027-01-01"), (elle.Metin("no"), elle.Ondalik("konum_x"), elle.Ondalik("konum_y"), elle.Metin("sonraki_lamba")));
        // The next automatic number follows the highest one, D-007, not the count of stations.
        Assert.Equal("D-008", Istasyon(t1).Metin("no"));
        Assert.Contains("benzersiz", Assert.Throws<Hata>(() => Istasyon(t1, "D-001")).Message);
        // Numbers only need to be unique within one facility.
        Assert.Equal("D-001", Istasyon(t2, "D-001").Metin("no"));
        // Updating only one field of an existing station must not trip the uniqueness check on its
        // own number.
        app.Kaydet("istasyon", new Kayit { ["bolum"] = "Depo" }, ilk.Id);
    }

    [Fact]
    public void Form_no_is_gunu_ve_fark_kurallari()
    {
        var app = Ortam.Sektor();
        Assert.Equal("UIF-2026-00001", BiocideVisitHelper.FormNo(app, "2026-02-03"));
        // Raw inserts skip the save rules and set the highest number for each year.
        app.Db.Ekle("ziyaret", new Dictionary<string, object?> { ["form_no"] = "UIF-2026-00041" });
        app.Db.Ekle("ziyaret", new Dictionary<string, object?> { ["form_no"] = "UIF-2025-00007" });
        // Numbers run separately per year, taken from the date even when it has a time part.
        Assert.Equal(("UIF-2026-00042", "UIF-2025-00008"), (BiocideVisitHelper.FormNo(app, "2026-12-31"), BiocideVisitHelper.FormNo(app, "2025-06-01 10:00:00")));

        // Items split on commas and semicolons; three holidays come out even though the last item
        // carries extra words.
        app.AyarYaz("sektor_tatiller", "2026-10-29, 2026-11-02;2026-11-03 yanlış");
        var tatil = BiocideVisitHelper.Tatiller(app);
        Assert.Equal(3, tatil.Count);
        // A holiday moves to the next day, Friday 2026-10-30.
        Assert.Equal("2026-10-30", BiocideVisitHelper.IsGunu("2026-10-29", tatil));
        // Saturday the 31st, Sunday, then holidays on 2 and 3 November, so Wednesday the 4th.
        Assert.Equal("2026-11-04", BiocideVisitHelper.IsGunu("2026-10-31", tatil));
        Assert.Equal("2026-11-05", BiocideVisitHelper.IsGunu("2026-11-05 14:00:00", tatil));

        // Numbers compare by value, times to the minute, null equals empty, and an array equals
        // its comma-joined text.
        Assert.False(BiocideVisitHelper.Farkli("1.0", 1));
        Assert.True(BiocideVisitHelper.Farkli("1.5", "1.4"));
        Assert.False(BiocideVisitHelper.Farkli("2026-01-05T10:00:15", "2026-01-05 10:00:59"));
        Assert.True(BiocideVisitHelper.Farkli("2026-01-05 10:00", "2026-01-05 10:01"));
        Assert.False(BiocideVisitHelper.Farkli(null, ""));
        Assert.False(BiocideVisitHelper.Farkli(new[] { "a", "b" }, "a,b"));
    }
}
