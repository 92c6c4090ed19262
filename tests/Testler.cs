// Kurucunun testleri: derlenmiş kurucu.exe, kullanıcının çalıştırdığı gibi Mono altında
// çalıştırılır ve sonuç dosyasına, yazılan klasörlere bakılır.
// Projenin kökünden: dotnet build src/kurucu -c Release && dotnet run tests/Testler.cs
#:property Nullable=disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Runs the compiled installer end to end under Mono and checks what it leaves behind: `Main`
/// builds test zips, starts two local HTTP servers and then runs each scenario through `Dene`.
/// `Dene` gives every scenario a fresh temporary folder, which becomes the installer's working
/// directory, HOME and TMPDIR. Scenarios drive the installer through `Kur`, which passes `--sessiz
/// --sonuc` and parses the key=value result file, or through `Calistir` directly for the windowed
/// run. The static pass and fail counters are shared by all scenarios and decide the exit code.
/// </summary>
internal static class Testler
{
    /// <summary>
    /// Resolved once, against the process working directory at startup.
    /// </summary>
    private static readonly string Exe = Path.GetFullPath("src/kurucu/bin/Release/net48/kurucu.exe");
    /// <summary>
    /// Pass and fail counts, incremented only by `Dene`.
    /// </summary>
    private static int gecen, kalan;

    /// <summary>stubs/ sunucusunun paketi (1.1.0) ve testin kendi zip'lerini sunan sunucu.</summary>
    private static string sahteAdres, zipAdresi;

    /// <summary>
    /// A manifest the installer treats as its own, at version 0.9.0, so an install over it counts
    /// as an update.
    /// </summary>
    private const string BIZIM_MANIFEST = "{\"name\": \"UYAP Evrak Indirici\", \"version\": \"0.9.0\"}";
    /// <summary>
    /// A manifest with a different name, which the installer must refuse to overwrite.
    /// </summary>
    private const string BASKA_MANIFEST = "{\"name\": \"Başka Eklenti\", \"version\": \"3.0.0\"}";

    private static int Main()
    {
        // A GUID-named folder keeps concurrent runs from sharing zips; the second server serves
        // this folder.
        string zipler = Path.Combine(Path.GetTempPath(), "kurucu-testi-zipler-" + Guid.NewGuid().ToString("N"));
        Zip(zipler, "baska-ad", "manifest.json", BASKA_MANIFEST);
        Zip(zipler, "alt-klasor", "manifest.json", BIZIM_MANIFEST, "alt/arka.js", "");
        Zip(zipler, "manifest-yok", "arka.js", "");
        // Two files, so the update writes `sayfa.js` after the manifest; `YazmaHatasi` relies on
        // that order.
        Zip(zipler, "iki-dosya", "manifest.json", BIZIM_MANIFEST.Replace("0.9.0", "1.2.0"), "sayfa.js", "");
        int kapi = BosKapi(), kapi2 = BosKapi();
        // `Sun` blocks until each port accepts connections, so no scenario starts before both
        // servers are listening.
        var sunucular = new[]
        {
            Sun(kapi, "bash", "stubs/paket-sunucusu/sun.sh", kapi.ToString()),
            Sun(kapi2, "python3", "-m", "http.server", kapi2.ToString(), "--bind", "127.0.0.1", "--directory", zipler),
        };
        sahteAdres = "http://127.0.0.1:" + kapi + "/uyap-evrak-indirici.zip";
        zipAdresi = "http://127.0.0.1:" + kapi2 + "/";
        try
        {
            Dene("ilk kurulum gömülü paketten", IlkKurulum);
            Dene("güncelleme sahte sunucudan: yedek, silinen, korunan ad", Guncelleme);
            Dene("indirme olmazsa gömülü paket", IndirmeHatasi);
            Dene("başka eklentinin klasörüne dokunulmaz", BaskaEklenti);
            Dene("kuru çalıştırma hiçbir şey yazmaz", Kuru);
            Dene("tarayıcı kayıt defterinden: Edge, ikisi varsa Chrome", TarayiciKaydi);
            Dene("rehber penceresi resme çekilir", Pencere);
            Dene("reddedilen indirilmiş paket yerine gömülü", ReddedilenPaketler);
            Dene("yazılamayan güncellemede yedek geri konur", YazmaHatasi);
            Dene("hedefsiz: bilinen klasörler", BilinenKlasorler);
        }
        finally
        {
            // The `true` argument kills each server's whole process tree.
            foreach (var p in sunucular)
                p.Kill(true);
            Directory.Delete(zipler, true);
        }
        Console.WriteLine(gecen + " passed, " + kalan + " failed");
        // Exit code 1 if any scenario failed, so a build script can detect failure.
        return kalan == 0 ? 0 : 1;
    }

    // --- işler ---------------------------------------------------------

    private static void IlkKurulum(string d)
    {
        // The address "yok" gives no usable download, so the installer must fall back to its
        // embedded 1.0.0 package with an empty download error.
        var s = Kur(d, 0, "--hedef", "K", "--paket-adresi", "yok");
        Bekle(s["klasor"] == Path.Combine(d, "K") && s["surum"] == "1.0.0" && s["guncelleme"] == "0"
            && s["dosya"] == "1" && s["kaynak"] == "gömülü" && s["indirme_hatasi"] == "", "sonuç alanları");
        Bekle(File.ReadAllText(Path.Combine(d, "K", "manifest.json")).Contains("\"1.0.0\""), "K'daki manifest");
    }

    private static void Guncelleme(string d)
    {
        // The old name is stored JSON-escaped in the manifest; the result field `ad` is expected
        // in its decoded form, proving the name was read and kept.
        string k = Path.Combine(d, "K"), eskiAd = "UYAP Evrak \\u0130ndirici (B\\u00fcro)";
        Yaz(k, "manifest.json", BIZIM_MANIFEST.Replace("UYAP Evrak Indirici", eskiAd), "eski.js", "//", "notlar.docx", "n");
        // The stub server supplies version 1.1.0; the backup root is redirected into the test
        // folder.
        var s = Kur(d, 0, "--hedef", "K", "--yedek-kok", Path.Combine(d, "Y"), "--paket-adresi", sahteAdres);
        Bekle(s["guncelleme"] == "1" && s["eski_surum"] == "0.9.0" && s["surum"] == "1.1.0"
            && s["kaynak"] == "indirildi" && s["silinen"] == "eski.js" && s["ad_korundu"] == "1"
            && s["ad"] == "UYAP Evrak İndirici (Büro)", "sonuç alanları");
        // Files not in the new package are deleted only when they came from the old package; the
        // user's document must survive.
        Bekle(!File.Exists(Path.Combine(k, "eski.js")) && File.Exists(Path.Combine(k, "notlar.docx")), "eski ve kullanıcı dosyası");
        string mf = File.ReadAllText(Path.Combine(k, "manifest.json"));
        Bekle(mf.Contains("\"" + eskiAd + "\"") && mf.Contains("\"1.1.0\""), "yeni manifest");
        string y = s["yedek"];
        Bekle(y.StartsWith(Path.Combine(d, "Y")) && File.Exists(Path.Combine(y, "eski.js"))
            && File.ReadAllText(Path.Combine(y, "manifest.json")).Contains("0.9.0"), "yedek");
    }

    private static void IndirmeHatasi(string d)
    {
        // `BosKapi` returns a port that was just released, so nothing listens there and the
        // download fails with a non-empty error.
        var s = Kur(d, 0, "--hedef", "K", "--paket-adresi", "http://127.0.0.1:" + BosKapi() + "/paket.zip");
        Bekle(s["kaynak"] == "gömülü" && s["surum"] == "1.0.0" && s["indirme_hatasi"] != "", "sonuç alanları");
    }

    private static void BaskaEklenti(string d)
    {
        string k = Path.Combine(d, "K");
        Yaz(k, "manifest.json", BASKA_MANIFEST);
        // Exit code 1 and a result file holding only `hata` are expected; the details go to the
        // log in the working folder.
        var s = Kur(d, 1, "--hedef", "K", "--paket-adresi", "yok");
        Bekle(s.ContainsKey("hata") && s.Count == 1, "hata satırı");
        // Exactly one entry must remain, the untouched foreign manifest.
        Bekle(Directory.GetFileSystemEntries(k).Length == 1
            && File.ReadAllText(Path.Combine(k, "manifest.json")) == BASKA_MANIFEST, "klasör olduğu gibi");
        Bekle(File.ReadAllText(Path.Combine(d, "uyap-evrak-indirici-kurulum.log")).Contains("HATA:"), "günlükte ayrıntı");
    }

    private static void Kuru(string d)
    {
        // A dry run still reports folder, version and name, but must create neither the target nor
        // anything under HOME/.local.
        var s = Kur(d, 0, "--kuru", "--hedef", "K", "--paket-adresi", "yok");
        Bekle(s["klasor"] == Path.Combine(d, "K") && s["surum"] == "1.0.0" && s["ad"] == "UYAP Evrak İndirici", "sonuç alanları");
        Bekle(!Directory.Exists(Path.Combine(d, "K")) && !Directory.Exists(Path.Combine(d, ".local")), "yazılan bir şey");
    }

    private static void TarayiciKaydi(string d)
    {
        // With only the first browser registered it is reported as "name|path"; after the second
        // is added, the second wins.
        string edge = Tarayici(d, "msedge.exe");
        var s = Kur(d, 0, "--kuru", "--hedef", "K", "--paket-adresi", "yok");
        Bekle(s["tarayici"] == "Edge|" + edge, "yalnız Edge");
        string chrome = Tarayici(d, "chrome.exe");
        s = Kur(d, 0, "--kuru", "--hedef", "K", "--paket-adresi", "yok");
        Bekle(s["tarayici"] == "Chrome|" + chrome, "Chrome ile Edge");
    }

    private static void Pencere(string d)
    {
        // Runs without `--sessiz` under a virtual display; `--resim` must produce a non-empty
        // screenshot and exit code 0.
        int kod = Calistir(d, true, "--hedef", "K", "--paket-adresi", "yok", "--resim", "rehber.png");
        Bekle(kod == 0 && new FileInfo(Path.Combine(d, "rehber.png")).Length > 0, "resim");
    }

    // --- kurallar ------------------------------------------------------

    private static void ReddedilenPaketler(string d)
    {
        // Each zip is paired with text its rejection message must contain; every case must still
        // succeed from the embedded package.
        foreach (var (zip, neden) in new[] { ("baska-ad", "UYAP Evrak İndirici değil"),
            ("alt-klasor", "paket düzeni beklenmedik"), ("manifest-yok", "manifest.json yok") })
        {
            // The target folder is named after the zip, so the three runs in one folder do not see
            // each other's installs.
            var s = Kur(d, 0, "--hedef", zip, "--paket-adresi", zipAdresi + zip + ".zip");
            Bekle(s["kaynak"] == "gömülü" && s["surum"] == "1.0.0" && s["indirme_hatasi"].Contains(neden), zip);
        }
    }

    private static void YazmaHatasi(string d)
    {
        string k = Path.Combine(d, "K");
        Yaz(k, "manifest.json", BIZIM_MANIFEST);
        // A directory with that file name makes the write of `sayfa.js` fail after the new
        // manifest is written. Exit code 1 is expected, and the original manifest must be restored
        // from the backup.
        Directory.CreateDirectory(Path.Combine(k, "sayfa.js")); // manifest'ten sonra yazılır
        var s = Kur(d, 1, "--hedef", "K", "--paket-adresi", zipAdresi + "iki-dosya.zip");
        Bekle(s.ContainsKey("hata"), "hata satırı");
        Bekle(File.ReadAllText(Path.Combine(k, "manifest.json")) == BIZIM_MANIFEST, "geri konan manifest");
    }

    private static void BilinenKlasorler(string d)
    {
        // Mono'da Windows klasörü yok: sürücü kökü çalışma klasöründeki “C:\” olur.
        string kok = "C:\\/UYAP Evrak İndirici";
        // This folder holds a foreign manifest at first, so the installer must pass it over and
        // install into the drive-root folder.
        string yerel = Path.Combine(d, ".local/share/UYAP Evrak İndirici");
        Yaz(yerel, "manifest.json", BASKA_MANIFEST);
        // With no `--hedef`, the first run is a fresh install and the second run finds that
        // install and updates it.
        var s = Kur(d, 0, "--paket-adresi", "yok");
        Bekle(s["klasor"] == kok && s["guncelleme"] == "0", "ilk kurulumun klasörü");
        Bekle(File.Exists(Path.Combine(d, kok, "manifest.json")), "kurulan manifest");
        s = Kur(d, 0, "--paket-adresi", "yok");
        Bekle(s["klasor"] == kok && s["guncelleme"] == "1", "güncellemenin klasörü");

        // Removing the root install and putting our own manifest in the HOME/.local folder makes
        // that folder the one found, updated from 0.9.0.
        Directory.Delete(Path.Combine(d, kok), true);
        Yaz(yerel, "manifest.json", BIZIM_MANIFEST);
        s = Kur(d, 0, "--paket-adresi", "yok");
        Bekle(s["klasor"] == yerel && s["guncelleme"] == "1" && s["eski_surum"] == "0.9.0", "yereldeki kurulum");
    }

    // --- yardımcılar ---------------------------------------------------

    /// <summary>Her deneme kendi geçici klasöründe: HOME, TMPDIR ve çalışma klasörü orası.</summary>
    private static void Dene(string ad, Action<string> deneme)
    {
        // A GUID name keeps each scenario isolated; the folder is removed in `finally` whether the
        // scenario passes or fails.
        string d = Path.Combine(Path.GetTempPath(), "kurucu-testi-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        try
        {
            deneme(d);
            gecen++;
            Console.WriteLine("geçti: " + ad);
        }
        catch (Exception x)
        {
            kalan++;
            Console.WriteLine("KALDI: " + ad + " (" + x.Message + ")");
        }
        finally
        {
            Directory.Delete(d, true);
        }
    }

    private static void Bekle(bool kosul, string ne)
    {
        // Failure is signalled by throwing, so the first unmet expectation ends the scenario.
        if (!kosul)
            throw new Exception(ne + " beklendiği gibi değil");
    }

    /// <summary>Klasöre ad, içerik çiftleriyle dosyalar yazar.</summary>
    private static void Yaz(string klasor, params string[] adIcerik)
    {
        // Arguments are read in pairs, a name then its content; names may hold subfolders, whose
        // directories are created first.
        for (int i = 0; i < adIcerik.Length; i += 2)
        {
            string yol = Path.Combine(klasor, adIcerik[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            File.WriteAllText(yol, adIcerik[i + 1]);
        }
    }

    /// <summary>Dosyaları uyap-evrak-indirici/ altında zip'ler (python3 -m zipfile).</summary>
    private static void Zip(string zipler, string ad, params string[] adIcerik)
    {
        // Files go under a top-level `uyap-evrak-indirici` folder, and python's zipfile runs from
        // the parent, so every archive entry starts with that folder.
        string kaynak = Path.Combine(zipler, "kaynak", ad);
        Yaz(Path.Combine(kaynak, "uyap-evrak-indirici"), adIcerik);
        var b = new ProcessStartInfo("python3") { WorkingDirectory = kaynak };
        foreach (string a in new[] { "-m", "zipfile", "-c", Path.Combine(zipler, ad + ".zip"), "uyap-evrak-indirici" })
            b.ArgumentList.Add(a);
        // Waiting ensures the zip is complete before any server serves it.
        Process.Start(b).WaitForExit();
    }

    /// <summary>Tarayıcı dosyasını ve Mono'nun kayıt defterinde App Paths değerini yazar.</summary>
    private static string Tarayici(string d, string exe)
    {
        // An empty file is enough, since the installer is expected to report only the path.
        string yol = Path.Combine(d, exe);
        File.WriteAllText(yol, "");
        // Mono keeps the registry as files under HOME/.mono. The App Paths key for this executable
        // gets its default (empty-named) value set to the file's path.
        Yaz(Path.Combine(d, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths", exe),
            "values.xml", "<values>\n<value name=\"\"\ntype=\"string\">" + yol + "</value>\n</values>\n");
        return yol;
    }

    private static int BosKapi()
    {
        // Port 0 lets the OS pick a free loopback port; the listener is stopped so a server can
        // bind it next.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int kapi = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return kapi;
    }

    /// <summary>Sunucuyu başlatır, kapısı dinlenene dek bekler.</summary>
    private static Process Sun(int kapi, string program, params string[] args)
    {
        var b = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args)
            b.ArgumentList.Add(a);
        var p = Process.Start(b);
        // Polls up to 100 times at 100 ms, about ten seconds; a successful connection means the
        // server is listening.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", kapi))
                    return p;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception(program + " başlamadı");
    }

    /// <summary>Kurucuyu --sessiz --sonuc ile çalıştırır; çıkış kodunu denetler, sonuç dosyasını döner.</summary>
    private static Dictionary<string, string> Kur(string d, int beklenenKod, params string[] args)
    {
        // The result file is written into the working folder, which is the scenario folder.
        var tum = new List<string> { "--sessiz", "--sonuc", "sonuc.txt" };
        tum.AddRange(args);
        int kod = Calistir(d, false, tum.ToArray());
        // The exit code is checked before parsing, so a wrong code fails even when a result file
        // exists.
        Bekle(kod == beklenenKod, "çıkış kodu " + kod);
        var s = new Dictionary<string, string>();
        foreach (string satir in File.ReadAllLines(Path.Combine(d, "sonuc.txt")))
        {
            // Splits at the first '=', so values may contain '='; a repeated key keeps its last
            // value.
            int i = satir.IndexOf('=');
            s[satir.Substring(0, i)] = satir.Substring(i + 1);
        }
        return s;
    }

    /// <summary>Kurucuyu Mono altında çalıştırır; pencereliyse xvfb-run içinde.</summary>
    private static int Calistir(string d, bool pencere, params string[] args)
    {
        // `xvfb-run -a` picks a free display number, so a windowed run needs no real screen.
        var b = new ProcessStartInfo(pencere ? "xvfb-run" : "mono") { WorkingDirectory = d, UseShellExecute = false };
        if (pencere)
        {
            b.ArgumentList.Add("-a");
            b.ArgumentList.Add("mono");
        }
        b.ArgumentList.Add(Exe);
        foreach (string a in args)
            b.ArgumentList.Add(a);
        // Pointing HOME and TMPDIR at the scenario folder keeps the installer's user folders,
        // registry and temp files inside it.
        b.Environment["HOME"] = d;
        b.Environment["TMPDIR"] = d;
        using (var p = Process.Start(b))
        {
            // After two minutes the installer and its children are killed and the scenario fails.
            if (!p.WaitForExit(120000))
            {
                p.Kill(true);
                throw new Exception("kurucu zamanında bitmedi");
            }
            return p.ExitCode;
        }
    }
}
