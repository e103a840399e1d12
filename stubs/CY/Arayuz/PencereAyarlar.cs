// Stand-in for the shared shell CY (CY.Arayuz): the settings page "__ayarlar". Edits the settings the code reads
// (company details and the sector's "sektor_" keys) through Ayar/AyarYaz. WPF; reached only from PencereUygulamasi.
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using static CY.Arayuz.PencereOrtak;

namespace CY.Arayuz;

static class PencereAyarlar
{
    /// <summary>Anahtar, etiket ve okuyan kodun varsayılanı (boş bırakılan ayar varsayılana döner).</summary>
    static readonly (string Anahtar, string Etiket, string Varsayilan)[] Ayarlar =
    [
        ("firma_adi", "Firma adı", ""),
        ("firma_adres", "Firma adresi", ""),
        ("firma_telefon", "Firma telefonu", ""),
        ("sektor_izin_belge_no", "Uygulama izin belgesi no", ""),
        ("sektor_izin_belge_bitis", "İzin belgesi bitiş tarihi (yyyy-aa-gg)", ""),
        ("sektor_sigorta_bitis", "Sigorta bitiş tarihi (yyyy-aa-gg)", ""),
        ("sektor_tatiller", "Tatil günleri (yyyy-aa-gg, virgülle)", ""),
        ("sektor_uzem_tel", "UZEM telefonu", "114"),
        ("sektor_kdv_orani", "KDV oranı (%)", "20"),
        ("sektor_aktivite_esigi", "Aktivite eşiği (%)", "10"),
        ("sektor_efk_esik", "EFK haftalık eşiği", "25"),
        ("sektor_feromon_esik", "Feromon eşiği", "10"),
        ("sektor_saglik_periyot_gun", "Sağlık muayenesi periyodu (gün)", "365"),
        ("sektor_kolinesteraz_periyot_gun", "Kolinesteraz testi periyodu (gün)", "180"),
        ("sektor_efk_lamba_omur_gun", "EFK lamba ömrü (gün)", "365"),
        ("sektor_feromon_omur_gun", "Feromon ömrü (gün)", "42"),
        ("sektor_kronik_esik", "Kronik aktivite eşiği (ardışık kontrol)", "3"),
        ("sektor_mm_onay_saat", "Mesul müdür onay süresi (saat)", "48"),
        ("sektor_bos_ambalaj_esik", "Boş ambalaj uyarı eşiği", "50"),
        ("sektor_kalici_yemleme_esik", "Kalıcı yemleme eşiği (ardışık boş)", "3"),
        ("sektor_garanti_arama_gun", "Garanti araması (gün sonra)", "10"),
        ("sektor_gunluk_kapasite_dk", "Günlük kapasite (dakika)", "480"),
    ];

    public static UIElement Olustur(Uygulama app)
    {
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition());
        var kutular = new List<(string Anahtar, TextBox Kutu)>();
        foreach (var (anahtar, etiket, varsayilan) in Ayarlar)
        {
            var kutu = new TextBox { Text = Cevir.Metin(app.Ayar(anahtar, "")), Margin = new Thickness(0, 3, 12, 3) };
            kutular.Add((anahtar, kutu));
            var e = Yazi(etiket);
            e.Margin = new Thickness(0, 5, 12, 3);
            var ipucu = Ui.Ipucu(varsayilan.Length > 0 ? "Boşsa " + varsayilan : "");
            ipucu.Margin = new Thickness(0, 5, 0, 3);
            Satir(izgara, e, kutu, ipucu);
        }
        var kaydet = Buton("Kaydet", () =>
        {
            foreach (var (anahtar, kutu) in kutular)
            {
                var yeni = kutu.Text.Trim();
                if (yeni != Cevir.Metin(app.Ayar(anahtar, ""))) app.AyarYaz(anahtar, yeni.Length == 0 ? null : yeni);
            }
            app.Bildir("basari", "Ayarlar kaydedildi.");
        });
        kaydet.HorizontalAlignment = HorizontalAlignment.Left;
        kaydet.Margin = new Thickness(0, 12, 0, 0);
        var kok = new StackPanel();
        kok.Children.Add(Kart(izgara));
        kok.Children.Add(kaydet);
        return kok;
    }
}
