using System.Collections.Generic;

/// <summary>Kurulum sonucu: dosyalar, klasör, sürüm.</summary>
internal class Sonuc
{
    public string Klasor;         // dosyaların yazıldığı yer
    public string Surum;          // kurulan sürüm
    public string EskiSurum;      // önceki kurulum varsa onun sürümü
    public string Ad;             // eklentinin gösterilen adı
    public string Yedek;          // alınan yedeğin klasörü
    public string Kaynak;         // "indirildi" ya da "gömülü"
    public string IndirmeHatasi;  // indirilemediyse neden
    public string GomuluSurum;    // kurucunun içindeki paketin sürümü
    /// <summary>
    /// True when an earlier install was found; EskiSurum may still be null if that manifest had no
    /// version.
    /// </summary>
    public bool Guncelleme;
    public bool AdKorundu;        // önceki kurulumun adı korundu
    /// <summary>
    /// Set only after every written file has been verified.
    /// </summary>
    public int Dosya;             // kurulan dosya sayısı
    public Tarayici Tarayici;     // bulunduysa
    /// <summary>
    /// Comma-separated in the result file.
    /// </summary>
    public List<string> Silinen = new List<string>();  // önceki sürümden artık paketlenmeyenler
}
