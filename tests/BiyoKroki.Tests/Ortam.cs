using CY.Arayuz;
using CY.Veri;
using Xunit;

// Gezgin.Uygulama is one static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiyoKroki.Tests;

/// <summary>Her test için geçici klasörde yeni uygulama.</summary>
static class Ortam
{
    static string Klasor() => Path.Combine(Path.GetTempPath(), "bk-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>Programın hazırlığı (Baslat.Hazirla): sektörün tanımları ve kuralları, tanıtım verisi yok.</summary>
    public static Uygulama Sektor() => Baslat.Hazirla(new BiyoKrokiSektoru(), Klasor());
}

/// <summary>Programın hazırlığı tanıtım verisiyle, bir kez (Baslat'ın test komutunun yaptığı gibi).</summary>
public sealed class DemoOrtami
{
    public Uygulama App { get; }

    public DemoOrtami()
    {
        App = Ortam.Sektor();
        foreach (var demo in App.Davranis.Demolar) demo(App);
    }
}

[CollectionDefinition("demo")]
public sealed class DemoKoleksiyonu : ICollectionFixture<DemoOrtami>;
