// Temporary: stands in for BiyoKrokiSektoru so Giris.cs compiles until BiyoKrokiSektoru.cs joins the build; then delete this file.
using CY.Arayuz;

namespace BiyoKroki;

public sealed class BiyoKrokiSektoru : ArayuzSektoru
{
    public override Marka Marka { get; } = new() { Ad = "BiyoKroki", AsciiAd = "BiyoKroki" };
    public override string GirisBasligi => "";
    public override string FirmaEtiketi => "";
    public override string FirmaOrnegi => "";
    public override string DemoFirmaAdi => "";
    public override void Davranislar(Davranis d) { }
}
