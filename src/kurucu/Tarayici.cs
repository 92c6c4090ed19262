/// <summary>Bulunan tarayıcı.</summary>
internal class Tarayici
{
    public string Ad;     // "Chrome" ya da "Edge"
    public string Yol;    // çalıştırılabilir dosyanın yolu
    public string Sayfa;  // "chrome://extensions/" ya da "edge://extensions/"

    /// <summary>
    /// Any name other than "Edge" gets the Chrome form.
    /// </summary>
    public string Da { get { return Ad == "Edge" ? "Edge'de" : "Chrome'da"; } }
}
