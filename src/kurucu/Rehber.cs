/*
 * Builds a dialog of Turkish instructions for loading an unpacked extension in the browser. Its
 * wording depends on whether `s` marks an update, on whether `s.Tarayici` is Edge, and on several
 * optional notes. The constructor stacks every piece into one top-down auto-sizing panel through
 * small factory methods, and all of them size spacing through `Px`. Once the form is shown, it
 * either saves itself as a PNG to `a.Resim` and closes, or copies `s.Klasor` to the clipboard
 * unless `a.PanoYok` is set.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// Kurulum ya da güncelleme sonrası kullanıcının tarayıcıda yapacağı adımları gösteren
// pencere; istenirse resme çekilip kapanır.
class Rehber : Form
{
    readonly Sonuc s;
    readonly Ayarlar a;
    /// <summary>
    /// Screen DPI divided by 96. It is set once in the constructor before any `Px` call, because
    /// `Px` and `genislik` both read it.
    /// </summary>
    readonly float k;
    /// <summary>
    /// Wrap width for every label, equal to `Px(540)`. For example, it is 675 pixels at 120 DPI,
    /// where `k` is 1.25.
    /// </summary>
    readonly int genislik;
    readonly Label durum;
    readonly Button kapatDugmesi;

    public Rehber(Sonuc s, Ayarlar a)
    {
        this.s = s;
        this.a = a;
        Text = "UYAP Evrak İndirici — Kurulum";
        Font = new Font("Segoe UI", 10f);
        // Scaling is done by hand through `k`, so automatic scaling is turned off to keep sizes
        // from being scaled twice.
        AutoScaleMode = AutoScaleMode.None;
        // This must run before the next line and before every helper call. At 144 DPI, `k` is 1.5.
        using (Graphics g = CreateGraphics()) k = g.DpiX / 96f;
        genislik = Px(540);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ShowIcon = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = SystemColors.Window;
        StartPosition = FormStartPosition.CenterScreen;
        if (a.Resim != null)                  // Ekranın dışında oluştur; resme çekilip programla kapanır
        {
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-20000, -20000);
            ShowInTaskbar = false;
        }

        var sutun = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(Px(22), Px(18), Px(22), Px(16))
        };
        Controls.Add(sutun);

        var tr = s.Tarayici;
        // With no browser detected, the Chrome wording is used throughout, and the warning near
        // the end is added.
        string tarayiciAdi = tr == null ? "Chrome" : tr.Ad;
        string tarayicida = tr == null ? "Chrome'da" : tr.Da;

        if (!s.Guncelleme)
        {
            sutun.Controls.Add(Baslik("Dosyalar hazır. Son üç adım " + tarayicida + "."));
            sutun.Controls.Add(Paragraf(tarayiciAdi + ", mağaza dışından gelen eklentileri güvenlik gereği "
                                      + "yalnız sizin onayınızla ekler. Bu yüzden son üç tıklamayı siz yaparsınız; bunu bir kez yapmanız yeter."));
        }
        else
        {
            // If `EskiSurum` is "1.2" and `Surum` is "1.3", this gives "1.2 → 1.3". If `EskiSurum`
            // is null or equal to `Surum`, only `Surum` is shown.
            string surum = s.EskiSurum != null && s.EskiSurum != s.Surum ? s.EskiSurum + " → " + s.Surum : s.Surum;
            sutun.Controls.Add(Baslik("UYAP Evrak İndirici güncellendi (" + surum + ")."));
            sutun.Controls.Add(Paragraf("Yeni sürümün çalışması için eklenti sayfasını açın (1. adım) ve "
                                      + "“" + s.Ad + "” kartındaki ↻ (yeniden yükle) düğmesine basın. "
                                      + "Ardından açık UYAP sekmesini F5 ile bir kez yenileyin. Kart sayfada yoksa 2. ve 3. adımları da uygulayın."));
        }

        // Only the exact name "Edge" selects the Edge steps. Any other browser name gets the
        // Chrome menu wording.
        bool edge = tr != null && tr.Ad == "Edge";
        sutun.Controls.Add(Adim("1", edge
            ? "Edge'de sağ üst köşedeki üç nokta simgesine tıklayın, “Uzantılar”ı ve ardından “Uzantıları yönet”i seçin. Adres çubuğuna edge://extensions yazıp Enter'a basmak da olur."
            : "Chrome'da sağ üst köşedeki üç nokta simgesine tıklayın, “Uzantılar”ın üzerine gelip “Uzantıları yönet”i seçin. Adres çubuğuna chrome://extensions yazıp Enter'a basmak da olur."));
        sutun.Controls.Add(Adim("2", edge
            ? "Açılan sayfada, soldaki menünün altındaki “Geliştirici modu” anahtarını açın."
            : "Açılan sayfada, sağ üstteki “Geliştirici modu” anahtarını açın."));
        sutun.Controls.Add(Adim("3", (edge
            ? "Üstte beliren ve “Paketlenmemiş” diye başlayan yükleme düğmesine tıklayın. "
            : "Sol üstte beliren “Paketlenmemiş öğe yükle” düğmesine tıklayın. ")
            + "Açılan pencerede en alttaki “Klasör” kutusuna Ctrl+V ile yapıştırıp “Klasör Seç”e basın. "
            + "Yapıştırılacak klasör panoya kopyalandı:"));
        // The path row sits directly under step 3, whose text ends with a colon that introduces
        // it.
        sutun.Controls.Add(YolSatiri());

        if (!s.Guncelleme)
            sutun.Controls.Add(Paragraf("Kart “" + s.Ad + " " + s.Surum + "” adıyla görünür. Simge araç çubuğunda "
                                      + "yoksa yapboz parçası simgesine tıklayıp eklentiyi raptiyeyle sabitleyin."));
        sutun.Controls.Add(Not("Bu klasörü silmeyin ve taşımayın; " + tarayiciAdi + " eklentiyi her açılışta buradan okur."));
        if (!s.Guncelleme)
            sutun.Controls.Add(Not("Eklenti sayfasında başka bir klasörden eklenmiş eski bir “UYAP Evrak İndirici” kartı varsa onu “Kaldır” ile silin."));
        if (s.AdKorundu)
            sutun.Controls.Add(Not("Eklentinin adı “" + s.Ad + "” olarak korundu."));
        if (s.Yedek != null)
            sutun.Controls.Add(Not("Önceki sürümün yedeği: " + s.Yedek));
        // A downloaded source wins over a download error. The fallback note appears only when
        // `Kaynak` is not "indirildi" and `IndirmeHatasi` is set.
        if (s.Kaynak == "indirildi")
            sutun.Controls.Add(Not("Eklentinin en yeni sürümü (" + s.Surum + ") indirme.example'dan indirildi."));
        else if (s.IndirmeHatasi != null)
            sutun.Controls.Add(Not("İnternetten en yeni sürüm alınamadı; kurucunun içindeki " + s.Surum +
                                 " kuruldu. İnternet varken kurucuyu yeniden çalıştırırsanız en yeni sürüme geçer."));
        if (tr == null)
            sutun.Controls.Add(Uyari("Bu bilgisayarda Chrome ya da Edge bulunamadı. Chrome'u kurduktan sonra "
                                   + "bu programı yeniden çalıştırın; dosyalar yerinde duruyor."));

        var altsira = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, Px(12), 0, 0)
        };
        var kapat = Dugme("Kapat");
        kapat.Click += (s2, e) => Close();
        altsira.Controls.Add(kapat);
        // The same button is both accept and cancel, so Enter and Esc each close the dialog.
        AcceptButton = kapat;
        CancelButton = kapat;
        kapatDugmesi = kapat;
        sutun.Controls.Add(altsira);

        // The status line starts empty and only `Kopyala` fills it, with a success or failure
        // message.
        durum = Yazi("", new Font("Segoe UI", 9f));
        durum.ForeColor = Color.FromArgb(0x1b, 0x6e, 0x3a);
        durum.Margin = new Padding(0, Px(8), 0, 0);
        sutun.Controls.Add(durum);
    }

    /// <summary>
    /// Rounds the scaled value with `Math.Round`'s default to-even rule. For example, 22 × 1.25 =
    /// 27.5 becomes 28, and 10 × 1.25 = 12.5 becomes 12.
    /// </summary>
    int Px(int x) { return (int)Math.Round(x * k); }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ActiveControl = kapatDugmesi;   // Enter, odak Kopyala'ya düşünce Kopyala'yı tetiklemesin
        if (a.Resim != null)            // Resim modu: pano kopyalanmaz
        {
            // The capture runs here, after the form has been shown, so the auto-sized `Width` and
            // `Height` are the ones used for the bitmap.
            ResimKaydet();
            Close();
            return;
        }
        if (!a.PanoYok) Kopyala();
    }

    void Kopyala()
    {
        // Tries at most five times, sleeping 150 ms after each failure, because setting the
        // clipboard can throw. Any exception type counts as a failure, and the sleeps block the UI
        // thread for up to 750 ms.
        for (int i = 0; i < 5; i++)
        {
            try
            {
                Clipboard.SetText(s.Klasor);
                durum.Text = "Klasörün yolu panoya kopyalandı.";
                return;
            }
            catch (Exception) { Thread.Sleep(150); }
        }
        // Reached only when all five attempts threw. The text box stays selectable so the user can
        // copy the path by hand.
        durum.Text = "Yol panoya kopyalanamadı; kutudaki yolu seçip Ctrl+C ile kopyalayın.";
    }

    void ResimKaydet()
    {
        // The bitmap covers the whole form, including its border, at its current size, even though
        // the window lies off-screen in this mode.
        using (var bmp = new Bitmap(Width, Height))
        {
            DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
            bmp.Save(a.Resim, System.Drawing.Imaging.ImageFormat.Png);
        }
        // Reports the saved path and pixel size through `Kurucu.Yaz`.
        Kurucu.Yaz("resim yazildi: " + a.Resim + " (" + Width + "x" + Height + ")");
    }

    Control YolSatiri()
    {
        var satir = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(Px(26), 0, 0, Px(12))
        };
        var kutu = new TextBox
        {
            ReadOnly = true, TabStop = false, Text = s.Klasor,
            Width = genislik - Px(26) - Px(110),
            Margin = new Padding(0, Px(3), Px(8), 0)
        };
        var dugme = Dugme("Kopyala");
        // The button reuses the same retrying copy as the automatic copy on show, so a manual
        // retry updates the same status line.
        dugme.Click += (s3, e) => Kopyala();
        satir.Controls.Add(kutu);
        satir.Controls.Add(dugme);
        return satir;
    }

    Button Dugme(string metin)
    {
        var d = new Button
        {
            Text = metin, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(Px(10), Px(3), Px(10), Px(3)),
            Margin = new Padding(0, 0, Px(8), 0)
        };
        // Keeps the themed button background instead of inheriting the form's Window color.
        d.UseVisualStyleBackColor = true;
        return d;
    }

    Label Yazi(string metin, Font f)
    {
        // With `AutoSize` on and a maximum width of `genislik` with height 0, the label wraps at
        // that width and grows downward. `UseMnemonic` off keeps any "&" in paths or names
        // visible.
        return new Label
        {
            Text = metin, Font = f, AutoSize = true,
            MaximumSize = new Size(genislik, 0), UseMnemonic = false
        };
    }

    Label Baslik(string metin)
    {
        var y = Yazi(metin, new Font("Segoe UI Semibold", 13f));
        y.Margin = new Padding(0, 0, 0, Px(8));
        return y;
    }

    Label Paragraf(string metin)
    {
        var y = Yazi(metin, Font);
        y.Margin = new Padding(0, 0, 0, Px(10));
        return y;
    }

    Label Not(string metin)
    {
        var y = Yazi(metin, new Font("Segoe UI", 9f));
        // Notes are grey and smaller than the 10-point body text, to set them apart from the
        // steps.
        y.ForeColor = Color.FromArgb(0x5f, 0x63, 0x68);
        y.Margin = new Padding(0, Px(2), 0, Px(2));
        return y;
    }

    Label Uyari(string metin)
    {
        var y = Yazi(metin, new Font("Segoe UI Semibold", 9.5f));
        // The warning is reddish and semibold so it stands apart from the grey notes.
        y.ForeColor = Color.FromArgb(0xb0, 0x3a, 0x2e);
        y.Margin = new Padding(0, Px(6), 0, Px(2));
        return y;
    }

    Control Adim(string no, string metin)
    {
        var tablo = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 0, Px(8))
        };
        // Both columns auto-size, so the number cell takes only its minimum width and the text
        // cell takes the rest of its capped width.
        tablo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tablo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var rakam = Yazi(no + ".", new Font("Segoe UI Semibold", 10f));
        // A fixed minimum width makes "1.", "2." and "3." occupy the same space, so all step texts
        // start in the same column.
        rakam.MinimumSize = new Size(Px(22), 0);
        rakam.Margin = new Padding(0, 0, Px(4), 0);
        var yazi = Yazi(metin, Font);
        // 26 pixels narrower than the other labels, so number plus text still fits inside
        // `genislik`.
        yazi.MaximumSize = new Size(genislik - Px(26), 0);
        yazi.Margin = new Padding(0);
        tablo.Controls.Add(rakam, 0, 0);
        tablo.Controls.Add(yazi, 1, 0);
        return tablo;
    }
}
