/*
 * Builds the visit-planning page from a date range and an optional contract filter taken from the
 * page parameters. It shows overdue visits, a per-technician workload table and the suggestions
 * returned by BiocideVisitHelper.PlanOnerileri as a checkable table. Planned and suggested minutes
 * are summed per technician and day by Ekle, then compared with a daily capacity. The buttons act
 * through the same page context: the filter button rewrites the parameters and refreshes; the
 * overdue button marks past planned visits late in one transaction; the plan button copies picked
 * technicians onto the suggestion objects, then passes the checked keys to PlanOlustur.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace BiyoKroki;

/// <summary>Periyodik ziyaret plan önerileri — hizmet kalemlerinin periyodu, iş günleri + tatil takvimi gözetilerek. İş yükü görünümü: teknisyen günlük kapasitesi.</summary>
public static class PlanSayfasi
{
    /// <summary>
    /// Date parsing and number-to-string conversion use this culture, so results do not depend on
    /// the machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Reads the parameters "bas", "bit", "sozlesme" and "v", plus b.Id, and returns the page
    /// content with the date range as its subtitle.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var bugun = TextFormat.Bugun();
        // A missing or unparsable start becomes today, and a missing end becomes today plus 30
        // days.
        var bas = Alan.TarihCoz(BiocideVisitHelper.Metin(b.Al("bas"))) ?? bugun;
        var bit = Alan.TarihCoz(BiocideVisitHelper.Metin(b.Al("bit"))) ?? TextFormat.TarihEkle(bugun, 30, "day");
        // An ordinal string comparison orders the dates because they are yyyy-MM-dd strings;
        // ParseExact below relies on the same format. A reversed range is swapped rather than
        // rejected.
        if (string.CompareOrdinal(bit, bas) < 0)
        {
            var d = bit;
            bit = bas;
            bas = d;
        }

        // Aralık en çok 120 gün.
        if (BiocideVisitHelper.GunFark(bas, bit) > 120)
        {
            // A range longer than 120 days is cut at start plus 120; the start is kept.
            bit = TextFormat.TarihEkle(bas, 120, "day");
        }

        var sozF = BiocideVisitHelper.Metin(b.Al("sozlesme"));
        // A missing or non-numeric value gives 0, which means no contract filter.
        var sozId = Cevir.SayisalMi(sozF) ? Cevir.Tam(sozF) : 0L;
        // When the page is opened from a contract view ("v" is "sozlesme") and no explicit
        // contract is given, the page's own Id becomes the filter.
        if (sozId == 0 && BiocideVisitHelper.Metin(b.Al("v")) == "sozlesme" && b.Id is { } sid)
        {
            sozId = sid;
        }

        // Holds only active staff in the three listed roles, ordered by name. It feeds the
        // technician pickers and limits which picked ids the plan button accepts.
        var personel = new OrderedDictionary<long, string>();
        foreach (var p in app.Db.Satirlar("SELECT `id`, `ad_soyad` FROM `personel` WHERE `aktif` = 1 AND `gorev` IN ('teknisyen', 'kidemli_teknisyen', 'mesul_mudur') ORDER BY `ad_soyad`"))
        {
            personel[p.Id] = p.Metin("ad_soyad");
        }

        // Passing null instead of 0 asks for suggestions across all contracts.
        var oneriler = BiocideVisitHelper.PlanOnerileri(app, bas, bit, sozId == 0 ? null : sozId);
        var yazabilir = app.Kimlik.Izin("ziyaret", "yaz");
        var basG = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv));
        basG.Width = 150;
        var bitG = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv));
        bitG.Width = 150;
        var sozSec = Ui.Secim(null,
            app.Db.Satirlar("SELECT s.`id`, s.`sozlesme_no`, m.`unvan` FROM `sozlesme` s JOIN `musteri` m ON m.`id` = s.`musteri_id` WHERE s.`durum` = 'aktif' ORDER BY m.`unvan`").Select(s => new SecimOgesi(s.Id.ToString(Inv), s.Metin("sozlesme_no") + " · " + s.Metin("unvan"))).ToList(),
            sozId != 0 ? sozId.ToString(Inv) : null, "Tüm aktif sözleşmeler", doldurma: false);
        sozSec.Width = 320;
        var filtre = new WrapPanel();
        foreach (var oge in (FrameworkElement[])
        [
            Ui.Yazi("Aralık", boyut: 13, kalin: true),
            basG,
            bitG,
            sozSec,
            Ui.Buton("Önerileri hesapla", "ikincil", "yenile", () =>
            {
                // Clearing removes "v" as well, so after a recompute the b.Id fallback no longer
                // applies; only a contract chosen in the picker filters.
                b.Parametreler.Clear();
                // When a picker is empty, the value currently in use is kept.
                b.Parametreler["bas"] = basG.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
                b.Parametreler["bit"] = bitG.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
                if (!string.IsNullOrEmpty(sozSec.SeciliDeger))
                {
                    b.Parametreler["sozlesme"] = sozSec.SeciliDeger;
                }

                b.Yenile();
            }),
        ])
        {
            oge.Margin = new Thickness(0, 4, 10, 4);
            oge.VerticalAlignment = VerticalAlignment.Center;
            filtre.Children.Add(oge);
        }

        var govde = Ui.Dikey(16, Ui.Kart(filtre));

        // — Gecikenler: planlı/gecikti ama planlanan tarih bugünden önce.
        var geciken = app.Listele("ziyaret", new Kosul { ["durum"] = new[] { "planlandi", "gecikti" }, ["planlanan_tarih <"] = bugun }, "planlanan_tarih ASC", 50);
        if (geciken.Count > 0)
        {
            var satirlar = geciken.Select(z => (object[])
            [
                z.Metin("ziyaret_no"),
                TextFormat.TarihBicim(z["planlanan_tarih"]),
                BiocideVisitHelper.GunFark(z["planlanan_tarih"], bugun) + " gün",
                app.GorunumAdi("tesis", z.Tam("tesis_id")),
                Cevir.Bos(z["teknisyen_id"]) ? "—" : app.GorunumAdi("personel", z.Tam("teknisyen_id")),
                app.Goster("ziyaret", "kaynak", z["kaynak"]),
                Ui.SecimRozeti(app, "ziyaret", "durum", z["durum"]),
            ]).ToList();
            // Only users with write permission on visits get this button.
            UIElement? ekBtn = yazabilir ? Ui.Buton("Planlıları \"Gecikti\" yap", "tehlike", "saat", () =>
            {
                var n = 0;
                // The notification and refresh run only when Dene reports success.
                if (BkArayuz.Dene(app, () => app.Db.Islem(() =>
                {
                    // Re-queries without the 50 limit and only for status "planlandi", so visits
                    // already late are not counted in n.
                    foreach (var z in app.Listele("ziyaret", new Kosul { ["durum"] = "planlandi", ["planlanan_tarih <"] = bugun }, "planlanan_tarih ASC"))
                    {
                        app.Kaydet("ziyaret", new Kayit { ["durum"] = "gecikti" }, z.Id, null, KaydetSecenek.SessizSecenek);
                        n++;
                    }
                })))
                {
                    KayitIslemleri.Duyur("ziyaret");
                    app.Bildir(n > 0 ? "uyari" : "bilgi", n > 0 ? $"{n} ziyaret \"Gecikti\" durumuna alındı." : "Geciken planlı ziyaret yok.");
                    b.Yenile();
                }
            }) : null;
            // A row click indexes into geciken; this works because satirlar was built from geciken
            // in the same order.
            govde.Children.Add(Ui.Kart(Ui.Tablo(new string[][]
            {
                ["Ziyaret", "Auto"], ["Plan", "Auto"], ["Gecikme", "Auto"], ["Tesis", "3*"],
                ["Uygulayıcı", "2*"], ["Neden", "Auto"], ["Durum", "Auto"],
            }.Select(k => new TabloSutunu(k[0], false, k[1])), satirlar, null, sira => Gezgin.Ac("ziyaret", geciken[sira].Id)), "Geciken ziyaretler (" + geciken.Count + ")", ekBtn));
        }

        // — Teknisyen iş yükü: mevcut planlı ziyaretler + önerilen ziyaretler, teknisyen × iş günü kapasitesi (dakika).
        var kapasite = Math.Max(60L, app.SektorAyarTam("gunluk_kapasite_dk", 480));
        var mevcut = new Dictionary<long, Dictionary<string, long>>();
        // A visit with no planned duration counts as 45 minutes.
        foreach (var z in app.Db.Satirlar("SELECT `teknisyen_id`, `planlanan_tarih`, COALESCE(`planlanan_sure_dk`, 45) AS dk FROM `ziyaret` WHERE `durum` IN ('planlandi', 'basladi', 'gecikti') AND `planlanan_tarih` >= ? AND `planlanan_tarih` <= ?", bas, bit))
        {
            Ekle(mevcut, z.Tam("teknisyen_id"), BiocideVisitHelper.Tarih(z["planlanan_tarih"]), z.Tam("dk"));
        }

        var yeni = new Dictionary<long, Dictionary<string, long>>();
        foreach (var o in oneriler)
        {
            // Unassigned suggestions are grouped under technician key 0, and a non-positive
            // duration counts as 45 minutes.
            Ekle(yeni, o.TeknisyenId ?? 0, o.Tarih, o.SureDk > 0 ? o.SureDk : 45);
        }

        var yukSatir = new List<object?[]>();
        // Every technician that has either planned or suggested work gets one row.
        foreach (var tid in mevcut.Keys.Concat(yeni.Keys).Distinct())
        {
            var m = mevcut.TryGetValue(tid, out var mm) ? mm : new Dictionary<string, long>();
            var y = yeni.TryGetValue(tid, out var yy) ? yy : new Dictionary<string, long>();
            var gunler = m.Keys.Concat(y.Keys).Distinct().ToList();
            // enYogun is the busiest day's total and asan counts days over capacity. For example,
            // with capacity 480, a day with 300 planned and 240 suggested minutes totals 540 and
            // adds 1 to asan.
            long toplam = m.Values.Sum() + y.Values.Sum(), enYogun = 0, asan = 0;
            foreach (var g in gunler)
            {
                var t = (m.TryGetValue(g, out var a) ? a : 0) + (y.TryGetValue(g, out var c) ? c : 0);
                enYogun = Math.Max(enYogun, t);
                if (t > kapasite)
                {
                    asan++;
                }
            }

            yukSatir.Add(
            [
                tid != 0 && personel.TryGetValue(tid, out var pn) ? pn : tid != 0 ? app.GorunumAdi("personel", tid) : "Atanmamış",
                gunler.Count.ToString(Inv),
                BiocideVisitHelper.FormatNumber((decimal)m.Values.Sum() / 60, 1) + " sa",
                BiocideVisitHelper.FormatNumber((decimal)y.Values.Sum() / 60, 1) + " sa",
                BiocideVisitHelper.FormatNumber((decimal)toplam / 60, 1) + " sa",
                enYogun <= kapasite ? BiocideVisitHelper.FormatNumber((decimal)enYogun / 60, 1) + " sa" : Ui.Rozet(BiocideVisitHelper.FormatNumber((decimal)enYogun / 60, 1) + " sa", "kirmizi", true),
                asan > 0 ? Ui.Rozet(asan.ToString(Inv), "kirmizi", true) : "0",
            ]);
        }

        govde.Children.Add(Ui.Kart(Ui.Tablo(
        [
            new TabloSutunu("Uygulayıcı", false, "2*"), "İş günü:sag", "Planlı:sag", "Öneri:sag", "Toplam:sag",
            "En yoğun gün:sag", "Kapasite aşan gün:sag",
        ], yukSatir, bos: "Aralıkta iş yükü yok."), "Teknisyen yükü · günlük kapasite " + BiocideVisitHelper.FormatNumber((decimal)kapasite / 60, 1) + " saat"));

        var altBaslik = TextFormat.TarihBicim(bas) + " – " + TextFormat.TarihBicim(bit);
        // With no suggestions, the page ends here and no plan button is shown.
        if (oneriler.Count == 0)
        {
            govde.Children.Add(Ui.Kart(Ui.Bos("Bu aralıkta üretilecek yeni periyodik ziyaret yok (mevcut planla çakışanlar ±2 gün içinde atlanır).", "takvim")));
            return new SayfaIcerigi(govde) { AltBaslik = altBaslik };
        }

        var secimler = new List<(string Anahtar, CheckBox Kutu, SecimAlani Teknisyen)>();
        var oneriSatirlari = new List<object?[]>();
        var tesisAd = new Dictionary<long, string>();
        var personelOge = personel.Select(kv => new SecimOgesi(kv.Key.ToString(Inv), kv.Value)).ToList();
        foreach (var o in oneriler)
        {
            if (!tesisAd.ContainsKey(o.TesisId))
            {
                tesisAd[o.TesisId] = app.GorunumAdi("tesis", o.TesisId);
            }

            // The total includes this suggestion itself, because yeni already holds every
            // suggestion. A single suggestion longer than capacity therefore also gets the warning
            // badge.
            var ayniGun = (mevcut.TryGetValue(o.TeknisyenId ?? 0, out var mg) && mg.TryGetValue(o.Tarih, out var mgv) ? mgv : 0)
                          + (yeni.TryGetValue(o.TeknisyenId ?? 0, out var yg) && yg.TryGetValue(o.Tarih, out var ygv) ? ygv : 0);

            // Suggestions start checked. The box is disabled for read-only users, so the selection
            // cannot change.
            var kutu = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", IsEnabled = yazabilir };
            var tekSec = Ui.Secim(null, personelOge, o.TeknisyenId?.ToString(Inv), "— atanmamış —", doldurma: false);
            tekSec.MinWidth = 180;
            // Key, checkbox and picker are kept together so the plan button can read the user's
            // choices later.
            secimler.Add((o.Anahtar, kutu, tekSec));

            var tarih = DateTime.ParseExact(o.Tarih, "yyyy-MM-dd", Inv);
            oneriSatirlari.Add(
            [
                kutu,
                Ui.IkiSatir(TextFormat.TarihBicim(o.Tarih), TextFormat.GunAdi(TextFormat.IsoGun(tarih))),
                Ui.IkiSatir(tesisAd[o.TesisId], o.SozlesmeNo),
                BiocideVisitHelper.HizmetAdlari(o.Hizmetler),
                o.SureDk > 0 ? o.SureDk + " dk" : "—",
                ayniGun > kapasite ? Ui.Dikey(4, tekSec, Ui.Rozet("Gün kapasitesi aşılıyor", "kirmizi", true)) : tekSec,
            ]);
        }

        var uret = yazabilir ? Ui.Buton("Seçilenleri planla", "ana", "takvim", () =>
        {
            // Checked suggestion keys are compared ordinally; an empty selection stops with a
            // warning.
            var secili = secimler.Where(s => s.Kutu.IsChecked == true).Select(s => s.Anahtar).ToHashSet(StringComparer.Ordinal);
            if (secili.Count == 0)
            {
                app.Bildir("uyari", "Oluşturulacak ziyaretleri seçin.");
                return;
            }

            foreach (var (anahtar, _, tekSec) in secimler)
            {
                if (!secili.Contains(anahtar))
                {
                    continue;
                }

                // Only an id present in the staff map overwrites the suggestion. An empty or
                // unknown choice leaves the technician the suggestion already had, so clearing the
                // picker does not unassign.
                var tid = Cevir.SayisalMi(tekSec.SeciliDeger) ? Cevir.Tam(tekSec.SeciliDeger!) : 0;
                if (tid != 0 && personel.ContainsKey(tid))
                {
                    // The suggestion objects captured by this closure are changed in place before
                    // PlanOlustur receives the whole list.
                    oneriler.First(o => o.Anahtar == anahtar).TeknisyenId = tid;
                }
            }

            var n = 0;
            // n is the count returned by PlanOlustur, and it is reported only when Dene succeeds.
            if (BkArayuz.Dene(app, () => n = BiocideVisitHelper.PlanOlustur(app, oneriler, secili)))
            {
                KayitIslemleri.Duyur("ziyaret");
                app.Bildir("basari", $"{n} periyodik ziyaret planlandı.");
                b.Yenile();
            }
        }) : null;
        govde.Children.Add(Ui.Kart(Ui.Tablo(
        [
            new TabloSutunu("", false, "34"), new TabloSutunu("Tarih", false, "Auto"), new TabloSutunu("Tesis / sözleşme", false, "3*"),
            new TabloSutunu("Hizmetler", false, "3*"), new TabloSutunu("Süre", true, "Auto"), new TabloSutunu("Uygulayıcı", false, "2*", MinWidth: 190),
        ], oneriSatirlari), "Ziyaret önerileri (" + oneriler.Count + ")", uret));

        govde.Children.Add(Ui.Ipucu("Her hizmet kalemi için son ziyaret (yoksa ilk ziyaret / sözleşme başlangıcı) + periyot hesaplanır; hafta sonu ve Ayarlar › Tatil günleri sonraki iş gününe kaydırılır. Aynı tesis ve güne düşen hizmetler tek ziyarette birleşir."));
        return new SayfaIcerigi(govde) { AltBaslik = altBaslik };
    }

    /// <summary>
    /// Adds minutes to a technician's daily total, creating the inner day map with an ordinal
    /// comparer on first use. For example, adding 45 and then 60 for the same day stores 105.
    /// </summary>
    private static void Ekle(Dictionary<long, Dictionary<string, long>> d, long tid, string gun, long dk)
    {
        if (!d.TryGetValue(tid, out var g))
        {
            d[tid] = g = new Dictionary<string, long>(StringComparer.Ordinal);
        }

        g[gun] = (g.TryGetValue(gun, out var v) ? v : 0) + dk;
    }
}
