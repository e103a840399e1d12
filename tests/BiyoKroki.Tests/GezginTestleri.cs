/*
 * Checks that the screen scenarios of BiyoKrokiSektoru, turned into SayfaBaglami through
 * Gezgin.Parametreler as a window receives them, point at demo records in the state each page
 * needs.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace BiyoKroki.Tests;

[Collection("demo")]
public class GezginTestleri(DemoOrtami ortam)
{
    /// <summary>ekran komutunun pencereye verdiği gibi: senaryo parametreleri, sayfanın okuduğu adlarla gelir.</summary>
    [Fact]
    public void Ekran_senaryolari_sayfalara_okudugu_parametreleri_verir()
    {
        var app = ortam.App;
        // Keyed by scenario name; two scenarios with the same name would make ToDictionary throw.
        var senaryolar = new BiyoKrokiSektoru().EkranSenaryolari(app)
            .ToDictionary(s => s.Ad, s => new SayfaBaglami(Gezgin.Parametreler(s.Parametreler)));

        Assert.Equal("basladi", app.Bul("ziyaret", senaryolar["sayfa-saha-ziyaret"].Id ?? 0)?.Metin("durum"));
        Assert.NotEmpty(app.Bul("ziyaret", senaryolar["sayfa-saha-tamamlandi"].Id ?? 0)!.Metin("form_no"));
        var isi = senaryolar["sayfa-kroki-isi"];
        Assert.Equal(("isi", true), (isi.Al("mod"), Cevir.Tam(isi.Al("tesis")) > 0));
        Assert.NotEmpty(Cevir.Metin(senaryolar["rapor-lot-izlenebilirlik-lot"].Al("lot")));
        Assert.Equal("aktif", app.Bul("sozlesme", Cevir.Tam(senaryolar["sayfa-plan-sozlesme"].Al("sozlesme")))?.Metin("durum"));
    }
}
