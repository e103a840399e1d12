using CY.Arayuz;
using Xunit;

namespace BiyoKroki.Tests;

public class OzTestler
{
    /// <summary>Programın test komutu: tanıtım verisi yüklenir, on iki öz test geçer.</summary>
    [Fact]
    public void Test_komutu_tum_oz_testleri_gecirir() => Assert.Equal(0, Baslat.Calistir(new BiyoKrokiSektoru(), ["test"]));
}
