/*
 * Builds the monthly accrual page and exports the records still waiting for an invoice. Ciz asks
 * BiocideVisitHelper.TahakkukSatirlari for the chosen period's rows and shows them with
 * checkboxes, editable amounts and totals. A user with write permission on cari_hareket can send
 * the checked keys and their edited amounts to TahakkukOlustur. EarsivAktar lists cari_hareket
 * records with fatura_durum "kesilecek" and a positive borc, the same filter the header button
 * counts, and writes them to a spreadsheet.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace BiyoKroki;

/// <summary>Aylık tahakkuk: sözleşme bedelleri ile ücretli ek işler → cari borç hareketi; e-Arşiv aktarımı.</summary>
public static class TahakkukSayfasi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Rounds to two decimals in the invariant culture, then swaps the point for a comma, with no
    /// thousands separator; for example 1234.5 becomes "1234,50".
    /// </summary>
    internal static string FormatDecimal(object x) => Cevir.Ondalik(x).ToString("0.00", Inv).Replace('.', ',');

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The rest of the page uses hesap.Donem rather than the raw parameter, so the period the
        // helper settled on drives both the picker and the subtitle.
        var hesap = BiocideVisitHelper.TahakkukSatirlari(app, BiocideVisitHelper.Metin(b.Al("donem")));
        var donem = hesap.Donem;
        // This one permission both enables the row checkboxes and decides whether the write button
        // exists at all.
        var yaz = app.Kimlik.Izin("cari_hareket", "yaz");

        var bugun = Saat.Bugun;
        // Moves back to the first of the current month; on the 17th it adds -16 days.
        var ayBasi = bugun.AddDays(1 - bugun.Day);
        // Offers thirteen periods, the current month and the twelve before it, newest first, as
        // "yyyy-MM" values.
        var donemler = Enumerable.Range(0, 13).Select(i => ayBasi.AddMonths(-i).ToString("yyyy-MM", Inv))
            .Select(d => new SecimOgesi(d, BiocideVisitHelper.DonemAdi(d))).ToList();
        var donemSec = Ui.Secim(null, donemler, donem, null, false, null, null); donemSec.Width = 200;
        var secim = new WrapPanel();
        // "Hesapla" clears every page parameter and sets donem only if a period is selected, then
        // reloads, so nothing else carries over.
        foreach (var x in new FrameworkElement[] { Ui.Yazi("Dönem", false, 13, true), donemSec,
            Ui.Buton("Hesapla", "ikincil", "hesap", () => { b.Parametreler.Clear(); if (!string.IsNullOrEmpty(donemSec.SeciliDeger)) b.Parametreler["donem"] = donemSec.SeciliDeger!; b.Yenile(); }) })
        { x.Margin = new Thickness(0, 4, 10, 4); x.VerticalAlignment = VerticalAlignment.Center; secim.Children.Add(x); }

        // e-Arşiv aktarım düğmesi — üstbilgide; sayfa içine ayrı bir indir çubuğu koymuyoruz.
        var kesilecek = app.Say("cari_hareket", new Kosul { ["fatura_durum"] = "kesilecek", ["borc >"] = 0 });
        // The count goes into the label only when it is positive.
        var ustAksiyon = Ui.Buton("e-Arşiv hazır verisi (Excel" + (kesilecek > 0 ? ", " + kesilecek : "") + ")", "hayalet", "indir", () => EarsivAktar(app), "Faturası kesilecek borç hareketleri");

        var dikey = Ui.Dikey(16, Ui.Kart(secim));
        if (hesap.Zaten > 0) dikey.Children.Add(Ui.Uyari(hesap.Zaten + " sözleşme bu dönem için zaten tahakkuk edildi; listede yer almıyor.", "bilgi"));
        // With nothing to accrue, the page returns early but keeps the export action in the
        // header.
        if (hesap.Satirlar.Count == 0)
        {
            dikey.Children.Add(Ui.Kart(Ui.Bos("Bu dönem için tahakkuk edilecek sözleşme ya da ücretli iş kalmadı.", "hesap")));
            return new SayfaIcerigi(dikey) { Aksiyonlar = { ustAksiyon }, AltBaslik = BiocideVisitHelper.DonemAdi(donem) };
        }

        decimal toplam = 0, iskonto = 0, genel = 0;
        var secimler = new List<(string Anahtar, CheckBox Kutu, ParaAlani Tutar)>();
        var hucreler = new List<object[]>();
        foreach (var (anahtar, s) in hesap.Satirlar)
        {
            // Discount comes off before VAT: with Tutar 1000, Iskonto 50 and a 20% rate, matrah is
            // 950, kdv is 190.00 and the row total is 1140.00.
            var matrah = s.Tutar - s.Iskonto;
            // Rounds half away from zero to two places, so 1.845 becomes 1.85.
            var kdv = BiocideVisitHelper.RoundHalfAway(matrah * s.KdvOrani / 100m, 2);
            // The totals come from the calculated amounts at render time; edits typed into the
            // amount fields later are not added up again here.
            toplam += s.Tutar; iskonto += s.Iskonto; genel += matrah + kdv;
            var kutu = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", IsEnabled = yaz };
            var tutar = Ui.Para(null, s.Tutar); tutar.Width = 130;
            // Each row's key, checkbox and amount field are kept together so the write action can
            // read them back.
            secimler.Add((anahtar, kutu, tutar));
            // The cell order must match the nine columns defined for the table below.
            hucreler.Add(new object[] { kutu,
                Ui.IkiSatir(s.Musteri, s.SozlesmeNo), s.Tur == "tahakkuk" ? Ui.Rozet("Sözleşme", "mavi") : Ui.Rozet("Ek iş", "turuncu"),
                s.Aciklama, s.Hesap, tutar,
                s.Iskonto > 0 ? TextFormat.ParaBicim(s.Iskonto) : "—", "%" + TextFormat.SayiKisa(s.KdvOrani), Ui.Kalin(TextFormat.ParaBicim(matrah + kdv)) });
        }

        dikey.Children.Add(Ui.DengeliIzgara(new UIElement[] {
            Ui.Istatistik("Satır", hesap.Satirlar.Count.ToString(Inv), "liste", "mavi"),
            Ui.Istatistik("Tutar (KDV hariç)", TextFormat.ParaBicim(toplam), "hesap", "turuncu"),
            Ui.Istatistik("İskonto", TextFormat.ParaBicim(iskonto), "yuzde", "mor"),
            Ui.Istatistik("KDV dahil toplam", TextFormat.ParaBicim(genel), "para", "yesil")
        }, sutun: 4));

        // Aktar düğmesi yalnız yetkili kullanıcıya.
        UIElement? aktar = !yaz ? null : Ui.Buton("Seçilenleri cariye yaz", "ana", "onay", () =>
        {
            // Rows are keyed by Anahtar; the selected keys and the correction dictionary both come
            // from the same checked rows, so they always line up.
            var secili = secimler.Where(s => s.Kutu.IsChecked == true).Select(s => s.Anahtar).ToList();
            if (secili.Count == 0) { app.Bildir("uyari", "Tahakkuk edilecek satırları seçin."); return; }
            // The user's edited amount replaces the calculated one for each selected row; an emptied
            // field counts as 0, which TahakkukOlustur treats as no correction.
            var duzeltme = secimler.Where(s => s.Kutu.IsChecked == true).ToDictionary(s => s.Anahtar, s => s.Tutar.Deger ?? 0);
            // n is set inside the lambda to the count TahakkukOlustur returns.
            var n = 0;
            // If Dene returns false, the change notice, message and navigation below are skipped.
            if (!BkArayuz.Dene(app, () => n = BiocideVisitHelper.TahakkukOlustur(app, hesap, secili, duzeltme))) return;
            KayitIslemleri.Duyur("cari_hareket");
            app.Bildir("basari", n + " tahakkuk cariye borç olarak yazıldı. e-Arşiv hazır verisini kaydedip entegratörünüze aktarın.");
            // After a successful write, opens the cari_hareket list filtered to records awaiting
            // an invoice.
            Gezgin.Liste("cari_hareket", new { fatura_durum = "kesilecek" });
        });

        // The first column is a fixed 34-unit checkbox column. The columns flagged true hold the
        // numbers, and the footer cells line up with these columns one for one.
        var tablo = Ui.Tablo(new[] { new TabloSutunu("", false, "34"), new TabloSutunu("Müşteri", false, "2*", 160), new TabloSutunu("Tür", false, "Auto"),
            new TabloSutunu("Açıklama", false, "3*", 220, true), new TabloSutunu("Hesap", false, "Auto"), new TabloSutunu("Tutar", true, "Auto"),
            new TabloSutunu("İskonto", true, "Auto"), new TabloSutunu("KDV", true, "Auto"), new TabloSutunu("KDV dahil", true, "Auto") }, hucreler,
            altBilgi: new object[] { BkArayuz.EmptyText(), BkArayuz.EmptyText(), BkArayuz.EmptyText(), BkArayuz.EmptyText(), Ui.Kalin("Toplam"), Ui.Kalin(TextFormat.ParaBicim(toplam)), TextFormat.ParaBicim(iskonto), BkArayuz.EmptyText(), Ui.Kalin(TextFormat.ParaBicim(genel)) }, onSatir: null);
        // aktar is null without permission, so the card has no button.
        dikey.Children.Add(Ui.Kart(Ui.GenisTablo(tablo), "Önizleme · " + BiocideVisitHelper.DonemAdi(donem), aktar));
        dikey.Children.Add(Ui.Ipucu("Aylık sabit sözleşmede tutar = aylık bedel × sözleşmenin dönem içindeki gün sayısı / ayın gün sayısı (kıst). Ziyaret başı sözleşmede dönemde tamamlanan ziyaretler (garanti ziyaretleri ücretsiz) ziyaretteki ücretle ya da sözleşme kalemlerindeki ziyaret başı ücretlerin toplamıyla hesaplanır. Müşterinin sürekli iskontosu uygulanır; tutarı elle düzeltebilirsiniz."));
        return new SayfaIcerigi(dikey) { Aksiyonlar = { ustAksiyon }, AltBaslik = BiocideVisitHelper.DonemAdi(donem) };
    }

    /// <summary>Faturası kesilecek (fatura_durum=kesilecek, borcu olan) cari hareketleri, e-Arşiv / e-Fatura
    /// entegratörünün içeri aktarım sihiri için Excele verir. Satıcı bilgilerini (VKN, adres) entegratörde bir kez
    /// tanımlayıp bu belgeleri kolon eşlemeyle her dönem aktarabilir.</summary>
    public static void EarsivAktar(Uygulama app)
    {
        // The 18 headers must stay in the same order as the values added for each row.
        var kolonlar = new[] { "Belge no", "Tarih", "Vade", "Müşteri", "VKN/TCKN", "Vergi dairesi", "Adres", "İlçe", "İl", "Fatura e-postası",
            "Açıklama", "Dönem", "Tutar", "İskonto", "Matrah", "KDV oranı", "KDV", "Genel toplam" };
        var satirlar = new List<IReadOnlyList<object>>();
        // Uses the same filter as the header count, sorted by date and then id so the order stays
        // stable.
        foreach (var h in app.Listele("cari_hareket", new Kosul { ["fatura_durum"] = "kesilecek", ["borc >"] = 0 }, "tarih ASC, id ASC"))
        {
            // If the customer is not found, an empty record is used, so the customer columns come
            // out blank.
            var m = app.Bul("musteri", h.Tam("musteri_id")) ?? new Kayit();
            // The invoice e-mail is used first; when it is empty, the customer's general e-mail is
            // used instead.
            var eposta = m.Metin("fatura_eposta");
            // Matrah is worked out here as tutar minus iskonto, while KDV and the grand total are
            // read from their stored fields.
            satirlar.Add(new object[] { h.Metin("belge_no"), TextFormat.TarihBicim(h["tarih"]), TextFormat.TarihBicim(h["vade"]), m.Metin("unvan"), m.Metin("vkn_tckn"),
                m.Metin("vergi_dairesi"), m.Metin("adres"), m.Metin("ilce"), m.Metin("il"), eposta.Length > 0 ? eposta : m.Metin("eposta"),
                h.Metin("aciklama"), h.Metin("donem"), FormatDecimal(h["tutar"]), FormatDecimal(h["iskonto"]), FormatDecimal(h.Ondalik("tutar") - h.Ondalik("iskonto")),
                TextFormat.SayiKisa(h["kdv_orani"]), FormatDecimal(h["kdv_tutar"]), FormatDecimal(h["genel_toplam"]) });
        }
        // The file name ends with today's date as formatted by TextFormat.Bugun.
        DisaAktar.Tablo(app, "earsiv-hazir-veri-" + TextFormat.Bugun(), "e-Arşiv hazır veri", kolonlar, satirlar);
    }
}
