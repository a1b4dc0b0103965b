/*
 * Seeds a fresh database with a starter set of consent templates and a procedure price catalog,
 * and does nothing once the procedure table holds any row. Template texts are built from constant
 * bodies, and each Turkish and English treatment body is followed by a shared closing paragraph.
 * The templates are then saved to onam_sablon one by one, and the id of each code's Turkish
 * template is collected into a dictionary as they are saved. The procedure rows are saved
 * afterwards and look up that dictionary by their consent code, so templates must be written
 * before procedures for the links to be filled. Every save goes through app.Kaydet with one shared
 * options object.
 */
namespace ObvoTra;

/// <summary>
/// İlk açılışta (işlem tablosu boşken) örnek işlem kataloğunu, hasta-dostu TR/EN onam
/// metinlerini, KVKK aydınlatma ve şablon rıza beyanlarını yazar. Sonraki açılışlarda dokunmaz.
///
/// UYARI: KVKK metinleri klinik özelinde hukukçu tarafından uyarlanmalıdır;
/// buradaki metinler örnek/şablondur.
/// </summary>
public static class GrKatalog
{
    /// <summary>
    /// Writes in two phases, templates and then procedures, and opens no transaction, so a failure
    /// partway keeps whatever rows were already saved. Because the guard looks only at islem, a
    /// failure before the first procedure is written leaves templates that a later run would save
    /// again alongside the new ones.
    /// </summary>
    public static void Yukle(CY.Veri.Uygulama app)
    {
        // Any existing procedure row, including one added by hand, skips all seeding. The
        // onam_sablon table is not checked, so the templates are written only when islem is empty.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `islem`") > 0) return;

        // Closing paragraph appended to every Turkish treatment consent body below. It starts with
        // two newlines so it sits as its own paragraph after the body. It ends with a date line
        // whose {tarih} token is stored literally and is not replaced here.
        const string tr = "\n\nAlternatif tedavi seçenekleri ve tedavi yapılmazsa ortaya çıkabilecek sonuçlar konusunda bilgilendirildim. Sağlık durumum, kullandığım ilaçlar ve alerjilerim hakkında verdiğim bilgilerin doğru ve eksiksiz olduğunu beyan ederim. Sorularımı sorma fırsatı buldum ve yanıtlarını anladım. Tedaviyi kabul etmeme ya da herhangi bir aşamada vazgeçme hakkım olduğunu biliyorum. Bu bilgiler ışığında tedavinin uygulanmasına kendi isteğimle onay veriyorum." +
            "\n\nTarih: {tarih}";
        // English counterpart of the closing paragraph, appended only to the English treatment
        // bodies. This keeps the TR and EN templates of one code in the same shape: header, body,
        // closing, date.
        const string en = "\n\nI have been informed about alternative treatment options and the possible consequences of not having the treatment. I declare that the information I have given about my health, medication and allergies is true and complete. I had the opportunity to ask questions and I understood the answers. I know that I may refuse the treatment or withdraw at any stage. On this basis I freely consent to the treatment." +
            "\n\nDate: {tarih}";

        // Each treatment body opens with the same header of {hasta}, {hekim}, {islemler} and
        // {disler} tokens, and only the general pair also uses {klinik}. None of these bodies ends
        // with a date line, because the date comes from the closing paragraph concatenated in the
        // template array.
        const string genelTr = "BİLGİLENDİRİLMİŞ ONAM — GENEL DİŞ TEDAVİSİ\n\nHasta: {hasta}\nBilgilendiren hekim: {hekim}\nPlanlanan işlemler: {islemler}\nDişler: {disler}\n\n{klinik} tarafından bana uygulanacak tedavinin amacı, nasıl yapılacağı, yaklaşık süresi ve ücreti hekimim tarafından anlaşılır biçimde açıklandı. Tedavi sırasında ve sonrasında hassasiyet, ağrı, şişlik, dolgunun kırılması ya da düşmesi, renk farkı ve tedavinin yenilenmesi gerekebileceği bana anlatıldı. Lokal anestezinin uyuşukluk ve nadiren alerjik reaksiyon gibi yan etkileri olabileceğini biliyorum.";
        const string genelEn = "INFORMED CONSENT — GENERAL DENTAL TREATMENT\n\nPatient: {hasta}\nInforming dentist: {hekim}\nPlanned procedures: {islemler}\nTeeth: {disler}\n\nThe purpose, method, approximate duration and cost of the treatment to be performed at {klinik} have been explained to me in a way I understand. I have been told that sensitivity, pain, swelling, fracture or loss of a filling, colour mismatch and the need to repeat the treatment may occur. I understand that local anaesthesia may cause numbness and, rarely, an allergic reaction.";
        const string implantTr = "BİLGİLENDİRİLMİŞ ONAM — DENTAL İMPLANT CERRAHİSİ\n\nHasta: {hasta}\nBilgilendiren hekim: {hekim}\nPlanlanan işlemler: {islemler}\nDişler: {disler}\n\nEksik dişlerimin yerine çene kemiğine titanyum implant yerleştirileceği, gerekirse kemik grefti ya da sinüs yükseltme yapılabileceği açıklandı. İmplantın kemikle kaynaşmasının (osseointegrasyon) 3–6 ay sürebileceğini, bu sürede üst yapı (kron / protez) yapılamayacağını biliyorum. Olası riskler bana anlatıldı: kanama, şişlik, enfeksiyon, dudak veya dilde geçici ya da kalıcı uyuşma (sinir hasarı), sinüs perforasyonu, implantın kemikle kaynaşmaması ve çıkarılması gerekebilmesi. Sigara, kontrolsüz diyabet ve kötü ağız hijyeninin başarısızlık riskini artırdığı, düzenli kontrollere gelmemin garanti koşulu olduğu anlatıldı. Kullanılan implantın marka, model ve lot bilgisi kaydımda saklanacak ve tarafıma implant pasaportu verilecektir.";
        const string implantEn = "INFORMED CONSENT — DENTAL IMPLANT SURGERY\n\nPatient: {hasta}\nInforming dentist: {hekim}\nPlanned procedures: {islemler}\nTeeth: {disler}\n\nIt has been explained that titanium implants will be placed in my jawbone to replace missing teeth and that bone grafting or a sinus lift may be required. I understand that osseointegration may take 3–6 months and that the final crown or prosthesis cannot be fitted during this time. The possible risks have been explained: bleeding, swelling, infection, temporary or permanent numbness of the lip or tongue (nerve injury), sinus perforation, failure of integration and the possible need to remove the implant. Smoking, uncontrolled diabetes and poor oral hygiene increase the risk of failure; attending regular check-ups is a condition of the guarantee. The brand, model and lot number of the implant will be recorded and I will receive an implant passport.";
        const string cerrahiTr = "BİLGİLENDİRİLMİŞ ONAM — DİŞ ÇEKİMİ / KÜÇÜK CERRAHİ\n\nHasta: {hasta}\nBilgilendiren hekim: {hekim}\nPlanlanan işlemler: {islemler}\nDişler: {disler}\n\nDişin / dişlerin çekilmesinin gerekçesi ve çekim sonrası boşluğun nasıl değerlendirilebileceği (implant, köprü, protez) açıklandı. Olası riskler bana anlatıldı: kanama, şişlik, ağrı, ağız açmada kısıtlılık, kuru soket (alveolit), komşu diş ya da dolguda hasar, kök parçasının kalması, alt çenede geçici ya da kalıcı uyuşma, üst çenede sinüs ile bağlantı oluşması. Kan sulandırıcı ilaç kullanıyorsam bunu hekimime bildirdiğimi, çekim sonrası talimatlara uyacağımı beyan ederim.";
        const string cerrahiEn = "INFORMED CONSENT — TOOTH EXTRACTION / MINOR ORAL SURGERY\n\nPatient: {hasta}\nInforming dentist: {hekim}\nPlanned procedures: {islemler}\nTeeth: {disler}\n\nThe reason for the extraction and the options for replacing the tooth (implant, bridge, denture) have been explained. Possible risks: bleeding, swelling, pain, limited mouth opening, dry socket, damage to adjacent teeth or fillings, retained root fragments, temporary or permanent numbness in the lower jaw, and an opening into the sinus in the upper jaw. I confirm that I have told my dentist if I take blood thinners and that I will follow the post-operative instructions.";
        // The root canal body exists only in Turkish, so the ENDO code gets a single template row
        // and no English entry in the array below.
        const string endoTr = "BİLGİLENDİRİLMİŞ ONAM — KANAL TEDAVİSİ\n\nHasta: {hasta}\nBilgilendiren hekim: {hekim}\nPlanlanan işlemler: {islemler}\nDişler: {disler}\n\nDişin iltihaplı ya da ölü sinir dokusunun temizlenip kök kanallarının doldurulacağı açıklandı. Tedavinin birden fazla seans sürebileceği, tedavi sonrası birkaç gün hassasiyet olabileceği anlatıldı. Olası riskler: kanal aletinin kanal içinde kırılması, kök delinmesi (perforasyon), kanalların tam bulunamaması, tedavinin yenilenmesi ya da dişin çekilmesi gerekebilmesi. Kanal tedavili dişin kırılmaya yatkın olduğu ve kron yapılmasının önerildiği bana söylendi.";
        const string protezTr = "BİLGİLENDİRİLMİŞ ONAM — KRON / KÖPRÜ / LAMİNA\n\nHasta: {hasta}\nBilgilendiren hekim: {hekim}\nPlanlanan işlemler: {islemler}\nDişler: {disler}\n\nKron, köprü ya da lamina için dişlerimden geri dönüşü olmayan biçimde madde kaldırılacağı açıklandı. Kesim sonrası hassasiyet olabileceği, nadiren kanal tedavisi gerekebileceği anlatıldı. Renk ve şekil seçiminin prova aşamasında birlikte yapılacağını, laboratuvar işinin birkaç gün sürebileceğini ve bu sürede geçici diş kullanacağımı biliyorum. Porselen ve zirkonyumun darbe ve diş sıkma ile kırılabileceği, gece plağı önerisine uymamın ve düzenli kontrollerin garanti koşulu olduğu bana anlatıldı.";
        const string protezEn = "INFORMED CONSENT — CROWNS / BRIDGES / VENEERS\n\nPatient: {hasta}\nInforming dentist: {hekim}\nPlanned procedures: {islemler}\nTeeth: {disler}\n\nIt has been explained that tooth structure will be removed irreversibly to prepare crowns, bridges or veneers. Sensitivity may occur after preparation and, rarely, root canal treatment may become necessary. Shade and shape will be agreed together at the try-in stage; laboratory work takes several days and I will wear temporary teeth meanwhile. Porcelain and zirconia may fracture under impact or clenching; wearing a night guard if advised and attending regular check-ups are conditions of the guarantee.";

        // The KVKK, explicit consent and photo texts carry their own ending and date line and are
        // stored as written, without the shared treatment closing. They use {hasta}, {klinik} and
        // {tarih} but none of the treatment tokens such as {islemler} or {disler}.
        const string kvkkTr = "KİŞİSEL VERİLERİN KORUNMASI HAKKINDA AYDINLATMA METNİ\n\nHasta: {hasta}\n\n6698 sayılı Kişisel Verilerin Korunması Kanunu uyarınca veri sorumlusu {klinik} olarak; kimlik, iletişim, finans ve özel nitelikli kişisel veri olan sağlık verilerinizi (anamnez, muayene ve tedavi kayıtları, röntgen ve fotoğraflar) tıbbi teşhis, tedavi ve bakım hizmetlerinin yürütülmesi, randevu ve ödeme süreçlerinin yönetimi ile mevzuattan doğan saklama ve bildirim yükümlülüklerimizin yerine getirilmesi amaçlarıyla işliyoruz. Verileriniz yetkili kamu kurumları, protez laboratuvarı ve hukuken yetkili kişilerle, amaçla sınırlı olarak paylaşılabilir. Kanunun 11. maddesi kapsamındaki haklarınızı (bilgi talep etme, düzeltme, silme, itiraz vb.) kliniğimize yazılı olarak başvurarak kullanabilirsiniz.\n\nBu metni okuduğumu ve bilgilendirildiğimi beyan ederim.\nTarih: {tarih}";
        const string kvkkEn = "PRIVACY NOTICE (Turkish Personal Data Protection Law No. 6698)\n\nPatient: {hasta}\n\nAs data controller, {klinik} processes your identity, contact and financial data and your health data (medical history, examination and treatment records, X-rays and photographs) for the purposes of diagnosis, treatment and care, managing appointments and payments, and fulfilling legal retention and reporting obligations. Your data may be shared, limited to these purposes, with competent public authorities, the dental laboratory and legally authorised persons. You may exercise your rights under Article 11 (access, rectification, erasure, objection, etc.) by applying to the clinic in writing.\n\nI confirm that I have read this notice.\nDate: {tarih}";
        // Explicit consent and photo permission exist only in Turkish, so RIZA and FOTO each get
        // exactly one row and no procedure below links to either code.
        const string rizaTr = "AÇIK RIZA BEYANI\n\nHasta: {hasta}\n\n{klinik} tarafından sağlık verilerimin tedavimin planlanması ve yürütülmesi amacıyla işlenmesine; tedavi planım, röntgenlerim ve tedavi özetimin, tarafımca bildirilen aracı kuruluş ve yurt dışındaki diş hekimimle paylaşılmak üzere yurt dışına aktarılmasına açık rızamla onay veriyorum. Rızamı her zaman geri alabileceğimi biliyorum.\n\nTarih: {tarih}";
        const string fotoTr = "FOTOĞRAF VE GÖRÜNTÜ KULLANIM İZNİ\n\nHasta: {hasta}\n\nTedavim öncesi ve sonrasında çekilen ağız içi ve gülüş fotoğraflarımın, yüzüm tanınmayacak biçimde, {klinik} tarafından mesleki eğitim, bilimsel sunum ve tanıtım (web sitesi, sosyal medya) amacıyla kullanılmasına izin veriyorum. İznimi dilediğim zaman geri alabilirim.\n\nTarih: {tarih}";

        (string kod, string ad, string tur, string dil, string icerik)[] sablonlar =
        {
            ("GENEL", "Genel diş tedavisi onamı", "tedavi_onami", "tr", genelTr + tr),
            ("GENEL", "General dental treatment consent (EN)", "tedavi_onami", "en", genelEn + en),
            ("IMPLANT", "İmplant cerrahisi onamı", "tedavi_onami", "tr", implantTr + tr),
            ("IMPLANT", "Dental implant surgery consent (EN)", "tedavi_onami", "en", implantEn + en),
            ("CERRAHI", "Diş çekimi ve küçük cerrahi onamı", "tedavi_onami", "tr", cerrahiTr + tr),
            ("CERRAHI", "Tooth extraction and minor surgery consent (EN)", "tedavi_onami", "en", cerrahiEn + en),
            ("ENDO", "Kanal tedavisi onamı", "tedavi_onami", "tr", endoTr + tr),
            ("PROTEZ", "Kron, köprü ve lamina onamı", "tedavi_onami", "tr", protezTr + tr),
            ("PROTEZ", "Crown, bridge and veneer consent (EN)", "tedavi_onami", "en", protezEn + en),
            ("KVKK", "KVKK aydınlatma metni", "kvkk_aydinlatma", "tr", kvkkTr),
            ("KVKK", "Privacy notice (KVKK) (EN)", "kvkk_aydinlatma", "en", kvkkEn),
            ("RIZA", "Açık rıza beyanı (sağlık verisi ve yurt dışına aktarım)", "acik_riza", "tr", rizaTr),
            ("FOTO", "Fotoğraf paylaşım izni", "fotograf_izni", "tr", fotoTr),
        };

        // One options object is reused for all thirteen template saves and all thirty-five
        // procedure saves, so every seeded row is written with the same Sessiz and Denetim
        // settings.
        var secenek = new CY.Veri.KaydetSecenek { Sessiz = true, Denetim = false };
        // Maps a template code such as IMPLANT to the id returned for its Turkish row. Ordinal
        // comparison means a procedure's consent code must match in exact case and spelling to
        // find its template.
        var tr2id = new Dictionary<string, long>(StringComparer.Ordinal);
        // Rows are saved in array order, with Turkish before English for each code, thirteen in
        // all.
        foreach (var (kod, ad, tur, dil, icerik) in sablonlar)
        {
            // The id returned by Kaydet is kept for linking. Each row is marked active, and its
            // onaylayan column receives a fixed note saying the text is a sample still needing
            // approval; the template keeps that note until someone edits the row.
            var id = app.Kaydet("onam_sablon", new CY.Veri.Kayit
            {
                ["kod"] = kod, ["ad"] = ad, ["tur"] = tur, ["dil"] = dil, ["icerik"] = icerik,
                ["onaylayan"] = "Örnek metin — klinik hukuk danışmanı ve mesul müdür onayından geçirilmelidir",
                ["aktif"] = 1
            }, secenek: secenek);
            // Only Turkish ids are recorded, and only the first one per code, so procedures always
            // link to the Turkish template. For example, GENEL maps to the id of the first row
            // saved, while the following GENEL English row is skipped by the dil check. The
            // ContainsKey test only matters if a code ever gets two Turkish rows.
            if (dil == "tr" && !tr2id.ContainsKey(kod)) tr2id[kod] = id;
        }

        // Short aliases for template codes. Their values must equal the kod strings in the
        // template array, since a mismatch would make the lookup fail and leave onam_sablon_id
        // null without any error. GENEL is written out literally in the rows instead of through an
        // alias.
        const string CER = "CERRAHI", PRO = "PROTEZ", ENDO = "ENDO", IMP = "IMPLANT";

        // (kod, TR ad, EN ad, kategori, uygulama, sonuc, TRY, EUR, GBP, tdb, kdv, sure, lab, malzeme, grup, onamKod, garanti, kontrol)
        (string kod, string tr, string en, string kat, string uyg, string sonuc, decimal tl, decimal eur, decimal gbp, decimal tdb, int kdv, int? sure, decimal lab, decimal mlz, string grup, string? onam, int garanti, int kontrol)[] islemler =
        {
            ("MUA", "Muayene ve tedavi planlaması", "Examination and treatment planning", "muayene", "agiz", "yok", 1500m, 40m, 35m, 1200m, 10, 20, 0, 0, "genel", null, 0, 0),
            ("KON", "Kontrol muayenesi", "Check-up examination", "muayene", "agiz", "yok", 800m, 25m, 20m, 600m, 10, 15, 0, 0, "genel", null, 0, 0),
            ("PAN", "Panoramik röntgen", "Panoramic X-ray", "radyoloji", "agiz", "yok", 1000m, 30m, 25m, 800m, 10, 10, 0, 0, "genel", null, 0, 0),
            ("PER", "Periapikal röntgen", "Periapical X-ray", "radyoloji", "dis", "yok", 350m, 10m, 10m, 280m, 10, 5, 0, 0, "genel", null, 0, 0),
            ("CBCT", "Konik ışınlı tomografi (CBCT)", "CBCT scan", "radyoloji", "cene", "yok", 3000m, 80m, 70m, 2400m, 10, 15, 0, 0, "genel", null, 0, 0),
            ("DTS", "Diş taşı temizliği (detertraj)", "Scaling and polishing", "periodontoloji", "agiz", "yok", 2500m, 60m, 50m, 2000m, 10, 40, 0, 50m, "genel", null, 0, 6),
            ("KUR", "Kapalı küretaj (kadran)", "Deep cleaning (per quadrant)", "periodontoloji", "cene", "yok", 3500m, 90m, 75m, 2800m, 10, 45, 0, 100m, "genel", "GENEL", 0, 3),
            ("FLR", "Fluorid uygulaması", "Fluoride application", "koruyucu", "agiz", "yok", 1200m, 30m, 25m, 900m, 10, 15, 0, 40m, "genel", null, 0, 6),
            ("FIS", "Fissür örtücü", "Fissure sealant", "pedodonti", "dis", "yok", 1100m, 30m, 25m, 850m, 10, 15, 0, 40m, "genel", null, 0, 6),
            ("SDD", "Süt dişi dolgusu", "Primary tooth filling", "pedodonti", "yuzey", "dolgu", 2200m, 55m, 45m, 1700m, 10, 30, 0, 80m, "genel", "GENEL", 1, 6),
            ("SDC", "Süt dişi çekimi", "Primary tooth extraction", "pedodonti", "dis", "eksik", 1500m, 40m, 35m, 1200m, 10, 20, 0, 50m, "cerrahi", CER, 0, 0),
            ("KD1", "Kompozit dolgu (tek yüzey)", "Composite filling (one surface)", "restoratif", "yuzey", "dolgu", 3000m, 80m, 70m, 2400m, 10, 30, 0, 150m, "genel", "GENEL", 1, 12),
            ("KD2", "Kompozit dolgu (iki yüzey)", "Composite filling (two surfaces)", "restoratif", "yuzey", "dolgu", 3800m, 100m, 85m, 3000m, 10, 40, 0, 200m, "genel", "GENEL", 1, 12),
            ("KN1", "Kanal tedavisi (tek kanal)", "Root canal treatment (one canal)", "endodonti", "dis", "kanal", 6500m, 170m, 145m, 5200m, 10, 60, 0, 400m, "genel", ENDO, 0, 6),
            ("KN3", "Kanal tedavisi (üç kanal)", "Root canal treatment (three canals)", "endodonti", "dis", "kanal", 11000m, 280m, 240m, 8800m, 10, 90, 0, 700m, "genel", ENDO, 0, 6),
            ("CEK", "Diş çekimi", "Tooth extraction", "cerrahi", "dis", "eksik", 2500m, 70m, 60m, 2000m, 10, 30, 0, 100m, "cerrahi", CER, 0, 0),
            ("GOM", "Gömülü yirmi yaş dişi çekimi", "Impacted wisdom tooth removal", "cerrahi", "dis", "eksik", 7500m, 200m, 170m, 6000m, 10, 60, 0, 300m, "cerrahi", CER, 0, 1),
            ("IMS", "İmplant (Straumann BLT)", "Dental implant (Straumann BLT)", "implant", "dis", "implant", 42000m, 900m, 780m, 30000m, 10, 60, 0, 11000m, "cerrahi", IMP, 10, 3),
            ("IMO", "İmplant (Osstem TSIII)", "Dental implant (Osstem TSIII)", "implant", "dis", "implant", 26000m, 550m, 480m, 20000m, 10, 60, 0, 5500m, "cerrahi", IMP, 10, 3),
            ("SNL", "Açık sinüs yükseltme", "Open sinus lift", "cerrahi", "cene", "yok", 25000m, 550m, 480m, 20000m, 10, 90, 0, 4500m, "cerrahi", IMP, 0, 3),
            ("GRF", "Kemik grefti uygulaması", "Bone graft", "cerrahi", "dis", "yok", 12000m, 260m, 230m, 9000m, 10, 30, 0, 3000m, "cerrahi", IMP, 0, 3),
            ("ZRK", "Zirkonyum kron", "Zirconia crown", "protez", "dis", "kron", 12000m, 250m, 220m, 9000m, 10, 45, 3500m, 0, "protez", PRO, 5, 6),
            ("EMX", "E-max kron", "E.max crown", "protez", "dis", "kron", 13500m, 280m, 245m, 10000m, 10, 45, 4000m, 0, "protez", PRO, 5, 6),
            ("MPK", "Metal destekli porselen kron", "Porcelain-fused-to-metal crown", "protez", "dis", "kron", 6500m, 150m, 130m, 5000m, 10, 45, 1600m, 0, "protez", PRO, 2, 6),
            ("IUK", "İmplant üstü zirkonyum kron", "Implant-supported zirconia crown", "protez", "dis", "implant_kron", 16000m, 330m, 290m, 12000m, 10, 45, 5000m, 2000m, "protez", PRO, 5, 6),
            ("LAM", "Porselen lamina (veneer)", "Porcelain veneer", "estetik", "dis", "veneer", 15000m, 300m, 260m, 11000m, 10, 45, 4500m, 0, "estetik", PRO, 5, 6),
            ("AO4", "All-on-4 hibrit protez (tek çene)", "All-on-4 hybrid prosthesis (one jaw)", "protez", "cene", "protez", 180000m, 3800m, 3300m, 140000m, 10, 120, 45000m, 0, "protez", PRO, 5, 6),
            ("TPR", "Tam protez (tek çene)", "Complete denture (one jaw)", "protez", "cene", "protez", 18000m, 400m, 350m, 14000m, 10, 45, 6000m, 0, "protez", PRO, 2, 6),
            ("GKR", "Geçici kron", "Temporary crown", "protez", "dis", "yok", 1800m, 40m, 35m, 1400m, 10, 20, 400m, 0, "protez", null, 0, 0),
            ("GPL", "Gece plağı", "Night guard", "protez", "cene", "yok", 5000m, 120m, 105m, 4000m, 10, 20, 1500m, 0, "protez", null, 1, 6),
            ("BYZ", "Ofis tipi beyazlatma", "In-office whitening", "estetik", "agiz", "yok", 9000m, 200m, 175m, 7000m, 10, 60, 0, 1500m, "estetik", null, 0, 0),
            ("DSD", "Dijital gülüş tasarımı", "Digital smile design", "estetik", "agiz", "yok", 6000m, 150m, 130m, 0, 10, 45, 1000m, 0, "estetik", null, 0, 0),
            ("SPL", "Şeffaf plak ortodonti (tam tedavi)", "Clear aligner treatment (full)", "ortodonti", "agiz", "yok", 120000m, 2800m, 2400m, 90000m, 10, 30, 35000m, 0, "ortodonti", null, 0, 3),
            ("OTL", "Otel konaklama (gece, kahvaltı dahil)", "Hotel stay (per night, breakfast)", "turizm_hizmeti", "hizmet", "yok", 3000m, 65m, 55m, 0, 10, null, 0, 0, "hakedis_disi", null, 0, 0),
            ("TRF", "VIP havalimanı transferi", "VIP airport transfer", "turizm_hizmeti", "hizmet", "yok", 2000m, 45m, 40m, 0, 10, null, 0, 0, "hakedis_disi", null, 0, 0),
        };
        // Each of the 35 procedures becomes one islem row. A zero in tdb, lab, mlz, garanti or
        // kontrol means the value is absent and is stored as null, while prices and VAT rate are
        // stored exactly as given. For example, KD1 stores 150 as malzeme_maliyeti, null
        // lab_maliyeti, garanti_yil 1, kontrol_ay 12 and the id of the Turkish GENEL template. OTL
        // stores null tdb_fiyat, null sure_dk, no template and komisyon_disi 1.
        foreach (var i in islemler)
        {
            // Casting the kept value to object gives both branches of each conditional a common
            // type, so null can be stored in place of a zero. The template link needs a non-null
            // consent code that is also present in tr2id; otherwise the column is null.
            // komisyon_disi follows the category, not hakedis_grubu, so every turizm_hizmeti row
            // is flagged whatever group it has.
            app.Kaydet("islem", new CY.Veri.Kayit
            {
                ["kod"] = i.kod, ["ad"] = i.tr, ["ad_en"] = i.en, ["kategori"] = i.kat,
                ["uygulama"] = i.uyg, ["sonuc_durumu"] = i.sonuc,
                ["fiyat_try"] = i.tl, ["fiyat_eur"] = i.eur, ["fiyat_gbp"] = i.gbp,
                ["tdb_fiyat"] = i.tdb != 0 ? (object)i.tdb : null,
                ["kdv_orani"] = i.kdv, ["sure_dk"] = i.sure,
                ["lab_maliyeti"] = i.lab != 0 ? (object)i.lab : null,
                ["malzeme_maliyeti"] = i.mlz != 0 ? (object)i.mlz : null,
                ["hakedis_grubu"] = i.grup,
                ["onam_sablon_id"] = i.onam != null && tr2id.TryGetValue(i.onam, out var o) ? o : null,
                ["garanti_yil"] = i.garanti != 0 ? (object)i.garanti : null,
                ["kontrol_ay"] = i.kontrol != 0 ? (object)i.kontrol : null,
                ["komisyon_disi"] = i.kat == "turizm_hizmeti" ? 1 : 0,
                ["aktif"] = 1
            }, secenek: secenek);
        }
    }
}
