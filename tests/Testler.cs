// Kurucunun testleri: derlenmiş kurucu.exe, kullanıcının çalıştırdığı gibi Mono altında
// çalıştırılır ve sonuç dosyasına, yazılan klasörlere bakılır.
// Projenin kökünden: dotnet build src/kurucu -c Release && dotnet run tests/Testler.cs
#:property Nullable=disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

internal static class Testler
{
    private static readonly string Exe = Path.GetFullPath("src/kurucu/bin/Release/net48/kurucu.exe");
    private static int gecen, kalan;

    private static int Main()
    {
        Dene("ilk kurulum gömülü paketten", IlkKurulum);
        Dene("hedefsiz: bilinen klasöre kurulum ve güncelleme", BilinenKlasorler);
        Console.WriteLine(gecen + " passed, " + kalan + " failed");
        return kalan == 0 ? 0 : 1;
    }

    // --- işler ---------------------------------------------------------

    private static void IlkKurulum(string d)
    {
        var s = Kur(d, 0, "--hedef", "K", "--paket-adresi", "yok");
        Bekle(s["klasor"] == Path.Combine(d, "K") && s["surum"] == "1.0.0" && s["guncelleme"] == "0"
            && s["dosya"] == "1" && s["kaynak"] == "gömülü" && s["indirme_hatasi"] == "", "sonuç alanları");
        Bekle(File.ReadAllText(Path.Combine(d, "K", "manifest.json")).Contains("\"1.0.0\""), "K'daki manifest");
    }

    private static void BilinenKlasorler(string d)
    {
        // Mono'da Windows klasörü yok: sürücü kökü çalışma klasöründeki “C:\” olur.
        string kok = "C:\\/UYAP Evrak İndirici";
        var s = Kur(d, 0, "--paket-adresi", "yok");
        Bekle(s["klasor"] == kok && s["guncelleme"] == "0", "ilk kurulumun klasörü");
        Bekle(File.Exists(Path.Combine(d, kok, "manifest.json")), "kurulan manifest");
        s = Kur(d, 0, "--paket-adresi", "yok");
        Bekle(s["klasor"] == kok && s["guncelleme"] == "1", "güncellemenin klasörü");
    }

    // --- yardımcılar ---------------------------------------------------

    /// <summary>Her deneme kendi geçici klasöründe: HOME, TMPDIR ve çalışma klasörü orası.</summary>
    private static void Dene(string ad, Action<string> deneme)
    {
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
        if (!kosul)
            throw new Exception(ne + " beklendiği gibi değil");
    }

    /// <summary>Kurucuyu --sessiz --sonuc ile çalıştırır; çıkış kodunu denetler, sonuç dosyasını döner.</summary>
    private static Dictionary<string, string> Kur(string d, int beklenenKod, params string[] args)
    {
        var tum = new List<string> { "--sessiz", "--sonuc", "sonuc.txt" };
        tum.AddRange(args);
        int kod = Calistir(d, tum.ToArray());
        Bekle(kod == beklenenKod, "çıkış kodu " + kod);
        var s = new Dictionary<string, string>();
        foreach (string satir in File.ReadAllLines(Path.Combine(d, "sonuc.txt")))
        {
            int i = satir.IndexOf('=');
            s[satir.Substring(0, i)] = satir.Substring(i + 1);
        }
        return s;
    }

    private static int Calistir(string d, params string[] args)
    {
        var b = new ProcessStartInfo("mono") { WorkingDirectory = d, UseShellExecute = false };
        b.ArgumentList.Add(Exe);
        foreach (string a in args)
            b.ArgumentList.Add(a);
        b.Environment["HOME"] = d;
        b.Environment["TMPDIR"] = d;
        using (var p = Process.Start(b))
        {
            if (!p.WaitForExit(120000))
            {
                p.Kill(true);
                throw new Exception("kurucu zamanında bitmedi");
            }
            return p.ExitCode;
        }
    }
}
