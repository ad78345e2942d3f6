// Stand-in for the ralnotra.com site, which can't be reached here: only what Ralnotra calls
// (pages, /giris, /api/canli-bildirimler), plus POST /mesaj and /bildirim to feed it.
// Kullanım: mono Sunucu.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace Sunucu
{
    internal static class Program
    {
        private static readonly List<string[]> mesajlar = new List<string[]>();    // id, ad, metin
        private static readonly List<string[]> bildirimler = new List<string[]>(); // baslik, metin, link
        private static readonly HashSet<string> oturumlar = new HashSet<string>();

        private static void Main(string[] args)
        {
            var dinleyici = new HttpListener();
            dinleyici.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            dinleyici.Start();
            Console.WriteLine("Dinleniyor: http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                var b = dinleyici.GetContext();
                try { Cevapla(b.Request, b.Response); }
                catch { b.Response.StatusCode = 400; }
                b.Response.Close();
            }
        }

        private static void Cevapla(HttpListenerRequest istek, HttpListenerResponse cevap)
        {
            var yol = istek.Url.AbsolutePath;
            string govde;
            if (istek.HttpMethod == "POST")
            {
                var f = HttpUtility.ParseQueryString(new StreamReader(istek.InputStream).ReadToEnd());
                if (yol == "/mesaj") mesajlar.Add(new[] { long.Parse(f["id"]).ToString(), f["ad"], f["metin"] });
                else if (yol == "/bildirim") bildirimler.Add(new[] { f["baslik"], f["metin"], f["link"] });
                else cevap.StatusCode = 404;
                return;
            }
            if (yol == "/api/canli-bildirimler")
            {
                var oturum = istek.Cookies["oturum"];
                if (oturum == null || !oturumlar.Contains(oturum.Value)) { cevap.StatusCode = 401; return; }
                // -1: yalnız sayaçlar istenir.
                long son = long.Parse(istek.QueryString["son"]), bson = long.Parse(istek.QueryString["bson"]);
                govde = new JavaScriptSerializer().Serialize(new
                {
                    son = mesajlar.Count,
                    bson = bildirimler.Count,
                    kisiler = mesajlar.Skip(son < 0 ? mesajlar.Count : (int)son).GroupBy(m => m[0])
                        .Select(g => new { id = long.Parse(g.Key), ad = g.Last()[1], metin = g.Last()[2], adet = g.Count() }),
                    bildirimler = bildirimler.Skip(bson < 0 ? bildirimler.Count : (int)bson)
                        .Select(n => new { baslik = n[0], metin = n[1], link = n[2] })
                });
                cevap.ContentType = "application/json";
            }
            else
            {
                if (yol == "/giris")
                {
                    var oturum = Guid.NewGuid().ToString("N");
                    oturumlar.Add(oturum);
                    cevap.AppendHeader("Set-Cookie", "oturum=" + oturum + "; Path=/");
                }
                var ad = WebUtility.HtmlEncode(yol);
                govde = "<html><head><meta charset='utf-8'><title>Ralnotra " + ad + "</title></head><body><h2>" + ad + "</h2>" +
                    "<p><a href='/giris'>giris</a> · <a href='/mesajlar'>mesajlar</a> · <a href='https://example.org/'>dış site</a>" +
                    " · <a href='/mesajlar' target='_blank'>yeni pencerede mesajlar</a></p></body></html>";
                cevap.ContentType = "text/html; charset=utf-8";
            }
            var veri = Encoding.UTF8.GetBytes(govde);
            cevap.OutputStream.Write(veri, 0, veri.Length);
        }
    }
}
