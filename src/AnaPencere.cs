/*
 * Hosts the Ralnotra site in a WebView2 window that hides to the notification area instead of
 * closing, and polls the site for new messages and notices while the window is not in use. The
 * constructor sizes the window, builds the tray menu, starts named-event listeners and a timer,
 * and then calls Baslat, which creates the browser with a profile folder under
 * Program.VeriKlasoru. The hazir flag gates every later use of the browser. Kontrol copies the
 * browser's cookies into a separate HttpClient request, moves the sonMesaj/sonBildirim cursors
 * forward from the reply, and hands new items to Haber, which shows one balloon and keeps its link
 * in balonLinki. Settings and the window position are stored under the current user's
 * Software\Ralnotra registry key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Ralnotra
{
    internal class AnaPencere : Form
    {
        /// <summary>
        /// Polling period in milliseconds for the timer that calls Kontrol, so a normal poll is
        /// attempted every 20 seconds.
        /// </summary>
        private const int KONTROL_ARALIGI = 20000;
        private static readonly Color ZEMIN = Color.FromArgb(6, 10, 19);

        // Bağlantı kurulamadığında sayfa yerine gösterilen ekran.
        private static readonly string HATA_SAYFASI =
            "<html><head><meta charset='utf-8'><title>Ralnotra</title>" +
            "<style>body{margin:0;height:100vh;display:flex;flex-direction:column;align-items:center;" +
            "justify-content:center;background:#060a13;color:#e2e8f0;" +
            "font-family:'Segoe UI',sans-serif;text-align:center;padding:24px;box-sizing:border-box}" +
            "h2{margin:0 0 8px}p{color:#94a3b8;margin:0 0 24px}" +
            "a{background:linear-gradient(135deg,#3b82f6,#06b6d4);color:#fff;text-decoration:none;" +
            "padding:12px 28px;border-radius:12px;font-weight:600}</style></head><body>" +
            "<h2>Bağlantı yok</h2><p>İnternet bağlantını kontrol edip tekrar dene.</p>" +
            "<a href='" + Program.Adres + "'>Tekrar dene</a></body></html>";

        private readonly WebView2 web = new WebView2();
        private readonly NotifyIcon tepsi = new NotifyIcon();
        private readonly System.Windows.Forms.Timer zamanlayici = new System.Windows.Forms.Timer();
        /// <summary>
        /// Used only for the polling request. Cookie handling and redirects are off, so the Cookie
        /// header built in Kontrol is sent exactly as built, and a redirect reply is not followed;
        /// being non-200, it is ignored.
        /// </summary>
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
        /// <summary>
        /// Set from the constructor argument. While it is true and Goster has not run,
        /// SetVisibleCore keeps the form hidden.
        /// </summary>
        private readonly bool arkaBaslat;

        private bool cikiliyor;
        /// <summary>
        /// True once Baslat has created the browser and started navigation. Kontrol and the balloon
        /// click do nothing before that, because web.CoreWebView2 is not usable yet.
        /// </summary>
        private bool hazir;
        /// <summary>
        /// Prevents overlapping polls: a tick that arrives while an earlier request is still
        /// awaiting returns at once.
        /// </summary>
        private bool sorguda;
        /// <summary>
        /// Set while the offline page is shown, so the title handler keeps the plain app name.
        /// </summary>
        private bool hataSayfasinda;
        /// <summary>
        /// Re-armed on activation. AktiflikDegisti runs its silent poll only once for each change
        /// from in-use to not-in-use.
        /// </summary>
        private bool oncekiAktif = true;
        /// <summary>
        /// Server cursors sent as son and bson, where -1 means no cursor. After each successful
        /// reply they are replaced by the reply's values.
        /// </summary>
        private long sonMesaj = -1;
        private long sonBildirim = -1;
        /// <summary>
        /// Relative site path opened when the balloon is clicked; null means the click only shows
        /// the window.
        /// </summary>
        private string balonLinki;
        private ToolStripMenuItem bildirimMenu;
        private ToolStripMenuItem otomatikMenu;
        /// <summary>
        /// Becomes true on the first Goster call and stays true, which lifts the hidden-start
        /// override in SetVisibleCore.
        /// </summary>
        private bool gosterIstendi;

        public AnaPencere(bool arka)
        {
            arkaBaslat = arka;
            Text = "Ralnotra";
            Icon = Program.Ikon(Size.Empty);
            BackColor = ZEMIN;

            // Ölçüler ekranın DPI değerine göre hesaplanır.
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.Manual;
            // Scale factor against 96 DPI. At 144 DPI it is 1.5, which gives a minimum size of 630
            // by 780.
            var c = CurrentAutoScaleDimensions.Width / 96f;
            MinimumSize = new Size((int)(420 * c), (int)(520 * c));
            // Akıllı telefon boyutunda açılmasın: ilk açılışta ekranın büyük bir
            // kısmı kullanılsın. Sonraki açılışlarda son konumu geri yüklenir.
            var calisma = Screen.PrimaryScreen.WorkingArea;
            // The default size is 1280 by 860 scaled, but always kept 40 pixels inside the working
            // area. On a 1366 by 728 working area at 96 DPI this gives 1280 by 688.
            var boyut = new Size(Math.Min((int)(1280 * c), calisma.Width - 40),
                                 Math.Min((int)(860 * c), calisma.Height - 40));
            // The centred default rectangle is used only when KonumOku finds no usable saved
            // position.
            Bounds = KonumOku(new Rectangle(
                calisma.X + (calisma.Width - boyut.Width) / 2,
                calisma.Y + (calisma.Height - boyut.Height) / 2,
                boyut.Width, boyut.Height));

            // Sayfa yüklenirken beyaz açılıp siyaha dönmesin.
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = ZEMIN;
            Controls.Add(web);

            TepsiKur();
            OlayDinle("Local\\RalnotraMasaustu.Goster", Goster);
            OlayDinle("Local\\RalnotraMasaustu.Cik", Cik);
            zamanlayici.Interval = KONTROL_ARALIGI;
            zamanlayici.Tick += (s, e) => Kontrol();
            zamanlayici.Start();
            // Activation re-arms the one-shot silent poll, and losing focus or minimizing fires it
            // through AktiflikDegisti.
            Activated += (s, e) => oncekiAktif = true;
            Deactivate += (s, e) => AktiflikDegisti();
            Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) AktiflikDegisti(); };
            // Forcing handle creation lets the listener threads' BeginInvoke calls and Yanip's use
            // of Handle work while the form stays hidden.
            CreateHandle();
            _ = web.Handle; // WebView2'nin kendi penceresi de hazır olsun
            // Baslat is async void, so the constructor returns before the browser exists; hazir
            // marks when it does.
            Baslat();
        }

        // Koyu başlık çubuğu — Windows 10/11. Başka sürümlerde etkisiz.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Passed by reference as a 4-byte value of 1 to switch the dark title bar on.
            int koyu = 1;
            // A nonzero HRESULT means attribute 20 was refused, so the older id is tried. The
            // empty catch covers a system where the DLL or its entry point cannot be loaded.
            try
            {
                // DWMWA_USE_IMMERSIVE_DARK_MODE = 20
                if (DwmSetWindowAttribute(Handle, 20, ref koyu, 4) != 0)
                    DwmSetWindowAttribute(Handle, 19, ref koyu, 4); // eski Windows 10 sürümleri
            }
            catch { }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int ozellik, ref int deger, int boyut);

        // Oturum açılışında gizli başlasın (arka plan)
        protected override void SetVisibleCore(bool value)
        {
            // Turns every request to show the form into a hide until Goster sets gosterIstendi.
            if (arkaBaslat && !gosterIstendi) value = false;
            base.SetVisibleCore(value);
        }

        private async void Baslat()
        {
            try
            {
                // Çerezler WebView2 kullanıcı klasöründe kalır — oturum açık kalır,
                // her açılışta yeniden girilmez.
                var ortam = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(Program.VeriKlasoru, "WebView2"));
                // Any failure while creating the environment or the browser is shown to the user
                // and then ends the whole application through Cik.
                await web.EnsureCoreWebView2Async(ortam);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ralnotra başlatılamadı: " + ex.Message, "Ralnotra",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Cik();
                return;
            }

            var c = web.CoreWebView2;
            // Appends the shell tag and version to the browser's own user agent; the poll request
            // sends the same tag in its own header.
            c.Settings.UserAgent = c.Settings.UserAgent + " RalnotraPC/" + SurumBilgisi.Ad;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = true;

            // Sayfaya masaüstü kabuğunda çalıştığını ve bildirimlerin açık
            // olduğunu bildir.
            await c.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.RalnotraUygulama={masaustu:true,bildirimDurumu:function(){return 'acik'},bildirimIzniIste:function(){}};");

            // Every top-level navigation is checked here. One that BizimMi rejects is cancelled
            // and passed to DisariAc, which drops it if its scheme is not web or mail.
            c.NavigationStarting += (s, e) =>
            {
                // Dış bir bağlantıyı (örn. Google Drive) pencerenin içinde açıp
                // hapsetmek yerine tarayıcıda aç; Ralnotra kendi yolunda kalsın.
                if (!BizimMi(e.Uri)) { e.Cancel = true; DisariAc(e.Uri); }
            };
            // Pop-ups never open a second window: own addresses load in this view, and all others
            // go to DisariAc.
            c.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                if (BizimMi(e.Uri)) c.Navigate(e.Uri);
                else DisariAc(e.Uri);
            };
            // Only connection-level failures replace the page with the offline screen, and its
            // retry link navigates back to Program.Adres. Other error statuses leave the view as
            // it is.
            c.NavigationCompleted += (s, e) =>
            {
                if (e.IsSuccess) { hataSayfasinda = false; return; }
                switch (e.WebErrorStatus)
                {
                    case CoreWebView2WebErrorStatus.ServerUnreachable:
                    case CoreWebView2WebErrorStatus.Timeout:
                    case CoreWebView2WebErrorStatus.ConnectionAborted:
                    case CoreWebView2WebErrorStatus.ConnectionReset:
                    case CoreWebView2WebErrorStatus.Disconnected:
                    case CoreWebView2WebErrorStatus.CannotConnect:
                    case CoreWebView2WebErrorStatus.HostNameNotResolved:
                        hataSayfasinda = true;
                        c.NavigateToString(HATA_SAYFASI);
                        break;
                }
            };
            c.DocumentTitleChanged += (s, e) =>
            {
                var t = c.DocumentTitle;
                // Falls back to the app name when the page has no title or the offline page is
                // showing.
                Text = string.IsNullOrEmpty(t) || hataSayfasinda ? "Ralnotra" : t;
            };
            // Only the notification permission is answered here; other permission kinds keep the
            // browser's default handling.
            c.PermissionRequested += (s, e) =>
            {
                // Bildirimleri kabuk kendisi gösteriyor; sayfanın bildirim
                // iznini reddet.
                if (e.PermissionKind == CoreWebView2PermissionKind.Notifications)
                    e.State = CoreWebView2PermissionState.Deny;
            };
            c.Navigate(Program.Adres);
            // Set only after navigation has started, so the timer cannot poll through an unready
            // browser.
            hazir = true;
        }

        /// <summary>
        /// Decides whether an address stays in the view. Strings that cannot be parsed are kept,
        /// and non-web schemes are kept only for about and data. Web addresses must use
        /// Program.Adres's host or a subdomain of it: with host a.example, both a.example and
        /// x.a.example pass, but xa.example does not.
        /// </summary>
        private static bool BizimMi(string adres)
        {
            if (!Uri.TryCreate(adres, UriKind.Absolute, out var u)) return true;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)
                return u.Scheme == "about" || u.Scheme == "data"; // sayfanın kendi ekranları
            var bizim = new Uri(Program.Adres).Host;
            return u.Host == bizim || u.Host.EndsWith("." + bizim);
        }

        /// <summary>
        /// Hands an address to the system's default handler through the shell. Other schemes and
        /// strings that cannot be parsed are dropped, and start failures are ignored.
        /// </summary>
        private static void DisariAc(string adres)
        {
            // Yalnız web ve e-posta bağlantıları varsayılan uygulamaya verilir.
            if (!Uri.TryCreate(adres, UriKind.Absolute, out var u)) return;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeMailto) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Builds the tray menu. Both check items read their initial state from the same place they
        /// write it: Bildirimler uses the registry, and autostart goes through Program.
        /// </summary>
        private void TepsiKur()
        {
            var menu = new ContextMenuStrip();
            var ac = new ToolStripMenuItem("Ralnotra'ı aç", null, (s, e) => Goster());
            ac.Font = new Font(ac.Font, FontStyle.Bold);
            bildirimMenu = new ToolStripMenuItem("Bildirimler", null, (s, e) =>
            {
                bildirimMenu.Checked = !bildirimMenu.Checked;
                AyarYaz("Bildirimler", bildirimMenu.Checked ? 1 : 0);
            });
            // A missing value counts as on, because the default passed is 1.
            bildirimMenu.Checked = AyarOku("Bildirimler", 1) == 1;
            otomatikMenu = new ToolStripMenuItem("Windows açılınca başlat", null, (s, e) =>
            {
                otomatikMenu.Checked = !otomatikMenu.Checked;
                Program.OtomatikBaslat(otomatikMenu.Checked);
            });
            otomatikMenu.Checked = Program.OtomatikBaslatAcik();

            menu.Items.Add(ac);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(bildirimMenu);
            menu.Items.Add(otomatikMenu);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Çıkış", null, (s, e) => Cik()));

            tepsi.Icon = Program.Ikon(SystemInformation.SmallIconSize);
            tepsi.Text = "Ralnotra";
            tepsi.ContextMenuStrip = menu;
            tepsi.Visible = true;
            tepsi.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Goster(); };
            tepsi.BalloonTipClicked += (s, e) =>
            {
                Goster();
                // Joins Program.Adres with the link after removing its leading slash, so the link
                // /mesajlar/7 appends mesajlar/7.
                if (balonLinki != null && hazir) web.CoreWebView2.Navigate(Program.Adres + balonLinki.TrimStart('/'));
            };
        }

        /// <summary>
        /// Opens or creates a named auto-reset event and waits on it on a background thread. Each
        /// signal, from any process in the same session, runs the action on the UI thread, and the
        /// loop ends once BeginInvoke throws.
        /// </summary>
        private void OlayDinle(string ad, Action islem)
        {
            // Auto-reset lets one WaitOne through per Set, so each signal yields one call.
            var olay = new EventWaitHandle(false, EventResetMode.AutoReset, ad);
            new Thread(() =>
            {
                while (true)
                {
                    olay.WaitOne();
                    try { BeginInvoke(islem); }
                    catch { break; }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// gosterIstendi must be set before Show, or SetVisibleCore would keep the form hidden.
        /// </summary>
        private void Goster()
        {
            gosterIstendi = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Setting cikiliyor first lets OnFormClosing allow the close. The tray icon is hidden and
        /// disposed so it does not remain in the notification area.
        /// </summary>
        private void Cik()
        {
            cikiliyor = true;
            KonumYaz();
            tepsi.Visible = false;
            tepsi.Dispose();
            Application.Exit();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close while the app is not exiting is turned into hiding;
            // Application.Exit and system shutdowns close normally.
            if (!cikiliyor && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;            // × kapatmak yerine tepsiye iner
                KonumYaz();
                Hide();
                // The window is now hidden, so this fires the silent poll that resyncs the
                // cursors.
                AktiflikDegisti();

                // The tip appears once per user, because the flag is written before the tip is
                // shown.
                if (AyarOku("TepsiIpucu", 0) == 0)
                {
                    AyarYaz("TepsiIpucu", 1);
                    // Cleared so that clicking this tip only shows the window.
                    balonLinki = null;
                    tepsi.ShowBalloonTip(5000, "Ralnotra arka planda çalışıyor",
                        "Yeni mesajlarda haber vereceğiz. Tamamen kapatmak için bu simgeye sağ tıklayıp Çıkış'ı seç.", ToolTipIcon.None);
                }
                return;
            }
            base.OnFormClosing(e);
        }

        // ---- Bildirim döngüsü (arka planda 7/24) ----
        private bool Aktif() { return Visible && WindowState != FormWindowState.Minimized && Form.ActiveForm == this; }

        /// <summary>
        /// Runs one silent poll when the window stops being in use, so the cursors take the
        /// server's current values without a balloon.
        /// </summary>
        private void AktiflikDegisti()
        {
            if (!oncekiAktif) return;
            oncekiAktif = false;
            Kontrol(true);
        }

        /// <summary>
        /// The timer calls this with sessiz false, and AktiflikDegisti calls it with true. A normal
        /// poll is skipped while the window is active or notifications are off, whereas a silent
        /// poll ignores both conditions. Both kinds need a ready browser and no poll already
        /// running.
        /// </summary>
        private async void Kontrol(bool sessiz = false)
        {
            if (!hazir || sorguda) return;
            if (!sessiz && (Aktif() || !bildirimMenu.Checked)) return;
            sorguda = true;
            try
            {
                var cerezler = await web.CoreWebView2.CookieManager.GetCookiesAsync(Program.Adres);
                // With no cookies for the site, no request is sent.
                if (cerezler.Count == 0) return;
                var sb = new StringBuilder();
                // Builds the Cookie header by hand from the browser's cookies, because the
                // HttpClient has cookies disabled. The cookies a=1 and b=2 give "a=1; b=2; ".
                foreach (var c in cerezler) sb.Append(c.Name).Append('=').Append(c.Value).Append("; ");

                // Sessiz sorgu sayaçları sıfırdan alır; yalnız sayaçları günceller.
                long son = sessiz ? -1 : sonMesaj, bson = sessiz ? -1 : sonBildirim;
                // Silent polls send -1 for both cursors, while normal polls send the last stored
                // values, which are still -1 on the first poll after start.
                var istek = new HttpRequestMessage(HttpMethod.Get,
                    Program.Adres + "api/canli-bildirimler?arka=1&son=" + son + "&bson=" + bson);
                istek.Headers.TryAddWithoutValidation("Cookie", sb.ToString());
                istek.Headers.TryAddWithoutValidation("User-Agent", "RalnotraPC/" + SurumBilgisi.Ad);
                istek.Headers.TryAddWithoutValidation("Accept", "application/json");

                var cevap = await http.SendAsync(istek);
                // Any non-200 reply, including an unfollowed redirect, leaves the cursors
                // unchanged.
                if (cevap.StatusCode != System.Net.HttpStatusCode.OK) return;
                var j = new JavaScriptSerializer().DeserializeObject(await cevap.Content.ReadAsStringAsync()) as Dictionary<string, object>;
                if (j == null) return;

                // A missing or non-numeric field keeps the value that was sent, so a -1 stays -1.
                sonMesaj = Sayi(j, "son", son);
                sonBildirim = Sayi(j, "bson", bson);
                // Aktif is checked again because the window may have become active during the
                // awaits.
                if (sessiz || Aktif()) return; // sayaçları ilerlet; haber yok
                Haber(j);
            }
            catch { } // çevrimdışı / oturum süresi dolmuş
            finally { sorguda = false; }
        }

        /// <summary>
        /// Turns the reply's kisiler and bildirimler lists into rows of title, text and link, then
        /// shows a single balloon for all of them.
        /// </summary>
        private void Haber(Dictionary<string, object> j)
        {
            var haberler = new List<string[]>();
            foreach (Dictionary<string, object> k in Liste(j, "kisiler"))
            {
                var adet = Sayi(k, "adet", 1);
                var kisiMetni = Metin(k, "metin");
                // A person with adet 3 and text Hi becomes "3 yeni mesaj · Hi", linked to
                // /mesajlar/ plus their id. When adet is 1 or missing, only the text is shown.
                haberler.Add(new[] { Metin(k, "ad"),
                    adet > 1 ? adet + " yeni mesaj · " + kisiMetni : kisiMetni,
                    "/mesajlar/" + Sayi(k, "id", 0) });
            }
            foreach (Dictionary<string, object> b in Liste(j, "bildirimler"))
                haberler.Add(new[] { Metin(b, "baslik"), Metin(b, "metin"), Metin(b, "link") });
            if (haberler.Count == 0) return;

            string baslik, metin;
            if (haberler.Count == 1)
            {
                baslik = haberler[0][0];
                metin = haberler[0][1];
                balonLinki = haberler[0][2];
            }
            else
            {
                // With five rows, the title reads "Ralnotra · 5 yeni bildirim" and the body lists
                // only the first three rows.
                baslik = "Ralnotra · " + haberler.Count + " yeni bildirim";
                var sb = new StringBuilder();
                for (var i = 0; i < haberler.Count && i < 3; i++)
                    sb.Append(haberler[i][0]).Append(": ").Append(haberler[i][1]).Append('\n');
                metin = sb.ToString().TrimEnd();
                // When every row is a message, the click opens the message list; otherwise it
                // opens the first row's link.
                var tumu = haberler.TrueForAll(b => b[2].StartsWith("/mesajlar/"));
                balonLinki = tumu ? "/mesajlar" : haberler[0][2];
            }
            // Kisalt cuts the title to 60 characters and the text to 250.
            tepsi.ShowBalloonTip(8000, Kisalt(baslik, 60), Kisalt(metin, 250), ToolTipIcon.None);
            // The taskbar button is flashed only while the window is visible.
            if (Visible) Yanip(true);
        }

        private static IEnumerable Liste(Dictionary<string, object> j, string ad)
        {
            object o;
            // A missing, non-list or string value yields an empty list, so callers can iterate
            // without checks. Strings are excluded because they are themselves IEnumerable.
            if (!j.TryGetValue(ad, out o) || !(o is IEnumerable) || o is string) return new object[0];
            return (IEnumerable)o;
        }

        private static string Metin(Dictionary<string, object> j, string ad)
        {
            object o;
            // A missing or null value gives an empty string, never null.
            return j.TryGetValue(ad, out o) && o != null ? Convert.ToString(o) : "";
        }

        private static long Sayi(Dictionary<string, object> j, string ad, long varsayilan)
        {
            // A missing, null or unconvertible value gives the default, so "12" gives 12 and "abc"
            // gives varsayilan.
            try { object o; return j.TryGetValue(ad, out o) && o != null ? Convert.ToInt64(o) : varsayilan; }
            catch { return varsayilan; }
        }

        /// <summary>
        /// Keeps at most n characters: a 70-character title with n of 60 becomes its first 59
        /// characters plus the ellipsis.
        /// </summary>
        private static string Kisalt(string s, int n) { return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }

        // Görev çubuğundaki pencere düğmesini yakıp söndür.
        private void Yanip(bool ac)
        {
            // cbSize must hold the struct's size for the call to accept it, and a flag value of
            // zero stops flashing.
            var f = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = Handle,
                dwFlags = ac ? (uint)15 : 0 };
            FlashWindowEx(ref f);
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO f);
        /// <summary>
        /// Field order and types follow the Win32 FLASHWINFO layout that FlashWindowEx reads;
        /// uCount and dwTimeout stay zero.
        /// </summary>
        private struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags, uCount, dwTimeout; }

        /// <summary>
        /// Only DWORD values read back as int. A missing key, a missing value or any other type
        /// gives the default.
        /// </summary>
        private static int AyarOku(string ad, int varsayilan)
        {
            using (var k = Registry.CurrentUser.OpenSubKey("Software\\Ralnotra"))
            {
                var deger = k == null ? null : k.GetValue(ad);
                return deger is int ? (int)deger : varsayilan;
            }
        }

        /// <summary>
        /// CreateSubKey also creates the key on the first write.
        /// </summary>
        private static void AyarYaz(string ad, int deger)
        {
            using (var k = Registry.CurrentUser.CreateSubKey("Software\\Ralnotra"))
                k.SetValue(ad, deger, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Reads the "x,y,width,height,maximized" string written by KonumYaz. Parse errors or fewer
        /// than four parts return the default, and so does a rectangle that meets no screen's
        /// working area. The maximized flag is applied as soon as the rectangle parses, even if the
        /// rectangle is then rejected.
        /// </summary>
        private Rectangle KonumOku(Rectangle varsayilan)
        {
            using (var k = Registry.CurrentUser.OpenSubKey("Software\\Ralnotra"))
            {
                var s = k == null ? null : k.GetValue("Konum") as string;
                if (s != null)
                {
                    var p = s.Split(',');
                    try
                    {
                        var r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                        if (p.Length > 4 && p[4] == "1") WindowState = FormWindowState.Maximized;
                        // Kayıtlı konum yalnız bir ekranla kesişiyorsa kullanılır
                        foreach (var e in Screen.AllScreens)
                            if (e.WorkingArea.IntersectsWith(r)) return r;
                    }
                    catch { }
                }
                return varsayilan;
            }
        }

        private void KonumYaz()
        {
            // A minimized window's bounds are not a usable position, so nothing is saved then.
            if (WindowState == FormWindowState.Minimized) return;
            // Büyütülmüşken normal konumu RestoreBounds'tadır
            var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // A normal 1280 by 860 window at 100,50 writes "100,50,1280,860,0".
            using (var k = Registry.CurrentUser.CreateSubKey("Software\\Ralnotra"))
                k.SetValue("Konum", r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," + (WindowState == FormWindowState.Maximized ? "1" : "0"));
        }
    }
}
