// Stand-in for the shared shell CY (CY.Veri): random but valid-looking demo values from one seeded generator, so the demo and the self-tests repeat.
namespace CY.Veri;

/// <summary>Tekrarlanabilir (tohumlu) rastgele tanıtım değerleri.</summary>
public static class Demo
{
    static readonly Random R = new(20260101);
    const string PlakaHarfleri = "ABCDEFGHJKLMNPRSTUVYZ";

    /// <summary>Cep telefonu, yalnız rakam: 05xxxxxxxxx.</summary>
    public static string Telefon() => "05" + R.Next(30, 56) + R.Next(0, 10_000_000).ToString("D7");

    /// <summary>T.C. kimlik no: 10. ve 11. hane kontrol haneleri.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = R.Next(1, 10);
        for (int i = 1; i < 9; i++) d[i] = R.Next(10);
        d[9] = (((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    /// <summary>Vergi kimlik no: 10. hane kontrol hanesi.</summary>
    public static string Vkn()
    {
        var d = new int[10];
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            d[i] = R.Next(10);
            int t = (d[i] + 9 - i) % 10;
            int v = t * (1 << (9 - i)) % 9;
            toplam += t != 0 && v == 0 ? 9 : v;
        }
        d[9] = (10 - toplam % 10) % 10;
        return string.Concat(d);
    }

    public static string Plaka(string ilKodu)
        => $"{ilKodu} {PlakaHarfleri[R.Next(PlakaHarfleri.Length)]}{PlakaHarfleri[R.Next(PlakaHarfleri.Length)]} {R.Next(100, 10_000)}";

    /// <summary>min ile maks arasında (ikisi de dahil).</summary>
    public static long Sayi(int min, int maks) => R.Next(min, maks + 1);
}
