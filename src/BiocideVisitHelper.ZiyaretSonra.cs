/*
 * Runs after a visit is saved and, on first completion, turns its results into stock use, a form
 * number, a lock and follow-up records. ZiyaretSonra regenerates bait lines from station checks
 * (YemKalemleri), then runs KalemHesapla on each application line and gathers its blocks,
 * warnings, flags and cost. On completion it checks the applicator, manager, site sensitivities
 * and station results before any stock is consumed. A locked visit only reacts to cancellation,
 * which ZiyaretIptal reverses. The remaining members delete a visit's checks, build a WhatsApp
 * message and link, and hold code-to-label tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CY.Veri;

namespace BiyoKroki;

public static partial class BiocideVisitHelper
{
    //=====================================================================
    // ZİYARETTEN SONRA
    //
    // Tamamlandığında: sarf hesabı ve FEFO, uyarılar, form numarası,
    // kilit, 2. uygulama, garanti tarihleri, eşik aşımı bulgusu.
    // Kilitli ziyarette yalnız iptal işlenir: sarf geri alınır.
    //=====================================================================

    public static void ZiyaretSonra(Kayit z, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        long id = z.Id;

        // Kilitli ziyarette yalnız iptal işlenir.
        if (eski != null && eski.Bool("kilitli"))
        {
            // Only a move into "iptal" from another status reverses stock use. Any other edit to a
            // locked visit returns without writing, so a locked record is never recomputed.
            if (z.Metin("durum") == "iptal" && eski.Metin("durum") != "iptal")
                ZiyaretIptal(app, z);
            return;
        }

        bool simdiTamam = z.Metin("durum") == "tamamlandi" && (eski == null || eski.Metin("durum") != "tamamlandi");
        // When the visit is not completing and no line items were passed, there is nothing to
        // recompute. With line items but no completion, only warnings, cost and approval state are
        // refreshed.
        if (!simdiTamam && kalemler == null) return;

        Kayit? tesis = app.Db.Satir("SELECT * FROM `tesis` WHERE `id` = ?", z.Tam("tesis_id"));
        // The end time is preferred over the planned date. When both give an empty string, today's
        // date is used. This single date drives every certificate, warranty and form-number
        // calculation below.
        string tarih = !Cevir.Bos(z["bitis_zamani"]) ? Tarih(z["bitis_zamani"]) : Tarih(z["planlanan_tarih"]);
        if (tarih.Length == 0) tarih = TextFormat.Bugun();

        // Bait lines are rebuilt before the line loop so that they are costed and checked with the
        // manual lines.
        if (simdiTamam)
            YemKalemleri(app, z);

        bool mmYetkili = CanManageMm(app);
        var engeller = new List<string>();
        var uyarilar = new List<string>();
        // Flags are OR-ed across lines and biyosidalSayisi counts lines. For ventilation the
        // largest hour value wins: lines needing 4 and 12 hours give 12.
        bool ovr = false, bosAlan = false, sisleme = false, kolinesteraz = false;
        int biyosidalSayisi = 0, havalandirma = 0;
        decimal maliyet = 0;
        var zarIdler = new HashSet<long>();

        foreach (Kayit u in app.Db.Satirlar(
            "SELECT * FROM `ziyaret_uygulama` WHERE `ziyaret_id` = ? ORDER BY `id`", id))
        {
            var s = KalemHesapla(app, u, tesis, tarih, mmYetkili);
            // A line is written back only when the calculation produced field changes.
            if (s.Kalem.Count > 0)
                app.Db.Guncelle("ziyaret_uygulama", s.Kalem, u.Id);
            engeller.AddRange(s.Engel);
            uyarilar.AddRange(s.Uyari);
            ovr = ovr || s.Override;
            if (s.Biyosidal) biyosidalSayisi++;
            bosAlan = bosAlan || s.BosAlan;
            sisleme = sisleme || s.Sisleme;
            havalandirma = Math.Max(havalandirma, s.Havalandirma);
            kolinesteraz = kolinesteraz || s.Kolinesteraz;
            maliyet += s.Kalem.Ondalik("maliyet");
            if (!Cevir.Bos(u["zararli_id"])) zarIdler.Add(u.Tam("zararli_id"));
        }

        // Any blocking message aborts before the visit row is touched. Duplicates are removed and
        // the rest joined with spaces.
        if (engeller.Count > 0)
            throw new Hata(string.Join(" ", engeller.Distinct()));

        // Warnings are de-duplicated, joined by newlines and cut to 2000 characters. With no
        // warnings the column is set to null, clearing older text. Cost is rounded to two places,
        // half away from zero.
        var upd = new Kayit
        {
            ["uyarilar"] = uyarilar.Count > 0 ? TextFormat.AltMetin(string.Join("\n", uyarilar.Distinct()), 0, 2000) : null,
            ["sarf_maliyeti"] = RoundHalfAway(maliyet, 2),
        };

        // An override on any line requests approval only when the state is missing or "gerekmez",
        // so any other existing state is left alone.
        if (ovr && (z.MetinVeyaNull("mm_onay_durum") ?? "gerekmez") == "gerekmez")
            upd["mm_onay_durum"] = "bekliyor";

        if (simdiTamam)
        {
            Kayit? teknisyen = Cevir.Bos(z["teknisyen_id"]) ? null : app.Db.Satir("SELECT * FROM `personel` WHERE `id` = ?", z.Tam("teknisyen_id"));
            var onlemler = Coklu(z["alinan_onlemler"]);
            var hatalar = new List<string>();

            if (biyosidalSayisi > 0)
            {
                // Fails when there is no technician, no certificate number, or a validity date
                // earlier than the visit date. An empty validity date skips the expiry test. Dates
                // are compared as ordinal strings, so both must be in the same year-first form.
                if (teknisyen == null || Metin(teknisyen["uygulayici_belge_no"]).Length == 0
                    || (!Cevir.Bos(teknisyen["uygulayici_belge_gecerlilik"])
                        && string.CompareOrdinal(Tarih(teknisyen["uygulayici_belge_gecerlilik"]), tarih) < 0))
                    hatalar.Add("Uygulayıcının geçerli biyosidal ürün uygulayıcı belgesi yok; biyosidal uygulamalı ziyaret tamamlanamaz.");
                // A null result means no manager holds a valid certificate on the visit date.
                if (GecerliMm(app, tarih) == null)
                    hatalar.Add("Firmada belgesi geçerli aktif mesul müdür yok; uygulama işlem formu üretilemez.");

                // A missing site yields the sensitivity list of a null value, so the site-based
                // checks below cannot match.
                var hass = Coklu(tesis?["hassasiyetler"]);
                if (sisleme && hass.Contains("akvaryum") && !onlemler.Contains("akvaryum_kapatildi"))
                    hatalar.Add("Tesiste akvaryum var ve püskürtme/sisleme yapıldı: \"Akvaryum kapatıldı\" önlemi işaretlenmeli.");
                if (hass.Contains("evcil_hayvan") && !onlemler.Contains("evcil_hayvan_cikarildi"))
                    hatalar.Add("Tesiste evcil hayvan var: \"Evcil hayvan çıkarıldı\" önlemi işaretlenmeli.");
                // Any one of the three sensitivities is enough to require the ventilation notice.
                if (new[] { "bebek", "hamile", "alerji_astim" }.Intersect(hass).Any()
                    && !onlemler.Contains("havalandirma_bildirildi"))
                    hatalar.Add("Tesiste bebek, hamile ya da alerji/astım hastası var: \"Havalandırma süresi bildirildi\" işaretlenmeli.");
                // When a line flags empty-area use, both the food-covered and the area-emptied
                // precautions must be ticked.
                if (bosAlan && (!onlemler.Contains("gida_kapatildi") || !onlemler.Contains("alan_bosaltildi")))
                    hatalar.Add("Kullanılan ürün gıda alanında yalnız boş alanda uygulanabilir: \"Gıdalar kapatıldı\" ve \"Alan boşaltıldı\" önlemleri işaretlenmeli.");
            }

            // A station counts as open when it has no check result in this visit. The message
            // lists at most 12 station numbers: with 15 open stations it names 12 and ends with an
            // ellipsis.
            var istat = ZiyaretIstatistik(app, id);
            var acik = istat.Istasyonlar.Where(i => !istat.KontrolEdilen.Contains(i.Id)).ToList();
            if (acik.Count > 0)
                hatalar.Add(acik.Count + " istasyon için sonuç girilmedi (" + string.Join(", ", acik.Take(12).Select(i => i.Metin("no")))
                    + (acik.Count > 12 ? " …" : string.Empty)
                    + "). Kontrol edilemeyenler için \"Erişilemedi\", \"Müşteri izin vermedi\" ya da \"Kayıp\" seçin.");
            // All completion errors are thrown together so the user sees every missing item at
            // once. Nothing further is written.
            if (hatalar.Count > 0) throw new Hata(string.Join(" ", hatalar));

            // The warning is added when the technician's next cholinesterase test date is missing
            // or earlier than the visit date. Trim drops the leading newline when there were no
            // earlier warnings.
            if (kolinesteraz && teknisyen != null
                && (Cevir.Bos(teknisyen["sonraki_kolinesteraz"]) || string.CompareOrdinal(Tarih(teknisyen["sonraki_kolinesteraz"]), tarih) < 0))
                upd["uyarilar"] = (upd.Metin("uyarilar") + "\nKolinesteraz riski olan (organofosfat/karbamat) ürün kullanıldı; uygulayıcının kolinesteraz testi gecikmiş.").Trim();

            // Stock is consumed only after every validation has passed, so a rejected completion
            // uses no stock.
            FefoSarf(app, z, teknisyen, tarih);

            // Only visits with biocide lines get a form number and pending manager approval.
            // Otherwise approval is reset to "gerekmez", unless an override already set it to
            // pending.
            if (biyosidalSayisi > 0)
            {
                upd["form_no"] = FormNo(app, tarih);
                upd["mm_onay_durum"] = "bekliyor";
            }
            else if (!ovr)
                upd["mm_onay_durum"] = "gerekmez";

            upd["kilitli"] = 1;
            // Re-entry time is the end time plus the largest ventilation need: an end at 10:00
            // with 12 hours gives 22:00. It is set only when the end time parses as a date.
            if (havalandirma > 0 && Cevir.Tarih(z["bitis_zamani"]) is DateTime bt)
                upd["giris_serbest"] = bt.AddHours(havalandirma).ToString("yyyy-MM-dd HH:mm:ss", Inv);

            // Sözleşme garantisi, ürün garantisinden öncelikli.
            Kayit? soz = Sozlesme(app, z);
            // Zero means the contract sets no warranty, and the pest defaults below are used
            // instead.
            long sozGaranti = soz?.Tam("garanti_gun") ?? 0;
            long garantiGun = sozGaranti, ikinciGun = 0;
            if (zarIdler.Count > 0)
            {
                var lst = zarIdler.ToList();
                // The IN list gets one placeholder per pest id, with the ids passed as parameters.
                foreach (Kayit zr in app.Db.Satirlar(
                    "SELECT `varsayilan_garanti_gun`, `ikinci_uygulama_gun` FROM `zararli` WHERE `id` IN ("
                    + string.Join(",", lst.Select(_ => "?")) + ")", lst.Cast<object?>().ToList()))
                {
                    // The largest pest default is used only when the contract gives none. The
                    // second-application interval takes the maximum over all pests regardless of
                    // the contract.
                    if (sozGaranti == 0) garantiGun = Math.Max(garantiGun, zr.Tam("varsayilan_garanti_gun"));
                    ikinciGun = Math.Max(ikinciGun, zr.Tam("ikinci_uygulama_gun"));
                }
            }
            // Warranty dates are written only when there is no contract, the pricing is one-off,
            // or the visit carries no contract id. The follow-up call date is at least one day
            // out, with a default of 10.
            if (garantiGun > 0
                && (soz == null || soz.Metin("fiyat_tipi") == "tek_seferlik" || Cevir.Bos(z["sozlesme_id"])))
            {
                upd["garanti_bitis"] = TextFormat.TarihEkle(tarih, (int)garantiGun);
                upd["garanti_arama"] = TextFormat.TarihEkle(tarih, (int)Math.Max(1, app.SektorAyarTam("garanti_arama_gun", 10)));
            }
            // A visit that is itself a warranty visit does not schedule another, so second
            // applications never chain.
            if (ikinciGun > 0 && z.Metin("kaynak") != "garanti")
            {
                string gun = TextFormat.TarihEkle(tarih, (int)ikinciGun);
                upd["ikinci_uygulama"] = gun;
                // The free follow-up copies the site, contract, services and technician. Its date
                // is moved to a working day using the holiday list, and its duration falls back to
                // 60 minutes when sure_dk is zero.
                app.Kaydet("ziyaret", new Kayit
                {
                    ["tesis_id"] = z.Tam("tesis_id"),
                    ["sozlesme_id"] = Cevir.Bos(z["sozlesme_id"]) ? null : z.Tam("sozlesme_id"),
                    ["hizmetler"] = z["hizmetler"],
                    ["kaynak"] = "garanti",
                    ["planlanan_tarih"] = IsGunu(gun, Tatiller(app)),
                    ["teknisyen_id"] = z["teknisyen_id"],
                    ["durum"] = "planlandi",
                    ["ucretli"] = 0,
                    ["planlanan_sure_dk"] = z.Tam("sure_dk") != 0 ? z.Tam("sure_dk") : 60,
                    ["notlar"] = "İkinci uygulama — " + z.Metin("ziyaret_no") + " garantisi kapsamında, ücretsiz.",
                }, secenek: KaydetSecenek.SessizSecenek);
            }

            // Eşik aşımı bulgusu: kemirgen aktivite oranı sözleşme eşiğini aştıysa.
            var esik = SozlesmeEsikleri(app, z);
            // A finding is opened only when an activity rate exists and exceeds the contract
            // threshold.
            if (istat.Aktivite is decimal kA && kA > esik.Aktivite)
            {
                // This takes the shortest rodent-monitoring period on the contract, and the query
                // uses id 0 when no contract is found. The advice halves it with integer division:
                // 30 gives 15 days and 7 gives 3. A period of 1 or less adds no sentence.
                long kemirgenPeriyot = app.Db.DegerTam(
                    "SELECT MIN(`periyot_gun`) FROM `sozlesme_kalem` WHERE `sozlesme_id` = ? AND `hizmet` = 'kemirgen_izleme' AND `periyot_gun` > 0", esik.Sozlesme?.Id ?? 0);
                OpenFinding(app, new Kayit
                {
                    ["tesis_id"] = z.Tam("tesis_id"),
                    ["ziyaret_id"] = id,
                    ["tarih"] = tarih,
                    ["tur"] = "esik_asimi",
                    ["risk"] = "yuksek",
                    ["sorumlu"] = "ortak",
                    ["aciklama"] = "Kemirgen aktivite oranı %" + FormatNumber(kA, 1) + "; sözleşmedeki eşik %" + FormatNumber(esik.Aktivite, 1) + " aşıldı.",
                    ["oneri"] = (kemirgenPeriyot > 1 ? "Sonraki kemirgen ziyareti " + (kemirgenPeriyot / 2) + " gün öne çekilmeli. " : string.Empty)
                        + "Aktivite görülen bölgelerde giriş noktaları, atık ve gıda artıkları kontrol edilmeli.",
                });
            }

            // Labour cost is minutes / 60 × hourly cost: 90 minutes at 200 gives 300.00.
            if (teknisyen != null && z.Tam("sure_dk") > 0)
                upd["iscilik_maliyeti"] = RoundHalfAway(z.Tam("sure_dk") / 60m * teknisyen.Ondalik("saat_maliyet"), 2);
        }

        // One update writes every field collected above.
        app.Db.Guncelle("ziyaret", upd, id);
    }

    //=====================================================================
    // YEM KALEMLERİ — yem eklenen/değiştirilen istasyon kontrollerinden
    // ("yem_g > 0") türetilir.
    //=====================================================================

    public static void YemKalemleri(Uygulama app, Kayit z)
    {
        long zid = z.Id;
        // Earlier station-derived lines are deleted first, so repeated completion does not
        // duplicate them. Lines from other sources stay.
        app.Db.Sorgu("DELETE FROM `ziyaret_uygulama` WHERE `ziyaret_id` = ? AND `kaynak` = 'istasyon'", zid);
        string simdi = TextFormat.Simdi();

        // Checks where bait was added or changed are grouped per product, giving a count and total
        // grams. Checks without a product or with zero grams are ignored.
        foreach (Kayit gr in app.Db.Satirlar(
            "SELECT k.`urun_id`, COUNT(*) AS n, SUM(k.`yem_g`) AS g FROM `istasyon_kontrol` k " +
            "WHERE k.`ziyaret_id` = ? AND k.`yem_islem` IN ('eklendi', 'degistirildi') AND k.`urun_id` IS NOT NULL AND k.`yem_g` > 0 GROUP BY k.`urun_id`",
            zid))
        {
            long urun = gr.Tam("urun_id");
            // Station numbers for the product are sorted and joined into the location text, which
            // is cut to 250 characters.
            var noList = app.Db.Kolon(
                "SELECT i.`no` FROM `istasyon_kontrol` k JOIN `istasyon` i ON i.`id` = k.`istasyon_id` " +
                "WHERE k.`ziyaret_id` = ? AND k.`urun_id` = ? AND k.`yem_islem` IN ('eklendi', 'degistirildi') AND k.`yem_g` > 0 ORDER BY i.`no`", zid, urun)
                .Select(Cevir.Metin);
            // The pest comes from the first dose row for station-bait use. Zero, meaning none
            // found, is stored as null.
            long zar = app.Db.DegerTam("SELECT `zararli_id` FROM `urun_doz` WHERE `urun_id` = ? AND `yontem` = 'yem_istasyon' ORDER BY `id` LIMIT 1", urun);
            // Forcing at least 1 avoids dividing by zero. For example, 120 g over 8 stations gives
            // a dose of 15.000 g per station.
            long n = Math.Max(1, gr.Tam("n"));
            decimal gram = gr.Ondalik("g");

            app.Db.Ekle("ziyaret_uygulama", new Dictionary<string, object?>
            {
                ["ziyaret_id"] = zid,
                ["urun_id"] = urun,
                ["zararli_id"] = zar != 0 ? zar : null,
                ["yontem"] = "yem_istasyon",
                ["uygulama_yeri"] = TextFormat.AltMetin("İstasyonlar: " + string.Join(", ", noList), 0, 250),
                ["istasyon_sayisi"] = n,
                ["preparat_miktar"] = RoundHalfAway(gram, 3),
                ["doz"] = RoundHalfAway(gram / n, 3),
                ["doz_birim"] = "g_istasyon",
                ["kaynak"] = "istasyon",
                ["olusturma"] = simdi,
                ["guncelleme"] = simdi,
                ["olusturan_id"] = app.Kimlik.KullaniciId,
            });
        }
    }

    //=====================================================================
    // FORM NUMARASI  UIF-YYYY-SSSSS
    //=====================================================================

    public static string FormNo(Uygulama app, string tarih)
    {
        // The first four characters of the date are taken as the year. The largest stored number
        // for that year is found, its last five digits are parsed and incremented, and
        // zero-padding keeps string MAX in numeric order. The first form of a year gets 00001.
        string yil = tarih[..4];
        string son = app.Db.DegerMetin("SELECT MAX(`form_no`) FROM `ziyaret` WHERE `form_no` LIKE ?", "UIF-" + yil + "-%") ?? string.Empty;
        long sira = son.Length > 0 ? long.Parse(son[^5..], Inv) + 1 : 1;
        return "UIF-" + yil + "-" + sira.ToString("00000", Inv);
    }

    //=====================================================================
    // İPTAL — biten bir uygulamanın sarfını geri al.
    //=====================================================================

    public static void ZiyaretIptal(Uygulama app, Kayit z)
    {
        // Each consumption slip's lines are removed before the slip itself, which returns the
        // stock. The lock flag is left set, and a timestamped note naming the user is appended to
        // the warnings.
        foreach (long fid in app.Db.KolonTam("SELECT `id` FROM `stok_fis` WHERE `ziyaret_id` = ? AND `tur` = 'sarf'", z.Id))
        {
            app.Db.Sorgu("DELETE FROM `stok_fis_kalem` WHERE `stok_fis_id` = ?", fid);
            app.Db.Sorgu("DELETE FROM `stok_fis` WHERE `id` = ?", fid);
        }
        app.Db.Guncelle("ziyaret", new Kayit
        {
            ["mm_onay_durum"] = "gerekmez",
            ["uyarilar"] = (z.Metin("uyarilar") + "\nForm " + TextFormat.PhpTarih("d.m.Y H:i") + " tarihinde " + KullaniciAdi(app) + " tarafından iptal edildi; sarf geri alındı.").Trim(),
        }, z.Id);
    }

    //=====================================================================
    // SİLMEDEN ÖNCE — kontrolleri ve kalemleri sil, istasyonları yenile.
    //=====================================================================

    public static void ZiyaretSilOnce(Kayit z, Uygulama app)
    {
        // A locked visit cannot be deleted and has to be cancelled instead.
        if (z.Bool("kilitli"))
            throw new Hata("Kilitli uygulama işlem formu silinemez; yönetici gerekçe yazarak iptal edebilir.");
        // Station ids are read before the checks are deleted, so each station can be refreshed
        // once this visit's checks are gone.
        var etkilenen = app.Db.KolonTam("SELECT DISTINCT `istasyon_id` FROM `istasyon_kontrol` WHERE `ziyaret_id` = ?", z.Id);
        app.Db.Sorgu("DELETE FROM `istasyon_kontrol` WHERE `ziyaret_id` = ?", z.Id);
        app.Db.Sorgu("DELETE FROM `ziyaret_uygulama` WHERE `ziyaret_id` = ?", z.Id);
        foreach (long istId in etkilenen)
            IstasyonYenile(app, istId);
    }

    //=====================================================================
    // WHATSAPP METNİ  —  wa.me linki, API yok.
    //=====================================================================

    public static string WhatsappMetni(Uygulama app, Kayit z)
    {
        // Product names are the distinct biocide trade names on the visit. The form number and
        // re-entry time appear only when set. The poison-line number falls back to 114 when the
        // setting is empty.
        string firma = Metin(app.Ayar("firma_adi", ""));
        var urunler = app.Db.Kolon(
            "SELECT u.`ticari_ad` FROM `ziyaret_uygulama` k JOIN `urun` u ON u.`id` = k.`urun_id` WHERE k.`ziyaret_id` = ? AND u.`tur` = 'biyosidal'", z.Id)
            .Select(Cevir.Metin).Distinct().ToList();
        string m = "Sayın yetkili, " + TextFormat.TarihBicim(z["planlanan_tarih"]) + " tarihinde "
            + (firma.Length > 0 ? firma : "firmamız") + " tarafından biyosidal uygulama yapılmıştır"
            + (Metin(z["form_no"]).Length > 0 ? " (form no " + z.Metin("form_no") + ")" : string.Empty) + ".";
        if (urunler.Count > 0) m += " Kullanılan ürün: " + string.Join(", ", urunler) + ".";
        if (!Cevir.Bos(z["giris_serbest"]))
            m += " Uygulama alanına giriş " + TextFormat.TarihSaatBicim(z["giris_serbest"]) + " sonrasında serbesttir; girişten önce alanı havalandırın.";
        m += " Çocukları ve evcil hayvanları uygulanan yüzeylerden uzak tutun, akvaryumu kapalı tutun, gıdaları kapalı saklayın.";
        string tel = Metin(app.SektorAyar("uzem_tel", "114"));
        m += " Zehirlenme şüphesinde Ulusal Zehir Danışma Merkezi: " + (tel.Length > 0 ? tel : "114") + ".";
        return m;
    }

    public static string? WhatsappUrl(Uygulama app, Kayit z)
    {
        string? tel = app.Db.DegerMetin("SELECT `yetkili_telefon` FROM `tesis` WHERE `id` = ?", z.Tam("tesis_id"));
        if (Metin(tel).Length == 0)
            tel = app.Db.DegerMetin("SELECT `telefon` FROM `musteri` WHERE `id` = ?", z.Tam("musteri_id"));
        // The site contact's phone is used first and the customer phone is the fallback; then all
        // non-digits are stripped. A leading 0 gets a 9 prefix, so an 11-digit number becomes 12
        // digits starting with 90. A 10-digit number gets 90, and anything else is kept. No digits
        // at all returns null.
        string digits = Regex.Replace(tel ?? string.Empty, @"\D+", string.Empty);
        if (digits.Length == 0) return null;
        if (digits[0] == '0') digits = "9" + digits;
        else if (digits.Length == 10) digits = "90" + digits;
        return "https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(WhatsappMetni(app, z));
    }

    //=====================================================================
    // SABİTLER
    //=====================================================================

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Ordered labels for the station type codes; the tables below use the same keys.
    /// </summary>
    public static readonly OrderedDictionary<string, string> IstasyonTipleri =
        new()
        {
            ["kemirgen_dis"] = "Kemirgen yem istasyonu (dış)",
            ["kemirgen_ic"] = "Kemirgen istasyonu (iç)",
            ["canli_yakalama"] = "Canlı yakalama kutusu",
            ["yapiskan_tuzak"] = "Yapışkan tuzak",
            ["efk"] = "EFK (elektrikli sinek tutucu)",
            ["feromon"] = "Feromon tuzağı",
            ["bocek_monitor"] = "Böcek monitörü",
        };

    /// <summary>
    /// A short prefix for each of the seven station type codes.
    /// </summary>
    public static readonly Dictionary<string, string> IstasyonOnek = new()
    {
        ["kemirgen_dis"] = "D",
        ["kemirgen_ic"] = "I",
        ["canli_yakalama"] = "C",
        ["yapiskan_tuzak"] = "Y",
        ["efk"] = "EFK",
        ["feromon"] = "F",
        ["bocek_monitor"] = "M",
    };

    /// <summary>
    /// These two arrays split the seven station types between them: three rodent types and four
    /// counting types.
    /// </summary>
    public static readonly string[] Kemirgen = ["kemirgen_dis", "kemirgen_ic", "canli_yakalama"];
    public static readonly string[] SayacTipleri = ["efk", "feromon", "yapiskan_tuzak", "bocek_monitor"];

    public static readonly OrderedDictionary<string, string> Hizmetler =
        new()
        {
            ["kemirgen_izleme"] = "Kemirgen izleme",
            ["yuruyen_hasere"] = "Yürüyen haşere",
            ["ucan_hasere_efk"] = "Uçan haşere / EFK",
            ["depo_zararlisi"] = "Depo zararlısı (feromon)",
            ["sivrisinek_larva"] = "Sivrisinek / larva",
            ["dezenfeksiyon"] = "Dezenfeksiyon",
            ["tek_uygulama"] = "Tek seferlik uygulama",
        };

    /// <summary>
    /// Maps services to the station types they use. Services without an entry have no stations.
    /// </summary>
    public static readonly Dictionary<string, string[]> HizmetIstasyon = new()
    {
        ["kemirgen_izleme"] = ["kemirgen_dis", "kemirgen_ic", "canli_yakalama"],
        ["ucan_hasere_efk"] = ["efk"],
        ["depo_zararlisi"] = ["feromon"],
        ["yuruyen_hasere"] = ["yapiskan_tuzak", "bocek_monitor"],
    };

    /// <summary>
    /// The result codes, in display order. Stations without a result block completion, and the
    /// message there points to "erisilemedi", "izin_yok" and "kayip".
    /// </summary>
    public static readonly OrderedDictionary<string, string> Sonuclar =
        new()
        {
            ["temiz"] = "Temiz",
            ["aktivite"] = "Aktivite",
            ["hasarli"] = "Hasarlı",
            ["kayip"] = "Kayıp",
            ["yer_degismis"] = "Yeri değişmiş",
            ["erisilemedi"] = "Erişilemedi",
            ["izin_yok"] = "Müşteri izin vermedi",
        };

    /// <summary>
    /// The colour name for each result code. "erisilemedi" and "izin_yok" share grey.
    /// </summary>
    public static readonly Dictionary<string, string> SonucRenk = new()
    {
        ["temiz"] = "yesil",
        ["aktivite"] = "kirmizi",
        ["hasarli"] = "turuncu",
        ["kayip"] = "mor",
        ["yer_degismis"] = "sari",
        ["erisilemedi"] = "gri",
        ["izin_yok"] = "gri",
    };

    /// <summary>
    /// Hex colours keyed the same way as SonucRenk, again with grey shared by the two not-checked
    /// results.
    /// </summary>
    public static readonly Dictionary<string, string> SonucHex = new()
    {
        ["temiz"] = "#16a34a",
        ["aktivite"] = "#dc2626",
        ["hasarli"] = "#ea580c",
        ["kayip"] = "#7c3aed",
        ["yer_degismis"] = "#ca8a04",
        ["erisilemedi"] = "#6b7280",
        ["izin_yok"] = "#6b7280",
    };

    public static readonly OrderedDictionary<string, string> Yontemler =
        new()
        {
            ["yem_istasyon"] = "İstasyonda yem",
            ["pulverizasyon"] = "Pülverizasyon",
            ["ulv"] = "ULV soğuk sisleme",
            ["termal"] = "Termal sisleme",
            ["jel"] = "Jel (nokta)",
            ["toz"] = "Toz",
            ["rezidual"] = "Rezidüel (boyama)",
            ["larvasit"] = "Larvasit (su yüzeyi)",
            ["malzeme"] = "Tuzak / malzeme",
        };

    /// <summary>
    /// A subset of the Yontemler keys.
    /// </summary>
    public static readonly string[] Sisleme = ["pulverizasyon", "ulv", "termal"];

    public static readonly Dictionary<string, string> DozBirimleri = new()
    {
        ["g_istasyon"] = "g / istasyon",
        ["ml_100m2"] = "ml / 100 m²",
        ["g_100m2"] = "g / 100 m²",
        ["ml_l_su"] = "ml / L su",
        ["g_nokta"] = "g / nokta",
        ["ml_m3"] = "ml / m³",
        ["adet_istasyon"] = "adet / istasyon",
    };

    /// <summary>
    /// The precaution codes that the completion checks look for in alinan_onlemler.
    /// </summary>
    public static readonly OrderedDictionary<string, string> Onlemler =
        new()
        {
            ["alan_bosaltildi"] = "Alan boşaltıldı",
            ["gida_kapatildi"] = "Gıdalar kapatıldı",
            ["akvaryum_kapatildi"] = "Akvaryum kapatıldı",
            ["evcil_hayvan_cikarildi"] = "Evcil hayvan çıkarıldı",
            ["havalandirma_bildirildi"] = "Havalandırma süresi bildirildi",
            ["uyari_karti_asildi"] = "Uyarı kartı asıldı",
            ["kkd_kullanildi"] = "KKD kullanıldı",
        };

    public static readonly string[] AcikBulgu = ["acik", "bildirildi", "yapildi_beyan"];
    public static readonly string[] AcikZiyaret = ["planlandi", "basladi", "gecikti"];

    /// <summary>
    /// Index 0 is empty, so month numbers 1–12 index directly.
    /// </summary>
    public static readonly string[] Aylar =
        ["", "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    /// <summary>
    /// Matches a date followed by a space or "T" and an hour:minute; GunDeseni needs an exact date
    /// and AyDeseni an exact year-month.
    /// </summary>
    private static readonly Regex TarihSaatDeseni = new(@"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}", RegexOptions.Compiled);
    private static readonly Regex GunDeseni = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);
    private static readonly Regex AyDeseni = new(@"^\d{4}-\d{2}$", RegexOptions.Compiled);

    /// <summary>
    /// A station number and type with optional coordinates.
    /// </summary>
    private sealed record SketchPoint(string No, string Tip, decimal? X, decimal? Y);
}
