/*
 * Renders the field-visit page, which opens on one of three paths. A scanned or typed station code
 * resolves to an open visit at that station's facility, or to a read-only station card when there
 * is none. A numeric visit id opens that visit. Anything else shows the open work list. For an
 * open visit the page stacks a header, a start button, station checks, biocide lines, a finding
 * form and a finish card. Writes made from these buttons run through Islem, which re-reads the
 * visit, refuses locked or closed ones, runs the action and announces it; the page refreshes only
 * after success.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;

namespace BiyoKroki;

/// <summary>Saha ziyareti. QR ile ya da listeden açılır: istasyon kontrol listesi, bulgu, biyosidal
/// kalemi, sonuç ve bitir. Bitince biyosidal kalem varsa uygulama işlem formuna numara verilir, form kilitlenir
/// ve araç stoğu düşülür.</summary>
public static class SahaSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids and coordinates written with '.' as the decimal separator and no
    /// digit grouping, whatever culture the interface runs under.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Holds the input controls of one station row so KontrolleriKaydet can read them back on save.
    /// Optional members stay null when the station type does not use them: Tuketim for types in
    /// Kemirgen, Bait/Urun/Gram for kemirgen_dis and kemirgen_ic, Lamba for efk, Feromon for
    /// feromon.
    /// </summary>
    private sealed class KontrolSatiri
    {
        public required Kayit Istasyon { get; init; }
        public required SecimAlani Sonuc { get; init; }
        public SayiAlani? Tuketim { get; init; }
        public required SayiAlani Yakalanan { get; init; }
        public SecimAlani? Bait { get; init; }
        public SecimAlani? Urun { get; init; }
        public SayiAlani? Gram { get; init; }
        public CheckBox? Lamba { get; init; }
        public CheckBox? Feromon { get; init; }
        public required MetinAlani Not { get; init; }
    }

    public static object Render(Uygulama app, SayfaBaglami b)
    {
        // The visit-scope condition is added to every visit query on this page. When it carries
        // teknisyen_id, it also rejects a visit assigned to someone else.
        var kosul = BiocideVisitHelper.ZiyaretKosul(app);
        long? vurguIstasyonId = null;

        // QR etiket okutma
        var qr = TextFormat.TrBuyuk(BiocideVisitHelper.Metin(b.Al("qr")));
        // The code is upper-cased with TrBuyuk before lookup, so a code typed in lower case still
        // matches. An empty value means no scan happened.
        if (qr.Length > 0)
        {
            // An unknown code only raises a warning. Rendering then falls through to the id check
            // and, with no id, to the work list.
            var ist = app.Db.Satir("SELECT * FROM `istasyon` WHERE `qr_kod` = ?", qr);
            if (ist == null) app.Bildir("uyari", $"{qr} kodlu istasyon bulunamadı.");
            else
            {
                // Limits the search to the station's facility, the open statuses and the user's
                // scope.
                var o = new Kosul { ["tesis_id"] = ist.Tam("tesis_id"), ["durum"] = BiocideVisitHelper.AcikZiyaret } + kosul;
                // Prefers the latest open visit planned for today or earlier, and otherwise falls
                // back to the earliest later one. Example: with open visits yesterday and next
                // week, yesterday's wins; with only next week's, that one is used.
                var z = app.Listele("ziyaret", o + new Kosul { ["planlanan_tarih <="] = TextFormat.Bugun() },
                          "planlanan_tarih DESC, id DESC", 1).FirstOrDefault()
                     ?? app.Listele("ziyaret", o, "planlanan_tarih ASC, id ASC", 1).FirstOrDefault();
                // No open visit at all leads to the station card instead of a visit page.
                if (z == null) return IstasyonBilgisi(app, ist);
                // Replacing qr with id means the next refresh opens the visit directly without
                // repeating the lookup. The scanned station id is kept so its row is highlighted.
                b.Parametreler["id"] = z.Id.ToString(Inv);
                b.Parametreler.Remove("qr");
                vurguIstasyonId = ist.Id;
            }
        }

        var idMetin = BiocideVisitHelper.Metin(b.Al("id"));
        // A missing or non-numeric id becomes 0, which selects the work list.
        var id = Cevir.SayisalMi(idMetin) ? Cevir.Tam(idMetin) : 0L;
        if (id == 0) return IsListesi(app, b, kosul);

        var ziyaret = app.Bul("ziyaret", id);
        // A visit outside the user's scope is reported the same way as a missing one. The
        // assignment check only runs when the scope condition names a technician.
        if (ziyaret == null || (kosul.Var("teknisyen_id") && ziyaret.Tam("teknisyen_id") != Cevir.Tam(kosul["teknisyen_id"])))
        {
            app.Bildir("hata", "Ziyaret bulunamadı ya da size atanmamış.");
            return IsListesi(app, b, kosul);
        }

        // An empty record stands in for a missing facility, so the cards below can read its fields
        // without null checks.
        var tesis = app.Bul("tesis", ziyaret.Tam("tesis_id")) ?? new Kayit();
        var kilitli = ziyaret.Bool("kilitli");
        var icerik = Ui.Dikey(16, UstKart(app, ziyaret, tesis));

        // The lock takes precedence over status: a locked visit shows only the result card,
        // whatever its status says.
        if (kilitli || ziyaret.Metin("durum") == "tamamlandi")
        {
            icerik.Children.Add(SonucKarti(app, b, ziyaret));
            return new SayfaIcerigi(icerik, "Saha · " + tesis.Metin("ad")) { AltBaslik = ziyaret.Metin("ziyaret_no") };
        }
        // Cancelled or unreachable visits get a warning and no editing cards.
        if (ziyaret.Metin("durum") is "iptal" or "erisilemedi")
        {
            icerik.Children.Add(Ui.Uyari("Bu ziyaret kapatılmış (" + app.Goster("ziyaret", "durum", ziyaret["durum"]) + ")."));
            return new SayfaIcerigi(icerik, "Saha · " + tesis.Metin("ad")) { AltBaslik = ziyaret.Metin("ziyaret_no") };
        }

        // The start button exists only while the visit is planned or overdue.
        if (ziyaret.Metin("durum") is "planlandi" or "gecikti")
        {
            var baslat = Ui.Buton("Ziyareti başlat (saat)", "ana", "saat", () =>
            {
                // The page refreshes only when Islem reports success, so a refused or failed start
                // leaves the screen unchanged.
                if (Islem(app, b, ziyaret, () =>
                {
                    var yeni = new Kayit { ["durum"] = "basladi", ["baslangic_zamani"] = TextFormat.Simdi() };
                    // The current staff member is filled in only when no technician is assigned
                    // yet, so an existing assignment is kept.
                    if (Cevir.Bos(ziyaret["teknisyen_id"])) yeni["teknisyen_id"] = BiocideVisitHelper.PersonelId(app);
                    app.Kaydet("ziyaret", yeni, id);
                    app.Bildir("basari", "Ziyaret başladı: " + Saat.Simdi.ToString("HH:mm", Inv));
                }))
                    b.Yenile();
            });
            baslat.Padding = new Thickness(18, 10, 18, 10);
            icerik.Children.Add(Ui.Kart(Ui.Dikey(8,
                baslat,
                Ui.Ipucu("Başlangıç saati kaydedilir. Masaüstü sürümünde konum alınmaz; tesis koordinatı ile mesafe denetimi yalnızca konum bildiren cihazlarda yapılır."))));
        }

        // The station check card is left out entirely when the visit has no stations.
        var istasyonlar = BiocideVisitHelper.ZiyaretIstasyonlari(app, ziyaret);
        if (istasyonlar.Count > 0) icerik.Children.Add(KontrolKarti(app, b, ziyaret, istasyonlar, vurguIstasyonId));

        // The LEFT JOIN keeps lines whose product row is missing; they show an empty name instead
        // of disappearing.
        var kalemler = app.Db.Satirlar(
            "SELECT k.*, u.`ticari_ad`, u.`birim` FROM `ziyaret_uygulama` k LEFT JOIN `urun` u ON u.`id` = k.`urun_id` WHERE k.`ziyaret_id` = ? ORDER BY k.`id`",
            id);
        // An empty pest id shows a dash. The last column holds a warning block only when uyari is
        // non-empty, and stays null otherwise.
        var tablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Ürün", false, "2*"), new TabloSutunu("Zararlı", false, "2*"), new TabloSutunu("Yöntem"),
                new TabloSutunu("Doz"), new TabloSutunu("Preparat (ml/g)", true), new TabloSutunu(" ", false, "2*")
            },
            kalemler.Select(r => (object?[])
            [
                r.Metin("ticari_ad"), Cevir.Bos(r["zararli_id"]) ? "—" : app.GorunumAdi("zararli", r.Tam("zararli_id")), BiocideVisitHelper.YontemAdi(r["yontem"]),
                BiocideVisitHelper.FormatNumber(r["doz"], 3) + " " + BiocideVisitHelper.DozBirimAdi(r["doz_birim"]), BiocideVisitHelper.FormatNumber(r["preparat_miktar"], 1),
                BiocideVisitHelper.Metin(r["uyari"]).Length > 0 ? Ui.IkiSatir("Uyarı", r.Metin("uyari"), false, "WarnBrush") : null
            ]),
            bos: "Henüz uygulama kalemi yok. İstasyonlara eklenen yemler ziyaret tamamlanınca kendiliğinden kaleme dönüşür.");
        // Lines are edited through the visit editor rather than through Islem. The page refreshes
        // only when that editor returns true.
        icerik.Children.Add(Ui.Kart(Ui.Dikey(10,
            tablo,
            Ui.Yatay(8, Ui.Buton("Uygulama kalemi ekle / düzenle", "ikincil", "ekle", () => { if (Gezgin.Duzenle("ziyaret", id)) b.Yenile(); })),
            Ui.Ipucu("Ürün, hedef zararlı ve yöntem seçilince ruhsat, doz kuralı ve gıda alanı denetlenir; preparat, su ve aktif madde hesaplanır.")),
            "Biyosidal uygulama"));

        icerik.Children.Add(BulguKarti(app, b, ziyaret, istasyonlar));
        icerik.Children.Add(TamamlaKarti(app, b, ziyaret, tesis));
        return new SayfaIcerigi(icerik, "Saha · " + tesis.Metin("ad"))
        { AltBaslik = ziyaret.Metin("ziyaret_no") + " · " + TextFormat.TarihBicim(ziyaret["planlanan_tarih"]) };
    }

    /// <summary>
    /// Re-reads the visit so the lock and status checks use stored values, not the snapshot the
    /// page was drawn from. It falls back to the snapshot if the row is gone. With bilgilendirme
    /// set, a locked visit is still accepted, but a closed one is still refused. Thrown Hata errors
    /// are handled by BkArayuz.Dene. Duyur runs only after the action returns without throwing.
    /// </summary>
    private static bool Islem(Uygulama app, SayfaBaglami b, Kayit z, Action islem, bool bilgilendirme = false)
        => BkArayuz.Dene(app, () =>
        {
            var guncel = app.Bul("ziyaret", z.Id) ?? z;
            if (guncel.Bool("kilitli") && !bilgilendirme) throw new Hata("Ziyaret tamamlandı ve uygulama işlem formu kilitlendi.");
            if (guncel.Metin("durum") is "iptal" or "erisilemedi")
                throw new Hata("Bu ziyaret kapatılmış (" + guncel.Metin("durum") + ").");
            islem();
            KayitIslemleri.Duyur("ziyaret", z.Id);
        });

    /// <summary>
    /// Read-only station card used when a scanned station has no open visit. The id is copied into
    /// a local so the button lambda captures only that value.
    /// </summary>
    private static object IstasyonBilgisi(Uygulama app, Kayit ist)
    {
        var istId = ist.Id;
        return new SayfaIcerigi(Ui.Dikey(16,
            Ui.Uyari("Bu istasyonun tesisinde size atanmış açık ziyaret yok. İstasyon bilgisi aşağıda."),
            Ui.Kart(Ui.Dikey(12,
                Ui.TanimListesi(("İstasyon", ist.Metin("no")), ("Tesis", app.GorunumAdi("tesis", ist.Tam("tesis_id"))),
                    ("Tip", BiocideVisitHelper.StationTypeName(ist["tip"])), ("Bölüm", ist.Metin("bolum")),
                    ("Son kontrol", Cevir.Bos(ist["son_durum"]) ? "Henüz kontrol yok" : BiocideVisitHelper.SonucAdi(ist["son_durum"]) + " · " + TextFormat.TarihBicim(ist["son_kontrol"]))),
                Ui.Yatay(8, Ui.Buton("İstasyon kartı", "ikincil", "goz", () => Gezgin.Ac("istasyon", istId)))),
                "İstasyon " + ist.Metin("no"))),
            "İstasyon " + ist.Metin("no"));
    }

    /// <summary>
    /// Work list of open visits planned up to tomorrow, so overdue ones are included. It is limited
    /// to 40 and ordered by date, route position, planned time and id.
    /// </summary>
    private static object IsListesi(Uygulama app, SayfaBaglami b, Kosul kosul)
    {
        var bugun = TextFormat.Bugun();
        var acik = app.Listele("ziyaret",
            new Kosul { ["durum"] = BiocideVisitHelper.AcikZiyaret, ["planlanan_tarih <="] = TextFormat.TarihEkle(bugun, 1, "day") } + kosul,
            "planlanan_tarih ASC, rota_sira ASC, planlanan_saat ASC, id ASC", 40);

        // Pressing Enter in the field and clicking the button both call the same Search function.
        var CodeField = Ui.Metin(altyazi: "İstasyon etiket kodu (ör. K7M2PA4D)");
        CodeField.Width = 280;
        CodeField.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) Search(); };
        void Search()
        {
            // Search upper-cases and trims the input and does nothing when it is empty. It clears
            // every parameter before setting qr, so only the code drives the next render.
            var metin = TextFormat.TrBuyuk(CodeField.Deger.Trim());
            if (metin.Length == 0) return;
            b.Parametreler.Clear();
            b.Parametreler["qr"] = metin;
            b.Yenile();
        }
        var etiket = new WrapPanel();
        foreach (FrameworkElement oge in new FrameworkElement[]
        {
            CodeField, Ui.Buton("İstasyonu aç", "ikincil", "hedef", Search)
        })
        { oge.Margin = new Thickness(0, 4, 10, 4); etiket.Children.Add(oge); }

        var icerik = Ui.Dikey(16, Ui.Kart(etiket));
        if (acik.Count == 0)
            icerik.Children.Add(Ui.Kart(Ui.Bos("Bugün ve yarın için açık ziyaretiniz yok.", "takvim")));
        else
        {
            var kartlar = new List<UIElement>();
            foreach (var z in acik)
            {
                // The facility is loaded once per card. If it is missing, the name, district and
                // address show as blank.
                var tesis = app.Db.Satir("SELECT * FROM `tesis` WHERE `id` = ?", z.Tam("tesis_id"));
                // The visit counts as overdue when its date text sorts before today's ordinally.
                // This orders correctly only when both dates use the same year-first form.
                var gecikti = string.CompareOrdinal(BiocideVisitHelper.Tarih(z["planlanan_tarih"]), bugun) < 0;
                var istSayi = BiocideVisitHelper.ZiyaretIstasyonlari(app, z).Count;
                // Copied per iteration so each Open button carries its own visit id.
                var VisitId = z.Id;

                var ust = new WrapPanel();
                var ad = Ui.Kalin(tesis?.Metin("ad") ?? "");
                ad.Margin = new Thickness(0, 0, 8, 4); ust.Children.Add(ad);
                var rozet = Ui.SecimRozeti(app, "ziyaret", "durum", z["durum"]);
                ((FrameworkElement)rozet).Margin = new Thickness(0, 0, 6, 4); ust.Children.Add(rozet);
                if (gecikti) ust.Children.Add(Ui.Rozet("Gecikmiş: " + TextFormat.TarihBicim(z["planlanan_tarih"]), "kirmizi"));
                var saat = BiocideVisitHelper.Metin(z["planlanan_saat"]);
                // A planned time is shown only when it has at least five characters, cut to hours
                // and minutes. Example: "09:30:00" becomes "09:30 · ".
                var zaman = (saat.Length >= 5 ? saat[..5] + " · " : "") + BiocideVisitHelper.HizmetAdlari(z["hizmetler"]) + " · " + istSayi + " istasyon";
                var ikinci = Ui.Yatay(8, Ui.Yazi(zaman, false, 12.5, false, true));
                if (tesis != null && tesis.Bool("gida_alani")) ikinci.Children.Add(Ui.Rozet("Gıda alanı", "turuncu"));

                // Open clears the parameters and sets only id, so Render goes straight to that
                // visit.
                var kart = Ui.Kart(Ui.Dikey(6,
                    ust,
                    Ui.Yazi(app.GorunumAdi("musteri", z.Tam("musteri_id")) + " · " + ((tesis?.Metin("ilce") ?? "") + " " + (tesis?.Metin("adres") ?? "")).Trim(), true, 12, false, true),
                    ikinci,
                    Ui.Yatay(8, Ui.Buton("Aç", "ana", "ileri", () => { b.Parametreler.Clear(); b.Parametreler["id"] = VisitId.ToString(Inv); b.Yenile(); }))));
                kartlar.Add(kart);
            }
            // Cards are laid out in a two-column grid.
            icerik.Children.Add(Ui.Izgara(kartlar, 2, 16, 380));
        }
        return new SayfaIcerigi(icerik) { AltBaslik = "Bugünkü ve geciken ziyaretler · " + TextFormat.TarihBicim(bugun) };
    }

    /// <summary>
    /// Header card: facility and customer, status, address, risk badges, access note and quick
    /// actions.
    /// </summary>
    private static UIElement UstKart(Uygulama app, Kayit z, Kayit tesis)
    {
        var id = z.Id;
        var panel = Ui.Dikey(6);
        var ust = new WrapPanel();
        var ad = Ui.Kalin(tesis.Metin("ad") + " · " + app.GorunumAdi("musteri", z.Tam("musteri_id")));
        ad.Margin = new Thickness(0, 0, 8, 2); ust.Children.Add(ad);
        ust.Children.Add(Ui.SecimRozeti(app, "ziyaret", "durum", z["durum"]));
        panel.Children.Add(ust);
        // Address and district are joined and trimmed, so a missing part leaves no stray space and
        // an empty result hides the line.
        var adres = (tesis.Metin("adres") + " " + tesis.Metin("ilce")).Trim();
        if (adres.Length > 0) panel.Children.Add(Ui.Yazi(adres, true, 12, false, true));
        var rozetler = new WrapPanel();
        if (tesis.Bool("gida_alani")) rozetler.Children.Add(Ui.Rozet("Gıda alanı", "turuncu"));
        // Each stored sensitivity code becomes a red badge labelled through the field's display
        // text.
        foreach (var h in BiocideVisitHelper.Coklu(tesis["hassasiyetler"])) rozetler.Children.Add(Ui.Rozet(app.Goster("tesis", "hassasiyetler", h), "kirmizi"));
        foreach (FrameworkElement rozetOge in rozetler.Children) rozetOge.Margin = new Thickness(0, 0, 6, 2);
        if (rozetler.Children.Count > 0) panel.Children.Add(rozetler);
        if (BiocideVisitHelper.Metin(tesis["erisim_notu"]).Length > 0) panel.Children.Add(Ui.ZenginYazi(("Erişim: ", true), tesis.Metin("erisim_notu")));
        panel.Children.Add(Ui.Yazi(z.Metin("ziyaret_no") + " · " + TextFormat.TarihBicim(z["planlanan_tarih"]) + " · " + BiocideVisitHelper.HizmetAdlari(z["hizmetler"]) +
            " · Uygulayıcı: " + (Cevir.Bos(z["teknisyen_id"]) ? "—" : app.GorunumAdi("personel", z.Tam("teknisyen_id"))), false, 12.5, false, true));

        var eylemler = new WrapPanel();
        // Everything except digits and '+' is removed. Example: "(0 555) 12-34" becomes
        // "05551234". The call button appears only if something remains.
        var tel = Regex.Replace(tesis.Metin("yetkili_telefon"), @"[^\d+]", "");
        if (tel.Length > 0) eylemler.Children.Add(Ui.Buton("Ara: " + TextFormat.TelefonBicim(tel), "hayalet", "telefon", () => Ileti.Baglanti("tel:" + tel)));
        // The map button needs both coordinates. They are written invariantly and URL-escaped.
        // Example: 41.5 and 29.25 give "41.5%2C29.25".
        if (!Cevir.Bos(tesis["enlem"]) && !Cevir.Bos(tesis["boylam"]))
        {
            var konum = Uri.EscapeDataString(tesis.Ondalik("enlem").ToString(Inv) + "," + tesis.Ondalik("boylam").ToString(Inv));
            eylemler.Children.Add(Ui.Buton("Harita", "hayalet", "konum", () => Ileti.Baglanti("https://www.google.com/maps/search/?api=1&query=" + konum)));
        }
        var tesisId = z.Tam("tesis_id");
        // Opens the sketch page filtered to this facility.
        eylemler.Children.Add(Ui.Buton("Krokiyi aç", "hayalet", "harita", () => Gezgin.Sayfa("kroki", new { tesis = tesisId })));
        eylemler.Children.Add(Ui.Buton("Ziyaret kaydı", "hayalet", "belge", () => Gezgin.Ac("ziyaret", id)));
        foreach (FrameworkElement eylemOge in eylemler.Children) eylemOge.Margin = new Thickness(0, 4, 8, 0);
        panel.Children.Add(eylemler);
        return Ui.Kart(panel);
    }

    /// <summary>
    /// Result card for completed or locked visits: printouts, summary values and the informed flag.
    /// </summary>
    private static UIElement SonucKarti(Uygulama app, SayfaBaglami b, Kayit z)
    {
        var id = z.Id;
        var kilitli = z.Bool("kilitli");
        var yazdirlar = new WrapPanel();
        // The application form and door card are offered only when a form number is set. The
        // service report is always offered.
        if (BiocideVisitHelper.Metin(z["form_no"]).Length > 0)
        {
            yazdirlar.Children.Add(Ui.Buton("Uygulama işlem formu", "ana", "yazdir", () => Gezgin.Yazdir("ziyaret", id, "uygulama-formu")));
            yazdirlar.Children.Add(Ui.Buton("Kapı uyarı kartı", "ikincil", "uyari", () => Gezgin.Yazdir("ziyaret", id, "uyari-karti")));
        }
        yazdirlar.Children.Add(Ui.Buton("Servis raporu", "ikincil", "belge", () => Gezgin.Yazdir("ziyaret", id, "servis-raporu")));
        // The messaging button appears only when the helper returns a link.
        var wa = BiocideVisitHelper.WhatsappUrl(app, z);
        if (wa != null) yazdirlar.Children.Add(Ui.Buton("Güvenlik bilgilendirmesi (WhatsApp)", "basari", "whatsapp", () => Ileti.Baglanti(wa)));
        foreach (FrameworkElement yazdirOge in yazdirlar.Children) yazdirOge.Margin = new Thickness(0, 0, 8, 6);

        var gridBilgi = Ui.TanimListesi(
            ("Form no", BiocideVisitHelper.Metin(z["form_no"]).Length > 0 ? z.Metin("form_no") : "— (biyosidal kalem yok)"),
            ("Mesul müdür onayı", Ui.SecimRozeti(app, "ziyaret", "mm_onay_durum", z["mm_onay_durum"])),
            ("Giriş serbest", Cevir.Bos(z["giris_serbest"]) ? "—" : TextFormat.TarihSaatBicim(z["giris_serbest"])),
            ("Kontrol kapsamı", BiocideVisitHelper.FormatPercent(z["kontrol_kapsami"], 1)),
            ("Kemirgen aktivite", BiocideVisitHelper.FormatPercent(z["aktivite_orani"], 1)),
            ("Bilgilendirme", z.Bool("musteri_bilgilendirme") ? Ui.Rozet("Yapıldı", "yesil") : Ui.Rozet("Yapılmadı", "sari")));
        var icerik = Ui.Dikey(12,
            Ui.Uyari("Ziyaret tamamlandı" + (kilitli ? " ve form kilitlendi" : "") + ".", "basari"),
            gridBilgi, yazdirlar);
        // The mark-as-informed action passes bilgilendirme=true, so it still works after the form
        // is locked. It records the channel as "whatsapp".
        if (!z.Bool("musteri_bilgilendirme"))
            icerik.Children.Add(Ui.Yatay(8, Ui.Buton("Bilgilendirme gönderildi olarak işaretle", "hayalet", "onay", () =>
            {
                if (Islem(app, b, z, () =>
                {
                    app.Kaydet("ziyaret", new Kayit { ["musteri_bilgilendirme"] = 1, ["bilgilendirme_kanali"] = "whatsapp" }, id);
                    app.Bildir("basari", "Güvenlik bilgilendirmesi kayda geçti.");
                }, true))
                    b.Yenile();
            })));
        return Ui.Kart(icerik, "Ziyaret sonucu");
    }

    /// <summary>
    /// Builds one editable row per station, pre-filled from this visit's existing checks, plus
    /// bulk-fill and save buttons.
    /// </summary>
    private static UIElement KontrolKarti(Uygulama app, SayfaBaglami b, Kayit z, List<Kayit> istasyonlar, long? vurgu)
    {
        // Upper bound passed to the consumption field. Saving clamps to 100 independently.
        const int enFazlaTuketim = 100;
        var id = z.Id;
        // Existing checks are keyed by station id. ToDictionary throws if the visit has two checks
        // for the same station.
        var mevcut = app.Db.Satirlar("SELECT * FROM `istasyon_kontrol` WHERE `ziyaret_id` = ?", id).ToDictionary(r => r.Tam("istasyon_id"));
        // Product choices are active products of the listed types, ordered by trade name.
        var urunler = app.Db.Satirlar("SELECT `id`, `ticari_ad` FROM `urun` WHERE `aktif` = 1 AND `tur` IN ('biyosidal', 'monitor_blok', 'yapiskan_levha', 'feromon', 'efk_lamba') ORDER BY `ticari_ad`")
            .Select(u => new SecimOgesi(u.Id.ToString(Inv), u.Metin("ticari_ad"))).ToList();
        // The threshold is forced to at least 1, so a setting of 0 or below cannot flag every
        // station. The default is 3.
        var esik = Math.Max(1, app.SektorAyarTam("kalici_yemleme_esik", 3));

        var eksik = 0;
        var satirlar = new List<KontrolSatiri>();
        var panel = Ui.Dikey(8);
        var sonucOgeleri = BiocideVisitHelper.Sonuclar.Select(kv => new SecimOgesi(kv.Key, kv.Value, renk: BiocideVisitHelper.SonucRenk[kv.Key])).ToList();
        var yemIslemler = new[]
        {
            new SecimOgesi("yok", "Yok"), new SecimOgesi("eklendi", "Eklendi"), new SecimOgesi("degistirildi", "Değiştirildi"),
            new SecimOgesi("kaldirildi", "Kaldırıldı")
        };
        foreach (var ist in istasyonlar)
        {
            var istId = ist.Id;
            // A station with no check for this visit counts toward the unchecked total shown in
            // the summary badge.
            mevcut.TryGetValue(istId, out var k);
            if (k == null) eksik++;
            var tip = ist.Metin("tip");
            // The product defaults to this visit's check. Otherwise it uses the station's most
            // recent check that had a product. A result of 0 is treated as no product.
            var mevcutUrun = k != null && !Cevir.Bos(k["urun_id"]) ? k.Tam("urun_id") : app.Db.DegerTam(
                "SELECT `urun_id` FROM `istasyon_kontrol` WHERE `istasyon_id` = ? AND `urun_id` IS NOT NULL ORDER BY `kontrol_zamani` DESC LIMIT 1", istId);

            var sonuc = Ui.Secim(null, sonucOgeleri, k?.MetinVeyaNull("sonuc"), altyazi: "— sonuç —");
            sonuc.Width = 180;
            // Consumption applies only to rodent station types and accepts 0 to 100.
            SayiAlani? tuketim = BiocideVisitHelper.Kemirgen.Contains(tip)
                ? Ui.Sayi("Tüketim %", k?.OndalikVeyaNull("tuketim_yuzde"), 0, null, false, null, null, 0, enFazlaTuketim)
                : null;
            if (tuketim != null) tuketim.Width = 96;
            var yakalanan = Ui.Sayi("Yakalanan", k?.OndalikVeyaNull("yakalanan_adet"), 0, null, false, null, null, 0, null);
            yakalanan.Width = 96;

            SecimAlani? yem = null, urun = null;
            SayiAlani? gram = null;
            CheckBox? lamba = null, feromon = null;
            // Bait action, product and grams apply only to the two rodent types. The action
            // defaults to "yok".
            if (tip is "kemirgen_dis" or "kemirgen_ic")
            {
                yem = Ui.Secim("Yem", yemIslemler, k?.MetinVeyaNull("yem_islem") ?? "yok");
                yem.Width = 130;
                urun = Ui.Secim("Ürün", urunler, mevcutUrun != 0 ? mevcutUrun.ToString(Inv) : null, altyazi: "—");
                urun.Width = 200;
                gram = Ui.Sayi("Gram", k?.OndalikVeyaNull("yem_g"), 0, "g", false, null, null, 0, null);
                gram.Width = 96;
            }
            if (tip == "efk")
            {
                lamba = new CheckBox { Content = "Lamba değişti", IsChecked = k?.Bool("lamba_degisti") ?? false, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 8) };
            }
            if (tip == "feromon")
            {
                feromon = new CheckBox { Content = "Feromon değişti", IsChecked = k?.Bool("feromon_degisti") ?? false, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 8) };
            }
            var not = Ui.Metin("Not", k?.Metin("not"), maksUzunluk: 250);
            not.Width = 240;
            satirlar.Add(new KontrolSatiri
            {
                Istasyon = ist, Sonuc = sonuc, Tuketim = tuketim, Yakalanan = yakalanan, Bait = yem, Urun = urun, Gram = gram,
                Lamba = lamba, Feromon = feromon, Not = not
            });

            var kabuk = new WrapPanel();
            var no = Ui.Kalin(ist.Metin("no"));
            no.Margin = new Thickness(0, 0, 8, 2); kabuk.Children.Add(no);
            kabuk.Children.Add(Ui.Yazi(BiocideVisitHelper.StationTypeName(tip) + " · " + ist.Metin("bolum"), true, 12, false, false));
            if (ist.Bool("kronik")) kabuk.Children.Add(Ui.Rozet("Kronik", "kirmizi"));
            // Suggests switching to a monitor block when toxic bait has stayed empty on at least
            // the threshold number of visits in a row. Example: with a threshold of 3, a count of
            // 3 shows the badge and 2 does not.
            if (ist.Metin("yem_tipi") == "toksik" && ist.Tam("ardisik_toksik_bos") >= esik)
                kabuk.Children.Add(Ui.Rozet("Monitör bloğa geçin", "sari"));
            if (k != null) kabuk.Children.Add(Ui.Rozet("Kontrol edildi", "yesil"));
            kabuk.Children.Add(Ui.Yazi("Önceki: " + (Cevir.Bos(ist["son_durum"]) ? "—" : BiocideVisitHelper.SonucAdi(ist["son_durum"]) + " " + TextFormat.TarihBicim(ist["son_kontrol"])), true, 12, false, false));
            foreach (FrameworkElement kabukOge in kabuk.Children) kabukOge.Margin = new Thickness(0, 0, 8, 2);
            ((FrameworkElement)kabuk.Children[0]).VerticalAlignment = VerticalAlignment.Center;

            var alanlar = new WrapPanel();
            // Controls the station type does not use are null and are skipped, so each row shows
            // only its relevant fields.
            foreach (FrameworkElement? alanOge in new FrameworkElement?[] { sonuc, tuketim, yakalanan, yem, urun, gram, lamba, feromon, not })
                if (alanOge != null) { alanOge.Margin = new Thickness(0, 4, 10, 2); alanlar.Children.Add(alanOge); }

            // The highlighted (scanned) station gets a 2-pixel accent border. Stations already
            // checked get the OK background.
            var satir = new Border
            {
                BorderThickness = new Thickness(istId == vurgu ? 2 : 1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Child = Ui.Dikey(4, kabuk, alanlar)
            };
            satir.SetResourceReference(Border.BorderBrushProperty, istId == vurgu ? "AccentBrush" : "LineBrush");
            satir.SetResourceReference(Border.BackgroundProperty, k != null ? "OkLightBrush" : "CardBrush");
            panel.Children.Add(satir);
        }

        // Fills only rows with no result, leaving chosen results as they are. Nothing is stored
        // until the save button is used.
        var bosIsaretle = Ui.Buton("Boş kalanları \"Temiz\" işaretle", "ikincil", "onay", () =>
        {
            foreach (var satir in satirlar.Where(s => string.IsNullOrEmpty(s.Sonuc.SeciliDeger))) satir.Sonuc.SeciliDeger = "temiz";
        });
        var kaydet = Ui.Buton("Kontrolleri kaydet", "ana", "kaydet", () =>
        {
            if (Islem(app, b, z, () => KontrolleriKaydet(app, z, satirlar)))
                b.Yenile();
        });
        kaydet.Padding = new Thickness(18, 10, 18, 10);
        // The summary reflects the stored state at render time, not unsaved edits on screen.
        var ozet = eksik > 0 ? Ui.Rozet($"Kontrol edilmeyen: {eksik}", "kirmizi") : Ui.Rozet("Tüm istasyonlar kontrol edildi", "yesil");
        ozet.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Kart(Ui.Dikey(12, Ui.Yatay(10, bosIsaretle, ozet), panel, Ui.Yatay(8, kaydet)), "İstasyon kontrolleri (" + istasyonlar.Count + ")");
    }

    /// <summary>
    /// Saves every row that has a valid result, one record per visit and station. It moves a
    /// planned or overdue visit to started and reports how many rows were saved.
    /// </summary>
    private static void KontrolleriKaydet(Uygulama app, Kayit z, List<KontrolSatiri> satirlar)
    {
        var id = z.Id;
        var sayi = 0;
        var hatalar = new List<string>();
        foreach (var satir in satirlar)
        {
            var sonuc = satir.Sonuc.SeciliDeger ?? "";
            if (!BiocideVisitHelper.Sonuclar.ContainsKey(sonuc)) continue;   // sonuç işaretlenmemiş satır atlanır
            // Any value other than the three bait actions, including null, is stored as "yok".
            var yem = satir.Bait?.SeciliDeger is "eklendi" or "degistirildi" or "kaldirildi" ? satir.Bait.SeciliDeger : "yok";
            var urun = Cevir.SayisalMi(satir.Urun?.SeciliDeger) ? Cevir.Tam(satir.Urun!.SeciliDeger) : 0L;
            // Consumption is truncated and clamped to 0–100; for example 120.7 becomes 100 and
            // 45.9 becomes 45. Catch counts are truncated, with negatives set to 0. Product and
            // grams are stored only when a bait action was taken. The note is cut to 250
            // characters, and an empty one becomes null.
            var kayit = new Kayit
            {
                ["ziyaret_id"] = id, ["istasyon_id"] = satir.Istasyon.Id, ["sonuc"] = sonuc,
                ["tuketim_yuzde"] = satir.Tuketim?.Deger is { } tuketim ? (long)Math.Max(0m, Math.Min(100m, Math.Truncate(tuketim))) : null,
                ["yakalanan_adet"] = satir.Yakalanan.Deger is { } adet ? (long)Math.Max(0m, Math.Truncate(adet)) : null,
                ["yem_islem"] = yem, ["urun_id"] = yem != "yok" && urun != 0 ? urun : null,
                ["yem_g"] = yem != "yok" && satir.Gram?.Deger is { } gram ? Math.Max(0m, gram) : null,
                ["lamba_degisti"] = satir.Lamba?.IsChecked == true ? 1 : 0,
                ["feromon_degisti"] = satir.Feromon?.IsChecked == true ? 1 : 0,
                ["not"] = TextFormat.AltMetin(satir.Not.Deger.Trim(), maksUzunluk: 250) is { Length: > 0 } n ? n : null
            };
            // Looking up the existing row makes a second save update instead of insert. Check time
            // is set only on insert, so later edits keep the first check time.
            var varOlan = app.Db.DegerTam("SELECT `id` FROM `istasyon_kontrol` WHERE `ziyaret_id` = ? AND `istasyon_id` = ?", id, satir.Istasyon.Id);
            if (varOlan == 0) kayit["kontrol_zamani"] = TextFormat.Simdi();
            // Each row is saved on its own. A failing row adds its message and the loop continues,
            // so some rows can be stored while others are not.
            try { app.Kaydet("istasyon_kontrol", kayit, varOlan == 0 ? null : varOlan, null, KaydetSecenek.SessizSecenek); sayi++; }
            catch (Hata ex) { hatalar.Add(BkArayuz.HataMetni(ex)); }
        }
        // Ziyaret henüz planlı/gecikmiş ise başarılı bir kontrol kaydıyla birlikte "basladi"ya geçirilir.
        if (sayi > 0 && z.Metin("durum") is "planlandi" or "gecikti")
            app.Kaydet("ziyaret", new Kayit
            {
                ["durum"] = "basladi",
                ["baslangic_zamani"] = Cevir.Bos(z["baslangic_zamani"]) ? TextFormat.Simdi() : z["baslangic_zamani"],
                ["teknisyen_id"] = Cevir.Bos(z["teknisyen_id"]) ? BiocideVisitHelper.PersonelId(app) : z["teknisyen_id"]
            }, id);
        // Announced once for the whole table after the loop, even when nothing was saved.
        KayitIslemleri.Duyur("istasyon_kontrol");
        // At most five error messages are appended, to keep the notice short.
        app.Bildir(hatalar.Count > 0 ? "uyari" : "basari",
            $"{sayi} istasyon kontrolü kaydedildi." + (hatalar.Count > 0 ? " Kaydedilemeyenler: " + string.Join(" ", hatalar.Take(5)) : ""));
    }

    /// <summary>
    /// Finding form for the visit's facility. The title shows how many findings there are in open,
    /// reported or declared-done states.
    /// </summary>
    private static UIElement BulguKarti(Uygulama app, SayfaBaglami b, Kayit z, List<Kayit> istasyonlar)
    {
        var bulguTanimi = app.Varlik("bulgu");
        // Choices come from the finding entity's field definitions. A field without options yields
        // an empty list.
        IEnumerable<KeyValuePair<string, string>> Options(string a) => bulguTanimi.Alan(a)?.Secenekler ?? new OrderedDictionary<string, string>();
        var TypeField = Ui.Secim("Bulgu türü", Options("tur"), "yapisal_aciklik");
        var risk = Ui.Secim("Risk", Options("risk"), "orta");
        var sorumlu = Ui.Secim("Sorumlu", Options("sorumlu"), "musteri");
        var StationField = Ui.Secim("İstasyon (varsa)", istasyonlar.Select(i => new SecimOgesi(i.Id.ToString(Inv), i.Metin("no"))), altyazi: "—");
        var aciklama = Ui.UzunMetin("Bulgu", null, "ör. Yükleme rampası kapı altında 2 cm boşluk", true);
        var oneri = Ui.UzunMetin("Öneri / düzeltici faaliyet");
        var acikSayi = app.Db.DegerTam(
            "SELECT COUNT(*) FROM `bulgu` WHERE `tesis_id` = ? AND `durum` IN ('acik', 'bildirildi', 'yapildi_beyan')", z.Tam("tesis_id"));
        var kaydet = Ui.Buton("Bulguyu kaydet", "ikincil", "uyari", Submit);
        return Ui.Kart(Ui.Dikey(12,
            Ui.Form((TypeField, 6), (risk, 6), (sorumlu, 6), (StationField, 6), (aciklama, 12), (oneri, 12)),
            Ui.Yatay(8, kaydet)), "Bulgu ekle" + (acikSayi > 0 ? $" (tesiste {acikSayi} açık bulgu)" : ""));

        // Declared after use as a local function; the save button calls it.
        void Submit()
        {
            if (Islem(app, b, z, () =>
            {
                var a = aciklama.Deger.Trim();
                // Throwing inside Islem aborts before anything is stored, and the page is not
                // refreshed.
                if (a.Length == 0) throw new Hata("Bulgu açıklamasını yazın.");
                // Unselected choices fall back to fixed defaults. The source is set by the user's
                // role, and every new finding starts as "acik".
                app.Kaydet("bulgu", new Kayit
                {
                    ["tesis_id"] = z.Tam("tesis_id"), ["ziyaret_id"] = z.Id,
                    ["istasyon_id"] = Cevir.SayisalMi(StationField.SeciliDeger) ? Cevir.Tam(StationField.SeciliDeger) : null,
                    ["tarih"] = TextFormat.Bugun(), ["tur"] = TypeField.SeciliDeger ?? "diger", ["risk"] = risk.SeciliDeger ?? "orta", ["sorumlu"] = sorumlu.SeciliDeger ?? "musteri",
                    ["kaynak"] = BiocideVisitHelper.GetRole(app) == "mesul_mudur" ? "mesul_mudur" : "teknisyen",
                    ["aciklama"] = a, ["oneri"] = oneri.Deger.Trim() is { Length: > 0 } o ? o : null, ["durum"] = "acik"
                });
                KayitIslemleri.Duyur("bulgu");
                app.Bildir("basari", "Bulgu kaydedildi.");
            }))
                b.Yenile();
        }
    }

    /// <summary>
    /// Finish card: sensitivity reminders, precaution checkboxes, customer contact, informing
    /// details and the complete action.
    /// </summary>
    private static UIElement TamamlaKarti(Uygulama app, SayfaBaglami b, Kayit z, Kayit tesis)
    {
        // These reminders are derived from facility sensitivities and the food-area flag. This
        // method only displays them and does not check them.
        var hassasiyet = BiocideVisitHelper.Coklu(tesis["hassasiyetler"]);
        var otomatik = new List<string>();
        if (hassasiyet.Contains("akvaryum")) otomatik.Add("Akvaryum var: püskürtme/sislemede \"Akvaryum kapatıldı\" zorunlu.");
        if (hassasiyet.Contains("evcil_hayvan")) otomatik.Add("Evcil hayvan var: \"Evcil hayvan çıkarıldı\" zorunlu.");
        if (hassasiyet.Intersect(["bebek", "hamile", "alerji_astim"]).Any()) otomatik.Add("Hassas kişi var: \"Havalandırma süresi bildirildi\" zorunlu.");
        if (tesis.Bool("gida_alani")) otomatik.Add("Gıda alanı: \"yalnız boş alanda\" ürünlerde \"Gıdalar kapatıldı\" ve \"Alan boşaltıldı\" zorunlu.");

        var onlemler = BiocideVisitHelper.Coklu(z["alinan_onlemler"]);
        var onlemAlanlari = new List<(string Kod, OnayAlani Alan)>();
        var onlemPaneli = new WrapPanel();
        // One checkbox per precaution code, pre-ticked when the code is in the visit's stored
        // list.
        foreach (var (kod, etiket) in BiocideVisitHelper.Onlemler)
        {
            var alan = Ui.OnayKutusu(etiket, onlemler.Contains(kod));
            alan.Margin = new Thickness(0, 2, 18, 2); alan.MinWidth = 230;
            onlemAlanlari.Add((kod, alan));
            onlemPaneli.Children.Add(alan);
        }

        // The visit's stored contact name is used first, then the facility's contact.
        var yetkili = Ui.Metin("Müşteri yetkilisi", BiocideVisitHelper.Metin(z["musteri_yetkili_ad"]).Length > 0 ? z.Metin("musteri_yetkili_ad") : tesis.Metin("yetkili_ad"));
        var kanal = Ui.Secim("Güvenlik bilgilendirmesi", [
            new SecimOgesi("whatsapp", "WhatsApp"), new SecimOgesi("sms", "SMS"), new SecimOgesi("eposta", "E-posta"),
            new SecimOgesi("yuz_yuze", "Yüz yüze / basılı")
        ], z.MetinVeyaNull("bilgilendirme_kanali"), altyazi: "—");
        var bilgi = Ui.OnayKutusu("Çocuk, evcil hayvan, akvaryum, giriş saati ve UZEM 114 bilgilendirmesi yapıldı", z.Bool("musteri_bilgilendirme"));
        var notlar = Ui.UzunMetin("Not / öneriler");
        var id = z.Id;

        var tamamla = Ui.Buton("Ziyareti tamamla", "basari", "onay", () =>
        {
            if (Islem(app, b, z, () =>
            {
                // Ticked precautions are stored as a comma-joined code list; for example, ticking
                // A and C stores "A,C". An empty contact or channel becomes null.
                var guncelle = new Kayit
                {
                    ["durum"] = "tamamlandi",
                    ["alinan_onlemler"] = string.Join(",", onlemAlanlari.Where(o => o.Alan.Deger).Select(o => o.Kod)),
                    ["musteri_yetkili_ad"] = yetkili.Deger.Trim() is { Length: > 0 } y ? y : null,
                    ["musteri_bilgilendirme"] = bilgi.Deger ? 1 : 0,
                    ["bilgilendirme_kanali"] = string.IsNullOrEmpty(kanal.SeciliDeger) ? null : kanal.SeciliDeger,
                    ["bitis_zamani"] = TextFormat.Simdi()
                };
                // The new note is appended on a new line. Trimming removes the leading newline
                // when there was no earlier note.
                if (notlar.Deger.Trim() is { Length: > 0 } n) guncelle["notlar"] = (z.Metin("notlar") + "\n" + n).Trim();
                if (Cevir.Bos(z["teknisyen_id"])) guncelle["teknisyen_id"] = BiocideVisitHelper.PersonelId(app);
                // A missing start time is backfilled to 30 minutes before now. Example: finishing
                // at 14:00 records 13:30.
                if (Cevir.Bos(z["baslangic_zamani"])) guncelle["baslangic_zamani"] = Saat.Simdi.AddSeconds(-1800).ToString("yyyy-MM-dd HH:mm:ss", Inv);
                app.Kaydet("ziyaret", guncelle, id);
                // The visit is reloaded because the form number is set during the save and is not
                // in the snapshot. The form message is added only when a number exists.
                var guncel = app.Bul("ziyaret", id);
                app.Bildir("basari", "Ziyaret tamamlandı." + (guncel != null && BiocideVisitHelper.Metin(guncel["form_no"]).Length > 0
                    ? " Uygulama işlem formu: " + guncel.Metin("form_no") + " (mesul müdür onayına gönderildi)." : ""));
            }))
                b.Yenile();
        });
        tamamla.Padding = new Thickness(18, 10, 18, 10);

        var icerik = Ui.Dikey(12);
        if (otomatik.Count > 0) icerik.Children.Add(Ui.Uyari(string.Join("\n", otomatik), "bilgi"));
        icerik.Children.Add(Ui.UstBaslik("Alınan önlemler"));
        icerik.Children.Add(onlemPaneli);
        icerik.Children.Add(Ui.Form((yetkili, 6), (kanal, 6), (bilgi, 12), (notlar, 12)));
        icerik.Children.Add(Ui.Yatay(8, tamamla));
        icerik.Children.Add(Ui.Ipucu("Tamamlanınca: kontrol edilmeyen istasyon, uygulayıcı belgesi, güvenlik önlemleri ve araç stoğu denetlenir; biyosidal kalem varsa form numarası verilir, form kilitlenir, araç deposundan FEFO ile düşülür ve mesul müdür onayına gider."));
        return Ui.Kart(icerik, "Bitir");
    }
}
