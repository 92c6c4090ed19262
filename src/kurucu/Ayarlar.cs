/// <summary>Komut satırı seçenekleri.</summary>
internal class Ayarlar
{
    public string Hedef;            // --hedef <klasör>
    public string YedekKok;         // --yedek-kok <klasör>
    public string SonucDosyasi;     // --sonuc <dosya>
    public string Resim;            // --resim <dosya>
    public string PaketAdresi;      // --paket-adresi <adres>
    public bool Sessiz;             // --sessiz
    public bool PanoYok;            // --pano-yok
    /// <summary>
    /// Set together with Sessiz by --kuru, so a dry run never opens a window or asks anything.
    /// </summary>
    public bool Kuru;               // --kuru

    /// <summary>
    /// Walks the arguments once, left to right. Unknown arguments are skipped, and a repeated
    /// option keeps its last value. For example "--hedef D:\x --kuru" gives Hedef "D:\x" with Kuru
    /// and Sessiz both true.
    /// </summary>
    public static Ayarlar Oku(string[] args)
    {
        var a = new Ayarlar();
        for (int i = 0; i < args.Length; i++)
        {
            string s = args[i];
            // An option that needs a value but comes last has nothing to take, so its branch fails
            // and it is ignored instead of reading past the array.
            bool dahaVar = i + 1 < args.Length;
            if (s == "--sessiz")
                a.Sessiz = true;
            else if (s == "--kuru") { a.Kuru = true; a.Sessiz = true; }
            else if (s == "--pano-yok")
                a.PanoYok = true;
            else if (s == "--paket-adresi" && dahaVar)
                a.PaketAdresi = args[++i];
            else if (s == "--hedef" && dahaVar)
                a.Hedef = args[++i];
            else if (s == "--yedek-kok" && dahaVar)
                a.YedekKok = args[++i];
            else if (s == "--sonuc" && dahaVar)
                a.SonucDosyasi = args[++i];
            else if (s == "--resim" && dahaVar)
                a.Resim = args[++i]; // test içindir
        }
        // Resim çekilen çalıştırmalar panoya dokunmaz.
        if (a.Resim != null)
            a.PanoYok = true;
        return a;
    }
}
