/*
 * Immutable positional records used across the partial helper: one per drawn station with
 * coordinates and display flags, a container grouping stations for a facility, threshold values,
 * visit statistics and per-lot quantities.
 */
using System.Collections.Generic;


using CY.Veri;

namespace BiyoKroki;

public static partial class BiocideVisitHelper

{

public sealed record KrokiIstasyonu(long Id, string No, string Tip, double X, double Y, string Renk, double Boy, string Baslik, bool Kronik, bool Yuvarlak, string Etiket);

// KrokiVerisi — tesis + mod + başlangıç/bitiş + noktalar + konumsuz liste + resim yolu.
public sealed record KrokiVerisi(Kayit Tesis, string Mod, string Bas, string Bit, List<KrokiIstasyonu> Noktalar, List<string> Konumsuz, string ResimYolu);

public sealed record Esikler(decimal Aktivite, decimal Efk, decimal Feromon, Kayit Sozlesme);

/// <summary>
/// Kapsam and Aktivite are nullable, so a missing value stays distinct from zero.
/// </summary>
public sealed record ZiyaretIstatistigi(List<Kayit> Istasyonlar, HashSet<long> KontrolEdilen, decimal? Kapsam, decimal? Aktivite);

public sealed record LotBakiye(long UrunId, string LotNo, string Skt, decimal Miktar);

}
