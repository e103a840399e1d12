using BiyoKroki;
using CY.Arayuz;
using CY.Veri;

namespace BiyoKroki.Tests;

/// <summary>Her test için geçici klasörde yeni uygulama (sektörün tanımlarıyla).</summary>
static class Ortam
{
    public static Uygulama Yeni(Action<Davranis>? kur = null)
    {
        var d = new Davranis();
        kur?.Invoke(d);
        return new Uygulama(Path.Combine(Path.GetTempPath(), "bk-test-" + Guid.NewGuid().ToString("N")),
            VarlikTanimi.Oku(typeof(BiocideVisitHelper).Assembly), d);
    }

    /// <summary>Yardımcı kurallar, BiyoKrokiSektoru'nun kaydettiği gibi.</summary>
    public static Uygulama Kurallarla() => Yeni(d =>
    {
        d.KaydetOnce("istasyon", (k, eski, app, kalemler) => BiocideVisitHelper.IstasyonOnce(k, eski, app));
        d.KaydetOnce("stok_fis", (f, eski, app, kalemler) => BiocideVisitHelper.StokOnce(f, eski, app, kalemler));
        d.KaydetSonra("stok_fis", (f, eski, app, kalemler) => BiocideVisitHelper.StokSonra(f, eski, app));
        d.SilOnce("stok_fis", (f, app) => BiocideVisitHelper.StokSilOnce(f, app));
        d.KaydetOnce("cari_hareket", (h, eski, app, kalemler) => BiocideVisitHelper.CariOnce(h, eski, app));
    });
}
