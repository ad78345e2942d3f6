using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Ralnotra
{
    internal static class SurumBilgisi
    {
        public const string Ad = "1.0";
    }
}
