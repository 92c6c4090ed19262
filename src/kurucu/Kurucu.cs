/*
 * Installs a browser extension from a zip package into a local folder. Kur drives the whole run:
 * it picks a package (downloaded if possible, otherwise the embedded one), checks that its
 * manifest names this extension, chooses a target folder, backs up any previous install, writes
 * every file and deletes stale ones, then reads them back to verify. Kur fills a Sonuc as it goes.
 * Main then writes that result to a key=value file if asked and, unless silent, shows the Rehber
 * window. If any step throws after the backup, the backup is copied back and the error reaches
 * Main. Every step logs through Yaz to one temp-folder log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// UYAP Evrak İndirici için tek tıkla kurulum.
///
/// Eklentinin paketi indirilir (olmazsa kurucunun içindeki kullanılır), bir klasöre açılır,
/// önceki sürüm varsa yedeklenir, tarayıcıya nasıl yükleneceği gösterilir.
/// </summary>
internal static class Kurucu
{
    /// <summary>Zip arşivinde her şey bu klasörün altında yer alır (paketle aynı biçim).</summary>
    private const string UST = "uyap-evrak-indirici/";

    /// <summary>Önceki kurulum ve paket bu ad önekiyle tanınır.</summary>
    private const string AD_ONEKI = "UYAP Evrak Indirici";

    /// <summary>İndirilecek paketin adresi; --paket-adresi &lt;adres&gt; ile değiştirilebilir.
    /// Adres “yok” ise yalnız gömülü paket kurulur.</summary>
    private const string PAKET_ADRESI = "https://paket-sunucusu.example/indir/uyap-evrak-indirici.zip";

    /// <summary>Güvenlik sınırı: indirilen paketin en büyük boyutu.</summary>
    private const long EN_COK_ZIP = 20L * 1024 * 1024;

    /// <summary>Güvenlik sınırı: bir parçanın paketteki boyutu.</summary>
    private const long EN_COK_DOSYA = 10L * 1024 * 1024;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    /// <summary>Kurulum günlüğü.</summary>
    public static readonly string Gunluk = Path.Combine(Path.GetTempPath(), "uyap-evrak-indirici-kurulum.log");

    /// <summary>
    /// Appends one timestamped UTF-8 line to the log. Any error is swallowed, so a locked or
    /// unwritable log never interrupts the install.
    /// </summary>
    public static void Yaz(string m)
    {
        try
        {
            File.AppendAllText(Gunluk,
                "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + m + "\r\n", Encoding.UTF8);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Exit code 0 means the files are installed. 1 means Kur threw, or a screenshot run could not
    /// show its window.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        Ayarlar a = Ayarlar.Oku(args);
        Yaz("kurucu basladi" + (args.Length > 0 ? ": " + string.Join(" ", args) : ""));

        Sonuc sonuc;
        try
        {
            sonuc = Kur(a);
        }
        catch (Exception x)
        {
            Yaz("HATA: " + x);
            // On failure the result file holds only the error line, and it is written before any
            // dialog so silent callers can read it.
            if (a.SonucDosyasi != null)
                SonucYaz(a.SonucDosyasi, null, x.Message);
            // Screenshot runs (Resim set) never show the error box, even without --sessiz.
            if (!a.Sessiz && a.Resim == null)
                MessageBox.Show("Kurulum tamamlanamadı: " + x.Message + "\n\nAyrıntı: " + Gunluk,
                    "UYAP Evrak İndirici — Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        if (a.SonucDosyasi != null)
            SonucYaz(a.SonucDosyasi, sonuc, null);

        // Silent and dry runs end here, before any Windows Forms setup.
        if (a.Sessiz)
            return 0;

        // A failure here only costs DPI scaling, so it is ignored.
        try { SetProcessDPIAware(); }
        catch (Exception) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Pencerede yakalanmayan hata aşağıdaki catch'e düşer.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        try
        {
            Application.Run(new Rehber(sonuc, a));
        }
        catch (Exception x)
        {
            Yaz("pencere hatasi: " + x);
            if (a.Resim != null)
                return 1; // test pencereyi gösteremedi, kurulum yine de tamam
            // Fallback when the guide window fails: plain manual loading steps for the folder just
            // written.
            MessageBox.Show(
                "Dosyalar hazır: " + sonuc.Klasor + "\n\n" +
                "1. Chrome'da sağ üstteki üç nokta → Uzantılar → Uzantıları yönet.\n" +
                "2. Sağ üstte “Geliştirici modu”nu açın.\n" +
                "3. “Paketlenmemiş öğe yükle” → yukarıdaki klasörü seçin.",
                "UYAP Evrak İndirici — Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        return 0;
    }

    // --- kurulum -------------------------------------------------------

    private static Sonuc Kur(Ayarlar a)
    {
        // s gathers every detail of the run and is what Main reports.
        var s = new Sonuc();

        // Denetle has already ensured manifest.json exists with string "version" and "name"
        // fields, so the lookups below cannot fail.
        var dosyalar = PaketSec(a, s);
        string mf = Metin(dosyalar["manifest.json"]);
        string yeniSurum = Alan(mf, "version");
        // Kept escaped so AdiDegistir can find this exact text in the manifest and splice in
        // another name.
        string yeniHam = Alan(mf, "name"); // ham (çözülmemiş)
        Yaz("paket: " + s.Kaynak + ", surum " + yeniSurum + ", " + dosyalar.Count + " dosya");

        string[] eski;
        // eski is [version, raw name] of the install already in the target folder, or null for a
        // first install.
        string hedef = HedefSec(a, out eski);
        s.Klasor = hedef;
        s.Surum = yeniSurum;
        s.Guncelleme = eski != null;
        s.EskiSurum = eski != null ? eski[0] : null;
        Yaz("hedef: " + hedef + (eski != null ? " (guncelleme, eski surum " + eski[0] + ")" : " (ilk kurulum)"));

        // The name is kept when the old install's raw name differs from the new one yet still
        // decodes to the known prefix. Example: old "UYAP Evrak Indirici Büro", new "UYAP Evrak
        // İndirici" → the old name is written into the new manifest and AdKorundu is set.
        bool korunanVar = eski != null && eski[1] != null && eski[1] != yeniHam && BizimAd(Coz(eski[1]));
        string adHam = korunanVar ? eski[1] : yeniHam;
        if (korunanVar)
            s.AdKorundu = true;
        s.Ad = Coz(adHam);

        // Dry run: folder, names and browser are worked out, but nothing is written. HedefSec also
        // skips its write probe in this mode.
        if (a.Kuru)
        {
            s.Tarayici = TarayiciBul();
            Yaz("kuru: hicbir sey yazilmadi");
            return s;
        }

        Directory.CreateDirectory(hedef);

        // The backup is taken before any file is overwritten, and its path goes into s.Yedek so
        // the catch below can restore from it.
        if (eski != null)
            s.Yedek = Yedekle(hedef, eski[0], a.YedekKok);

        // Önceki sürümden kalan, artık paketlenmeyen dosyalar silinir.
        var liste = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var kv in dosyalar)
            {
                byte[] icerik = kv.Value;
                // Only the manifest is ever rewritten. All other files are written exactly as
                // packaged.
                if (korunanVar && kv.Key.Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
                    icerik = AdiDegistir(icerik, yeniHam, adHam);
                liste[kv.Key] = icerik;
                DosyaYaz(Path.Combine(hedef, kv.Key), icerik);
            }

            // Runs only on an update. It looks at top-level files that are absent from the package
            // and have one of the known extensions. A file that cannot be deleted is logged and
            // left in place.
            if (eski != null)
                foreach (string yol in Directory.GetFiles(hedef))
                {
                    string ad = Path.GetFileName(yol);
                    if (liste.ContainsKey(ad) || !EklentiDosyasi(ad))
                        continue;
                    try
                    {
                        File.Delete(yol);
                        s.Silinen.Add(ad);
                        Yaz("onceki surumden kalan dosya silindi: " + ad);
                    }
                    catch (Exception x)
                    {
                        Yaz("silinemedi: " + ad + " (" + x.Message + ")");
                    }
                }

            // Tarayıcı eklenti klasöründen okuyacak; doğrula.
            foreach (var kv in liste)
                if (!Esit(File.ReadAllBytes(Path.Combine(hedef, kv.Key)), kv.Value))
                    throw new Exception("yazılan dosya doğrulanamadı: " + kv.Key);
        }
        catch (Exception)
        {
            // On a first install there is no backup and nothing is restored. Otherwise every
            // backed-up file is copied back over the target. The exception is rethrown either way,
            // so Main reports the failure.
            if (s.Yedek != null)
                GeriKoy(s.Yedek, hedef);
            throw;
        }
        // Counts distinct file names written, not zip entries.
        s.Dosya = liste.Count;

        s.Tarayici = TarayiciBul();
        Yaz("tamam: " + s.Dosya + " dosya, surum " + s.Surum + ", ad " + s.Ad
            + (s.Yedek != null ? ", yedek " + s.Yedek : "")
            + ", tarayici " + (s.Tarayici == null ? "yok" : s.Tarayici.Ad + " " + s.Tarayici.Yol));
        return s;
    }

    // --- paket ---------------------------------------------------------

    /// <summary>Önce indirilen paket; indirilemez ya da geçersizse kurucunun içindeki.</summary>
    private static Dictionary<string, byte[]> PaketSec(Ayarlar a, Sonuc s)
    {
        // The embedded package is read and checked on every run, even when a download later
        // succeeds, so GomuluSurum is always reported and a broken embedded package stops the
        // install.
        var gomulu = Denetle(PaketiOku(GomuluZip()), "kurucunun içindeki paket");
        s.GomuluSurum = Alan(Metin(gomulu["manifest.json"]), "version");
        s.Kaynak = "gömülü";

        // An address given on the command line wins. The literal "yok" skips the network entirely.
        string adres = a.PaketAdresi ?? PAKET_ADRESI;
        if (adres == "yok")
            return gomulu;
        try
        {
            // Any failure here falls back to the embedded package, with the message kept for the
            // result file: network error, size limit, bad zip, unexpected layout or wrong
            // manifest.
            byte[] zip = Indir(adres);
            var p = Denetle(PaketiOku(zip), "indirilen paket");
            s.Kaynak = "indirildi";
            Yaz("paket indirildi: " + adres + " (" + zip.Length + " bayt)");
            return p;
        }
        catch (Exception x)
        {
            s.IndirmeHatasi = x.Message;
            Yaz("paket indirilemedi, gomulu kurulacak: " + adres + " (" + x.Message + ")");
            return gomulu;
        }
    }

    /// <summary>Paket bu eklentinin değilse hiçbir şeye dokunulmaz.</summary>
    private static Dictionary<string, byte[]> Denetle(Dictionary<string, byte[]> p, string etiket)
    {
        // Requires manifest.json, string version and name fields, and a decoded name starting with
        // the known prefix. The dictionary is returned unchanged.
        byte[] b;
        if (!p.TryGetValue("manifest.json", out b))
            throw new Exception(etiket + ": manifest.json yok");
        string mf = Metin(b);
        string surum = Alan(mf, "version");
        string ad = Alan(mf, "name");
        if (surum == null || ad == null)
            throw new Exception(etiket + ": manifest okunamadı");
        if (!BizimAd(Coz(ad)))
            throw new Exception(etiket + ": UYAP Evrak İndirici değil (" + Coz(ad) + ")");
        return p;
    }

    private static byte[] GomuluZip()
    {
        // The resource stream is null when no resource named "paket.zip" is embedded.
        using (Stream k = Assembly.GetExecutingAssembly().GetManifestResourceStream("paket.zip"))
        {
            if (k == null)
                throw new Exception("kurucunun içinde eklenti paketi yok");
            using (var m = new MemoryStream())
            {
                k.CopyTo(m);
                return m.ToArray();
            }
        }
    }

    private static byte[] Indir(string adres)
    {
        try
        {
            // Adds TLS 1.2 to the enabled protocols without dropping others. Failure here is
            // ignored and the request is still tried.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
        catch (Exception) { }
        var istek = (HttpWebRequest)WebRequest.Create(adres);
        // Both limits are in milliseconds, 20 seconds each, one for getting the response and one
        // for every read.
        istek.Timeout = 20000;
        istek.ReadWriteTimeout = 20000;
        istek.UserAgent = "UYAP-Evrak-Indirici-Kurucu";
        using (var r = istek.GetResponse())
        using (Stream ak = r.GetResponseStream())
        using (var m = new MemoryStream())
        {
            var tampon = new byte[65536];
            int n;
            while ((n = ak.Read(tampon, 0, tampon.Length)) > 0)
            {
                m.Write(tampon, 0, n);
                // Checked after each chunk, so at most one 64 KiB buffer beyond the 20 MiB limit
                // is held before the download is abandoned.
                if (m.Length > EN_COK_ZIP)
                    throw new Exception("paket beklenenden büyük");
            }
            return m.ToArray();
        }
    }

    private static Dictionary<string, byte[]> PaketiOku(byte[] zip)
    {
        var d = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        using (var arsiv = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
        {
            // Archives with more than 200 entries are rejected before any entry is read.
            if (arsiv.Entries.Count > 200)
                throw new Exception("paket düzeni beklenmedik: çok fazla dosya");
            foreach (ZipArchiveEntry e in arsiv.Entries)
            {
                if (e.FullName.EndsWith("/"))
                    continue;
                // Names outside the top folder become empty and are rejected below. Example:
                // "uyap-evrak-indirici/manifest.json" → "manifest.json", while
                // "uyap-evrak-indirici/img/a.png" fails on its slash.
                string ad = e.FullName.StartsWith(UST, StringComparison.Ordinal) ? e.FullName.Substring(UST.Length) : "";
                // Alt klasör, .. ya da gizli dosya kabul edilmez: paket düz.
                if (ad.Length == 0 || ad.IndexOf('/') >= 0 || ad.IndexOf('\\') >= 0 || ad.StartsWith("."))
                    throw new Exception("paket düzeni beklenmedik: " + e.FullName);
                // Uses the uncompressed size recorded in the entry.
                if (e.Length > EN_COK_DOSYA)
                    throw new Exception("paket düzeni beklenmedik: " + e.FullName + " çok büyük");
                using (Stream ak = e.Open())
                using (var m = new MemoryStream())
                {
                    ak.CopyTo(m);
                    // Keys ignore case, so two entries differing only in case leave the later one.
                    d[ad] = m.ToArray();
                }
            }
        }
        return d;
    }

    // --- hedef ---------------------------------------------------------

    /// <summary>Kurulumun arandığı ve yapılabileceği klasörler.</summary>
    private static string[] BilinenKlasorler()
    {
        // Uses the root of the Windows drive, or C:\ when it cannot be found.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string kok = windows.Length > 0 ? Path.GetPathRoot(windows) : null;
        if (string.IsNullOrEmpty(kok))
            kok = "C:\\";
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new string[]
        {
            Path.Combine(kok, "UYAP Evrak İndirici"),
            Path.Combine(kok, "uyap-evrak-indirici"),
            Path.Combine(local, "UYAP Evrak İndirici"),
        };
    }

    /// <summary>
    /// Order matters: HedefSec installs new copies only at indexes 0 and 2, while index 1 is only
    /// recognised as an existing install.
    /// </summary>
    private static string HedefSec(Ayarlar a, out string[] eski)
    {
        eski = null;
        // An explicit target is used whether or not it exists. It is refused when its manifest has
        // a name that is missing, unreadable, or not this extension's.
        if (a.Hedef != null)
        {
            string h = Path.GetFullPath(a.Hedef);
            var k = KuruluOku(h);
            if (k != null && !BizimAd(k[1] != null ? Coz(k[1]) : null))
                throw new Exception("“" + h + "” klasöründe başka bir eklenti var; dokunulmadı.");
            eski = k;
            return h;
        }

        string[] yollar = BilinenKlasorler();

        // 1. Zaten kurulu olan.
        foreach (string y in yollar)
        {
            // The first known folder holding this extension's manifest is updated in place.
            var k = KuruluOku(y);
            if (k != null && BizimAd(k[1] != null ? Coz(k[1]) : null))
            {
                eski = k;
                return y;
            }
        }

        // 2. Önce sürücü kökü, yazılamazsa kullanıcı klasörü.
        foreach (int i in new int[] { 0, 2 })
            if (KuruluOku(yollar[i]) == null && (a.Kuru || YazilabilirMi(yollar[i])))
                return yollar[i];

        throw new Exception("kurulacak klasör oluşturulamadı (" + yollar[0] + ")");
    }

    /// <summary>[sürüm, ham adı] ya da null.</summary>
    private static string[] KuruluOku(string klasor)
    {
        // Null means there is no manifest at all. An array whose entries may be null means a
        // manifest exists but a field could not be read.
        string mf = Path.Combine(klasor, "manifest.json");
        if (!File.Exists(mf))
            return null;
        try
        {
            string m = Metin(File.ReadAllBytes(mf));
            return new string[] { Alan(m, "version"), Alan(m, "name") };
        }
        catch (Exception x)
        {
            // Okunamayan manifest bu eklentinin sayılmaz.
            Yaz("manifest okunamadi: " + mf + " (" + x.Message + ")");
            return new string[2];
        }
    }

    /// <summary>Görünen ad bu eklentinin adıyla mı başlıyor (İ, I sayılır).</summary>
    private static bool BizimAd(string gorunen)
    {
        // Ordinal ignore-case does not fold dotted capital İ to I, so it is replaced first.
        // Example: "UYAP Evrak İndirici" → "UYAP Evrak Indirici", which matches the prefix.
        return gorunen != null
            && gorunen.Replace('İ', 'I').StartsWith(AD_ONEKI, StringComparison.OrdinalIgnoreCase);
    }

    private static bool YazilabilirMi(string klasor)
    {
        try
        {
            Directory.CreateDirectory(klasor);
            // The probe file name carries the process id. The folder created above stays in place
            // either way.
            string d = Path.Combine(klasor, ".yazma-denemesi-" + Process.GetCurrentProcess().Id);
            File.WriteAllText(d, "x");
            File.Delete(d);
            return true;
        }
        catch (Exception x)
        {
            Yaz("yazilamiyor: " + klasor + " (" + x.Message + ")");
            return false;
        }
    }

    // --- yedek / geri al -----------------------------------------------

    private static string Yedekle(string hedef, string eskiSurum, string kok)
    {
        if (kok == null)
            kok = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "UYAP Evrak İndirici yedekleri");
        // Non-alphanumeric characters other than dots become underscores, e.g. version "1.2/beta"
        // → "1.2_beta". A missing version gives "eski". The timestamp has second resolution, and a
        // repeat in the same second overwrites into the same folder.
        string ad = (string.IsNullOrEmpty(eskiSurum) ? "eski" : Regex.Replace(eskiSurum, "[^0-9A-Za-z.]", "_"))
            + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss");
        string t = Path.Combine(kok, ad);
        Directory.CreateDirectory(t);
        foreach (string yol in Directory.GetFiles(hedef))
            File.Copy(yol, Path.Combine(t, Path.GetFileName(yol)), true);
        Yaz("yedek: " + t);
        return t;
    }

    private static void GeriKoy(string yedek, string hedef)
    {
        // Errors are only logged, so the exception that triggered the restore is the one that
        // propagates.
        try
        {
            foreach (string yol in Directory.GetFiles(yedek))
                File.Copy(yol, Path.Combine(hedef, Path.GetFileName(yol)), true);
            Yaz("hata sonrasi onceki surum geri kondu: " + yedek);
        }
        catch (Exception e)
        {
            Yaz("geri konamadi: " + e.Message);
        }
    }

    // --- dosya ---------------------------------------------------------

    /// <summary>Önceki sürümün artık paketlenmemiş dosyalarını silerken yalnız bilinen
    /// uzantılılara dokun (kullanıcının koyduğu başka dosyalar kalır).</summary>
    private static bool EklentiDosyasi(string ad)
    {
        // Dot files are never deleted. The extension check ignores case, and ".yeni" covers
        // temporary files that DosyaYaz left behind.
        if (ad.StartsWith("."))
            return false;
        string u = Path.GetExtension(ad).ToLowerInvariant();
        return Array.IndexOf(new string[] { ".js", ".html", ".css", ".json", ".txt", ".md", ".png", ".svg", ".yeni" }, u) >= 0;
    }

    private static void DosyaYaz(string yol, byte[] icerik)
    {
        // Önce geçici adla, sonra taşı: yarım yazılmış dosyayı tarayıcı okuyabilirdi.
        string gecici = yol + ".yeni";
        // The read-only flag is cleared so Delete succeeds. The old file is deleted first because
        // File.Move does not overwrite.
        File.WriteAllBytes(gecici, icerik);
        if (File.Exists(yol))
        {
            FileAttributes h = File.GetAttributes(yol);
            if ((h & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(yol, h & ~FileAttributes.ReadOnly);
            File.Delete(yol);
        }
        File.Move(gecici, yol);
    }

    private static bool Esit(byte[] x, byte[] y)
    {
        if (x.Length != y.Length)
            return false;
        for (int i = 0; i < x.Length; i++)
            if (x[i] != y[i])
                return false;
        return true;
    }

    // --- Değer alma desenleri -----------------------------------------

    private static string Metin(byte[] bayt)
    {
        // GetString does not drop a byte-order mark, so a leading U+FEFF is removed by hand.
        // Invalid bytes become replacement characters.
        string s = new UTF8Encoding(false).GetString(bayt);
        return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
    }

    private static string AlanDeseni(string ad)
    {
        // Matches "key" : "value" with escaped characters allowed inside, capturing the raw text
        // between the quotes. Non-string values do not match, and the first match anywhere in the
        // text wins, at any nesting depth.
        return "\"" + Regex.Escape(ad) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"";
    }

    /// <summary>Ham (çözülmemiş) değer.</summary>
    private static string Alan(string json, string ad)
    {
        Match m = Regex.Match(json, AlanDeseni(ad));
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Manifest'te yalnız "name" değerinin ham metni değiştirilir.</summary>
    private static byte[] AdiDegistir(byte[] manifest, string eskiHam, string yeniHam)
    {
        string json = Metin(manifest);
        Match m = Regex.Match(json, AlanDeseni("name"));
        // The match must equal the raw name read earlier, so exactly that value is replaced. The
        // rest of the text is kept as is, though any byte-order mark is dropped.
        if (!m.Success || m.Groups[1].Value != eskiHam)
            throw new Exception("manifest adı değiştirilemedi");
        Group g = m.Groups[1];
        return new UTF8Encoding(false).GetBytes(json.Substring(0, g.Index) + yeniHam + json.Substring(g.Index + g.Length));
    }

    /// <summary>JSON'daki \uXXXX, \n, \t, \r ve diğer kaçışlar çözülür.</summary>
    private static string Coz(string ham)
    {
        var uretilen = new StringBuilder();
        for (int i = 0; i < ham.Length; i++)
        {
            char c = ham[i];
            // A backslash at the very end is kept as a plain character.
            if (c != '\\' || i + 1 >= ham.Length)
            {
                uretilen.Append(c);
                continue;
            }
            char k = ham[++i];
            if (k == 'n') uretilen.Append('\n');
            else if (k == 't') uretilen.Append('\t');
            else if (k == 'r') uretilen.Append('\r');
            else if (k == 'u' && i + 4 < ham.Length)
            {
                uretilen.Append((char)Convert.ToInt32(ham.Substring(i + 1, 4), 16));
                i += 4;
            }
            else
                uretilen.Append(k);
        }
        return uretilen.ToString();
    }

    // --- tarayıcı ------------------------------------------------------

    /// <summary>Chrome, yoksa Edge. Önce kayıt defterindeki App Paths'e, sonra bilinen
    /// klasörlere bakılır.</summary>
    private static Tarayici TarayiciBul()
    {
        // Chrome is preferred over Edge. Sayfa is the extensions page the guide points to.
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        string chrome = UygulamaYolu("chrome.exe", new string[] {
            Path.Combine(pf, "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(pf86, "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(local, "Google\\Chrome\\Application\\chrome.exe"),
        });
        if (chrome != null)
            return new Tarayici { Ad = "Chrome", Yol = chrome, Sayfa = "chrome://extensions/" };

        string edge = UygulamaYolu("msedge.exe", new string[] {
            Path.Combine(pf86, "Microsoft\\Edge\\Application\\msedge.exe"),
            Path.Combine(pf, "Microsoft\\Edge\\Application\\msedge.exe"),
        });
        if (edge != null)
            return new Tarayici { Ad = "Edge", Yol = edge, Sayfa = "edge://extensions/" };

        return null;
    }

    private static string UygulamaYolu(string exe, string[] olasi)
    {
        string[] anahtarlar = new string[] {
            "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\",
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\",
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\App Paths\\",
        };
        foreach (string anahtar in anahtarlar)
        {
            try
            {
                // Reads the key's default value. GetValue returns null when the key is missing,
                // and access errors are caught below.
                string dosya = Registry.GetValue(anahtar + exe, "", null) as string;
                if (!string.IsNullOrEmpty(dosya))
                {
                    // Surrounding quotes are removed and environment variables expanded, and the
                    // path is accepted only if the file exists.
                    dosya = Environment.ExpandEnvironmentVariables(dosya.Trim().Trim('"'));
                    if (File.Exists(dosya))
                        return dosya;
                }
            }
            catch (Exception) { }
        }
        // Fixed install paths are tried only after all three registry views fail.
        foreach (string o in olasi)
            if (File.Exists(o))
                return o;
        return null;
    }

    // --- sonuç dosyası -------------------------------------------------

    /// <summary>Sonuç anahtar=değer satırlarıyla dosyaya yazılır; hata varsa yalnız hata satırı.</summary>
    private static void SonucYaz(string dosya, Sonuc s, string hata)
    {
        var u = new StringBuilder();
        if (hata != null)
        {
            // Newlines in the message become spaces, so every key stays on one line.
            u.Append("hata=").Append(hata.Replace("\n", " ")).Append("\n");
        }
        else
        {
            u.Append("klasor=").Append(s.Klasor).Append("\n");
            u.Append("surum=").Append(s.Surum).Append("\n");
            u.Append("eski_surum=").Append(s.EskiSurum ?? "").Append("\n");
            u.Append("guncelleme=").Append(s.Guncelleme ? "1" : "0").Append("\n");
            u.Append("ad=").Append(s.Ad).Append("\n");
            u.Append("ad_korundu=").Append(s.AdKorundu ? "1" : "0").Append("\n");
            u.Append("yedek=").Append(s.Yedek ?? "").Append("\n");
            u.Append("dosya=").Append(s.Dosya).Append("\n");
            u.Append("silinen=").Append(string.Join(",", s.Silinen)).Append("\n");
            u.Append("tarayici=").Append(s.Tarayici == null ? "" : s.Tarayici.Ad + "|" + s.Tarayici.Yol).Append("\n");
            u.Append("kaynak=").Append(s.Kaynak).Append("\n");
            u.Append("gomulu_surum=").Append(s.GomuluSurum ?? "").Append("\n");
            u.Append("indirme_hatasi=").Append((s.IndirmeHatasi ?? "").Replace("\n", " ")).Append("\n");
        }
        try
        {
            // A failure to write the result file is ignored and does not change the exit code.
            File.WriteAllText(dosya, u.ToString(), new UTF8Encoding(false));
        }
        catch (Exception) { }
    }
}
