// Stand-in for Microsoft's WebView2 (the Edge browser control), which can't run off Windows.
// Only the members Ralnotra calls: it fetches pages over HTTP with a cookie container and shows
// their text and links; it runs no script.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
        CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
        ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved
    }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored and a fresh object is returned, whereas WebView2 keeps its
        /// profile (cookies, cache) in userDataFolder across runs.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// Only UserAgent has an effect in this stub, sent as a request header. The other three flags
    /// are stored and ignored, while WebView2 applies them to the browser.
    /// </summary>
    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 WebView2";
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        internal readonly CookieContainer Cerezler = new CookieContainer();

        /// <summary>
        /// Here new Uri throws for a null or empty string, whereas WebView2 returns every cookie of
        /// the profile when uri is empty.
        /// </summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            return Task.FromResult(Cerezler.GetCookies(new Uri(uri)).Cast<Cookie>()
                .Select(c => new CoreWebView2Cookie { Name = c.Name, Value = c.Value }).ToList());
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        private readonly LinkLabel gorunum = new LinkLabel();
        private readonly List<string> betikler = new List<string>();
        private readonly HttpClient http;
        private Uri kaynak = new Uri("about:blank");

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested; // betik çalışmadığından hiç gelmez

        internal CoreWebView2(Control kap)
        {
            http = new HttpClient(new HttpClientHandler { CookieContainer = CookieManager.Cerezler });
            gorunum.Dock = DockStyle.Fill;
            gorunum.ForeColor = Color.FromArgb(226, 232, 240);
            gorunum.LinkColor = gorunum.ActiveLinkColor = gorunum.VisitedLinkColor = Color.FromArgb(96, 165, 250);
            gorunum.LinkClicked += (s, e) => BaglantiTiklandi((string[])e.Link.LinkData);
            kap.Controls.Add(gorunum);
        }

        /// <summary>
        /// The script is only kept in a list, and the returned id is its position there. WebView2
        /// runs it in each new document, but this stub never runs it.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            betikler.Add(javaScript);
            return Task.FromResult(betikler.Count.ToString());
        }

        public async void Navigate(string uri)
        {
            var baslangic = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, baslangic);
            if (baslangic.Cancel) return;
            string html = null;
            var durum = CoreWebView2WebErrorStatus.Unknown;
            try
            {
                var istek = new HttpRequestMessage(HttpMethod.Get, uri);
                istek.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                var cevap = await http.SendAsync(istek);
                html = await cevap.Content.ReadAsStringAsync();
                kaynak = cevap.RequestMessage.RequestUri;
            }
            catch (TaskCanceledException) { durum = CoreWebView2WebErrorStatus.Timeout; }
            catch (Exception ex) { durum = Durum(ex); }
            Tamamla(html, durum);
        }

        public void NavigateToString(string htmlContent)
        {
            kaynak = new Uri("about:blank");
            Tamamla(htmlContent, CoreWebView2WebErrorStatus.Unknown);
        }

        private static CoreWebView2WebErrorStatus Durum(Exception ex)
        {
            while (ex != null && !(ex is SocketException)) ex = ex.InnerException;
            switch (ex == null ? SocketError.SocketError : ((SocketException)ex).SocketErrorCode)
            {
                case SocketError.ConnectionRefused: return CoreWebView2WebErrorStatus.CannotConnect;
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                case SocketError.NoData: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        // Sayfanın metnini ve bağlantılarını gösterir; başlığı <title>'dan alır.
        private void Tamamla(string html, CoreWebView2WebErrorStatus durum)
        {
            if (html != null)
            {
                var baslik = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                DocumentTitle = WebUtility.HtmlDecode(baslik.Groups[1].Value.Trim());
                html = Regex.Replace(html, "<(head|style|script)\\b.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                var metin = new StringBuilder();
                var baglantilar = new List<LinkLabel.Link>();
                foreach (var parca in Regex.Split(html, "(<a\\s[^>]*>.*?</a>|<[^>]*>)", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                {
                    var a = Regex.Match(parca, "^<a\\s([^>]*)>(.*?)</a>$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    if (a.Success)
                    {
                        var yazi = Duz(Regex.Replace(a.Groups[2].Value, "<[^>]*>", ""));
                        baglantilar.Add(new LinkLabel.Link(metin.Length, yazi.Length,
                            new[] { Nitelik(a.Groups[1].Value, "href"), Nitelik(a.Groups[1].Value, "target") }));
                        metin.Append(yazi);
                    }
                    else if (Regex.IsMatch(parca, "^</?(br|p|h\\d|div|li|tr)\\b", RegexOptions.IgnoreCase)) metin.Append('\n');
                    else if (!parca.StartsWith("<")) metin.Append(Duz(parca));
                }
                gorunum.Text = metin.ToString();
                gorunum.Links.Clear();
                foreach (var b in baglantilar) gorunum.Links.Add(b);
                // Raised after every loaded page even when the title is the same, while WebView2
                // raises it only when the title changes.
                DocumentTitleChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = html != null, WebErrorStatus = durum });
        }

        private static string Duz(string s) { return WebUtility.HtmlDecode(Regex.Replace(s, "\\s+", " ")); }

        private static string Nitelik(string nitelikler, string ad)
        {
            return Regex.Match(nitelikler, "\\b" + ad + "\\s*=\\s*['\"]([^'\"]*)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        // Bağlantı tarayıcıdaki gibi açılır; target='_blank' yeni pencere ister.
        private void BaglantiTiklandi(string[] baglanti)
        {
            var adres = new Uri(kaynak, WebUtility.HtmlDecode(baglanti[0])).AbsoluteUri;
            // If no handler sets Handled, this stub drops the request, whereas WebView2 then opens
            // the page in a new popup window.
            if (baglanti[1] == "_blank") NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = adres });
            else Navigate(adres);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        /// <summary>
        /// The environment argument is ignored and the core is built synchronously on the first
        /// call. Later calls return at once without creating another.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
