/*
 * Checks the sector rules the self-tests do not reach. SektorTestleri builds a fresh application
 * with no demo data in each test, drives it through Kaydet, Bul, Sil and Say, and reads rule
 * failures as Hata messages. TanitimTestleri shares one demo-loaded application through the "demo"
 * collection fixture, so its count checks depend on that data staying unchanged. Tests that open a
 * session close it in finally, because the session state lives on the application.
 */
using CY.Veri;
using Xunit;

namespace BiyoKroki.Tests;

/// <summary>Öz testlerin ulaşmadığı kayıtlı kurallar, yeni veritabanında.</summary>
public class SektorTestleri
{
    /// <summary>
    /// Bugun is read once per run, and Gun offsets it by n days, so the expected dates stay
    /// relative to the day the tests run.
    /// </summary>
    static readonly string Bugun = TextFormat.Bugun();
    static string Gun(int n) => TextFormat.TarihEkle(Bugun, n);
    /// <summary>
    /// Assert.Throws requires exactly Hata, not a subtype; returning only the message lets each
    /// caller check a phrase with Contains.
    /// </summary>
    static string Red(Action islem) => Assert.Throws<Hata>(islem).Message;

    [Fact]
    public void Tesis_telefonu_musteriden_bakiye_ve_whatsapp()
    {
        var app = Ortam.Sektor();
        var m = app.Kaydet("musteri", new Kayit { ["unvan"] = "Ayşe", ["telefon"] = "0532 111 22 33" });
        var t = app.Kaydet("tesis", new Kayit { ["musteri_id"] = m });
        // The first facility has no phone of its own, so it is expected to take the customer's
        // phone; the second keeps the phone it was given.
        var t2 = app.Kaydet("tesis", new Kayit { ["musteri_id"] = m, ["yetkili_telefon"] = "555 123 45 67" });
        Assert.Equal(("0532 111 22 33", "555 123 45 67"), (app.Bul("tesis", t)!.Metin("yetkili_telefon"), app.Bul("tesis", t2)!.Metin("yetkili_telefon")));
        // An explicit null on update stays null and is not filled again from the customer.
        app.Kaydet("tesis", new Kayit { ["yetkili_telefon"] = null }, t);
        Assert.Null(app.Bul("tesis", t)!["yetkili_telefon"]);

        string? Url(long tesis, long musteri) => BiocideVisitHelper.WhatsappUrl(app, new Kayit { ["tesis_id"] = tesis, ["musteri_id"] = musteri, ["planlanan_tarih"] = "2026-03-10" });
        // The leading zero is dropped and the country code is prefixed, so "0532 111 22 33"
        // becomes 905321112233, and the visit date appears in the text as day.month.year.
        Assert.StartsWith("https://wa.me/905321112233?text=" + Uri.EscapeDataString("Sayın yetkili, 10.03.2026"), Url(t, m));
        Assert.StartsWith("https://wa.me/905551234567?text=", Url(t2, m));
        // With a customer id of 0, no link is built.
        Assert.Null(Url(t, 0));

        // An accrual of 1000 at 20% VAT raises the balance to 1000 × 1.20 = 1200.
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Bugun, ["musteri_id"] = m, ["tur"] = "tahakkuk", ["tutar"] = 1000, ["kdv_orani"] = 20 });
        Assert.Equal(1200m, app.Bul("musteri", m)!.Ondalik("bakiye"));
        // In a technician session, the balance field comes back null.
        app.Kimlik.OturumAc(app.KullaniciOlustur("Tekin", "tekin@x", "x", "teknisyen"));
        try { Assert.Null(app.Bul("musteri", m)!["bakiye"]); }
        finally { app.Kimlik.OturumKapat(); }
    }

    [Fact]
    public void Urun_ruhsat_kolinesteraz_stok_ve_silme_kurallari()
    {
        var app = Ortam.Sektor();
        // A biocidal product cannot be saved without a licence number.
        Assert.Contains("ruhsat numarası zorunludur", Red(() => app.Kaydet("urun", new Kayit { ["tur"] = "biyosidal" })));
        var fos = app.Kaydet("urun", new Kayit { ["tur"] = "biyosidal", ["ruhsat_no"] = "R-1", ["kimyasal_grup"] = "organofosfat", ["ambalaj_miktari"] = 0.5m });
        // The risk flag is derived rather than taken from input: the organophosphate product gets
        // 1, and this lamp gets 0 even though 1 was sent.
        var lamba = app.Kaydet("urun", new Kayit { ["tur"] = "efk_lamba", ["kimyasal_grup"] = "piretroit", ["kolinesteraz_riski"] = 1 });
        Assert.Equal((1L, 0L), (app.Bul("urun", fos)!.Tam("kolinesteraz_riski"), app.Bul("urun", lamba)!.Tam("kolinesteraz_riski")));

        var depo = app.Kaydet("depo", new Kayit { ["ad"] = "Ana", ["tur"] = "ana_depo", ["aktif"] = 1 });
        Kayit Kalem(decimal miktar) => new() { ["urun_id"] = fos, ["lot_no"] = "L1", ["skt"] = Gun(300), ["miktar"] = miktar };
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "alis", ["tarih"] = Bugun, ["hedef_depo_id"] = depo }, kalemler: [Kalem(10)]);
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "sarf", ["tarih"] = Bugun, ["kaynak_depo_id"] = depo }, kalemler: [Kalem(3)]);
        var u = app.Bul("urun", fos)!;
        // A purchase of 10 less a consumption of 3 leaves 7, and 3 consumed at 0.5 per package
        // gives 3 / 0.5 = 6 empty packages.
        Assert.Equal((7m, 6L), (u.Ondalik("mevcut_stok"), u.Tam("bos_ambalaj")));

        // The row is written directly through Db, so no rules run, and it exists only so that the
        // lamp has a usage to block its deletion.
        app.Db.Ekle("ziyaret_uygulama", new Dictionary<string, object?> { ["urun_id"] = lamba });
        Assert.Contains("silinemez", Red(() => app.Sil("urun", fos)));
        Assert.Contains("silinemez", Red(() => app.Sil("urun", lamba)));
        Assert.Contains("depo silinemez", Red(() => app.Sil("depo", depo)));
        // A product and a depot with no movements or usages delete without error.
        app.Sil("urun", app.Kaydet("urun", new Kayit { ["tur"] = "monitor_blok" }));
        app.Sil("depo", app.Kaydet("depo", new Kayit { ["ad"] = "Boş" }));
    }

    [Fact]
    public void Gecmisli_istasyon_ve_kilitli_kontrol_silinmez()
    {
        var app = Ortam.Sektor();
        var t = app.Kaydet("tesis", new Kayit { ["ad"] = "Depo" });
        var z = app.Kaydet("ziyaret", new Kayit { ["tesis_id"] = t, ["planlanan_tarih"] = Bugun });
        long Istasyon() => app.Kaydet("istasyon", new Kayit { ["tesis_id"] = t, ["tip"] = "kemirgen_dis" });
        long Kontrol(long ist) => app.Kaydet("istasyon_kontrol", new Kayit { ["ziyaret_id"] = z, ["istasyon_id"] = ist, ["sonuc"] = "temiz" });
        var (i1, i2) = (Istasyon(), Istasyon());
        var (k1, k2) = (Kontrol(i1), Kontrol(i2));

        // A station with control records cannot be deleted until its controls are removed.
        Assert.Contains("Kontrol geçmişi", Red(() => app.Sil("istasyon", i1)));
        app.Sil("istasyon_kontrol", k1);
        app.Sil("istasyon", i1);
        // The lock is set directly through Db; after that, the visit's remaining control cannot be
        // deleted, leaving one station and one control.
        app.Db.Guncelle("ziyaret", new Kayit { ["kilitli"] = 1 }, z);
        Assert.Contains("Kilitli ziyaretin", Red(() => app.Sil("istasyon_kontrol", k2)));
        Assert.Equal((1L, 1L), (app.Say("istasyon"), app.Say("istasyon_kontrol")));
    }

    [Fact]
    public void Sozlesme_kontrolleri_numarasi_ve_varsayilanlari()
    {
        var app = Ortam.Sektor();
        var m1 = app.Kaydet("musteri", new Kayit { ["unvan"] = "Bir" });
        var m2 = app.Kaydet("musteri", new Kayit { ["unvan"] = "İki" });
        var t1 = app.Kaydet("tesis", new Kayit { ["musteri_id"] = m1 });
        string Soz(Kayit s) => Red(() => app.Kaydet("sozlesme", s));
        // The facility must belong to the contract's customer, the end date must not precede the
        // start, and an active contract needs a start date.
        Assert.Contains("bu müşteriye ait değil", Soz(new() { ["musteri_id"] = m2, ["tesis_id"] = t1 }));
        Assert.Contains("Bitiş tarihi", Soz(new() { ["musteri_id"] = m1, ["tesis_id"] = t1, ["baslangic"] = "2026-05-01", ["bitis"] = "2026-04-30" }));
        Assert.Contains("başlangıç tarihi zorunludur", Soz(new() { ["musteri_id"] = m1, ["durum"] = "aktif" }));

        // The VAT default comes from this sector setting, so the contract gets 18 and not the
        // usual rate; the weekly threshold defaults to 25.
        app.AyarYaz("sektor_kdv_orani", "18");
        var s = app.Bul("sozlesme", app.Kaydet("sozlesme", new Kayit { ["musteri_id"] = m1, ["tesis_id"] = t1, ["durum"] = "aktif", ["baslangic"] = "2026-01-01" }))!;
        // This is the first contract of the year, numbered with a five-digit counter.
        Assert.Equal(("SZL-" + Saat.Simdi.Year + "-00001", 18m, 25m), (s.Metin("sozlesme_no"), s.Ondalik("kdv_orani"), s.Ondalik("efk_haftalik_esik")));
    }

    [Fact]
    public void Kural_hatasi_kalemleri_ve_toplu_tahakkuku_geri_alir()
    {
        var app = Ortam.Sektor();
        var m = app.Kaydet("musteri", new Kayit { ["unvan"] = "Bir" });
        var t = app.Kaydet("tesis", new Kayit { ["musteri_id"] = m });
        var urun = app.Kaydet("urun", new Kayit { ["tur"] = "biyosidal", ["ruhsat_no"] = "R-9", ["ruhsat_bitis"] = "2020-01-01" });
        Assert.Contains("ruhsat süresi", Red(() => app.Kaydet("ziyaret", new Kayit { ["tesis_id"] = t, ["planlanan_tarih"] = Bugun }, kalemler: [new Kayit { ["urun_id"] = urun }])));
        // The rejected item also undoes the visit, so neither table gains a row.
        Assert.Equal((0L, 0L), (app.Say("ziyaret"), app.Say("ziyaret_uygulama")));

        long Sozlesme() => app.Kaydet("sozlesme", new Kayit { ["musteri_id"] = m, ["tesis_id"] = t, ["durum"] = "aktif", ["baslangic"] = "2020-01-01" },
            kalemler: [new Kayit { ["hizmet"] = "kemirgen_izleme", ["aylik_tutar"] = 1000 }]);
        var (s1, s2) = (Sozlesme(), Sozlesme());
        // Going back to the first of the month and then one month earlier gives the previous month
        // as yyyy-MM; for example, any day in March gives February.
        var donem = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1).ToString("yyyy-MM");
        // The accrual plan is computed before the manual accrual for s2 exists, so TahakkukOlustur
        // must check again when it writes.
        var hesap = BiocideVisitHelper.TahakkukSatirlari(app, donem);
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Bugun, ["musteri_id"] = m, ["sozlesme_id"] = s2, ["tur"] = "tahakkuk", ["donem"] = donem, ["tutar"] = 100 });
        Assert.Contains("zaten tahakkuk", Red(() => BiocideVisitHelper.TahakkukOlustur(app, hesap, ["s" + s1, "s" + s2])));
        // The duplicate for s2 also cancels s1's row, so the batch is all or nothing.
        Assert.Equal(0, app.Say("cari_hareket", new Kosul { ["sozlesme_id"] = s1 }));
    }

    [Fact]
    public void Bulgu_termini_acik_gunu_ve_mesul_mudur_kapanisi()
    {
        var app = Ortam.Sektor();
        var t = app.Kaydet("tesis", new Kayit { ["ad"] = "Otel" });
        Kayit Bulgu(Kayit v, long? id = null) => app.Bul("bulgu", app.Kaydet("bulgu", v, id))!;
        var yuksek = Bulgu(new() { ["tesis_id"] = t, ["tarih"] = "2026-03-10", ["risk"] = "yuksek", ["durum"] = "acik" });
        var acik = Bulgu(new() { ["tesis_id"] = t, ["tarih"] = Gun(-10), ["durum"] = "acik" });
        // A high-risk finding is due 3 days after its date, one with no risk after 7 days
        // (Gun(-10) gives Gun(-3)), and the open day count is 10.
        Assert.Equal(("2026-03-13", Gun(-3), 10L), (yuksek.Metin("termin"), acik.Metin("termin"), acik.Tam("acik_gun")));

        var tek = app.KullaniciOlustur("Tekin", "tekin@x", "x", "teknisyen");
        try
        {
            app.Kimlik.OturumAc(tek);
            // Technicians cannot close a finding.
            Assert.Contains("yalnızca mesul müdür", Red(() => Bulgu(new() { ["durum"] = "kapali" }, acik.Id)));
            app.Kimlik.OturumAc(app.KullaniciOlustur("Mine", "mine@x", "x", "mesul_mudur"));
            // Closing without a date fills in today and records the closing user's name.
            acik = Bulgu(new() { ["durum"] = "kapali" }, acik.Id);
            Bulgu(new() { ["durum"] = "kapali", ["kapanis_tarihi"] = "2026-03-14" }, yuksek.Id);
            app.Kimlik.OturumAc(tek);
            // A technician can still edit another field on a closed finding, and the closing date
            // and name set earlier stay in place.
            yuksek = Bulgu(new() { ["musteri_yaniti"] = "Conta takıldı" }, yuksek.Id);
        }
        finally { app.Kimlik.OturumKapat(); }
        Assert.Equal((Bugun, "Mine"), (acik.Metin("kapanis_tarihi"), acik.Metin("kapatan")));
        // Closed 4 days after its date, the finding counts 4 open days.
        Assert.Equal(("2026-03-14", 4L, "Mine"), (yuksek.Metin("kapanis_tarihi"), yuksek.Tam("acik_gun"), yuksek.Metin("kapatan")));
    }

    [Fact]
    public void Personelin_sonraki_muayene_tarihleri()
    {
        var app = Ortam.Sektor();
        var id = app.Kaydet("personel", new Kayit { ["saglik_muayene"] = "2026-01-10", ["kolinesteraz_test"] = "2026-01-10" });
        var p = app.Bul("personel", id)!;
        // The next health check falls one year after the last, and the next cholinesterase test
        // 180 days after.
        Assert.Equal(("2027-01-10", "2026-07-09"), (p.Metin("sonraki_saglik"), p.Metin("sonraki_kolinesteraz")));
        // Clearing the health-check date clears only its next date.
        p = app.Bul("personel", app.Kaydet("personel", new Kayit { ["saglik_muayene"] = null }, id))!;
        Assert.Equal((null, "2026-07-09"), (p["sonraki_saglik"], p.Metin("sonraki_kolinesteraz")));
    }
}

/// <summary>Tanıtım verisinde ekranların okuduğu kurallar.</summary>
[Collection("demo")]
public class TanitimTestleri(DemoOrtami ortam)
{
    /// <summary>
    /// The fixture is built once, so every test here reads the same demo data.
    /// </summary>
    readonly Uygulama app = ortam.App;

    [Fact]
    public void Tanitim_verisi_ekranlarin_ve_panonun_ihtiyacini_birakir()
    {
        var bugun = TextFormat.Bugun();
        var basladi = Assert.Single(app.Listele("ziyaret", new Kosul { ["durum"] = "basladi", ["planlanan_tarih"] = bugun }));
        Assert.Equal(8, app.Say("istasyon_kontrol", new Kosul { ["ziyaret_id"] = basladi.Id }));
        // A key ending in "!=" with a null value selects visits that have a form number.
        Assert.Equal(3, app.Say("ziyaret", new Kosul { ["durum"] = "tamamlandi", ["form_no !="] = null, ["mm_onay_durum"] = "bekliyor" }));
        var kronik = Assert.Single(app.Listele("istasyon", new Kosul { ["kronik"] = 1 }));
        Assert.Equal("D-004", kronik.Metin("no"));

        // Aylık sözleşme: kalemler toplamı 8.500, KDV'li 10.200.
        var fabrika = Assert.Single(app.Listele("sozlesme", new Kosul { ["tesis_id"] = kronik.Tam("tesis_id") }));
        var tahakkuk = app.Listele("cari_hareket", new Kosul { ["sozlesme_id"] = fabrika.Id, ["tur"] = "tahakkuk" });
        Assert.Equal(4, tahakkuk.Count);
        Assert.All(tahakkuk, h => Assert.Equal((8500m, 10200m), (h.Ondalik("tutar"), h.Ondalik("borc"))));
        var gecenAy = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1).ToString("yyyy-MM");
        // An array value matches either type, giving one accrual and one extra job last month.
        Assert.Equal(2, app.Say("cari_hareket", new Kosul { ["donem"] = gecenAy, ["tur"] = new[] { "tahakkuk", "ek_is" } }));
        Assert.Equal("İZM-BİYO-2021/047", app.SektorAyar("izin_belge_no", ""));

        var pano = BiocideVisitHelper.PanoUyarilari(app).Select(u => u.Renk + ": " + u.Metin).ToList();
        // The insurance warning is yellow because the policy ends 45 days after today.
        Assert.Contains("sari: Mesleki sorumluluk sigortası " + TextFormat.TarihBicim(TextFormat.TarihEkle(bugun, 45)) + " tarihinde bitiyor.", pano);
        Assert.Contains("sari: 2 biyosidal ürünün ruhsatı 90 gün içinde bitiyor, bitmiş ya da askıda.", pano);
        // The demo data has a permit number and a responsible manager, so neither warning appears.
        Assert.DoesNotContain(pano, m => m.Contains("izin belgesi") || m.Contains("mesul müdür yok"));
    }

    [Fact]
    public void Teknisyen_yalniz_kendi_arac_deposunu_listeler()
    {
        long Kullanici(string eposta) => Assert.Single(app.Listele("sistem_kullanici", new Kosul { ["eposta"] = eposta })).Id;
        List<string> Depolar() => app.Motor.ListeSorgula("depo", new ListeIstegi { Adet = 0 }).Kayitlar.Select(d => d.Metin("ad")).ToList();
        var aracsiz = app.KullaniciOlustur("Araçsız", "aracsiz@demo.local", "x", "teknisyen");
        try
        {
            app.Kimlik.OturumAc(Kullanici("teknisyen@demo.local"));
            // A technician sees only the vehicle depot assigned to them, and one without a vehicle
            // sees no depot, while the operations user sees all four.
            Assert.Equal("Araç 1 — Murat Çelik", Assert.Single(Depolar()));
            app.Kimlik.OturumAc(aracsiz);
            Assert.Empty(Depolar());
            app.Kimlik.OturumAc(Kullanici("operasyon@demo.local"));
            Assert.Equal(4, Depolar().Count);
        }
        finally { app.Kimlik.OturumKapat(); }
    }
}
