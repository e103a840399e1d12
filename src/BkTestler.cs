/*
 * Registers automated scenario tests with the Davranis runner for the biocide program: visit
 * application lines, stock movements, stations, site sketches, accruals, planning, warranty and
 * technician access. Each test gets an Uygulama instance, writes records through app.Kaydet, reads
 * them back through app.Db or app.Bul, and checks results with app.Dogrula. The private helpers
 * find demo rows by a field value, create a throwaway customer and site, build application lines,
 * and turn an expected Hata into a boolean. Several tests depend on demo rows looked up by name,
 * and some look for rows that an earlier save left in the database instead of creating them.
 */
using System.Globalization;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace BiyoKroki;

/// <summary>Biyosidal programı otomatik testleri.</summary>
public static class BkTestler
{
    /// <summary>
    /// Invariant culture keeps decimal output and the "yyyy-MM" period string independent of the
    /// machine's current culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the lowest id whose field equals the value. Table and column names go straight into
    /// the SQL text, while the value is bound as a parameter; callers treat a result not greater
    /// than zero as not found.
    /// </summary>
    private static long Bul(Uygulama app, string tablo, string alan, string deger)
        => app.Db.DegerTam($"SELECT `id` FROM `{tablo}` WHERE `{alan}` = ? ORDER BY `id` LIMIT 1", deger);

    /// <summary>
    /// Creates a customer and then a site linked to it, both saved with SessizSecenek, and returns
    /// the site id. With gida set, the customer type is restoran, the area type gida_servis and
    /// gida_alani is 1; otherwise all three take the residential values. The name goes into both
    /// records, so each test's site can be told apart.
    /// </summary>
    private static long YeniTesis(Uygulama app, bool gida = false, string ad = "Test tesisi")
    {
        var musteri = app.Kaydet("musteri", new Kayit { ["unvan"] = "Test Müşterisi " + ad, ["tur"] = gida ? "restoran" : "konut", ["aktif"] = 1 },
            null, null, KaydetSecenek.SessizSecenek);
        return app.Kaydet("tesis", new Kayit { ["musteri_id"] = musteri, ["ad"] = ad, ["alan_tipi"] = gida ? "gida_servis" : "konut",
            ["gida_alani"] = gida ? 1 : 0, ["aktif"] = 1 }, null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Returns false when the action completes. It returns true only when a Hata is thrown whose
    /// message, after TextFormat.TrKucuk on both sides, contains the fragment by ordinal
    /// comparison; other exception types propagate to the caller.
    /// </summary>
    private static bool HataMi(Action f, string parca)
    {
        try { f(); return false; }
        catch (Hata e) { return TextFormat.TrKucuk(e.Message).Contains(TextFormat.TrKucuk(parca), StringComparison.Ordinal); }
    }

    /// <summary>
    /// Parameters run area, dose, station count, but positional calls fill them in that order:
    /// Kalem(u, z, "jel", null, 0.2m, 25) means no area, dose 0.2 and 25 stations. Null optionals
    /// are left out of the record entirely rather than stored as null.
    /// </summary>
    private static Kayit Kalem(long urun, long zararli, string yontem, object? alan = null, object? doz = null, object? ist = null, string? gerekce = null)
    {
        var k = new Kayit { ["urun_id"] = urun, ["zararli_id"] = zararli, ["yontem"] = yontem };
        if (alan != null) k["alan_m2"] = alan;
        if (ist != null) k["istasyon_sayisi"] = ist;
        if (doz != null) k["doz"] = doz;
        if (gerekce != null) k["override_gerekce"] = gerekce;
        return k;
    }

    /// <summary>
    /// Each d.Test call pairs a title with a body that receives the application instance.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        d.Test("Ruhsatı dolmuş biyosidal ürün uygulama kalemine yazılamaz", app =>
        {
            var tesis = YeniTesis(app, ad: "Ruhsat testi");
            var urun = Bul(app, "urun", "ticari_ad", "Siperkil 10 WP");
            var zararli = Bul(app, "zararli", "ad", "Amerikan hamamböceği");
            app.Dogrula(urun > 0 && zararli > 0, "Demo ürünü (Siperkil) ya da zararlı bulunamadı.");
            // The third argument is the list of application lines and the null id makes this an
            // insert. The test passes only if saving the line raises an error mentioning the
            // expired licence.
            var dogdu = HataMi(() => app.Kaydet("ziyaret", new Kayit { ["tesis_id"] = tesis, ["planlanan_tarih"] = TextFormat.Bugun(), ["durum"] = "planlandi" },
                null, new[] { Kalem(urun, zararli, "pulverizasyon", 50, 30) }), "ruhsat süresi");
            app.Dogrula(dogdu, "Ruhsat süresi dolmuş ürünle kalem kaydı \"ruhsat süresi\" hatası vermeliydi.");
        });

        d.Test("Doz kuralından preparat, su ve stok miktarı hesaplanır", app =>
        {
            var tesis = YeniTesis(app, ad: "Doz testi");
            var urun = Bul(app, "urun", "ticari_ad", "Lambda Mikro 10 CS");
            var zararli = Bul(app, "zararli", "ad", "Tahtakurusu");
            // Worked example of the expected calculation: area 200 m² at a dose of 50 ml per 100
            // m² gives 100 ml of preparation.
            var zid = app.Kaydet("ziyaret", new Kayit { ["tesis_id"] = tesis, ["planlanan_tarih"] = TextFormat.Bugun(), ["durum"] = "planlandi" },
                null, new[] { Kalem(urun, zararli, "pulverizasyon", 200, 50) });
            // The line is read back directly from ziyaret_uygulama, because the calculated fields
            // only exist after the save.
            var kalem = app.Db.Satir("SELECT * FROM `ziyaret_uygulama` WHERE `ziyaret_id` = ?", zid);
            app.Dogrula(kalem != null && Math.Abs(kalem.Ondalik("preparat_miktar") - 100m) < 0.001m,
                "Preparat 200 m² × 50 ml/100 m² = 100 ml olmalı, bulunan: " + (kalem?.Metin("preparat_miktar") ?? "-"));
            app.Dogrula(Math.Abs(kalem.Ondalik("su_l") - 10m) < 0.001m, "Su 200 m² × 5 L/100 m² = 10 L olmalı, bulunan: " + kalem.Metin("su_l"));
            // miktar_birim is the amount taken from stock: 100 ml expressed as 0.1 L, checked to
            // five decimal places.
            app.Dogrula(Math.Abs(kalem.Ondalik("miktar_birim") - 0.1m) < 0.00001m, "Stoktan düşecek miktar 0,1 L olmalı, bulunan: " + kalem.Metin("miktar_birim"));
            app.Dogrula(Math.Abs(kalem.Ondalik("aktif_madde_g") - 10m) < 0.001m, "Aktif madde %10 × 100 = 10 g olmalı, bulunan: " + kalem.Metin("aktif_madde_g"));
            // The licence number and the ventilation wait are not sent in the line, so matching
            // values show they were copied from the product library.
            app.Dogrula(kalem.Metin("ruhsat_no") == "2020/0688" && kalem.Tam("havalandirma_saat") == 6,
                "Ruhsat no ve giriş yasağı süresi kütüphaneden gelmeli.");
        });

        d.Test("Gıda alanına uygun olmayan ürün engellenir; mesul müdür gerekçesiyle geçer ve onaya düşer", app =>
        {
            var tesis = YeniTesis(app, true, "Gıda testi");
            var urun = Bul(app, "urun", "ticari_ad", "Deltasip 2,5 EC");
            var zararli = Bul(app, "zararli", "ad", "Alman hamamböceği");
            // The first save has no override reason, so it must be rejected with the food-area
            // message.
            var engellendi = HataMi(() => app.Kaydet("ziyaret", new Kayit { ["tesis_id"] = tesis, ["planlanan_tarih"] = TextFormat.Bugun(), ["durum"] = "planlandi" },
                null, new[] { Kalem(urun, zararli, "pulverizasyon", 100, 30) }), "gıda alanında kullanıma uygun değil");
            app.Dogrula(engellendi, "Gıda alanında uygun olmayan ürün gerekçesiz kaydedilmemeli.");
            // When the current user cannot manage the responsible-manager flow, the test ends
            // after the rejection check and the override path is not exercised.
            if (!BiocideVisitHelper.CanManageMm(app)) return;
            // The seventh Kalem argument supplies override_gerekce. With it the same line is
            // accepted, and the visit must wait for responsible-manager approval with a warning
            // recorded.
            var zid = app.Kaydet("ziyaret", new Kayit { ["tesis_id"] = tesis, ["planlanan_tarih"] = TextFormat.Bugun(), ["durum"] = "planlandi" },
                null, new[] { Kalem(urun, zararli, "pulverizasyon", 100, 30, null, "Mutfak kapalıyken boş alanda uygulama") });
            var z = app.Bul("ziyaret", zid);
            app.Dogrula(z.Metin("mm_onay_durum") == "bekliyor", "Gerekçeyle geçilen ziyaret mesul müdür onayına düşmeli, bulunan: " + z.Metin("mm_onay_durum"));
            app.Dogrula(z.Metin("uyarilar").Contains("Mesul müdür gerekçesiyle", StringComparison.Ordinal), "Uyarılarda gerekçeyle geçiş yazmalı.");
        });

        d.Test("Tamamlanan ziyaret form numarası alır, kilitlenir ve araç stoğundan FEFO ile düşer", app =>
        {
            var tesis = YeniTesis(app, ad: "FEFO testi");
            var tekn = Bul(app, "personel", "ad_soyad", "Murat Çelik");
            // Consumption is expected from the technician's vehicle depot, so the balances are
            // read from that depot.
            var depo = app.Db.DegerTam("SELECT `arac_depo_id` FROM `personel` WHERE `id` = ?", tekn);
            var urun = Bul(app, "urun", "ticari_ad", "Blatta Jel %2,15");
            var zararli = Bul(app, "zararli", "ad", "Alman hamamböceği");
            var lotlar = BiocideVisitHelper.StokBakiye(app, depo, urun).Where(l => l.Miktar > 0.0001m).ToList();
            app.Dogrula(lotlar.Count >= 2, "Araç deposunda en az iki jel lotu olmalı.");
            var toplamOnce = BiocideVisitHelper.StokBakiye(app, depo, urun).Sum(l => l.Miktar);

            var zid = app.Kaydet("ziyaret", new Kayit { ["tesis_id"] = tesis, ["planlanan_tarih"] = TextFormat.Bugun(), ["teknisyen_id"] = tekn, ["durum"] = "planlandi",
                ["ucretli"] = 1, ["ucret"] = 1200 }, null, new[] { Kalem(urun, zararli, "jel", null, 0.2m, 25) });
            // The second save passes the id, so it updates the existing visit to completed. This
            // transition should assign the form number, lock the form, queue manager approval and
            // post the stock consumption.
            app.Kaydet("ziyaret", new Kayit { ["durum"] = "tamamlandi", ["alinan_onlemler"] = "kkd_kullanildi" }, zid);

            var z = app.Bul("ziyaret", zid);
            app.Dogrula(z.Metin("form_no").StartsWith("UIF-", StringComparison.Ordinal) && z.Tam("kilitli") == 1
                && z.Metin("mm_onay_durum") == "bekliyor", "Form no, kilit ve mesul müdür onayı bekleniyordu.");
            // All sarf slip lines tied to this visit; exactly one line from the first lot is
            // expected.
            var sarf = app.Db.Satirlar("SELECT k.* FROM `stok_fis_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` WHERE f.`ziyaret_id` = ? AND f.`tur` = 'sarf'", zid);
            app.Dogrula(sarf.Count == 1 && sarf[0].Metin("lot_no") == lotlar[0].LotNo,
                "Sarf, son kullanma tarihi en yakın lottan (" + lotlar[0].LotNo + ") yapılmalı.");
            var toplamSonra = BiocideVisitHelper.StokBakiye(app, depo, urun).Sum(l => l.Miktar);
            // Worked example: 25 × 0.2 g = 5 g. The stock unit is kg, so the total balance must
            // fall by 0.005.
            app.Dogrula(Math.Abs(toplamOnce - toplamSonra - 0.005m) < 0.00001m,
                "25 nokta × 0,2 g = 5 g (0,005 kg) düşmeli, düşen: " + (toplamOnce - toplamSonra).ToString(Inv));
            // The expected warranty end date is today plus 90 days, the value the message gives
            // for a cockroach job with no contract.
            app.Dogrula(z.Metin("garanti_bitis") == TextFormat.TarihEkle(TextFormat.Bugun(), 90, "day"), "Sözleşmesiz işte hamamböceği garantisi 90 gün olmalı.");
            // Changing the technician on the now locked form must fail with a message containing
            // "kilitli".
            var degismedi = HataMi(() => app.Kaydet("ziyaret", new Kayit { ["teknisyen_id"] = Bul(app, "personel", "ad_soyad", "Can Aydın") }, zid), "kilitli");
            app.Dogrula(degismedi, "Kilitli formda uygulayıcı değiştirilememeli.");
        });

        d.Test("Ardışık aktivite istasyonu kronik işaretler ve bulgu açar", app =>
        {
            var tesis = YeniTesis(app, ad: "Kronik testi");
            var ist = app.Kaydet("istasyon", new Kayit { ["tesis_id"] = tesis, ["tip"] = "kemirgen_dis", ["yem_tipi"] = "monitor", ["durum"] = "aktif" });
            // Station numbers are generated on save, so the number is read back from the table.
            var no = app.Db.DegerMetin("SELECT `no` FROM `istasyon` WHERE `id` = ?", ist);
            app.Dogrula(no == "D-001", "İlk dış kemirgen istasyonu D-001 numarasını almalı, bulunan: " + no);
            // Three visits at 30 and 15 days before today and at today. Each control is marked
            // clean but shows 25% bait consumption, which the test expects to count as activity.
            var gunler = new[] { -30, -15, 0 };
            for (var i = 0; i < gunler.Length; i++)
            {
                var tarih = TextFormat.TarihEkle(TextFormat.Bugun(), gunler[i], "day");
                var zid = app.Kaydet("ziyaret", new Kayit { ["tesis_id"] = tesis, ["planlanan_tarih"] = tarih, ["durum"] = "planlandi" });
                app.Kaydet("istasyon_kontrol", new Kayit { ["ziyaret_id"] = zid, ["istasyon_id"] = ist, ["kontrol_zamani"] = tarih + " 10:00:00",
                    ["sonuc"] = "temiz", ["tuketim_yuzde"] = 25 });
                var k = app.Bul("istasyon", ist);
                // After the i-th control the consecutive counter must equal i + 1, giving 1, 2, 3
                // over the loop.
                app.Dogrula(k.Tam("ardisik_aktivite") == i + 1 && k.Metin("son_durum") == "aktivite",
                    "Tüketim aktivite sayılmalı; ardışık sayaç " + (i + 1) + " olmalı.");
            }
            app.Dogrula(app.Bul("istasyon", ist).Tam("kronik") == 1, "Üç ardışık aktivitede istasyon kronik olmalı.");
            // Exactly one finding after three controls shows the chronic finding is opened once,
            // not once per later control.
            app.Dogrula(app.Say("bulgu", new Kosul { ["tesis_id"] = tesis, ["tur"] = "kronik_aktivite", ["istasyon_id"] = ist }) == 1,
                "Kronik aktivite bulgusu bir kez açılmalı.");
        });

        d.Test("Aylık tahakkuk kıst gün hesaplar ve aynı dönemi ikinci kez yazdırmaz", app =>
        {
            var tesis = YeniTesis(app, ad: "Tahakkuk testi");
            var musteri = app.Db.DegerTam("SELECT `musteri_id` FROM `tesis` WHERE `id` = ?", tesis);
            // Setting the day to 1 and then going back two months gives the first day of the month
            // two months ago. The contract starts on the 16th of that month.
            var hedef = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-2);
            var donem = hedef.ToString("yyyy-MM", Inv);
            var gun = DateTime.DaysInMonth(hedef.Year, hedef.Month);
            var sid = app.Kaydet("sozlesme", new Kayit { ["musteri_id"] = musteri, ["tesis_id"] = tesis, ["durum"] = "aktif", ["fiyat_tipi"] = "aylik_sabit",
                ["baslangic"] = donem + "-16", ["kdv_orani"] = 20 }, null, new[] { new Kayit { ["hizmet"] = "kemirgen_izleme", ["periyot_gun"] = 30, ["aylik_tutar"] = 3000 } });
            var satirlar = BiocideVisitHelper.TahakkukSatirlari(app, donem);
            satirlar.Satirlar.TryGetValue("s" + sid, out var s);
            // Prorated amount: a 30-day month bills 15 days, 3000 × 15 / 30 = 1500.00; a 31-day
            // month bills 16 days, 3000 × 16 / 31 = 1548.387…, rounded to 1548.39.
            var beklenen = BiocideVisitHelper.RoundHalfAway(3000m * (gun - 15) / gun, 2);   // 16 işaretinden ay sonuna kıst tahakkuk
            app.Dogrula(s != null && Math.Abs(s.Tutar - beklenen) < 0.01m,
                "Kıst tahakkuk " + beklenen.ToString(Inv) + " olmalı, bulunan: " + (s?.Tutar.ToString(Inv) ?? "-"));
            // Preview rows are keyed "s" plus the contract id. TahakkukOlustur must report one row
            // written for that key.
            app.Dogrula(BiocideVisitHelper.TahakkukOlustur(app, satirlar, new[] { "s" + sid }, null) == 1, "Tahakkuk cariye yazılmalı.");
            // The balance must equal the accrual with 20% VAT, e.g. 1500 × 1.2 = 1800, within
            // 0.02.
            app.Dogrula(Math.Abs(BiocideVisitHelper.MusteriBakiye(app, musteri) - BiocideVisitHelper.RoundHalfAway(beklenen * 1.2m, 2)) < 0.02m,
                "Müşteri bakiyesi KDV dahil tahakkuk kadar olmalı.");
            // A manual accrual movement for the same contract and period must be rejected as
            // already accrued, whatever its amount.
            var ikinci = HataMi(() => app.Kaydet("cari_hareket", new Kayit { ["tarih"] = TextFormat.Bugun(), ["musteri_id"] = musteri, ["sozlesme_id"] = sid,
                ["tur"] = "tahakkuk", ["donem"] = donem, ["tutar"] = 100 }), "zaten tahakkuk");
            app.Dogrula(ikinci, "Aynı sözleşme ve dönem ikinci kez tahakkuk edilememeli.");
            app.Dogrula(!BiocideVisitHelper.TahakkukSatirlari(app, donem).Satirlar.ContainsKey("s" + sid), "Tahakkuk edilen sözleşme önizlemeden düşmeli.");
        });

        d.Test("Kilitli form yalnızca yönetici tarafından gerekçeyle iptal edilir ve sarf geri alınır", app =>
        {
            // Uses the newest completed, locked visit that has a sarf slip, such as the one the
            // FEFO test completes, instead of creating one.
            var zid = app.Db.DegerTam("SELECT z.`id` FROM `ziyaret` z WHERE z.`kilitli` = 1 AND z.`durum` = 'tamamlandi' AND EXISTS (SELECT 1 FROM `stok_fis` f WHERE f.`ziyaret_id` = z.`id` AND f.`tur` = 'sarf') ORDER BY z.`id` DESC LIMIT 1");
            app.Dogrula(zid != 0, "Sarf fişi olan kilitli bir ziyaret bulunmalı.");
            // Steps 165–167 run in order: cancelling without a reason and deleting must both fail
            // before the cancel with a reason is saved.
            app.Dogrula(HataMi(() => app.Kaydet("ziyaret", new Kayit { ["durum"] = "iptal" }, zid), "iptal gerekçesini"), "Gerekçesiz iptal engellenmeli.");
            app.Dogrula(HataMi(() => app.Sil("ziyaret", zid), "silinemez"), "Kilitli form silinememeli.");
            app.Kaydet("ziyaret", new Kayit { ["durum"] = "iptal", ["iptal_gerekce"] = "Yanlış tesise girilmiş form" }, zid);
            // After cancellation no sarf slip may remain for the visit, so the consumed stock is
            // returned.
            app.Dogrula(app.Db.DegerTam("SELECT COUNT(*) FROM `stok_fis` WHERE `ziyaret_id` = ? AND `tur` = 'sarf'", zid) == 0, "İptalde sarf fişi geri alınmalı.");
            app.Dogrula(app.Bul("ziyaret", zid).Metin("mm_onay_durum") == "gerekmez", "İptal edilen form onaydan düşmeli.");
        });

        d.Test("Stok fişi depoda olmayan miktarı çıkaramaz ve SKT'si geçmiş lottan sarf yapılamaz", app =>
        {
            var depo = app.Kaydet("depo", new Kayit { ["ad"] = "Test aracı", ["tur"] = "arac", ["aktif"] = 1 });
            var urun = Bul(app, "urun", "ticari_ad", "Larvex Bti");
            // Purchase two units of a lot that expired five days ago, into a new depot, so that
            // depot holds only this lot.
            app.Kaydet("stok_fis", new Kayit { ["tur"] = "alis", ["tarih"] = TextFormat.TarihEkle(TextFormat.Bugun(), -40, "day"), ["hedef_depo_id"] = depo },
                kalemler: new[] { new Kayit { ["urun_id"] = urun, ["miktar"] = 2, ["lot_no"] = "TEST-ESKI",
                    ["skt"] = TextFormat.TarihEkle(TextFormat.Bugun(), -5, "day"), ["birim_fiyat"] = 600 } });
            // Transferring 3 against a balance of 2 must fail on the stock check; the expected
            // fragment shows that error must be raised for this lot.
            app.Dogrula(HataMi(() => app.Kaydet("stok_fis", new Kayit { ["tur"] = "transfer", ["tarih"] = TextFormat.Bugun(),
                ["kaynak_depo_id"] = depo, ["hedef_depo_id"] = BiocideVisitHelper.AnaDepo(app) }, kalemler: new[] { new Kayit { ["urun_id"] = urun, ["miktar"] = 3,
                    ["lot_no"] = "TEST-ESKI" } }), "yeterli stok yok"), "Bakiyeden fazla transfer engellenmeli.");
            // Consuming 1 unit is within the balance, so the only reason to reject it is the
            // expired lot.
            app.Dogrula(HataMi(() => app.Kaydet("stok_fis", new Kayit { ["tur"] = "sarf", ["tarih"] = TextFormat.Bugun(),
                ["kaynak_depo_id"] = depo }, kalemler: new[] { new Kayit { ["urun_id"] = urun, ["miktar"] = 1, ["lot_no"] = "TEST-ESKI" } }), "son kullanma tarihi geçmiş"),
                "SKT'si geçmiş lottan sarf engellenmeli.");
            // Disposal of the expired lot is accepted; taking out the full 2 units must leave the
            // depot balance at exactly zero.
            app.Kaydet("stok_fis", new Kayit { ["tur"] = "imha", ["tarih"] = TextFormat.Bugun(), ["kaynak_depo_id"] = depo }, kalemler: new[] { new Kayit { ["urun_id"] = urun, ["miktar"] = 2, ["lot_no"] = "TEST-ESKI" } });
            app.Dogrula(BiocideVisitHelper.StokBakiye(app, depo, urun).Sum(l => l.Miktar) == 0m, "İmha fişinden sonra depo bakiyesi sıfır olmalı.");
        });

        d.Test("İstasyon eklenince kroki revizyonu açılır, mesul müdür onayıyla kapanır", app =>
        {
            var tesis = YeniTesis(app, ad: "Kroki testi");
            // An EFK station with a position on a new site should open sketch revision 1, awaiting
            // approval.
            app.Kaydet("istasyon", new Kayit { ["tesis_id"] = tesis, ["tip"] = "efk", ["konum_x"] = 40, ["konum_y"] = 30, ["durum"] = "aktif" });
            var t = app.Bul("tesis", tesis);
            app.Dogrula(t.Tam("kroki_revizyon") == 1 && t.Metin("kroki_onay") == "onay_bekliyor",
                "İlk konumlu istasyonda Rev. 1 açılıp onaya düşmeli.");
            var no = app.Db.DegerMetin("SELECT `no` FROM `istasyon` WHERE `tesis_id` = ?", tesis);
            app.Dogrula(no == "EFK-01", "EFK istasyonu iki haneli numara almalı, bulunan: " + no);
            // Approving the sketch sets the baseline that the position changes below are compared
            // against.
            app.Kaydet("tesis", new Kayit { ["kroki_onay"] = "onaylandi", ["kroki_onaylayan"] = "Test" }, tesis);
            var ist = app.Db.DegerTam("SELECT `id` FROM `istasyon` WHERE `tesis_id` = ?", tesis);
            // Moving from 40 to 42 is a 2-point change; the test expects changes under 5 points to
            // leave the approval in place.
            app.Kaydet("istasyon", new Kayit { ["konum_x"] = 42 }, ist);
            app.Dogrula(app.Bul("tesis", tesis).Metin("kroki_onay") == "onaylandi", "5 puandan küçük konum değişimi revizyon açmamalı.");
            // Moving from 42 to 70 is 28 points. It must open revision 2 and keep one snapshot of
            // the earlier layout in kroki_anlik.
            app.Kaydet("istasyon", new Kayit { ["konum_x"] = 70 }, ist);
            t = app.Bul("tesis", tesis);
            app.Dogrula(t.Tam("kroki_revizyon") == 2 && t.Metin("kroki_onay") == "onay_bekliyor" && BiocideVisitHelper.AnlikSayisi(t["kroki_anlik"]) == 1,
                "Büyük konum değişimi Rev. 2 açmalı ve önceki yerleşimi saklamalı.");
        });

        d.Test("Periyodik plan sözleşme kalemlerinden hafta içine ziyaret üretir ve tekrar üretmez", app =>
        {
            var tesis = YeniTesis(app, ad: "Plan testi");
            var musteri = app.Db.DegerTam("SELECT `musteri_id` FROM `tesis` WHERE `id` = ?", tesis);
            // The contract starts tomorrow with a 7-day service period.
            var basla = TextFormat.TarihEkle(TextFormat.Bugun(), 1, "day");
            var sid = app.Kaydet("sozlesme", new Kayit { ["musteri_id"] = musteri, ["tesis_id"] = tesis, ["durum"] = "aktif", ["fiyat_tipi"] = "aylik_sabit", ["baslangic"] = basla },
                kalemler: new[] { new Kayit { ["hizmet"] = "kemirgen_izleme", ["periyot_gun"] = 7, ["ziyaret_suresi_dk"] = 40, ["aylik_tutar"] = 1000 } });
            // Start plus 27 days gives a 28-day window, four weeks. The test asks for at least
            // three proposals, none on Saturday or Sunday.
            var bit = TextFormat.TarihEkle(basla, 27, "day");
            var oneri = BiocideVisitHelper.PlanOnerileri(app, basla, bit, sid);
            app.Dogrula(oneri.Count >= 3, "Dört haftada en az üç ziyaret önerilmeli, bulunan: " + oneri.Count);
            app.Dogrula(oneri.All(o => DateTime.ParseExact(o.Tarih, "yyyy-MM-dd", Inv).DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)),
                "Öneriler hafta sonuna düşmemeli.");
            // PlanOlustur returns how many visits it created, which must equal the number of
            // proposals.
            app.Dogrula(BiocideVisitHelper.PlanOlustur(app, oneri) == oneri.Count, "Önerilerin tamamı ziyarete dönüşmeli.");
            // Running the proposals again for the same window must return nothing, because visits
            // now exist for it.
            app.Dogrula(BiocideVisitHelper.PlanOnerileri(app, basla, bit, sid).Count == 0, "Planlanmış aralık için yeni öneri çıkmamalı.");
        });

        d.Test("Garanti süresindeki şikâyet çağrısı ücretsiz garanti ziyareti olur", app =>
        {
            // The new complaint visit is opened on
            // the site of a visit whose warranty is still running.
            var tesis = app.Db.DegerTam("SELECT `tesis_id` FROM `ziyaret` WHERE `durum` = 'tamamlandi' AND `garanti_bitis` >= ? ORDER BY `id` DESC LIMIT 1", TextFormat.Bugun());
            app.Dogrula(tesis != 0, "Garantisi süren tamamlanmış bir ziyaret bulunmalı.");
            // The visit is sent as paid at 800, so the check below shows that the save itself
            // switches the source to garanti and clears the paid flag.
            var yeni = app.Kaydet("ziyaret", new Kayit { ["tesis_id"] = tesis, ["kaynak"] = "sikayet", ["planlanan_tarih"] = TextFormat.Bugun(), ["durum"] = "planlandi",
                ["ucretli"] = 1, ["ucret"] = 800 });
            var z = app.Bul("ziyaret", yeni);
            app.Dogrula(z.Metin("kaynak") == "garanti" && z.Tam("ucretli") == 0 && z.Metin("notlar").Contains("garantisi", StringComparison.Ordinal),
                "Şikâyet garanti ziyaretine dönüşüp ücretsiz olmalı.");
        });

        d.Test("Teknisyen yalnız kendine atanan ziyaretleri görür ve formu onaylayamaz", app =>
        {
            // The first user with the technician role, used to check the list filter and the
            // approval permission.
            var tek = app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` WHERE `rol` = 'teknisyen' ORDER BY `id` LIMIT 1");
            app.Dogrula(tek != 0, "Demo teknisyen kullanıcısı bulunmalı.");
            var oturan = app.Kimlik.Kullanici;
            // The pending visit is looked up before switching users, so the lookup is not limited
            // by the technician filter.
            var bekleyen = app.Db.DegerTam("SELECT `id` FROM `ziyaret` WHERE `mm_onay_durum` = 'bekliyor' ORDER BY `id` LIMIT 1");
            // The session switch is undone in finally, so later tests run as the original user;
            // when there was no user to begin with, the technician session stays.
            app.Kimlik.OturumAc(tek);
            try
            {
                var pid = BiocideVisitHelper.PersonelId(app);
                var kosul = BiocideVisitHelper.ZiyaretKosul(app);
                app.Dogrula(pid != null && Cevir.Tam(kosul["teknisyen_id"]) == pid.Value, "Teknisyenin liste koşulu kendi personel kaydına bağlanmalı.");
                // Requiring visits assigned to others keeps the list check from passing trivially
                // when every visit belongs to this technician.
                var digerleri = app.Db.DegerTam("SELECT COUNT(*) FROM `ziyaret` WHERE `teknisyen_id` <> ?", pid ?? 0);
                var liste = app.Motor.ListeSorgula("ziyaret", new ListeIstegi { Adet = 0 }).Kayitlar;
                app.Dogrula(digerleri > 0 && liste.All(z => z.Tam("teknisyen_id") == pid), "Teknisyen başkasının ziyaretini görmemeli.");
                // With no visit awaiting approval, the approval-permission check is skipped.
                if (bekleyen != 0)
                    app.Dogrula(HataMi(() => app.Kaydet("ziyaret", new Kayit { ["mm_onay_durum"] = "onaylandi" }, bekleyen), "yalnızca mesul müdür"), "Teknisyen formu onaylayamamalı.");
            }
            finally { if (oturan != null) app.Kimlik.OturumAc(oturan); }
        });
    }
}
