using CY.Veri;
using Xunit;

namespace BiyoKroki.Tests;

/// <summary>Kayıt motorunun işlerin dayandığı davranışı.</summary>
public class MotorTestleri
{
    [Fact]
    public void Eklemede_varsayilan_numara_kanca_sonucu_ve_kalemler_yazilir()
    {
        var app = Ortam.Yeni(d =>
        {
            d.Varsayilan("sozlesme", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
            d.KaydetOnce("sozlesme", (s, eski, app, kalemler) => new Kayit(s) { ["bitis"] = "2027-12-31" });
            d.Sanal("sozlesme", "etiket", (s, app) => s.Metin("sozlesme_no") + "!");
            d.ListeKosul("sozlesme", app => new Kosul { ["durum"] = "aktif" });
        });
        app.AyarYaz("sektor_kdv_orani", "18");
        var a = app.Kaydet("sozlesme", new Kayit { ["durum"] = "aktif", ["yok_boyle"] = 1 },
            kalemler: [new Kayit { ["hizmet"] = "kemirgen_izleme" }, new Kayit { ["hizmet"] = "yuruyen_hasere" }]);
        var b = app.Kaydet("sozlesme", new Kayit { ["durum"] = "teklif", ["kdv_orani"] = 10 });

        var onek = app.Varlik("sozlesme").Onek + "-" + Saat.Simdi.Year + "-";
        var s = app.Bul("sozlesme", a)!;
        Assert.Equal((onek + "00001", 18m, "2027-12-31", onek + "00001!"), (s.Metin("sozlesme_no"), s.Ondalik("kdv_orani"), s.Metin("bitis"), s.Metin("etiket")));
        Assert.False(string.IsNullOrEmpty(s.Metin("olusturma")));
        Assert.Equal((onek + "00002", 10m), (app.Bul("sozlesme", b)!.Metin("sozlesme_no"), app.Bul("sozlesme", b)!.Ondalik("kdv_orani")));
        Assert.All(app.Kalemler("sozlesme", a), k => Assert.Equal(a, k.Tam("sozlesme_id")));
        Assert.Equal(2, app.Kalemler("sozlesme", a).Count);

        app.Kaydet("sozlesme", new Kayit { ["durum"] = "aktif" }, a);
        Assert.Equal(2, app.Kalemler("sozlesme", a).Count);
        app.Kaydet("sozlesme", new Kayit(), a, [new Kayit { ["hizmet"] = "dezenfeksiyon" }]);
        Assert.Equal("dezenfeksiyon", Assert.Single(app.Kalemler("sozlesme", a)).Metin("hizmet"));

        Assert.Equal(2, app.Listele("sozlesme").Count);
        Assert.Equal(a, Assert.Single(app.Motor.ListeSorgula("sozlesme", new ListeIstegi { Adet = 0 }).Kayitlar).Id);
    }

    [Fact]
    public void Kanca_hatasi_kaydi_kalemleriyle_geri_alir_ve_islemler_ic_ice_calisir()
    {
        var app = Ortam.Yeni(d => d.KaydetSonra("sozlesme", (s, eski, app, kalemler) =>
        {
            if (s.Metin("durum") == "iptal") throw new Hata("olmaz");
        }));
        var id = app.Kaydet("sozlesme", new Kayit { ["durum"] = "teklif" }, kalemler: [new Kayit { ["hizmet"] = "a" }]);

        Assert.Throws<Hata>(() => app.Kaydet("sozlesme", new Kayit { ["durum"] = "iptal" }, id, [new Kayit { ["hizmet"] = "b" }, new Kayit { ["hizmet"] = "c" }]));
        Assert.Equal("teklif", app.Bul("sozlesme", id)!.Metin("durum"));
        Assert.Equal("a", Assert.Single(app.Kalemler("sozlesme", id)).Metin("hizmet"));

        app.Db.Islem(() =>
        {
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "aktif" });
            try { app.Kaydet("sozlesme", new Kayit { ["durum"] = "iptal" }); } catch (Hata) { }
        });
        Assert.Equal(2, app.Say("sozlesme"));
        Assert.Throws<Hata>(() => app.Db.Islem(() =>
        {
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "aktif" });
            throw new Hata("dış işlem");
        }));
        Assert.Equal(2, app.Say("sozlesme"));
    }

    [Fact]
    public void Kosul_islecleri_IN_ve_NULL_ile_tarihler_ve_sayilar_dogru_saklanir()
    {
        var app = Ortam.Yeni();
        app.Kaydet("ziyaret", new Kayit { ["durum"] = "planlandi", ["planlanan_tarih"] = "2026-01-10", ["ucret"] = 12.5m, ["ucretli"] = true });
        app.Kaydet("ziyaret", new Kayit { ["durum"] = "tamamlandi", ["planlanan_tarih"] = "2026-01-20", ["form_no"] = "UIF-2026-00001", ["ucret"] = 0m });
        var son = app.Kaydet("ziyaret", new Kayit { ["planlanan_tarih"] = new DateTime(2026, 1, 30), ["baslangic_zamani"] = "2026-01-30T09:05" });

        long Say(Kosul k) => app.Say("ziyaret", k);
        Assert.Equal(2, Say(new() { ["durum"] = new[] { "planlandi", "tamamlandi" } }));
        Assert.Equal(0, Say(new() { ["durum"] = Array.Empty<string>() }));
        Assert.Equal(3, Say(new() { ["durum !="] = "iptal" }));
        Assert.Equal((2, 1), (Say(new() { ["form_no"] = null }), Say(new() { ["form_no !="] = null })));
        Assert.Equal((1, 2, 2), (Say(new() { ["planlanan_tarih <"] = "2026-01-20" }), Say(new() { ["planlanan_tarih <="] = "2026-01-20" }),
            Say(new() { ["planlanan_tarih >"] = "2026-01-10" })));
        Assert.Equal((1, 1), (Say(new() { ["ucret >"] = 0 }), Say(new() { ["ucretli"] = 1 })));
        Assert.Equal(1, Say(new() { ["planlanan_tarih"] = "2026-01-30", ["baslangic_zamani <="] = "2026-01-30 23:59:59" }));
        Assert.Equal(son, app.Listele("ziyaret", new Kosul { ["durum !="] = "iptal" }, "planlanan_tarih DESC", 1).Single().Id);
        Assert.Equal("2026-01-30 09:05:00", app.Bul("ziyaret", son)!.Metin("baslangic_zamani"));
    }
}
