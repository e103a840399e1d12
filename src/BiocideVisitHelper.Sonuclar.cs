/*
 * Declares the result types of BiocideVisitHelper as nested types: period data, accrual lines kept
 * in an insertion-ordered dictionary keyed by string alongside a count, a visit plan suggestion, a
 * dashboard warning and an item check result. The records are positional and compare by value,
 * while the two classes are mutable holders whose lists each instance creates for itself.
 */
namespace BiyoKroki;

using System.Collections.Generic;
using CY.Veri;

public static partial class BiocideVisitHelper
{
    /// <summary>Dönem adı, başlangıç ve bitiş tarihleri ile gün sayısı.</summary>
    public sealed record DonemBilgisi(string Donem, string Bas, string Son, int GunSayisi);

    /// <summary>Tek bir tahakkuk satırı.</summary>
    public sealed record TahakkukSatiri(
        string Anahtar,
        string Tur,
        long MusteriId,
        string Musteri,
        long? SozlesmeId,
        string SozlesmeNo,
        long? ZiyaretId,
        string Aciklama,
        string Hesap,
        decimal Tutar,
        decimal Iskonto,
        decimal KdvOrani);

    /// <summary>Dönemin tahakkuk satırları ve zaten var olanların sayısı.</summary>
    public sealed record TahakkukHesabi(
        string Donem,
        string Bas,
        string Son,
        OrderedDictionary<string, TahakkukSatiri> Satirlar,
        int Zaten);

    /// <summary>Sözleşme ve tesis için önerilen ziyaret planı.</summary>
    public sealed class PlanOnerisi
    {
        public long SozlesmeId { get; init; }
        public long TesisId { get; init; }
        /// <summary>
        /// Unlike the init-only identifiers, this nullable value and the two below can be changed
        /// after the suggestion is constructed.
        /// </summary>
        public long? TeknisyenId { get; set; }
        public long SureDk { get; set; }
        public decimal Ucret { get; set; }
        /// <summary>
        /// The string properties start empty rather than null, so readers see an empty string
        /// unless a value is assigned.
        /// </summary>
        public string Anahtar { get; init; } = string.Empty;
        public string SozlesmeNo { get; init; } = string.Empty;
        public string Tarih { get; init; } = string.Empty;
        /// <summary>
        /// Get-only, so callers add services to this list instead of replacing it.
        /// </summary>
        public List<string> Hizmetler { get; } = new List<string>();
        public string FiyatTipi { get; init; } = string.Empty;
    }

    /// <summary>Panoda gösterilen uyarı.</summary>
    public sealed record PanoUyarisi(string Renk, string Metin, string Hedef);

    /// <summary>Bir kalemin denetim sonucu.</summary>
    public sealed class KalemSonucu
    {
        public bool Override { get; set; }
        public bool Biyosidal { get; set; }
        public bool BosAlan { get; set; }
        public bool Sisleme { get; set; }
        public int Havalandirma { get; set; }
        public bool Kolinesteraz { get; set; }
        /// <summary>
        /// Both lists are get-only and start empty for each result, so checks append their
        /// messages.
        /// </summary>
        public List<string> Engel { get; } = new List<string>();
        public List<string> Uyari { get; } = new List<string>();
        /// <summary>
        /// Starts as a new Kayit, so it is not null until something assigns null.
        /// </summary>
        public Kayit Kalem { get; set; } = new Kayit();
    }
}
