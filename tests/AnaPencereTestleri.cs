/*
 * xUnit tests that run the real Program.Main by reflection on their own STA background thread, as
 * the app would start. They then drive AnaPencere by reading and writing its private fields and
 * calling its private methods, marshalling each access through p.Invoke. The static constructor
 * points RALNOTRA_ADRES at a free loopback port, where tests that need a site start the Sunucu
 * server under mono. Each test starts from a cleared Software\Ralnotra key and no autostart entry.
 * Dispose quits the window and kills the server. Parallel runs are disabled because tests share
 * the registry, the named mutex and events, and the environment variable.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralnotra.Tests
{
    // AnaPencere, Program.Main'in başlattığı gibi kendi iş parçacığında; site stubs/Sunucu.
    public class AnaPencereTestleri : IDisposable
    {
        /// <summary>
        /// Used for every reflective lookup here, so a single set of flags finds private members,
        /// both instance and static.
        /// </summary>
        private const BindingFlags GIZLI = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Computed once per test run, so every test and the server use the same address.
        /// </summary>
        private static readonly string Adres = "http://127.0.0.1:" + BosPort() + "/";
        private Thread ui;
        private AnaPencere p;
        private Process sunucu;

        /// <summary>
        /// Runs before the first test instance, so Program.Adres already sees the local server
        /// before any Main starts.
        /// </summary>
        static AnaPencereTestleri() { Environment.SetEnvironmentVariable("RALNOTRA_ADRES", Adres); }

        public AnaPencereTestleri()
        {
            // The false argument avoids a throw when the key is missing. It wipes stored settings
            // such as Bildirimler, TepsiIpucu and Konum so each test starts from defaults.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Ralnotra", false);
            Program.OtomatikBaslat(false);
        }

        public void Dispose()
        {
            if (ui != null && ui.IsAlive)
            {
                // Yarım kalan yükleme ya da sorgu bir sonraki testin iş parçacığına düşmesin.
                Bekle(() => Sayfa().Text != "" && !(bool)Alan("sorguda"));
                UI(() => Cagir("Cik"));
                // The 10-second limit keeps a window that does not quit from hanging the run. The
                // thread is a background thread, so it cannot keep the process alive either.
                ui.Join(10000);
            }
            if (sunucu != null) sunucu.Kill();
        }

        private static int BosPort()
        {
            // Binding port 0 makes the OS choose a free port. Stopping the listener releases the
            // port so the server process can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void Baslat(params string[] args)
        {
            ui = new Thread(() =>
            {
                // Mono'nun WindowsFormsSynchronizationContext'i ilk UI iş parçacığına bağlı kalmasın.
                var k = new Control();
                k.CreateControl();
                // A control whose handle is created on this new thread is placed in the context's
                // private static field before Main runs.
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", GIZLI).SetValue(null, k);
                Main(args);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // Launches with arguments such as --arka are not expected to show a window, so only a
            // plain start waits until the window is visible. That wait also sets p.
            if (args.Length == 0) Bekle(Gorunur);
        }

        // Mono, pencereyi ancak gösterildiğinde OpenForms'a ekler.
        private bool Gorunur()
        {
            // Sets p as a side effect, so Gorunur must succeed once before UI, Alan or Cagir can
            // be used.
            p = Application.OpenForms.OfType<AnaPencere>().FirstOrDefault();
            return p != null && UI(() => p.Visible);
        }

        /// <summary>
        /// The args array is wrapped in object[] so it binds to Main's single string[] parameter.
        /// This runs on the caller's thread. While a copy holds the mutex, it only signals and
        /// returns.
        /// </summary>
        private static void Main(params string[] args) { typeof(Program).GetMethod("Main", GIZLI).Invoke(null, new object[] { args }); }

        private void SiteyiBaslat()
        {
            sunucu = Process.Start(new ProcessStartInfo("mono", "Sunucu.exe " + new Uri(Adres).Port) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line after Start, so the first request does
            // not race its startup.
            sunucu.StandardOutput.ReadLine(); // "Dinleniyor: …"
        }

        private static void Gonder(string yol, string form)
        {
            using (var http = new HttpClient())
                http.PostAsync(Adres + yol, new StringContent(form, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")).Result.EnsureSuccessStatusCode();
        }

        private static void Bekle(Func<bool> kosul, int ms = 15000)
        {
            var sure = Stopwatch.StartNew();
            while (!kosul() && sure.ElapsedMilliseconds < ms) Thread.Sleep(50);
            // The condition is checked once more after the loop, so its final state, not the
            // timeout, decides the assertion.
            Assert.True(kosul());
        }

        /// <summary>
        /// Invoke runs f on the window's UI thread and blocks until it returns.
        /// </summary>
        private T UI<T>(Func<T> f) { return (T)p.Invoke(f); }
        private void UI(Action f) { p.Invoke(f); }
        private object Alan(string ad) { return typeof(AnaPencere).GetField(ad, GIZLI).GetValue(p); }
        private object Cagir(string ad, params object[] a) { return typeof(AnaPencere).GetMethod(ad, GIZLI).Invoke(p, a); }
        private int? Ayar(string ad) { return (int?)Registry.CurrentUser.OpenSubKey("Software\\Ralnotra")?.GetValue(ad); }
        /// <summary>
        /// The stub WebView2 adds its LinkLabel as the control's only child, so Controls[0] is the
        /// rendered page.
        /// </summary>
        private LinkLabel Sayfa() { return UI(() => (LinkLabel)((WebView2)Alan("web")).Controls[0]); }
        private string Baslik() { return UI(() => p.Text); }

        private void Tikla(string yazi)
        {
            var ll = Sayfa();
            UI(() =>
            {
                // Matches links by their visible text. First throws if the page has no link with
                // that text.
                var bag = ll.Links.Cast<LinkLabel.Link>().First(b => ll.Text.Substring(b.Start, b.Length) == yazi);
                // Calls the protected OnLinkClicked to raise LinkClicked as a real click would.
                // The stub routes this to its link handling, which either navigates or requests a
                // new window.
                typeof(LinkLabel).GetMethod("OnLinkClicked", GIZLI).Invoke(ll, new object[] { new LinkLabelLinkClickedEventArgs(bag) });
            });
        }

        private void Kontrol()
        {
            UI(() => Cagir("Kontrol", false));
            // The poll runs asynchronously, so the test waits until the sorguda flag drops before
            // it reads the results.
            Bekle(() => !(bool)Alan("sorguda"));
        }

        private ToolStripItem MenuOgesi(string yazi)
        {
            // Picks the first tray menu item whose text matches exactly.
            return ((NotifyIcon)Alan("tepsi")).ContextMenuStrip.Items.Cast<ToolStripItem>().First(o => o.Text == yazi);
        }

        [Fact]
        public void ArkaBaslayanPencereGosterOlayiylaAcilirCikOlayiylaKapanir()
        {
            Baslat("--arka");
            // Gives the thread time to show a window if the --arka start did so wrongly.
            Thread.Sleep(1000);
            Assert.True(ui.IsAlive);
            Assert.False(Gorunur());
            // İkinci başlatma çalışan kopyaya Goster der; önceki testlerin dinleyicileri de olaya uyanabilir.
            for (var i = 0; i < 10 && !Gorunur(); i++) { Main(); Thread.Sleep(300); }
            Assert.True(Gorunur());
            // Retried for the same reason as Goster: another listener may consume the auto-reset
            // signal first.
            for (var i = 0; i < 20 && ui.IsAlive; i++) { Main("--cik"); ui.Join(300); }
            Assert.False(ui.IsAlive);
        }

        [Fact]
        public void TepsiMenusuAyarlariYazar()
        {
            Baslat();
            UI(() => MenuOgesi("Bildirimler").PerformClick());
            // The first click stores 0, so the notifications setting is expected to start on.
            Assert.Equal(0, Ayar("Bildirimler"));
            UI(() => MenuOgesi("Bildirimler").PerformClick());
            Assert.Equal(1, Ayar("Bildirimler"));
            UI(() => MenuOgesi("Windows açılınca başlat").PerformClick());
            Assert.True(Program.OtomatikBaslatAcik());
            UI(() => MenuOgesi("Windows açılınca başlat").PerformClick());
            Assert.False(Program.OtomatikBaslatAcik());
        }

        [Fact]
        public void KapatmaTepsiyeIndirirIpucuBirKezGosterilir()
        {
            Baslat();
            // Closing is expected to hide the window to the tray while the UI thread keeps
            // running, and to record in TepsiIpucu that the hint was shown.
            UI(() => p.Close());
            Assert.False(UI(() => p.Visible));
            Assert.True(ui.IsAlive);
            Assert.Equal(1, Ayar("TepsiIpucu"));
            // İpucu bir daha gösterilmez: balon linki yerinde kalır.
            UI(() => { Cagir("Goster"); typeof(AnaPencere).GetField("balonLinki", GIZLI).SetValue(p, "/x"); p.Close(); });
            Assert.Equal("/x", Alan("balonLinki"));
        }

        [Fact]
        public void PencereSonKonumundaAcilirEkranDisindaysaOrtada()
        {
            Baslat();
            var varsayilan = UI(() => p.Bounds);
            UI(() => p.Bounds = new System.Drawing.Rectangle(30, 40, 700, 600));
            // Quitting is expected to save the window bounds, which the next start restores
            // exactly.
            UI(() => Cagir("Cik"));
            ui.Join(10000);
            Baslat();
            Assert.Equal(new System.Drawing.Rectangle(30, 40, 700, 600), UI(() => p.Bounds));
            UI(() => Cagir("Cik"));
            ui.Join(10000);

            // Bounds far off every screen are expected to be ignored, so the window falls back to
            // its first-start bounds.
            Registry.CurrentUser.CreateSubKey("Software\\Ralnotra").SetValue("Konum", "-9000,-9000,700,600,0");
            Baslat();
            Assert.Equal(varsayilan, UI(() => p.Bounds));
        }

        [Fact]
        public void PencereBasligiSayfaninBasligidir()
        {
            SiteyiBaslat();
            Baslat();
            Bekle(() => Baslik() == "Ralnotra /");
        }

        [Fact]
        public void DisBaglantiPencereyiTerkEtmezIcYeniPencereAyniPencerede()
        {
            SiteyiBaslat();
            Baslat();
            Bekle(() => Baslik() == "Ralnotra /");
            Tikla("dış site");
            Thread.Sleep(1000);
            Assert.Equal("Ralnotra /", Baslik());
            Tikla("yeni pencerede mesajlar");
            Bekle(() => Baslik() == "Ralnotra /mesajlar");
        }

        [Fact]
        public void SiteYoksaBaglantiYokSayfasi()
        {
            Baslat();
            Bekle(() => Sayfa().Text.Contains("Bağlantı yok"));
            Assert.Equal("Ralnotra", Baslik());
            // The no-connection page's first link is expected to point back at the site address.
            Assert.Equal(Adres, UI(() => ((string[])Sayfa().Links[0].LinkData)[0]));
        }

        [Fact]
        public void YeniMesajlarBalonlaHaberVerilir()
        {
            SiteyiBaslat();
            Baslat();
            Bekle(() => Baslik() == "Ralnotra /");
            UI(() => p.Close());
            Gonder("mesaj", "id=7&ad=Ayşe&metin=Merhaba");
            Kontrol(); // oturum çerezi yok: sorgu yok
            // Without the session cookie the server would answer 401, so the app is expected to
            // skip the query and leave the counter at -1.
            Assert.Equal(-1L, Alan("sonMesaj"));

            // Visiting /giris makes the server set the oturum cookie in the stub's cookie
            // container.
            Tikla("giris");
            Bekle(() => Baslik() == "Ralnotra /giris");
            Kontrol(); // ilk sorgu yalnız sayaçları alır
            // The server holds one message at this point. The counts-only first query is expected
            // to move sonMesaj to 1 without raising a balloon.
            Assert.Equal(1L, Alan("sonMesaj"));
            Assert.Null(Alan("balonLinki"));
            Gonder("mesaj", "id=7&ad=Ayşe&metin=Merhaba");
            Kontrol();
            // Polling from position 1 returns one new message from sender 7, so the balloon is
            // expected to link to that sender's thread.
            Assert.Equal("/mesajlar/7", Alan("balonLinki"));
            UI(() => typeof(AnaPencere).GetField("balonLinki", GIZLI).SetValue(p, null));
            Kontrol(); // sayaçlar ilerledi: aynı mesaj yeniden gösterilmez
            Assert.Null(Alan("balonLinki"));

            Gonder("mesaj", "id=8&ad=Can&metin=Selam");
            Gonder("mesaj", "id=9&ad=Ece&metin=Naber");
            Kontrol();
            // Two new messages from different senders are expected to link to the general list
            // instead of one thread.
            Assert.Equal("/mesajlar", Alan("balonLinki"));
            Gonder("bildirim", "baslik=Duyuru&metin=Yeni&link=/duyurular");
            Gonder("mesaj", "id=9&ad=Ece&metin=Orada");
            Kontrol();
            // One new notification arrives together with one message from a single sender. The
            // balloon is expected to link to the sender's thread, not to the notification's
            // /duyurular link.
            Assert.Equal("/mesajlar/9", Alan("balonLinki"));

            UI(() => MenuOgesi("Bildirimler").PerformClick());
            Gonder("mesaj", "id=8&ad=Can&metin=Hey");
            Kontrol();
            // With notifications turned off, the counter is still expected to advance to 5, one
            // for each message posted so far.
            Assert.Equal(5L, Alan("sonMesaj"));

            UI(() => typeof(NotifyIcon).GetMethod("OnBalloonTipClicked", GIZLI).Invoke(Alan("tepsi"), new object[] { EventArgs.Empty }));
            // A balloon click is expected to show the window and open the balloon's link, here
            // sender 9's thread.
            Bekle(() => Gorunur() && Baslik() == "Ralnotra /mesajlar/9");
        }

        [Fact]
        public void BizimMiKurallari()
        {
            Func<string, bool> bizimMi = a => (bool)typeof(AnaPencere).GetMethod("BizimMi", GIZLI).Invoke(null, new object[] { a });
            // Pinned to the public address so the host rules below do not depend on the random
            // test port.
            Environment.SetEnvironmentVariable("RALNOTRA_ADRES", "https://ralnotra.com/");
            try
            {
                Assert.True(bizimMi("https://ralnotra.com/mesajlar"));
                Assert.True(bizimMi("http://cdn.ralnotra.com/a.png"));
                Assert.False(bizimMi("https://koturalnotra.com/"));
                // Only the configured host and its subdomains count. A name that merely ends in
                // the host, or has it as a prefix, is expected to be rejected.
                Assert.False(bizimMi("https://ralnotra.com.example.org/"));
                Assert.True(bizimMi("about:blank"));
                Assert.True(bizimMi("data:text/html,x"));
                // mailto: and file: are expected to count as outside even when they mention the
                // host, while about: and data: pages count as inside.
                Assert.False(bizimMi("mailto:a@ralnotra.com"));
                Assert.False(bizimMi("file:///etc/passwd"));
            }
            finally { Environment.SetEnvironmentVariable("RALNOTRA_ADRES", Adres); }
        }
    }
}
