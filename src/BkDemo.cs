/*
 * Loads a complete demonstration data set into a running application through one entry point,
 * LoadDemo. It writes settings, then personnel, stores, a pest catalogue, products with dose
 * rules, stock slips, customers, facilities with station layouts, contracts, past visits with
 * station checks, findings, today's visits and ledger entries. Most dates are day offsets from
 * today through the local DateOffset helper, so the data looks current whenever it is loaded. Ids
 * returned by each save are kept in locals and passed into later records as foreign keys, so the
 * sections depend on their order. Local helpers merge each record over defaults and place stations
 * on layout coordinates, and a private CRC-32 routine feeds the invoice identifiers.
 */
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BiyoKroki;

/// <summary>
/// Canlı tanıtım verisi: personel, depolar, ürünler ve stok hareketleri, müşteriler, tesisler ve krokiler,
/// sözleşmeler, son aylara yayılan ziyaret geçmişi, bulgular, bugünkü ziyaretler
/// ile tahakkuk, fatura ve tahsilat kayıtları.
/// </summary>
public static class BkDemo
{
    /// <summary>
    /// Culture passed to the ToString calls here, so years, hex digits, padded numbers and
    /// timestamps come out the same on any machine.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Options value handed to app.Kaydet as its last argument on the saves in this file.
    /// </summary>
    static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Per-station generator used by RecordStationChecks. It receives a station record and returns
    /// only the fields that differ from a plain check. The caller merges these over the visit id,
    /// station id, check time and a default sonuc of temiz, so a returned sonuc replaces that
    /// default.
    /// </summary>
    delegate Kayit KontrolUret(Kayit istasyon);

    /// <summary>
    /// Sections run top to bottom and hand ids forward. Personnel ids become store holders and
    /// visit technicians, product ids feed stock lines and check results, and facility ids anchor
    /// stations, contracts and visits. The findings section indexes the visit lists built in the
    /// history section. A section moved above the one that assigns the ids it uses will not
    /// compile, because those ids are locals.
    /// </summary>
    public static void LoadDemo(Uygulama app)
    {
        // Today's date string, captured by the DateOffset local function. It must be assigned
        // before the first DateOffset call, since a local function may only read a captured local
        // that is definitely assigned at the call site.
        string bugun = TextFormat.Bugun();
        app.AyarYaz("firma_adi", "Örnek Çevre Sağlığı Hizmetleri Ltd. Şti.");
        app.AyarYaz("firma_adres", "Kazımdirik Mah. 372. Sok. No: 14/2 Bornova / İzmir");
        app.AyarYaz("firma_telefon", "02325550123");
        app.AyarYaz("firma_eposta", "info@firma.example");

        // Current calendar year. It is formatted into the holiday setting, the municipal
        // contract's tender text, the waste form number and every invoice number.
        int yil = Saat.Simdi.Year;
        app.AyarYaz("sektor_izin_belge_no", "İZM-BİYO-2021/047");
        // Expiry settings are offsets from today. The permit ends 410 days ahead and the insurance
        // only 45 days ahead whenever the demo is loaded.
        app.AyarYaz("sektor_izin_belge_bitis", DateOffset(410));
        app.AyarYaz("sektor_sigorta_bitis", DateOffset(45));
        // Two holiday entries, one in the current year and one in the next, joined by a comma and
        // a space. Only the year part is computed; the month-day part is a fixed literal.
        app.AyarYaz("sektor_tatiller", yil.ToString(Inv) + "-10-29, " + (yil + 1).ToString(Inv) + "-01-01");
        app.AyarOnbellegiTemizle();

        // ---- Personel ----
        var selin = app.KullaniciOlustur("Dr. Selin Aydemir", "mesul@demo.local", "Demo1234", "mesul_mudur");
        var kerem = app.KullaniciOlustur("Kerem Taşdelen", "operasyon@demo.local", "Demo1234", "operasyon");
        var murat = app.KullaniciOlustur("Murat Çelik", "teknisyen@demo.local", "Demo1234", "teknisyen");
        var gulay = app.KullaniciOlustur("Gülay Erdem", "muhasebe@demo.local", "Demo1234", "muhasebe");
        // Personnel records link to the login accounts created above through kullanici_id. This
        // record's id later serves as the technician on the annual inspection visit. Its
        // certificate dates lie ahead and its health check lies behind today.
        var pSelin = app.Kaydet("personel", new Kayit
        {
            ["ad_soyad"] = "Dr. Selin Aydemir", ["gorev"] = "mesul_mudur", ["telefon"] = Demo.Telefon(), ["eposta"] = "mesul.mudur@firma.example", ["kullanici_id"] = selin,
            ["tckn"] = Demo.Tckn(), ["meslek"] = "biyolog", ["uygulayici_belge_no"] = "UYG-35-2015-0112", ["uygulayici_belge_gecerlilik"] = DateOffset(900),
            ["mesul_mudur_belge_no"] = "MM-35-2018-0047", ["mesul_mudur_belge_gecerlilik"] = DateOffset(640), ["saglik_muayene"] = DateOffset(-120), ["saat_maliyet"] = 450, ["aktif"] = 1
        }, null, null, S);
        // The kkd_zimmet text ends with the same date that saglik_muayene stores, 200 days back,
        // formatted by TextFormat.TarihBicim.
        var pMurat = app.Kaydet("personel", new Kayit
        {
            ["ad_soyad"] = "Murat Çelik", ["gorev"] = "teknisyen", ["telefon"] = Demo.Telefon(), ["kullanici_id"] = murat,
            ["tckn"] = Demo.Tckn(), ["meslek"] = "ziraat_muh", ["uygulayici_belge_no"] = "UYG-35-2021-0388", ["uygulayici_belge_gecerlilik"] = DateOffset(420), ["saglik_muayene"] = DateOffset(-200),
            ["kolinesteraz_test"] = DateOffset(-195), ["filtre_degisim"] = DateOffset(-40), ["kkd_zimmet"] = "Yarım yüz maske + A2P3 filtre (2 adet), Tip 5/6 tulum (4), nitril eldiven, koruyucu gözlük — " + TextFormat.TarihBicim(DateOffset(-200)),
            ["saat_maliyet"] = 240, ["aktif"] = 1
        }, null, null, S);
        // Certificate validity is only 25 days ahead. There is no kullanici_id, so this technician
        // has no login account.
        var pEmre = app.Kaydet("personel", new Kayit
        {
            ["ad_soyad"] = "Emre Yıldız", ["gorev"] = "kidemli_teknisyen", ["telefon"] = Demo.Telefon(), ["tckn"] = Demo.Tckn(), ["meslek"] = "biyolog",
            ["uygulayici_belge_no"] = "UYG-35-2017-0201", ["uygulayici_belge_gecerlilik"] = DateOffset(25), ["saglik_muayene"] = DateOffset(-350), ["kolinesteraz_test"] = DateOffset(-60), ["saat_maliyet"] = 280, ["aktif"] = 1
        }, null, null, S);
        // The validity offset is -12, so this record's certificate has already lapsed when the
        // demo loads.
        var pHakan = app.Kaydet("personel", new Kayit
        {
            ["ad_soyad"] = "Hakan Öztürk", ["gorev"] = "teknisyen", ["telefon"] = Demo.Telefon(), ["tckn"] = Demo.Tckn(), ["meslek"] = "diger",
            ["uygulayici_belge_no"] = "UYG-35-2016-0090", ["uygulayici_belge_gecerlilik"] = DateOffset(-12), ["saglik_muayene"] = DateOffset(-90), ["saat_maliyet"] = 210, ["aktif"] = 1
        }, null, null, S);
        // Its id is not kept. Only the accounting record's id on the next line is needed, as the
        // main store's holder.
        app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Kerem Taşdelen", ["gorev"] = "operasyon", ["telefon"] = Demo.Telefon(), ["kullanici_id"] = kerem, ["aktif"] = 1 }, null, null, S);
        var gulayP = app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Gülay Erdem", ["gorev"] = "muhasebe", ["telefon"] = Demo.Telefon(), ["kullanici_id"] = gulay, ["aktif"] = 1 }, null, null, S);

        // ---- Depolar: ana depo + zimmetli araç depoları ----
        var anaDepo = app.Kaydet("depo", new Kayit { ["ad"] = "Ana depo — Bornova", ["tur"] = "ana_depo", ["sorumlu_id"] = gulayP, ["adres"] = "Kazımdirik Mah. 372. Sok. No: 14 (bodrum, havalandırmalı kilitli depo)", ["aktif"] = 1 }, null, null, S);
        // Each van store names its technician's personnel id as sorumlu_id and gets its plate from
        // Demo.Plaka.
        var arac1 = app.Kaydet("depo", new Kayit { ["ad"] = "Araç 1 — Murat Çelik", ["tur"] = "arac", ["plaka"] = Demo.Plaka("35"), ["sorumlu_id"] = pMurat, ["aktif"] = 1 }, null, null, S);
        var arac2 = app.Kaydet("depo", new Kayit { ["ad"] = "Araç 2 — Emre Yıldız", ["tur"] = "arac", ["plaka"] = Demo.Plaka("35"), ["sorumlu_id"] = pEmre, ["aktif"] = 1 }, null, null, S);
        var arac3 = app.Kaydet("depo", new Kayit { ["ad"] = "Araç 3 — Hakan Öztürk", ["tur"] = "arac", ["plaka"] = Demo.Plaka("35"), ["sorumlu_id"] = pHakan, ["aktif"] = 1 }, null, null, S);
        // Each van needs its technician's id, and each technician needs the van's id. So the
        // personnel records are saved first and then updated here with arac_depo_id, passing their
        // ids as the third argument.
        app.Kaydet("personel", new Kayit { ["arac_depo_id"] = arac1 }, pMurat, null, S);
        app.Kaydet("personel", new Kayit { ["arac_depo_id"] = arac2 }, pEmre, null, S);
        app.Kaydet("personel", new Kayit { ["arac_depo_id"] = arac3 }, pHakan, null, S);

        // ---- Zararlı kataloğu ----
        var PestIdsByKey = new Dictionary<string, long>();
        // Catalogue rows hold a key, display name, Latin name, group, default guarantee days and
        // an optional second-application day count. Each saved id is stored under its key in
        // PestIdsByKey. BuildDoseRule and the visit line items look pests up by key, so a key
        // missing from this table throws KeyNotFoundException there.
        foreach (var (k, ad, lat, grup, gun, ikinci) in new (string, string, string, string, int, int?)[]
        {
            ("fare", "Ev faresi", "Mus musculus", "kemirgen", 30, null), ("sican", "Lağım sıçanı", "Rattus norvegicus", "kemirgen", 30, null),
            ("alman", "Alman hamamböceği", "Blattella germanica", "hamambocegi", 90, null), ("amerikan", "Amerikan hamamböceği", "Periplaneta americana", "hamambocegi", 90, null),
            ("karasinek", "Karasinek", "Musca domestica", "ucan_hasere", 0, null), ("sivrisinek", "Sivrisinek", "Culex pipiens", "sivrisinek", 0, null),
            ("pire", "Kedi piresi", "Ctenocephalides felis", "pire_kene", 30, 14), ("tahtakurusu", "Tahtakurusu", "Cimex lectularius", "tahtakurusu", 60, 14),
            ("guve", "Hint unu güvesi", "Plodia interpunctella", "depo_zararlisi", 0, null), ("firavun", "Firavun karıncası", "Monomorium pharaonis", "karinca", 60, null),
        })
            PestIdsByKey[k] = app.Kaydet("zararli", new Kayit { ["ad"] = ad, ["latince"] = lat, ["grup"] = grup, ["varsayilan_garanti_gun"] = gun, ["ikinci_uygulama_gun"] = ikinci, ["aktif"] = 1 }, null, null, S);

        // ---- Ürünler: biyosidaller etkinlik profiliyle (zararlı, yöntem, doz aralığı) kaydedilir ----
        long RatBaitProductId = app.Kaydet("urun", BuildProduct(new Kayit
        {
            ["ticari_ad"] = "RatBlok 25 Yem Blok", ["kod"] = "RB25", ["urun_tipi"] = "PT14", ["ruhsat_no"] = "2021/0457",
            ["ruhsat_tarihi"] = DateOffset(-1500), ["ruhsat_bitis"] = DateOffset(700), ["ruhsat_sahibi"] = "Anadolu Biyosidal Kimya A.Ş.",
            ["aktif_madde"] = "Brodifakum", ["aktif_madde_orani"] = "%0,0025 a/a", ["aktif_madde_yuzde"] = 0.0025m,
            ["formulasyon"] = "yem_blok", ["kimyasal_grup"] = "antikoagulan",
            ["antidot"] = "Vitamin K1 (fitomenadion); protrombin zamanı izlenmeli. Hekime başvurun.",
            ["gida_alanina_uygun"] = 1, ["birim"] = "kg", ["ambalaj_miktari"] = 5, ["kritik_stok"] = 8
        }), null, new[] { BuildDoseRule("fare", "yem_istasyon", 20, 60, "g_istasyon"), BuildDoseRule("sican", "yem_istasyon", 40, 100, "g_istasyon") }, S);
        // Saved directly rather than through BuildProduct, so it carries tur monitor_blok instead
        // of the biocide defaults, with an empty list of dose lines. BuildCheckResult uses this id
        // when a non-toxic station shows activity.
        long MonitorBlockProductId = app.Kaydet("urun", new Kayit { ["ticari_ad"] = "Monitör Blok (toksik olmayan)", ["kod"] = "MB", ["tur"] = "monitor_blok", ["birim"] = "kg", ["ambalaj_miktari"] = 5, ["kritik_stok"] = 2, ["aktif"] = 1 }, null, new List<Kayit>(), S);
        // These dose rules add water volume, ventilation hours and a food condition. For example,
        // the first rule allows 20 to 40 ml_100m2 with 5 L of water and 4 hours of ventilation,
        // and marks food areas uygun_degil. The sivrisinek rule passes null for water.
        long uDelta = app.Kaydet("urun", BuildProduct(new Kayit
        {
            ["ticari_ad"] = "Deltasip 2,5 EC", ["kod"] = "DS25", ["urun_tipi"] = "PT18", ["ruhsat_no"] = "2019/0213",
            ["ruhsat_tarihi"] = DateOffset(-2300), ["ruhsat_bitis"] = DateOffset(420), ["ruhsat_sahibi"] = "Ege Tarım İlaçları San. Tic. A.Ş.",
            ["aktif_madde"] = "Deltametrin", ["aktif_madde_orani"] = "%2,5 a/h", ["aktif_madde_yuzde"] = 2.5m,
            ["formulasyon"] = "EC", ["kimyasal_grup"] = "piretroit",
            ["antidot"] = "Spesifik antidotu yoktur; semptomatik tedavi. Kusturmayın.",
            ["gida_alanina_uygun"] = 0, ["birim"] = "L", ["ambalaj_miktari"] = 1, ["kritik_stok"] = 2
        }), null, new[]
        {
            BuildDoseRule("alman", "pulverizasyon", 20, 40, "ml_100m2", 5, 4, "uygun_degil"), BuildDoseRule("karasinek", "pulverizasyon", 20, 40, "ml_100m2", 5, 4, "uygun_degil"),
            BuildDoseRule("sivrisinek", "ulv", 10, 20, "ml_100m2", null, 2, "uygun_degil")
        }, S);
        // Unlike the other spray concentrate, this one has gida_alanina_uygun 1. Its cockroach
        // rule limits food areas to yalniz_bos_alan instead of marking them uygun_degil.
        long uLambda = app.Kaydet("urun", BuildProduct(new Kayit
        {
            ["ticari_ad"] = "Lambda Mikro 10 CS", ["kod"] = "LM10", ["urun_tipi"] = "PT18", ["ruhsat_no"] = "2020/0688",
            ["ruhsat_tarihi"] = DateOffset(-1900), ["ruhsat_bitis"] = DateOffset(560), ["ruhsat_sahibi"] = "Marmara Çevre Sağlığı Ürünleri Ltd.",
            ["aktif_madde"] = "Lambda-sihalotrin", ["aktif_madde_orani"] = "%10 a/h", ["aktif_madde_yuzde"] = 10,
            ["formulasyon"] = "CS", ["kimyasal_grup"] = "piretroit",
            ["antidot"] = "Spesifik antidotu yoktur; semptomatik tedavi. Ciltle temasta bol su ve sabunla yıkayın.",
            ["gida_alanina_uygun"] = 1, ["birim"] = "L", ["ambalaj_miktari"] = 1, ["kritik_stok"] = 1.5m
        }), null, new[]
        {
            BuildDoseRule("alman", "pulverizasyon", 25, 50, "ml_100m2", 5, 2, "yalniz_bos_alan"),
            BuildDoseRule("tahtakurusu", "pulverizasyon", 40, 60, "ml_100m2", 5, 6, "uygun_degil"),
            BuildDoseRule("pire", "pulverizasyon", 25, 50, "ml_100m2", 5, 4, "uygun_degil")
        }, S);
        // The package size is 0.035 kg, so each 0.35 kg purchase below equals 10 packages. Dose
        // units are g_nokta, with ranges under one gram.
        long uBarj = app.Kaydet("urun", BuildProduct(new Kayit
        {
            ["ticari_ad"] = "Blatta Jel %2,15", ["kod"] = "BJ", ["urun_tipi"] = "PT18", ["ruhsat_no"] = "2022/0119",
            ["ruhsat_tarihi"] = DateOffset(-1100), ["ruhsat_bitis"] = DateOffset(900), ["ruhsat_sahibi"] = "Anadolu Biyosidal Kimya A.Ş.",
            ["aktif_madde"] = "İmidakloprid", ["aktif_madde_orani"] = "%2,15 a/a", ["aktif_madde_yuzde"] = 2.15m,
            ["formulasyon"] = "jel", ["kimyasal_grup"] = "neonikotinoid",
            ["antidot"] = "Spesifik antidotu yoktur; semptomatik tedavi.",
            ["gida_alanina_uygun"] = 1, ["birim"] = "kg", ["ambalaj_miktari"] = 0.035m, ["kritik_stok"] = 0.1m
        }), null, new[] { BuildDoseRule("alman", "jel", 0.1m, 0.5m, "g_nokta"), BuildDoseRule("firavun", "jel", 0.1m, 0.3m, "g_nokta") }, S);
        // The licence ends only 50 days ahead. Its single rule marks food areas uygun_degil, and
        // the warehouse application later pairs it with a food-area facility and an
        // override_gerekce text.
        long uPirimfos = app.Kaydet("urun", BuildProduct(new Kayit
        {
            ["ticari_ad"] = "Pirimfos 50 EC", ["kod"] = "PF50", ["urun_tipi"] = "PT18", ["ruhsat_no"] = "2018/0342",
            ["ruhsat_tarihi"] = DateOffset(-2700), ["ruhsat_bitis"] = DateOffset(50), ["ruhsat_sahibi"] = "Ege Tarım İlaçları San. Tic. A.Ş.",
            ["aktif_madde"] = "Pirimifos-metil", ["aktif_madde_orani"] = "%50 a/h", ["aktif_madde_yuzde"] = 50,
            ["formulasyon"] = "EC", ["kimyasal_grup"] = "organofosfat",
            ["antidot"] = "Atropin sülfat ve oksimler (pralidoksim); hekim gözetiminde.",
            ["gida_alanina_uygun"] = 0, ["birim"] = "L", ["ambalaj_miktari"] = 1, ["kritik_stok"] = 1
        }), null, new[] { BuildDoseRule("guve", "pulverizasyon", 40, 80, "ml_100m2", 5, 12, "uygun_degil") }, S);
        // aktif_madde_yuzde is 0 because the strength is written as a unit count in
        // aktif_madde_orani. Its one rule keeps the default food condition and sets no water or
        // ventilation value.
        long uBti = app.Kaydet("urun", BuildProduct(new Kayit
        {
            ["ticari_ad"] = "Larvex Bti", ["kod"] = "LVB", ["urun_tipi"] = "PT18", ["ruhsat_no"] = "2023/0071",
            ["ruhsat_tarihi"] = DateOffset(-700), ["ruhsat_bitis"] = DateOffset(1200), ["ruhsat_sahibi"] = "Biyoteknik Mücadele Ürünleri A.Ş.",
            ["aktif_madde"] = "Bacillus thuringiensis israelensis", ["aktif_madde_orani"] = "1200 ITU/mg", ["aktif_madde_yuzde"] = 0,
            ["formulasyon"] = "sivi", ["kimyasal_grup"] = "biyolojik",
            ["antidot"] = "Bilinen antidot gerekmez; göze temasta bol suyla yıkayın.",
            ["gida_alanina_uygun"] = 0, ["birim"] = "L", ["ambalaj_miktari"] = 5, ["kritik_stok"] = 5
        }), null, new[] { BuildDoseRule("sivrisinek", "larvasit", 10, 20, "ml_100m2") }, S);
        // Ruhsatı sona ermiş ürün
        app.Kaydet("urun", BuildProduct(new Kayit
        {
            ["ticari_ad"] = "Siperkil 10 WP", ["kod"] = "SK10", ["urun_tipi"] = "PT18", ["ruhsat_no"] = "2014/0905",
            ["ruhsat_tarihi"] = DateOffset(-4200), ["ruhsat_bitis"] = DateOffset(-15), ["ruhsat_son_kontrol"] = DateOffset(-200),
            ["aktif_madde"] = "Sipermetrin", ["aktif_madde_orani"] = "%10 a/a", ["aktif_madde_yuzde"] = 10,
            ["formulasyon"] = "WP", ["kimyasal_grup"] = "piretroit",
            ["antidot"] = "Spesifik antidotu yoktur.",
            ["gida_alanina_uygun"] = 0, ["birim"] = "kg", ["ambalaj_miktari"] = 0.5m
        }), null, new[] { BuildDoseRule("amerikan", "pulverizasyon", 25, 50, "g_100m2", 5, 4, "uygun_degil") }, S);
        // Consumables are saved directly, with their own tur values and empty dose lists, so they
        // get none of BuildProduct's licence defaults.
        var uEfk = app.Kaydet("urun", new Kayit { ["ticari_ad"] = "EFK UV-A lamba 15 W", ["kod"] = "EFK15", ["tur"] = "efk_lamba", ["birim"] = "adet", ["kritik_stok"] = 4, ["aktif"] = 1 }, null, new List<Kayit>(), S);
        var uFer = app.Kaydet("urun", new Kayit { ["ticari_ad"] = "Feromon kapsülü (Plodia / Ephestia)", ["kod"] = "FRM", ["tur"] = "feromon", ["birim"] = "adet", ["kritik_stok"] = 6, ["aktif"] = 1 }, null, new List<Kayit>(), S);
        var uYapisk = app.Kaydet("urun", new Kayit { ["ticari_ad"] = "Yapışkan monitör levha", ["kod"] = "YML", ["tur"] = "yapiskan_levha", ["birim"] = "adet", ["kritik_stok"] = 30, ["aktif"] = 1 }, null, new List<Kayit>(), S);

        // ---- Stok: ana depoya alış (parti, SKT, fiyat), araçlara transfer, takviye ve sayım eksiği ----
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "alis", ["tarih"] = DateOffset(-170), ["hedef_depo_id"] = anaDepo, ["tedarikci"] = "Anadolu Biyosidal Kimya A.Ş. — İzmir bayi", ["fatura_no"] = "ABK2026000004512", ["aciklama"] = "Sezon başı alımı" },
            null, new[] {
                BuildStockLine(RatBaitProductId, 40, "RB-2405", DateOffset(380), 820, 8), BuildStockLine(MonitorBlockProductId, 10, "MB-2404", DateOffset(600), 310, 2), BuildStockLine(uDelta, 3, "DS-2311", DateOffset(40), 1150, 3),
                BuildStockLine(uLambda, 4, "LM-2402", DateOffset(420), 1680, 4), BuildStockLine(uBarj, 0.35m, "BJ-2403", DateOffset(200), 9700, 10), BuildStockLine(uPirimfos, 2, "PF-2312", DateOffset(250), 1450, 2),
                BuildStockLine(uBti, 20, "LV-2404", DateOffset(300), 640, 4),
                BuildStockLine(uEfk, 12, null, null, 450), BuildStockLine(uFer, 20, "FR-24A", DateOffset(150), 95), BuildStockLine(uYapisk, 100, null, null, 18)
            }, S);
        // Transfers move stock from the main store to a van and name the purchase lot on each
        // line. Of the 40 kg in lot RB-2405, 15 go to van 1 and 10 to van 2, so 15 kg of that lot
        // are never moved.
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "transfer", ["tarih"] = DateOffset(-165), ["kaynak_depo_id"] = anaDepo, ["hedef_depo_id"] = arac1, ["aciklama"] = "Araç 1 sezon yüklemesi" },
            null, new[] {
                BuildStockLine(RatBaitProductId, 15, "RB-2405"), BuildStockLine(MonitorBlockProductId, 3, "MB-2404"), BuildStockLine(uDelta, 1, "DS-2311"),
                BuildStockLine(uLambda, 2, "LM-2402"), BuildStockLine(uBarj, 0.1m, "BJ-2403"), BuildStockLine(uPirimfos, 1, "PF-2312"),
                BuildStockLine(uBti, 10, "LV-2404"), BuildStockLine(uEfk, 4), BuildStockLine(uFer, 8, "FR-24A"), BuildStockLine(uYapisk, 30) }, S);
        // Van 2 receives no storage-pest or larvicide product, so those two lines are absent here.
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "transfer", ["tarih"] = DateOffset(-165), ["kaynak_depo_id"] = anaDepo, ["hedef_depo_id"] = arac2, ["aciklama"] = "Araç 2 sezon yüklemesi" },
            null, new[] {
                BuildStockLine(RatBaitProductId, 10, "RB-2405"), BuildStockLine(MonitorBlockProductId, 3, "MB-2404"), BuildStockLine(uDelta, 0.5m, "DS-2311"),
                BuildStockLine(uLambda, 1, "LM-2402"), BuildStockLine(uBarj, 0.15m, "BJ-2403"),
                BuildStockLine(uEfk, 3), BuildStockLine(uFer, 4, "FR-24A"), BuildStockLine(uYapisk, 40) }, S);
        // Each purchase line sets ambalaj_adet to quantity divided by the product's package size:
        // 20 kg of bait at 5 kg is 4, 0.35 kg of gel at 0.035 kg is 10, and 3 L at 1 L is 3. The
        // new lots carry later expiry dates than the first ones.
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "alis", ["tarih"] = DateOffset(-60),
            ["hedef_depo_id"] = anaDepo, ["tedarikci"] = "Anadolu Biyosidal Kimya A.Ş. — İzmir bayi", ["fatura_no"] = "ABK2026000007930" },
            null, new[] {
                BuildStockLine(RatBaitProductId, 20, "RB-2408", DateOffset(560), 860, 4),
                BuildStockLine(uBarj, 0.35m, "BJ-2501", DateOffset(500), 9900, 10), BuildStockLine(uDelta, 3, "DS-2407", DateOffset(520), 1190, 3)
            }, S);
        // The top-up draws on lots BJ-2501 and DS-2407 from the second purchase, not on the first
        // lots.
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "transfer", ["tarih"] = DateOffset(-55), ["kaynak_depo_id"] = anaDepo, ["hedef_depo_id"] = arac1, ["aciklama"] = "Araç 1 takviye" },
            null, new[] { BuildStockLine(uBarj, 0.1m, "BJ-2501"), BuildStockLine(uDelta, 1, "DS-2407") }, S);
        // A count shortage has a source store and no target. It takes 2 sticky sheets out of the
        // 40 sent to van 2.
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "sayim_eksi", ["tarih"] = DateOffset(-30), ["kaynak_depo_id"] = arac2, ["aciklama"] = "Aylık araç sayımı: nemden bozulan levhalar" },
            null, new[] { BuildStockLine(uYapisk, 2) }, S);

        // ---- Müşteriler ----
        long KemalpasaCustomerId = SaveCustomer(new Kayit
        {
            ["unvan"] = "Kemalpaşa Gıda Sanayi ve Ticaret A.Ş.", ["tur"] = "gida_uretim", ["yetkili_ad"] = "Burcu Kaplan (Kalite Müdürü)", ["eposta"] = "kalite@fabrika.example",
            ["standartlar"] = "brcgs,haccp,iso22000", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Kemalpaşa", ["fatura_eposta"] = "muhasebe@fabrika.example",
            ["adres"] = "Organize Sanayi Bölgesi 12. Cad. No: 8", ["ilce"] = "Kemalpaşa", ["odeme_vadesi_gun"] = 45
        });
        // No odeme_vadesi_gun is given, so SaveCustomer's default of 30 days applies. The
        // iskonto_yuzde of 5 is set by this customer only.
        long mOtel = SaveCustomer(new Kayit
        {
            ["unvan"] = "Körfez Palas Otelcilik Turizm A.Ş.", ["tur"] = "otel", ["yetkili_ad"] = "Tolga Er (Teknik Müdür)", ["eposta"] = "teknik@otel.example",
            ["standartlar"] = "haccp,otel_zinciri", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Konak", ["adres"] = "Atatürk Cad. No: 214 Alsancak", ["ilce"] = "Konak", ["iskonto_yuzde"] = 5
        });
        long mLez = SaveCustomer(new Kayit
        {
            ["unvan"] = "Lezzet Durağı Restoran İşletmeleri Ltd. Şti.", ["tur"] = "restoran", ["yetkili_ad"] = "Serkan Uçar", ["eposta"] = "info@restoran.example",
            ["standartlar"] = "haccp", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Bornova", ["adres"] = "Kazımdirik Mah. 364. Sok. No: 3", ["ilce"] = "Bornova", ["odeme_vadesi_gun"] = 15
        });
        long mLoj = SaveCustomer(new Kayit
        {
            ["unvan"] = "Ege Lojistik Antrepoculuk Ltd. Şti.", ["tur"] = "depo_lojistik", ["yetkili_ad"] = "Cem Aksoy (Depo Şefi)", ["eposta"] = "depo@antrepo.example",
            ["standartlar"] = "haccp,aib", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Çiğli", ["adres"] = "Atatürk OSB 10003 Sok. No: 21", ["ilce"] = "Çiğli"
        });
        // Short customer records leave the phone, city, consent flags, active flag and 30-day
        // payment term to SaveCustomer's defaults.
        long mSite = SaveCustomer(new Kayit { ["unvan"] = "Yeşilvadi Sitesi Yönetimi", ["tur"] = "site_yonetimi", ["yetkili_ad"] = "Nurten Bal (Site Müdürü)", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Buca", ["adres"] = "Kaynaklar Mah. Yeşilvadi Sitesi", ["ilce"] = "Buca" });
        // The municipal customer replaces the default 30-day payment term with 60.
        long mBel = SaveCustomer(new Kayit { ["unvan"] = "Bornova Belediyesi Çevre Koruma ve Kontrol Müdürlüğü", ["tur"] = "belediye", ["yetkili_ad"] = "Osman Gürel (Şube Müdürü)", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Bornova", ["adres"] = "Kızılay Mah. Fevzi Çakmak Cad. No: 1", ["ilce"] = "Bornova", ["odeme_vadesi_gun"] = 60 });
        long mOkul = SaveCustomer(new Kayit { ["unvan"] = "Karşıyaka Anadolu Lisesi Okul Aile Birliği", ["tur"] = "okul_kamu", ["yetkili_ad"] = "Aylin Sezer", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Karşıyaka", ["ilce"] = "Karşıyaka" });
        long mHast = SaveCustomer(new Kayit { ["unvan"] = "Buca Özel Sağlık Polikliniği", ["tur"] = "hastane", ["yetkili_ad"] = "Dr. Levent Tunç", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Buca", ["ilce"] = "Buca" });
        // Bireysel müşteriler: e-arşiv fatura için TCKN (11 hane)
        long bireyAyse = SaveCustomer(new Kayit { ["unvan"] = "Ayşe Kaya", ["tur"] = "konut", ["vkn_tckn"] = Demo.Tckn(), ["adres"] = "Kazımdirik Mah. 371. Sok. No: 9 D: 6", ["ilce"] = "Bornova", ["odeme_vadesi_gun"] = 0 });
        // Individual customers set odeme_vadesi_gun to 0, which overrides SaveCustomer's 30.
        long bireyMehmet = SaveCustomer(new Kayit { ["unvan"] = "Mehmet Arslan", ["tur"] = "konut", ["vkn_tckn"] = Demo.Tckn(), ["adres"] = "Mavişehir Mah. 2040 Sok. No: 17", ["ilce"] = "Karşıyaka", ["odeme_vadesi_gun"] = 0 });
        long bireyFatma = SaveCustomer(new Kayit { ["unvan"] = "Fatma Demir", ["tur"] = "konut", ["vkn_tckn"] = Demo.Tckn(), ["adres"] = "Şirinyer Mah. 254. Sok. No: 5 D: 3", ["ilce"] = "Buca", ["odeme_vadesi_gun"] = 0 });

        // ---- Tesisler ----
        long tFabrika = SaveFacility(new Kayit
        {
            ["musteri_id"] = KemalpasaCustomerId, ["ad"] = "Kemalpaşa Fabrika", ["alan_tipi"] = "gida_uretim", ["gida_alani"] = 1, ["risk_seviyesi"] = "yuksek", ["alan_m2"] = 12000,
            ["bolge"] = "Kemalpaşa", ["adres"] = "Organize Sanayi Bölgesi 12. Cad. No: 8", ["ilce"] = "Kemalpaşa", ["enlem"] = 38.4271m, ["boylam"] = 27.4168m,
            ["yetkili_ad"] = "Burcu Kaplan", ["erisim_notu"] = "Güvenlikte giriş kartı alınır; üretim alanına bone, galoş ve önlük zorunlu. 12:00–13:00 yemek arası.",
            ["kroki_gozden_gecirme"] = DateOffset(20)
        });
        // Facilities differ in which optional fields they fill; SaveFacility adds only il and
        // aktif. The review date here is 150 days ahead, against 20 for the factory.
        long tOtel = SaveFacility(new Kayit
        {
            ["musteri_id"] = mOtel, ["ad"] = "Körfez Palas Otel", ["alan_tipi"] = "otel", ["gida_alani"] = 1, ["risk_seviyesi"] = "yuksek", ["alan_m2"] = 9500,
            ["bolge"] = "Konak", ["adres"] = "Atatürk Cad. No: 214 Alsancak", ["ilce"] = "Konak", ["enlem"] = 38.4380m, ["boylam"] = 27.1430m,
            ["yetkili_ad"] = "Tolga Er", ["erisim_notu"] = "Personel girişinden; mutfak uygulamaları 15:00–17:00 arası.", ["kroki_gozden_gecirme"] = DateOffset(150)
        });
        long tRestoran = SaveFacility(new Kayit
        {
            ["musteri_id"] = mLez, ["ad"] = "Lezzet Durağı Bornova Şubesi", ["alan_tipi"] = "gida_servis", ["gida_alani"] = 1, ["risk_seviyesi"] = "orta", ["alan_m2"] = 420,
            ["bolge"] = "Bornova", ["adres"] = "Kazımdirik Mah. 364. Sok. No: 3", ["ilce"] = "Bornova", ["enlem"] = 38.4597m, ["boylam"] = 27.2135m,
            ["yetkili_ad"] = "Serkan Uçar", ["erisim_notu"] = "Uygulama kapanıştan sonra (23:00) ya da 08:00–10:00 arası."
        });
        // There is no access note and no kroki_gozden_gecirme. Only the factory and the hotel set
        // that review date.
        long tAntrepo = SaveFacility(new Kayit
        {
            ["musteri_id"] = mLoj, ["ad"] = "Çiğli Antrepo", ["alan_tipi"] = "gida_depo", ["gida_alani"] = 1, ["risk_seviyesi"] = "yuksek", ["alan_m2"] = 6800,
            ["bolge"] = "Çiğli", ["adres"] = "Atatürk OSB 10003 Sok. No: 21", ["ilce"] = "Çiğli", ["enlem"] = 38.4952m, ["boylam"] = 27.0712m,
            ["yetkili_ad"] = "Cem Aksoy"
        });
        long tSite = SaveFacility(new Kayit
        {
            ["musteri_id"] = mSite, ["ad"] = "Yeşilvadi Sitesi ortak alanlar", ["alan_tipi"] = "konut", ["gida_alani"] = 0, ["risk_seviyesi"] = "dusuk", ["hassasiyetler"] = "cocuk",
            ["bolge"] = "Buca", ["adres"] = "Kaynaklar Mah. Yeşilvadi Sitesi", ["ilce"] = "Buca", ["enlem"] = 38.3570m, ["boylam"] = 27.2240m,
            ["yetkili_ad"] = "Nurten Bal"
        });
        // The creek has no coordinates and gets no stations, so its larvicide visits below record
        // no station checks.
        long tDere = SaveFacility(new Kayit
        {
            ["musteri_id"] = mBel, ["ad"] = "Kocaçay deresi ve rogar hattı", ["alan_tipi"] = "acik_alan", ["gida_alani"] = 0, ["risk_seviyesi"] = "orta", ["alan_m2"] = 5000,
            ["bolge"] = "Bornova", ["adres"] = "Kocaçay deresi Doğanlar — Kazımdirik arası", ["ilce"] = "Bornova", ["yetkili_ad"] = "Osman Gürel"
        });
        // The school and the polyclinic have no area, address or stations. They back the ended
        // contract and the proposal below.
        long tOkul = SaveFacility(new Kayit
        {
            ["musteri_id"] = mOkul, ["ad"] = "Okul binası ve kantin", ["alan_tipi"] = "okul", ["gida_alani"] = 1, ["risk_seviyesi"] = "orta", ["hassasiyetler"] = "cocuk",
            ["ilce"] = "Karşıyaka", ["yetkili_ad"] = "Aylin Sezer"
        });
        long tPoliklinik = SaveFacility(new Kayit
        {
            ["musteri_id"] = mHast, ["ad"] = "Poliklinik binası", ["alan_tipi"] = "hastane", ["gida_alani"] = 0, ["risk_seviyesi"] = "yuksek", ["hassasiyetler"] = "hamile,alerji_astim",
            ["ilce"] = "Buca", ["yetkili_ad"] = "Dr. Levent Tunç"
        });
        // hassasiyetler takes a comma-separated list, as in bebek,evcil_hayvan here and
        // hamile,alerji_astim above.
        long tAyse = SaveFacility(new Kayit
        {
            ["musteri_id"] = bireyAyse, ["ad"] = "Kazımdirik — daire", ["alan_tipi"] = "konut", ["hassasiyetler"] = "bebek,evcil_hayvan", ["alan_m2"] = 110, ["bolge"] = "Bornova",
            ["adres"] = "Kazımdirik Mah. 371. Sok. No: 9 D: 6", ["ilce"] = "Bornova", ["erisim_notu"] = "Kedi var; uygulama günü komşuya bırakılıyor."
        });
        long tMehmet = SaveFacility(new Kayit
        {
            ["musteri_id"] = bireyMehmet, ["ad"] = "Mavişehir — müstakil ev", ["alan_tipi"] = "konut", ["hassasiyetler"] = "akvaryum", ["alan_m2"] = 160, ["bolge"] = "Karşıyaka",
            ["adres"] = "Mavişehir Mah. 2040 Sok. No: 17", ["ilce"] = "Karşıyaka"
        });
        long tFatma = SaveFacility(new Kayit
        {
            ["musteri_id"] = bireyFatma, ["ad"] = "Şirinyer — daire", ["alan_tipi"] = "konut", ["hassasiyetler"] = "cocuk", ["alan_m2"] = 85, ["bolge"] = "Buca",
            ["adres"] = "Şirinyer Mah. 254. Sok. No: 5 D: 3", ["ilce"] = "Buca"
        });

        // ---- Krokiler (istasyonlar) ----
        SeedStations(tFabrika,
            ("kemirgen_dis", 12, 6, new[] { "Dış çevre — kuzey cephe", "Yükleme rampası", "Atık alanı", "Dış çevre — doğu cephe", "Hammadde kabul", "Otopark tarafı" }, null),
            ("kemirgen_ic", 8, 0, new[] { "Hammadde deposu", "Üretim holü giriş", "Paketleme", "Mamul depo", "Soyunma odası", "Yemekhane", "Teknik oda", "Kuru gıda deposu" }, null),
            ("canli_yakalama", 2, 0, new[] { "Yükleme rampası iç kapı", "Atölye" }, null),
            ("efk", 4, 0, new[] { "Üretim holü", "Yükleme rampası", "Paketleme", "Yemekhane" }, MakeEfkSchedule(new[] { -200, -200, -355, -90 })),
            ("feromon", 3, 0, new[] { "Hammadde deposu (un)", "Kuru gıda deposu", "Mamul depo" }, MakePheromoneChange));
        // Each plan entry is a type, station count, toxic count, section names and an optional
        // per-index field generator. Section names repeat by index modulo their count, so these 8
        // outdoor stations use the 4 names twice. With a toxic count of 4, the first four get
        // toksik bait and the rest get monitor.
        SeedStations(tOtel,
            ("kemirgen_dis", 8, 4, new[] { "Personel girişi", "Mutfak arka kapı", "Çöp odası önü", "Otopark rampası" }, null),
            ("kemirgen_ic", 6, 0, new[] { "Ana mutfak", "Kuru depo", "Soğuk oda koridoru", "Çamaşırhane", "Bodrum teknik", "Personel yemekhanesi" }, null),
            ("efk", 3, 0, new[] { "Ana mutfak", "Bar arkası", "Kahvaltı salonu" }, MakeEfkSchedule(new[] { -150, -150, -300 })),
            ("yapiskan_tuzak", 4, 0, new[] { "Bulaşıkhane", "Kuru depo", "Bar arkası", "Oda servisi ofisi" }, null));
        SeedStations(tRestoran,
            ("kemirgen_dis", 4, 2, new[] { "Arka avlu", "Çöp alanı", "Ön cephe", "Depo kapısı" }, null),
            ("kemirgen_ic", 3, 0, new[] { "Depo", "Mutfak", "Salon" }, null),
            ("yapiskan_tuzak", 3, 0, new[] { "Mutfak tezgâh altı", "Bulaşıkhane", "Depo" }, null));
        // Warehouse traps reuse MakePheromoneChange, which gives every trap the same change date
        // whatever its index.
        SeedStations(tAntrepo,
            ("kemirgen_dis", 10, 5, new[] { "Rampa 1", "Rampa 2", "Rampa 3", "Dış çevre — batı", "Atık alanı" }, null),
            ("feromon", 4, 0, new[] { "Silo 1", "Silo 2", "Kuru yük sahası", "Hububat bölümü" }, MakePheromoneChange));
        // This layout has only outdoor stations. SeedStations therefore sees an interior count of
        // 0, and its Math.Max guards keep both grid sizes at 1.
        SeedStations(tSite,
            ("kemirgen_dis", 6, 2, new[] { "Çöp konteyner alanı", "A blok bodrum", "B blok bodrum", "Otopark girişi", "Havuz teknik oda", "Çocuk parkı çevresi" }, null));

        // ---- Sözleşmeler ----
        long sKem = SaveContract(new Kayit { ["musteri_id"] = KemalpasaCustomerId, ["tesis_id"] = tFabrika, ["durum"] = "aktif", ["teklif_tarihi"] = DateOffset(-445), ["baslangic"] = DateOffset(-430), ["bitis"] = DateOffset(300), ["teknisyen_id"] = pMurat, ["aktivite_esigi_yuzde"] = 10, ["efk_haftalik_esik"] = 25, ["feromon_esik"] = 10, ["acil_mudahale_saat"] = 4, ["tolerans_gun"] = 2, ["yillik_inceleme"] = 1, ["kapsam_disi"] = "Kanalizasyon hattı içi ve çatı arası uygulamaları ayrıca fiyatlandırılır." },
            new[] { BuildServicePlan("kemirgen_izleme", 15, 90, 22, 5200), BuildServicePlan("ucan_hasere_efk", 15, 20, 4, 1800), BuildServicePlan("depo_zararlisi", 30, 20, 3, 1500) });
        // Contract fields override SaveContract's defaults: acil_mudahale_saat 6 replaces 24,
        // while tolerans_gun keeps the default 3. A service plan holds the service, period days,
        // visit minutes, station count, monthly amount and an optional per-visit fee.
        long sOtel = SaveContract(new Kayit { ["musteri_id"] = mOtel, ["tesis_id"] = tOtel, ["durum"] = "aktif", ["teklif_tarihi"] = DateOffset(-230), ["baslangic"] = DateOffset(-220), ["bitis"] = DateOffset(50), ["teknisyen_id"] = pEmre, ["aktivite_esigi_yuzde"] = 10, ["efk_haftalik_esik"] = 30, ["feromon_esik"] = 10, ["acil_mudahale_saat"] = 6 },
            new[] { BuildServicePlan("kemirgen_izleme", 15, 60, 14, 3200), BuildServicePlan("ucan_hasere_efk", 15, 15, 3, 1200), BuildServicePlan("yuruyen_hasere", 30, 45, 4, 2400) });
        // This contract is priced per visit. fiyat_tipi ziyaret_basi replaces the monthly default,
        // each plan has a monthly amount of 0 with a per-visit fee of 900 or 600, and no bitis is
        // set.
        long sLez = SaveContract(new Kayit { ["musteri_id"] = mLez, ["tesis_id"] = tRestoran, ["durum"] = "aktif", ["fiyat_tipi"] = "ziyaret_basi", ["teklif_tarihi"] = DateOffset(-140), ["baslangic"] = DateOffset(-130), ["teknisyen_id"] = pEmre },
            new[] { BuildServicePlan("kemirgen_izleme", 30, 40, 7, 0, 900), BuildServicePlan("yuruyen_hasere", 30, 30, 3, 0, 600) });
        // The contract starts 80 days back, so all five warehouse visits below, from 75 to 15 days
        // back, fall inside it.
        long sLoj = SaveContract(new Kayit { ["musteri_id"] = mLoj, ["tesis_id"] = tAntrepo, ["durum"] = "aktif", ["teklif_tarihi"] = DateOffset(-90), ["baslangic"] = DateOffset(-80), ["bitis"] = DateOffset(285), ["teknisyen_id"] = pMurat, ["feromon_esik"] = 10 },
            new[] { BuildServicePlan("kemirgen_izleme", 15, 60, 10, 2900), BuildServicePlan("depo_zararlisi", 15, 30, 4, 1600) });
        long sSite = SaveContract(new Kayit { ["musteri_id"] = mSite, ["tesis_id"] = tSite, ["durum"] = "aktif", ["teklif_tarihi"] = DateOffset(-105), ["baslangic"] = DateOffset(-100), ["teknisyen_id"] = pEmre },
            new[] { BuildServicePlan("kemirgen_izleme", 30, 45, 6, 1900) });
        // The tender reference in kapsam_disi is built from the current year. The single plan has
        // a station count of 0, since the creek has no stations.
        long sBel = SaveContract(new Kayit
        {
            ["musteri_id"] = mBel, ["tesis_id"] = tDere, ["durum"] = "aktif", ["teklif_tarihi"] = DateOffset(-70), ["baslangic"] = DateOffset(-50), ["bitis"] = DateOffset(120), ["teknisyen_id"] = pMurat,
            ["kapsam_disi"] = yil.ToString(Inv) + "/118 sayılı ihale: larva mücadelesi; ergin sivrisinek ULV uygulaması ayrıca talep edilir."
        }, new[] { BuildServicePlan("sivrisinek_larva", 15, 240, 0, 16500) });
        // Sona ermiş sözleşme
        SaveContract(new Kayit
        {
            ["musteri_id"] = mOkul, ["tesis_id"] = tOkul, ["durum"] = "sona_erdi", ["teklif_tarihi"] = DateOffset(-410), ["baslangic"] = DateOffset(-400), ["bitis"] = DateOffset(-35), ["teknisyen_id"] = pEmre
        }, new[] { BuildServicePlan("kemirgen_izleme", 30, 40, 0, 1500) });
        // Teklif aşamasındaki sözleşme
        SaveContract(new Kayit
        {
            ["musteri_id"] = mHast, ["tesis_id"] = tPoliklinik, ["durum"] = "teklif", ["teklif_tarihi"] = DateOffset(-6), ["teknisyen_id"] = pHakan,
            ["kapsam_disi"] = "Ameliyathane ve sterilizasyon ünitesi kapsam dışıdır."
        }, new[] { BuildServicePlan("kemirgen_izleme", 30, 40, 8, 1400), BuildServicePlan("yuruyen_hasere", 30, 30, 6, 1000) });

        // ---- Ziyaret geçmişi ----
        var gecmis = new List<long>();
        // Each kat list records every visit of its loop in order, whether or not the visit enters
        // gecmis. gecmis holds only the visits the approval step should process.
        var katKem = new List<long>();
        var katOtel = new List<long>();
        var katLez = new List<long>();
        var katLoj = new List<long>();
        var katSite = new List<long>();

        // Yıllık kapsamlı inceleme (ileri tarihli)
        SaveVisit(new Kayit
        {
            ["tesis_id"] = tFabrika, ["sozlesme_id"] = sKem, ["kaynak"] = "kesif", ["planlanan_tarih"] = BiocideVisitHelper.IsGunu(DateOffset(21)), ["planlanan_saat"] = "10:00",
            ["teknisyen_id"] = pSelin, ["planlanan_sure_dk"] = 180,
            ["notlar"] = "Yıllık kapsamlı inceleme: tüm istasyonlar, yapısal açıklıklar, kroki gözden geçirme ve trend değerlendirmesi (BRCGS denetimi öncesi)."
        });

        // Kemalpaşa Fabrika: ziyaret başına aktivite görülen istasyonlar ve özel durumlar
        string[][] aktifKem = [[], ["D-007"], ["D-002", "I-005"], ["D-010"], [], ["D-004"], ["D-004", "I-003"], ["D-004", "I-003", "D-009"]];
        // Fixed station results, keyed by visit index and then by station number. BuildCheckResult
        // returns them before any activity rule, so at visit 3 station C-002 is reported kayip
        // whatever aktifKem says.
        var ozelKem = new Dictionary<int, Dictionary<string, Kayit>>
        {
            [3] = new Dictionary<string, Kayit> { ["C-002"] = new Kayit { ["sonuc"] = "kayip", ["not"] = "Kutu yerinde yok; forklift çarpması şüphesi. Yenisi konuldu." } },
            [4] = new Dictionary<string, Kayit> { ["I-007"] = new Kayit { ["sonuc"] = "erisilemedi", ["not"] = "Teknik oda kilitli, anahtar bulunamadı." } },
            [6] = new Dictionary<string, Kayit> { ["D-011"] = new Kayit { ["sonuc"] = "hasarli", ["tuketim_yuzde"] = 0, ["not"] = "Kapak kırık; yenisiyle değiştirildi." } }
        };
        // Eight factory visits, 15 days apart: k = 0 falls 120 days back and k = 7 falls 15 days
        // back. aktifKem has one entry per k, so a higher loop count needs matching entries or the
        // index throws.
        for (int k = 0; k < 8; k++)
        {
            string tarih = DateOffset(-120 + 15 * k);
            // Odd visits add the storage-pest service and a longer plan of 130 instead of 110
            // minutes. They later complete in 135 instead of 105 minutes.
            bool ozelHizmet = k % 2 == 1;
            long vid = SaveVisit(new Kayit
            {
                ["tesis_id"] = tFabrika, ["sozlesme_id"] = sKem, ["hizmetler"] = "kemirgen_izleme,ucan_hasere_efk" + (ozelHizmet ? ",depo_zararlisi" : ""),
                ["planlanan_tarih"] = tarih, ["planlanan_saat"] = "09:00", ["teknisyen_id"] = pMurat, ["planlanan_sure_dk"] = ozelHizmet ? 130 : 110, ["rota_sira"] = 1
            });
            // The generator branches on station type. Types in BiocideVisitHelper.Kemirgen go
            // through BuildCheckResult, EFK units get a catch count, and the remaining pheromone
            // traps get a count and a change flag.
            RecordStationChecks(vid, tarih, i =>
            {
                // Toxic bait is refreshed on even visits (k % 2 == 0). ozelKem supplies overrides
                // only for visits 3, 4 and 6.
                if (BiocideVisitHelper.Kemirgen.Contains(i.Metin("tip")))
                    return BuildCheckResult(i, aktifKem[k], k % 2 == 0, ozelKem.TryGetValue(k, out var ozel) ? ozel : null);
                // EFK-02 on visit 6 catches 70, against the contract's efk_haftalik_esik of 25.
                // Other units get a random count from Demo.Sayi.
                if (i.Metin("tip") == "efk")
                    return new Kayit { ["yakalanan_adet"] = k == 6 && i.Metin("no") == "EFK-02" ? 70L : Demo.Sayi(4, 22) };
                // Capsules change on visits 1 and 5, and on visit 7 every trap except F-003
                // changes. F-002 then catches 14, above the contract's feromon_esik of 10.
                bool degisim = k == 1 || k == 5;
                return new Kayit
                {
                    ["yakalanan_adet"] = k == 7 && i.Metin("no") == "F-002" ? 14L : Demo.Sayi(0, 6),
                    ["feromon_degisti"] = degisim || (k == 7 && i.Metin("no") != "F-003") ? 1 : 0
                };
            });
            // CompleteVisit merges these fields over its own defaults, so bilgilendirme_kanali
            // eposta replaces whatsapp.
            CompleteVisit(vid, tarih, ozelHizmet ? 135 : 105, new Kayit
            {
                ["alinan_onlemler"] = "gida_kapatildi,uyari_karti_asildi,kkd_kullanildi",
                ["musteri_yetkili_ad"] = "Burcu Kaplan", ["bilgilendirme_kanali"] = "eposta"
            });
            // The finding section below refers to these lists by position (for example katKem[4]
            // is the fifth factory visit), so the visit loops must keep their order and counts.
            katKem.Add(vid);
            // The last factory visit (k = 7) stays out of gecmis, so the approval loop never
            // approves it.
            if (k < 7) gecmis.Add(vid);
        }

        // Six hotel visits, from 90 to 15 days back. Even visits add the walking-insect service
        // and a gel line item at dose 0.25, inside the 0.1–0.5 rule, plus longer plan and
        // completion times.
        for (int k = 0; k < 6; k++)
        {
            string tarih = DateOffset(-90 + 15 * k);
            bool yuruyenHizmet = k % 2 == 0;
            var kalemler = yuruyenHizmet ? new[] { new Kayit { ["urun_id"] = uBarj, ["zararli_id"] = PestIdsByKey["alman"], ["yontem"] = "jel", ["uygulama_yeri"] = "Ana mutfak, bulaşıkhane, bar arkası çatlak-yarıklar", ["istasyon_sayisi"] = 40, ["doz"] = 0.25m } } : null;
            long vid = SaveVisit(new Kayit
            {
                ["tesis_id"] = tOtel, ["sozlesme_id"] = sOtel, ["hizmetler"] = "kemirgen_izleme,ucan_hasere_efk" + (yuruyenHizmet ? ",yuruyen_hasere" : ""),
                ["planlanan_tarih"] = tarih, ["planlanan_saat"] = "15:00", ["teknisyen_id"] = pEmre, ["planlanan_sure_dk"] = yuruyenHizmet ? 120 : 75
            }, kalemler);
            RecordStationChecks(vid, tarih, i =>
            {
                // Only visit 3 shows activity, at I-002. Bait is refreshed on odd visits here, the
                // reverse of the factory loop.
                if (BiocideVisitHelper.Kemirgen.Contains(i.Metin("tip")))
                    return BuildCheckResult(i, k == 3 ? new[] { "I-002" } : Array.Empty<string>(), k % 2 == 1);
                if (i.Metin("tip") == "efk")
                    return new Kayit { ["yakalanan_adet"] = Demo.Sayi(5, 30) };
                // Stations that reach this point are neither EFK nor rodent types. Only Y-001 on
                // visit 2 holds 3 nymphs; elsewhere the count is 0 and the note is saved as null.
                bool nimf = k == 2 && i.Metin("no") == "Y-001";
                return new Kayit { ["yakalanan_adet"] = nimf ? 3 : 0, ["not"] = nimf ? "3 adet Alman hamamböceği nimfi." : null };
            });
            CompleteVisit(vid, tarih, yuruyenHizmet ? 125 : 70, new Kayit
            {
                ["alinan_onlemler"] = "gida_kapatildi,kkd_kullanildi", ["musteri_yetkili_ad"] = "Tolga Er"
            });
            katOtel.Add(vid);
            gecmis.Add(vid);
        }

        // Lezzet Durağı restoran: yapışkan tuzak yakalamaları ziyaret ve tuzak sırasına göre
        int[][] restYakalama = [[2, 0, 1], [1, 0, 0], [0, 0, 0], [0, 1, 0]];
        // Four restaurant visits 30 days apart, from 115 to 25 days back. Each is priced at ucret
        // 1500 and carries a gel line at dose 0.3.
        for (int k = 0; k < 4; k++)
        {
            string tarih = DateOffset(-115 + 30 * k);
            long vid = SaveVisit(new Kayit
            {
                ["tesis_id"] = tRestoran, ["sozlesme_id"] = sLez, ["hizmetler"] = "kemirgen_izleme,yuruyen_hasere", ["planlanan_tarih"] = tarih, ["planlanan_saat"] = "08:30",
                ["teknisyen_id"] = pEmre, ["planlanan_sure_dk"] = 70, ["ucret"] = 1500
            }, new[] { new Kayit { ["urun_id"] = uBarj, ["zararli_id"] = PestIdsByKey["alman"], ["yontem"] = "jel", ["uygulama_yeri"] = "Mutfak tezgâh altları, bulaşık makinesi çevresi", ["istasyon_sayisi"] = 20, ["doz"] = 0.3m } });
            RecordStationChecks(vid, tarih, i =>
            {
                // Bait is refreshed on every visit. Visit 1 shows activity at D-002, and visit 2
                // records I-001 as izin_yok, which the finding saved for katLez[2] describes.
                if (BiocideVisitHelper.Kemirgen.Contains(i.Metin("tip")))
                    return BuildCheckResult(i, k == 1 ? new[] { "D-002" } : Array.Empty<string>(), true,
                        k == 2 ? new Dictionary<string, Kayit> { ["I-001"] = new Kayit { ["sonuc"] = "izin_yok", ["not"] = "Depo odası kilitli; işletme izin vermedi." } } : null);
                string no = i.Metin("no");
                // The trap's position comes from the last character of its number. Y-001 gives n =
                // 1 and index 0, so visit 0 reads restYakalama[0][0] = 2. A last character that is
                // not a digit, or is 0, gives -1, and the range check below then falls back to 0.
                int sira = int.TryParse(no.Substring(no.Length - 1), out int n) ? n - 1 : -1;
                return new Kayit { ["yakalanan_adet"] = sira >= 0 && sira < 3 ? restYakalama[k][sira] : 0 };
            });
            CompleteVisit(vid, tarih, 65, new Kayit
            {
                ["alinan_onlemler"] = "gida_kapatildi,kkd_kullanildi", ["musteri_yetkili_ad"] = "Serkan Uçar"
            });
            katLez.Add(vid);
            gecmis.Add(vid);
        }

        // Catch counts for trap F-003 over the five warehouse visits. They rise until the last
        // one, 12, passes the contract's feromon_esik of 10.
        int[] PheromoneStoredCounts = [2, 4, 7, 9, 12];
        for (int k = 0; k < 5; k++)
        {
            string tarih = DateOffset(-75 + 15 * k);
            // Only visit 3 carries a line item: a dose of 60 of the pirimfos product over 400 m2,
            // inside its 40–80 rule. That rule marks food areas uygun_degil, the warehouse has
            // gida_alani 1, and the line carries an override_gerekce text.
            var kalemler = k == 3 ? new[] { new Kayit { ["urun_id"] = uPirimfos, ["zararli_id"] = PestIdsByKey["guve"], ["yontem"] = "pulverizasyon", ["uygulama_yeri"] = "Boş Silo 3 iç yüzeyler ve çevresi", ["alan_m2"] = 400, ["doz"] = 60, ["override_gerekce"] = "Silo boşken yapı ilaçlaması; ürün girişi 24 saat sonra, alan kilitli. Tesis kalite sorumlusu bilgilendirildi." } } : null;
            long vid = SaveVisit(new Kayit
            {
                ["tesis_id"] = tAntrepo, ["sozlesme_id"] = sLoj, ["hizmetler"] = "kemirgen_izleme,depo_zararlisi", ["planlanan_tarih"] = tarih, ["planlanan_saat"] = "13:30",
                ["teknisyen_id"] = pMurat, ["planlanan_sure_dk"] = 90
            }, kalemler);
            // Warehouse stations are outdoor rodent stations and pheromone traps, so the second
            // branch handles only traps. Capsules change on visit 2.
            RecordStationChecks(vid, tarih, i => BiocideVisitHelper.Kemirgen.Contains(i.Metin("tip"))
                ? BuildCheckResult(i, k == 4 ? new[] { "D-008" } : Array.Empty<string>(), k % 2 == 0)
                : new Kayit { ["yakalanan_adet"] = i.Metin("no") == "F-003" ? PheromoneStoredCounts[k] : Demo.Sayi(0, 3), ["feromon_degisti"] = k == 2 ? 1 : 0 });
            // Visit 3 takes 150 minutes and lists alan_bosaltildi among its measures; the other
            // visits take 85.
            CompleteVisit(vid, tarih, k == 3 ? 150 : 85, new Kayit {
                ["alinan_onlemler"] = k == 3 ? "alan_bosaltildi,gida_kapatildi,uyari_karti_asildi,kkd_kullanildi" : "kkd_kullanildi",
                ["musteri_yetkili_ad"] = "Cem Aksoy"
            });
            katLoj.Add(vid);
            // The application visit (k = 3) stays out of gecmis and so remains unapproved.
            if (k != 3) gecmis.Add(vid);
        }

        // Active stations for each site visit, growing from none to two.
        string[][] siteAktif = [[], ["D-003"], ["D-003", "D-005"]];
        for (int k = 0; k < 3; k++)
        {
            string tarih = DateOffset(-90 + 30 * k);
            long vid = SaveVisit(new Kayit
            {
                ["tesis_id"] = tSite, ["sozlesme_id"] = sSite, ["hizmetler"] = "kemirgen_izleme", ["planlanan_tarih"] = tarih, ["planlanan_saat"] = "10:30",
                ["teknisyen_id"] = pEmre, ["planlanan_sure_dk"] = 45
            });
            // The site has only rodent stations, so every check goes through BuildCheckResult,
            // with bait refreshed on each visit.
            RecordStationChecks(vid, tarih, i => BuildCheckResult(i, siteAktif[k], true));
            CompleteVisit(vid, tarih, 50, new Kayit { ["alinan_onlemler"] = "uyari_karti_asildi,kkd_kullanildi", ["musteri_yetkili_ad"] = "Nurten Bal" });
            katSite.Add(vid);
            gecmis.Add(vid);
        }

        // Three larvicide visits 15 days apart. The creek has no stations, so no checks are
        // recorded, and each visit carries one line at dose 15, inside its 10–20 rule.
        for (int k = 0; k < 3; k++)
        {
            string tarih = DateOffset(-45 + 15 * k);
            long vid = SaveVisit(new Kayit
            {
                ["tesis_id"] = tDere, ["sozlesme_id"] = sBel, ["hizmetler"] = "sivrisinek_larva", ["planlanan_tarih"] = tarih, ["planlanan_saat"] = "07:30",
                ["teknisyen_id"] = pMurat, ["planlanan_sure_dk"] = 240
            }, new[] { new Kayit { ["urun_id"] = uBti, ["zararli_id"] = PestIdsByKey["sivrisinek"], ["yontem"] = "larvasit", ["uygulama_yeri"] = "Kocaçay deresi 2,4 km hat, rogarlar ve durgun su birikintileri", ["alan_m2"] = 5000, ["doz"] = 15 } });
            CompleteVisit(vid, tarih, 235, new Kayit
            {
                ["alinan_onlemler"] = "kkd_kullanildi", ["musteri_yetkili_ad"] = "Osman Gürel", ["bilgilendirme_kanali"] = "eposta"
            });
            gecmis.Add(vid);
        }

        // ---- Tek seferlik ücretli uygulamalar (bireysel müşteriler) ----
        {
            // One-off paid jobs for individual customers, with no contract. z1 and z2 go into
            // gecmis for approval; z3, one day back, does not.
            string tarih1 = DateOffset(-20), tarih2 = DateOffset(-12), tarih3 = DateOffset(-1);
            // Each job's dose lies inside the product's rule for that pest: 40 for fleas (25–50),
            // 0.2 of gel for cockroaches (0.1–0.5) and 50 for bedbugs (40–60).
            long z1 = SaveVisit(new Kayit
            {
                ["tesis_id"] = tFatma, ["kaynak"] = "tek_seferlik", ["hizmetler"] = "tek_uygulama", ["planlanan_tarih"] = tarih1, ["planlanan_saat"] = "11:00",
                ["teknisyen_id"] = pMurat, ["planlanan_sure_dk"] = 60, ["ucretli"] = 1, ["ucret"] = 1500
            }, new[] { new Kayit { ["urun_id"] = uLambda, ["zararli_id"] = PestIdsByKey["pire"], ["yontem"] = "pulverizasyon", ["uygulama_yeri"] = "Tüm odalar halı ve zemin kenarları", ["alan_m2"] = 70, ["doz"] = 40 } });
            CompleteVisit(z1, tarih1, 55, new Kayit
            {
                ["alinan_onlemler"] = "alan_bosaltildi,havalandirma_bildirildi,uyari_karti_asildi,kkd_kullanildi",
                ["musteri_yetkili_ad"] = "Fatma Demir"
            });
            gecmis.Add(z1);
            long z2 = SaveVisit(new Kayit
            {
                ["tesis_id"] = tAyse, ["kaynak"] = "tek_seferlik", ["hizmetler"] = "tek_uygulama", ["planlanan_tarih"] = tarih2, ["planlanan_saat"] = "10:00",
                ["teknisyen_id"] = pMurat, ["planlanan_sure_dk"] = 60, ["ucretli"] = 1, ["ucret"] = 1800
            }, new[] { new Kayit { ["urun_id"] = uBarj, ["zararli_id"] = PestIdsByKey["alman"], ["yontem"] = "jel", ["uygulama_yeri"] = "Mutfak dolapları, buzdolabı ve fırın arkası, banyo", ["istasyon_sayisi"] = 30, ["doz"] = 0.2m } });
            CompleteVisit(z2, tarih2, 50, new Kayit
            {
                ["alinan_onlemler"] = "gida_kapatildi,evcil_hayvan_cikarildi,havalandirma_bildirildi,uyari_karti_asildi,kkd_kullanildi",
                ["musteri_yetkili_ad"] = "Ayşe Kaya"
            });
            gecmis.Add(z2);
            long z3 = SaveVisit(new Kayit
            {
                ["tesis_id"] = tMehmet, ["kaynak"] = "tek_seferlik", ["hizmetler"] = "tek_uygulama", ["planlanan_tarih"] = tarih3, ["planlanan_saat"] = "14:00",
                ["teknisyen_id"] = pMurat, ["planlanan_sure_dk"] = 90, ["ucretli"] = 1, ["ucret"] = 3500
            }, new[] { new Kayit { ["urun_id"] = uLambda, ["zararli_id"] = PestIdsByKey["tahtakurusu"], ["yontem"] = "pulverizasyon", ["uygulama_yeri"] = "Yatak odaları, baza ve karyola birleşim yerleri, süpürgelikler", ["alan_m2"] = 90, ["doz"] = 50 } });
            CompleteVisit(z3, tarih3, 95, new Kayit { ["alinan_onlemler"] = "alan_bosaltildi,akvaryum_kapatildi,havalandirma_bildirildi,uyari_karti_asildi,kkd_kullanildi",
            ["musteri_yetkili_ad"] = "Mehmet Arslan" });
        }

        // ---- Mesul müdür onayı (geçmiş ziyaretler) ----
        foreach (long vid in gecmis)
        {
            // Each history visit is read again before approval. A missing visit, or one whose
            // mm_onay_durum is not bekliyor, is skipped.
            var z = app.Bul("ziyaret", vid);
            if (z == null || z.Metin("mm_onay_durum") != "bekliyor") continue;
            // The status is saved through app.Kaydet, while the approver and the time go straight
            // to the table through app.Db.Guncelle.
            app.Kaydet("ziyaret", new Kayit { ["mm_onay_durum"] = "onaylandi" }, vid, null, S);
            // The approval time is six hours after bitis_zamani as read before the update, or six
            // hours after now when it is empty. A factory visit completed in 105 minutes ends at
            // 10:50 and is approved at 16:50.
            var bit = Cevir.Tarih(z["bitis_zamani"]) ?? Saat.Simdi;
            app.Db.Guncelle("ziyaret", new Kayit
            {
                ["mm_onaylayan"] = "Dr. Selin Aydemir", ["mm_onay_zamani"] = bit.AddHours(6).ToString("yyyy-MM-dd HH:mm:ss", Inv)
            }, vid);
        }

        // ---- Bulgular ----
        SaveFinding(new Kayit
        {
            ["tesis_id"] = tFabrika, ["ziyaret_id"] = katKem[4], ["tarih"] = DateOffset(-60), ["tur"] = "yapisal_aciklik", ["risk"] = "yuksek", ["sorumlu"] = "musteri", ["durum"] = "bildirildi",
            ["aciklama"] = "Yükleme rampası 2 numaralı kapı altında yaklaşık 2 cm boşluk; kemirgen girişine açık.",
            ["oneri"] = "Kapı altına fırçalı conta takılmalı, rampa kenarındaki çatlak harçla kapatılmalı."
        });
        // Findings point to history visits by position, so katKem[6] is the seventh factory visit.
        // A durum given here replaces SaveFinding's default acik.
        SaveFinding(new Kayit
        {
            ["tesis_id"] = tFabrika, ["ziyaret_id"] = katKem[6], ["tarih"] = DateOffset(-30), ["tur"] = "hijyen", ["risk"] = "orta", ["sorumlu"] = "musteri", ["durum"] = "yapildi_beyan",
            ["aciklama"] = "Paketleme hattı altında un ve şeker birikintisi.",
            ["oneri"] = "Hat altı günlük temizlik planına eklenmeli.",
            ["musteri_yaniti"] = "Hat altı temizliği vardiya sonu kontrol listesine eklendi."
        });
        // Saved open by default, then closed by the next statement with a closing date and a
        // customer reply. The restaurant finding follows the same two steps.
        long bulguOtel = SaveFinding(new Kayit
        {
            ["tesis_id"] = tOtel, ["ziyaret_id"] = katOtel[1], ["tarih"] = DateOffset(-75), ["tur"] = "hijyen", ["risk"] = "yuksek", ["sorumlu"] = "musteri",
            ["aciklama"] = "Ana mutfak gider ızgaraları açık; gece hamamböceği çıkışı gözlendi.",
            ["oneri"] = "Izgaralar sabitlenip sifonlar haftalık temizlenmeli; jel uygulaması sıklaştırıldı."
        });
        app.Kaydet("bulgu", new Kayit { ["durum"] = "kapali", ["kapanis_tarihi"] = DateOffset(-60), ["musteri_yaniti"] = "Izgaralar paslanmaz kapaklı modelle değiştirildi." }, bulguOtel, null, S);
        SaveFinding(new Kayit
        {
            ["tesis_id"] = tAntrepo, ["ziyaret_id"] = katLoj[2], ["tarih"] = DateOffset(-45), ["tur"] = "depolama", ["risk"] = "orta", ["sorumlu"] = "musteri",
            ["aciklama"] = "Hububat paletleri duvara bitişik; denetim koridoru yok.",
            ["oneri"] = "Duvardan en az 50 cm denetim koridoru bırakılmalı."
        });
        long bulguRestoran = SaveFinding(new Kayit
        {
            ["tesis_id"] = tRestoran, ["ziyaret_id"] = katLez[2], ["tarih"] = DateOffset(-55), ["tur"] = "musteri_engeli", ["risk"] = "dusuk", ["sorumlu"] = "musteri",
            ["aciklama"] = "Depo odası kilitli olduğu için I-001 istasyonu kontrol edilemedi.",
            ["oneri"] = "Ziyaret günlerinde depo anahtarı vardiya sorumlusunda bulunmalı."
        });
        app.Kaydet("bulgu", new Kayit { ["durum"] = "kapali", ["kapanis_tarihi"] = DateOffset(-25), ["musteri_yaniti"] = "Anahtar vardiya sorumlusuna teslim edildi." }, bulguRestoran, null, S);
        SaveFinding(new Kayit
        {
            ["tesis_id"] = tSite, ["ziyaret_id"] = katSite[1], ["tarih"] = DateOffset(-60), ["tur"] = "diger", ["risk"] = "orta", ["sorumlu"] = "musteri", ["kaynak"] = "teknisyen",
            ["aciklama"] = "Çöp konteynerlerinin kapakları açık bırakılıyor; konteyner altında gıda artığı.",
            ["oneri"] = "Kapaklar kapalı tutulmalı, konteyner alanı haftalık yıkanmalı."
        });
        // Every finding of type kayip_istasyon present at this point is closed one day after its
        // own date, with a fixed reply.
        foreach (var bulgu in app.Listele("bulgu", new Kosul { ["tur"] = "kayip_istasyon" }, null))
            app.Kaydet("bulgu", new Kayit
            {
                ["durum"] = "kapali", ["kapanis_tarihi"] = TextFormat.TarihEkle(BiocideVisitHelper.Tarih(bulgu["tarih"]), 1, "day"),
                ["musteri_yaniti"] = "İstasyon yenilendi ve zemine sabitlendi."
            }, bulgu.Id, null, S);
        // Raw SQL sets kapatan on every row of the bulgu table whose durum is kapali, including
        // the rows closed by the statements above.
        app.Db.Sorgu("UPDATE `bulgu` SET `kapatan` = 'Dr. Selin Aydemir' WHERE `durum` = 'kapali'");

        // ---- Bugün: başlamış ziyaret, şikayet ziyareti ve keşif ----
        long bugunZiyaret = SaveVisit(new Kayit
        {
            ["tesis_id"] = tFabrika, ["sozlesme_id"] = sKem, ["hizmetler"] = "kemirgen_izleme,ucan_hasere_efk",
            ["planlanan_tarih"] = bugun, ["planlanan_saat"] = "08:30", ["teknisyen_id"] = pMurat, ["planlanan_sure_dk"] = 110, ["rota_sira"] = 1
        });
        // The sinir argument of 8 stops checks after the first eight stations. D-004, active in
        // the last three factory visits, is still active today; all other checked stations are
        // clean.
        RecordStationChecks(bugunZiyaret, bugun, i => i.Metin("no") == "D-004"
            ? new Kayit { ["sonuc"] = "aktivite", ["tuketim_yuzde"] = 25, ["kemirgen_izi"] = "diski", ["not"] = "Aktivite sürüyor; çevrede yuva araştırıldı." }
            : new Kayit { ["sonuc"] = "temiz", ["tuketim_yuzde"] = i.Metin("tip") is "kemirgen_dis" or "kemirgen_ic" ? 0 : null }, 8);
        // The visit is marked started at 08:40 and is never completed, which leaves an in-progress
        // visit for today.
        app.Kaydet("ziyaret", new Kayit { ["durum"] = "basladi", ["baslangic_zamani"] = bugun + " 08:40:00" }, bugunZiyaret, null, S);
        // Complaint visit planned for today, with a request time two hours before now. It has no
        // rota_sira; the numbering loop below fills it in.
        SaveVisit(new Kayit
        {
            ["tesis_id"] = tAyse, ["kaynak"] = "sikayet", ["talep_zamani"] = Saat.Simdi.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss", Inv), ["hizmetler"] = "tek_uygulama",
            ["planlanan_tarih"] = bugun, ["planlanan_saat"] = "16:00", ["teknisyen_id"] = pMurat, ["planlanan_sure_dk"] = 40, ["ucretli"] = 1, ["ucret"] = 900, ["notlar"] = "Mutfakta yeniden hamamböceği görüldü (müşteri telefonu)."
        });
        // Survey visit three days ahead, with the date passed through BiocideVisitHelper.IsGunu,
        // as the annual inspection's 21-day date was.
        SaveVisit(new Kayit
        {
            ["tesis_id"] = tPoliklinik, ["kaynak"] = "kesif", ["hizmetler"] = "kemirgen_izleme,yuruyen_hasere",
            ["planlanan_tarih"] = BiocideVisitHelper.IsGunu(DateOffset(3)), ["planlanan_saat"] = "10:00", ["teknisyen_id"] = pHakan, ["planlanan_sure_dk"] = 60, ["notlar"] = "Kroki için kat planı istenecek; istasyon yerleri belirlenecek."
        });
        // Plan suggestions for the next 14 days are built and saved only after the hand-made
        // visits exist.
        BiocideVisitHelper.PlanOlustur(app, BiocideVisitHelper.PlanOnerileri(app, bugun, DateOffset(14)));
        // Bugünkü ziyaretler teknisyen başına rota sırasına göre numaralanır
        var rotaSayaci = new Dictionary<long, int>();
        // Today's visits are walked in id order, with cancelled ones excluded through the "durum
        // !=" condition key. Each technician's counter gives the route position. The started
        // factory visit keeps 1, and the complaint visit, saved right after it for the same
        // technician, becomes 2.
        foreach (var z in app.Listele("ziyaret", new Kosul { ["planlanan_tarih"] = bugun, ["durum !="] = "iptal" }, "id ASC"))
        {
            long t = z.Tam("teknisyen_id");
            rotaSayaci[t] = rotaSayaci.TryGetValue(t, out int c) ? c + 1 : 1;
            // Only mismatched positions are rewritten. An existing planned time is kept; an empty
            // one becomes 8 + 2n o'clock, so position 1 gets 10:00 and position 3 gets 14:00.
            if (z.Tam("rota_sira") != rotaSayaci[t])
                app.Kaydet("ziyaret", new Kayit { ["rota_sira"] = rotaSayaci[t], ["planlanan_saat"] = BiocideVisitHelper.Metin(z["planlanan_saat"]).Length > 0 ? BiocideVisitHelper.Metin(z["planlanan_saat"]) : (8 + 2 * rotaSayaci[t]).ToString("00", Inv) + ":00" }, z.Id, null, S);
        }
        // Krokiye sonradan eklenen istasyon
        app.Kaydet("istasyon", new Kayit
        {
            ["tesis_id"] = tOtel, ["tip"] = "yapiskan_tuzak", ["bolum"] = "Yeni açılan pastane bölümü", ["yem_tipi"] = "yok",
            ["konum_x"] = 72.5m, ["konum_y"] = 64.0m, ["durum"] = "aktif", ["kurulum_tarihi"] = DateOffset(-2)
        }, null, null, S);
        // Opening balance of 12400 with kdv_orani 0. The matching collection saved after the
        // period loop settles it.
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = DateOffset(-140), ["musteri_id"] = KemalpasaCustomerId, ["tur"] = "devir", ["aciklama"] = "Önceki programdan açılış bakiyesi", ["tutar"] = 12400, ["kdv_orani"] = 0, ["fatura_durum"] = "gerekmez" }, null, null, S);

        // ---- Geçmiş dönemler: tahakkuk, fatura ve tahsilat (son dönemde yalnız iki müşteri) ----
        int evrak = 1200;
        // First day of the current month: on day 17, AddDays(-16) lands on day 1. Periods are
        // counted from this date, so they do not depend on today's day number.
        DateTime ayBasi = Saat.Bugun.AddDays(1 - Saat.Bugun.Day);
        // Periods four to one months back, oldest first. Each is accrued, and its accrual and
        // extra-work entries are then invoiced and collected according to their age.
        for (int geri = 4; geri >= 1; geri--)
        {
            string donem = ayBasi.AddMonths(-geri).ToString("yyyy-MM", Inv);
            var hesap = BiocideVisitHelper.TahakkukSatirlari(app, donem);
            var secili = hesap.Satirlar.Keys.ToList();
            // In the latest period only the factory and hotel customers keep their rows; other
            // customers' last month stays unaccrued.
            if (geri == 1) secili = secili.Where(k => hesap.Satirlar[k].MusteriId == KemalpasaCustomerId || hesap.Satirlar[k].MusteriId == mOtel).ToList();
            // A period with no selectable rows is skipped before TahakkukOlustur is called.
            if (secili.Count == 0) continue;
            BiocideVisitHelper.TahakkukOlustur(app, hesap, secili);
            foreach (var kh in app.Listele("cari_hareket", new Kosul { ["donem"] = donem, ["tur"] = new[] { "tahakkuk", "ek_is" } }, "id ASC"))
            {
                // Only entries two or more months back are invoiced. evrak rises by one per
                // invoice, starting at 1201.
                if (geri >= 2)
                {
                    evrak++;
                    // ETTN: belge numarasının CRC32'si, evrak sırası ve kayıt kimliğinden türetilir
                    string[] parca = [Crc32(kh.Metin("belge_no")).ToString("x8", Inv), "-", evrak.ToString("x4", Inv), "-4",
                        (evrak % 4096).ToString("x3", Inv), "-a", (kh.Id % 4096).ToString("x3", Inv), "-", (kh.Id * 7919L).ToString("x12", Inv)];
                    // The parts give an 8-4-4-4-12 layout: eight hex CRC digits, evrak in four hex
                    // digits, '4' plus evrak mod 4096 in three, 'a' plus the id mod 4096 in three,
                    // and id × 7919 in at least twelve. For evrak 1201 the second group is 04b1
                    // and the third is 44b1.
                    string ettn = string.Concat(parca);
                    // The invoice number is EGB, then the year, then evrak padded to nine digits,
                    // so evrak 1201 ends in 000001201.
                    app.Kaydet("cari_hareket", new Kayit { ["fatura_durum"] = "kesildi", ["fatura_no"] = "EGB" + yil.ToString(Inv) + evrak.ToString("000000000", Inv), ["ettn"] = ettn }, kh.Id, null, S);
                }
                // The payment date is the accrual date plus a random day count from Demo.Sayi(12,
                // 40). Ordinal comparison of these yyyy-MM-dd strings orders them by date.
                var taksit = TextFormat.TarihEkle(BiocideVisitHelper.Tarih(kh["tarih"]), (int)Demo.Sayi(12, 40), "day");
                // Entries three or four months back are always collected. Entries two months back
                // are collected only when the customer is not the logistics one and the payment
                // date has passed. Last month's entries are never collected.
                if (geri >= 3 || (geri == 2 && kh.Tam("musteri_id") != mLoj && string.CompareOrdinal(taksit, bugun) < 0))
                {
                    long musteriId = kh.Tam("musteri_id");
                    // The collection pays the entry's full borc: by transfer for companies and by
                    // card for the three individual customers. A payment date after today is moved
                    // to today, and the contract id is carried only when the entry has one.
                    app.Kaydet("cari_hareket", new Kayit
                    {
                        ["tarih"] = string.CompareOrdinal(taksit, bugun) >= 0 ? bugun : taksit,
                        ["musteri_id"] = musteriId, ["tur"] = "tahsilat", ["tutar"] = kh.Ondalik("borc"),
                        ["odeme_yontemi"] = musteriId != bireyAyse && musteriId != bireyFatma && musteriId != bireyMehmet ? "havale" : "kredi_karti",
                        ["aciklama"] = kh.Metin("donem") + " dönemi ödemesi — " + kh.Metin("belge_no"),
                        ["sozlesme_id"] = Cevir.Bos(kh["sozlesme_id"]) ? null : kh.Tam("sozlesme_id")
                    }, null, null, S);
                }
            }
        }
        // Açılış bakiyesi tahsilatı ve bir iskonto
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = DateOffset(-100), ["musteri_id"] = KemalpasaCustomerId, ["tur"] = "tahsilat", ["tutar"] = 12400, ["odeme_yontemi"] = "havale", ["aciklama"] = "Açılış bakiyesi kapanışı" }, null, null, S);
        // A discount of 500 with kdv_orani 20, posted to the hotel customer.
        app.Kaydet("cari_hareket", new Kayit { ["tarih"] = DateOffset(-40), ["musteri_id"] = mOtel, ["tur"] = "iskonto", ["tutar"] = 500, ["kdv_orani"] = 20, ["aciklama"] = "Gecikmeli ziyaret için ticari iskonto" }, null, null, S);

        // ---- Boş biyosidal ambalajlarının atık firmasına teslimi ----
        app.Kaydet("stok_fis", new Kayit { ["tur"] = "bos_ambalaj_teslim", ["tarih"] = DateOffset(-20), ["atik_firma"] = "İzmir Tehlikeli Atık Toplama ve Bertaraf A.Ş.", ["atik_form_no"] = "MoTAT-" + yil.ToString(Inv) + "-35-004812", ["aciklama"] = "Üçlü çalkalanmış, delinmiş ambalajlar" }, null, new[] { BuildStockLine(uDelta, 0, null, null, null, 1), BuildStockLine(RatBaitProductId, 0, null, null, null, 1) }, S);

        // ---- Yardımcılar ----
        string DateOffset(int n) => TextFormat.TarihEkle(bugun, n, "day");

        // Optional arguments default to no water volume, 0 ventilation hours and a food condition
        // of uygun. The pest key is resolved through PestIdsByKey, so it must be a catalogue key.
        Kayit BuildDoseRule(string zararli, string yontem, decimal min, decimal max, string birim, decimal? su = null, int havalandirma = 0, string gida = "uygun")
            => new() { ["zararli_id"] = PestIdsByKey[zararli], ["yontem"] = yontem, ["doz_min"] = min, ["doz_max"] = max, ["doz_birim"] = birim, ["su_l_100m2"] = su, ["havalandirma_saat"] = havalandirma, ["gida_kosulu"] = gida };

        // Caller fields win over these defaults through MergeRecord. So the expired product's
        // ruhsat_son_kontrol of 200 days back replaces the default of 45.
        Kayit BuildProduct(Kayit v)
            => MergeRecord(v, new Kayit { ["tur"] = "biyosidal", ["ruhsat_durum"] = "gecerli", ["kullanici_grubu"] = "profesyonel", ["ruhsat_son_kontrol"] = DateOffset(-45), ["aktif"] = 1 });

        // The defaults are built on each call, so every customer gets its own Demo.Telefon value
        // and, unless it gives its own, a 30-day payment term.
        long SaveCustomer(Kayit v)
            => app.Kaydet("musteri", MergeRecord(v, new Kayit { ["telefon"] = Demo.Telefon(), ["il"] = "İzmir", ["kvkk_onay"] = 1, ["iys_onay"] = 1, ["aktif"] = 1, ["odeme_vadesi_gun"] = 30 }), null, null, S);

        long SaveFacility(Kayit v)
            => app.Kaydet("tesis", MergeRecord(v, new Kayit { ["il"] = "İzmir", ["aktif"] = 1 }), null, null, S);

        // Defaults are monthly fixed pricing, VAT 20, a 24-hour emergency response and 3 days'
        // tolerance. The service plans are saved as the record's lines.
        long SaveContract(Kayit v, Kayit[] kalemler)
            => app.Kaydet("sozlesme", MergeRecord(v, new Kayit { ["fiyat_tipi"] = "aylik_sabit", ["kdv_orani"] = 20, ["acil_mudahale_saat"] = 24, ["tolerans_gun"] = 3 }), null, kalemler, S);

        // New visits default to planlandi with kaynak periyodik. Line items are optional and are
        // passed on as null when absent.
        long SaveVisit(Kayit v, Kayit[] kalemler = null)
            => app.Kaydet("ziyaret", MergeRecord(v, new Kayit { ["durum"] = "planlandi", ["kaynak"] = "periyodik" }), null, kalemler, S);

        // Findings default to an open status from the technician; callers replace durum or kaynak
        // where needed.
        long SaveFinding(Kayit v)
            => app.Kaydet("bulgu", MergeRecord(v, new Kayit { ["kaynak"] = "teknisyen", ["durum"] = "acik" }), null, null, S);

        // İstasyonlar krokiye yerleştirilir: dış kemirgen istasyonları çevre hattında, diğerleri iç ızgarada.
        void SeedStations(long tesisId, params (string tip, int adet, int toksik, string[] bolumler, Func<int, Kayit> ozel)[] plan)
        {
            // Interior stations share one grid sized from their total. The hotel's 6 + 3 + 4 = 13
            // give ceil(sqrt(13 × 1.7)) = 5 columns and ceil(13 / 5) = 3 rows, so the factor makes
            // the grid wider than tall. Math.Max keeps both sizes at 1 when only outdoor stations
            // exist.
            int ic = plan.Sum(p => p.tip == "kemirgen_dis" ? 0 : p.adet);
            int kol = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(ic * 1.7)));
            int sat = Math.Max(1, (int)Math.Ceiling((double)ic / kol));
            // Running index over all interior entries of the plan, so each type continues from the
            // cell where the previous type stopped.
            int iSay = 0;
            foreach (var (tip, adet, toksik, bolumler, ozel) in plan)
                for (int i = 0; i < adet; i++)
                {
                    double x, y;
                    // Outdoor stations are spread by their index within this entry alone. Interior
                    // ones take cell iSay, centred in the 18–82 band: with 5 columns, cell 0 sits
                    // at x = 18 + 64 × 0.5 / 5 = 24.4, and with 3 rows y rounds to 28.7.
                    if (tip == "kemirgen_dis") { var nokta = PerimeterPoint(adet, i); x = nokta.x; y = nokta.y; }
                    else { x = 18 + 64 * ((iSay % kol) + 0.5) / kol; y = 18 + 64 * ((iSay / kol) + 0.5) / sat; iSay++; }
                    // Types in Kemirgen other than live traps get toksik bait for their first
                    // toksik stations and monitor bait for the rest; all other types get yok.
                    var yem = BiocideVisitHelper.Kemirgen.Contains(tip) && tip != "canli_yakalama" ? (i < toksik ? "toksik" : "monitor") : "yok";
                    var v = new Kayit
                    {
                        ["tesis_id"] = tesisId, ["tip"] = tip, ["bolum"] = bolumler[i % bolumler.Length], ["yem_tipi"] = yem,
                        ["konum_x"] = BiocideVisitHelper.RoundHalfAway((decimal)x, 1), ["konum_y"] = BiocideVisitHelper.RoundHalfAway((decimal)y, 1),
                        ["durum"] = "aktif", ["kurulum_tarihi"] = DateOffset(-420)
                    };
                    // Fields from the entry's generator are applied last and can replace any value
                    // above. The generator receives the index within its entry.
                    if (ozel != null) foreach (var alan in ozel(i)) v[alan.Key] = alan.Value;
                    app.Kaydet("istasyon", v, null, null, S);
                }
            // Once all stations exist, the layout is marked approved, with an approver text of the
            // manager's name and a date 418 days back. The revision date then goes through
            // app.Db.Guncelle instead of app.Kaydet.
            app.Kaydet("tesis", new Kayit { ["kroki_onay"] = "onaylandi", ["kroki_onaylayan"] = "Dr. Selin Aydemir · " + TextFormat.TarihBicim(DateOffset(-418)) }, tesisId, null, S);
            app.Db.Guncelle("tesis", new Kayit { ["kroki_revizyon_tarihi"] = DateOffset(-420) }, tesisId);
        }

        // Returns a generator that gives station i its listed lamp-change offset; stations beyond
        // the list fall back to 200 days back.
        Func<int, Kayit> MakeEfkSchedule(int[] gunler) => i => new Kayit { ["efk_lamba_degisim"] = DateOffset(i < gunler.Length ? gunler[i] : -200) };

        // Ignores its index and gives every trap the same change date, 150 days back.
        Kayit MakePheromoneChange(int i) => new() { ["feromon_degisim"] = DateOffset(-150) };

        // Ziyaretin istasyonları sırayla kontrol edilir; kontrol saatleri 2,5 dakika arayla ilerler.
        void RecordStationChecks(long ziyaretId, string tarih, KontrolUret uret, int? sinir = null)
        {
            // Stations come from BiocideVisitHelper.ZiyaretIstasyonlari for the visit as read
            // here. When sinir is given, checking stops after that many stations.
            var ziyaret = app.Bul("ziyaret", ziyaretId);
            int n = 0;
            // Only the time part of this value is used. The first check is at 09:12:00 and each
            // next one 150 seconds later, so the fifth (n = 4) is at 09:22:00.
            var saat = new DateTime(2000, 1, 1, 9, 12, 0);
            foreach (var istasyon in BiocideVisitHelper.ZiyaretIstasyonlari(app, ziyaret))
            {
                if (sinir.HasValue && n >= sinir.Value) return;
                // The generator's fields are merged over the ids, the time and the default sonuc,
                // so a generated sonuc wins.
                var kontrol = MergeRecord(uret(istasyon), new Kayit
                {
                    ["ziyaret_id"] = ziyaretId, ["istasyon_id"] = istasyon.Id,
                    ["kontrol_zamani"] = tarih + " " + saat.AddSeconds(150 * n).ToString("HH:mm:ss", Inv), ["sonuc"] = "temiz"
                });
                app.Kaydet("istasyon_kontrol", kontrol, null, null, S);
                n++;
            }
        }

        void CompleteVisit(long ziyaretId, string tarih, int dakika, Kayit ek)
        {
            // The start is fixed at 09:05 on the visit date whatever the planned hour, and the end
            // adds the given minutes, so 135 minutes ends at 11:20.
            var baslangic = DateTime.ParseExact(tarih + " 09:05:00", "yyyy-MM-dd HH:mm:ss", Inv);
            // Fields in ek win over the completion defaults.
            app.Kaydet("ziyaret", MergeRecord(ek, new Kayit
            {
                ["durum"] = "tamamlandi", ["baslangic_zamani"] = tarih + " 09:05:00",
                ["bitis_zamani"] = baslangic.AddMinutes(dakika).ToString("yyyy-MM-dd HH:mm:ss", Inv),
                ["musteri_bilgilendirme"] = 1, ["bilgilendirme_kanali"] = "whatsapp"
            }), ziyaretId, null, S);
        }

        // Kemirgen istasyonu kontrol sonucu: özel durum, aktivite, yem tazeleme ya da temiz.
        Kayit BuildCheckResult(Kayit istasyon, string[] aktif, bool tazele, Dictionary<string, Kayit> ozel = null)
        {
            // Results are decided in order: a fixed result for this station number, then activity,
            // then a bait refresh, then a plain clean result.
            string no = istasyon.Metin("no");
            // A fixed result from ozel wins even when the station is also in the aktif list.
            if (ozel != null && ozel.TryGetValue(no, out var hazir)) return hazir.Kopya();
            if (aktif.Contains(no))
            {
                // An active station without toxic bait reports 25% use and a 30 g change with the
                // monitor block. An active toxic station reports 50% use and 40 g of rodent bait
                // added.
                if (istasyon.Metin("yem_tipi") != "toksik")
                    return new Kayit { ["sonuc"] = "aktivite", ["tuketim_yuzde"] = 25, ["kemirgen_izi"] = "kemirme", ["yem_islem"] = "degistirildi", ["urun_id"] = MonitorBlockProductId, ["yem_g"] = 30, ["not"] = "Monitör blokta kemirme izi." };
                return new Kayit { ["sonuc"] = "aktivite", ["tuketim_yuzde"] = 50, ["kemirgen_izi"] = "diski,kemirme", ["yem_islem"] = "eklendi", ["urun_id"] = RatBaitProductId, ["yem_g"] = 40, ["not"] = "Yem yarıya kadar tüketilmiş, çevrede taze dışkı." };
            }
            // Clean toxic stations on refresh visits get 30 g of fresh bait; clean stations with
            // any other bait type are not refreshed.
            if (istasyon.Metin("yem_tipi") == "toksik" && tazele)
                return new Kayit { ["sonuc"] = "temiz", ["tuketim_yuzde"] = 0, ["yem_islem"] = "degistirildi", ["urun_id"] = RatBaitProductId, ["yem_g"] = 30 };
            // tuketim_yuzde is 0 for outdoor and indoor bait stations and null for other types,
            // such as live traps.
            return new Kayit { ["sonuc"] = "temiz", ["tuketim_yuzde"] = istasyon.Metin("tip") is "kemirgen_dis" or "kemirgen_ic" ? 0 : null };
        }

        // Starts from varsayilan.Kopya() and writes each field of v over it, so v's value wins
        // even when it is null.
        static Kayit MergeRecord(Kayit v, Kayit varsayilan) { var k = varsayilan.Kopya(); foreach (var p in v) k[p.Key] = p.Value; return k; }

        // Lot, expiry, price and package count default to null, as on transfer lines that give
        // only a product, a quantity and sometimes a lot.
        static Kayit BuildStockLine(long u, decimal m, string lot = null, string skt = null, decimal? fiyat = null, int? amb = null)
            => new() { ["urun_id"] = u, ["miktar"] = m, ["lot_no"] = lot, ["skt"] = skt, ["birim_fiyat"] = fiyat, ["ambalaj_adet"] = amb };

        // Dış çevre istasyonları krokinin kenarları boyunca eşit aralıkla dağıtılır.
        static (double x, double y) PerimeterPoint(int n, int i)
        {
            // t runs from 0 to 4 around the edges: top, right, bottom, then left. With four
            // stations, t = 0.5, 1.5, 2.5 and 3.5 give (50, 6), (94, 50), (52, 94) and (6, 50).
            double t = (i + 0.5) / n * 4;
            if (t < 1) return (8 + 84 * t, 6);
            if (t < 2) return (94, 6 + 88 * (t - 1));
            if (t < 3) return (94 - 84 * (t - 2), 94);
            return (6, 94 - 88 * (t - 3));
        }

        // Arguments in order are service, period days, visit minutes, station count, monthly
        // amount and a per-visit fee that defaults to 0.
        static Kayit BuildServicePlan(string hz, int per, int dk, int ist, decimal aylik, decimal zb = 0)
            => new() { ["hizmet"] = hz, ["periyot_gun"] = per, ["ziyaret_suresi_dk"] = dk, ["istasyon_adedi"] = ist, ["aylik_tutar"] = aylik, ["ziyaret_basi_ucret"] = zb };
    }

    /// <summary>
    /// Bitwise CRC-32 over the UTF-8 bytes of s. LoadDemo uses it only for the first ETTN group.
    /// </summary>
    static uint Crc32(string s)
    {
        // The register starts at all ones and is inverted on return, as in the standard CRC-32.
        uint crc = uint.MaxValue;
        foreach (byte d in Encoding.UTF8.GetBytes(s))
        {
            crc ^= d;
            // Each byte takes eight shifts. When the low bit is set, the register is shifted and
            // XORed with the reflected polynomial; otherwise it is only shifted.
            for (int i = 0; i < 8; i++)
                crc = (crc & 1u) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
