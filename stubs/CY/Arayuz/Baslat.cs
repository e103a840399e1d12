// Stand-in for the shared shell CY (CY.Arayuz): the start. Prepares the database and the sector's
// registrations (headless), runs the self-tests, or opens the window.
using System.IO;
using System.Runtime.CompilerServices;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    /// <summary>Veri klasöründe veritabanını açar, şemayı kurar ve sektörün kayıtlarını motora verir.</summary>
    public static Uygulama Hazirla(ArayuzSektoru sektor, string klasor)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        var app = new Uygulama(klasor, VarlikTanimi.Oku(sektor.GetType().Assembly), d);
        Gezgin.Uygulama = app;
        return app;
    }

    /// <summary>Varsayılan veri klasörü: %LOCALAPPDATA%\AsciiAd.</summary>
    public static string VeriKlasoru(ArayuzSektoru sektor)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);

    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        if (args.Length > 0 && args[0] == "test") return TestleriCalistir(sektor);
        if (args.Length > 1 && args[0] == "ekran") return EkranKaydet(sektor, args[1]);
        return Pencere(sektor);
    }

    // The window's code is reached only through these two methods, so the headless paths never load WPF.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Pencere(ArayuzSektoru sektor) => PencereUygulamasi.Ac(sektor, VeriKlasoru(sektor));

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int EkranKaydet(ArayuzSektoru sektor, string cikis) => PencereUygulamasi.EkranKaydet(sektor, VeriKlasoru(sektor), cikis);

    /// <summary>Boş geçici klasörde tanıtım verisiyle her öz testi çalıştırır; çıkış kodu başarısız sayısıdır.</summary>
    static int TestleriCalistir(ArayuzSektoru sektor)
    {
        var app = Hazirla(sektor, Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-test-" + Guid.NewGuid().ToString("N")));
        foreach (var demo in app.Davranis.Demolar) demo(app);
        int gecen = 0, kalan = 0;
        foreach (var (ad, govde) in app.Davranis.Testler)
        {
            try { govde(app); gecen++; Console.WriteLine("geçti: " + ad); }
            catch (Exception e) { kalan++; Console.WriteLine("KALDI: " + ad + " — " + e.Message); }
        }
        Console.WriteLine($"{gecen} passed, {kalan} failed");
        return kalan;
    }
}
