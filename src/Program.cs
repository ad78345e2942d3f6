/*
 * Entry point of a desktop app that keeps a single running copy per session through a named mutex.
 * A second launch does not start a window: it sets a named auto-reset event, the name ending in
 * ".Goster" to bring back the running copy's window, or ".Cik" when started with --cik to make
 * that copy quit. The class also supplies the site address, with an environment override, a
 * per-user data folder, the embedded icon, and a per-user Run-key entry for autostart.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Ralnotra
{
    internal static class Program
    {
        /// <summary>
        /// The "Local\" prefix scopes the mutex and both event names to the current login session,
        /// so another user's copy does not block this one.
        /// </summary>
        private const string AD = "Local\\RalnotraMasaustu";
        private const string CALISTIR = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        // Sitenin adresi; RALNOTRA_ADRES ile başka bir sunucuya yöneltilir.
        public static string Adres
        {
            get { return Environment.GetEnvironmentVariable("RALNOTRA_ADRES") ?? "https://ralnotra.com/"; }
        }

        public static string VeriKlasoru
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralnotra"); }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // --cik: çalışan kopyayı kapat.
            if (Array.IndexOf(args, "--cik") >= 0) { Isaretle(AD + ".Cik"); return; }
            bool yeni;
            // The initial-ownership request succeeds only for the first process; `yeni` is false
            // when the name already exists. The using keeps the mutex held until Application.Run
            // returns, when it is released.
            using (var kilit = new Mutex(true, AD, out yeni))
            {
                // Tek kopya: zaten açıksa onun penceresini göster.
                if (!yeni) { Isaretle(AD + ".Goster"); return; }
                Application.EnableVisualStyles();
                Application.Run(new AnaPencere(Array.IndexOf(args, "--arka") >= 0));
            }
        }

        private static void Isaretle(string ad)
        {
            // The event is opened or created, set, and disposed at once, so only a copy already
            // holding an event of the same name can receive the signal.
            using (var olay = new EventWaitHandle(false, EventResetMode.AutoReset, ad)) olay.Set();
        }

        public static Icon Ikon(Size boyut)
        {
            using (var s = typeof(Program).Assembly.GetManifestResourceStream("Ralnotra.ico"))
                return new Icon(s, boyut);
        }

        public static void OtomatikBaslat(bool ac)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(CALISTIR))
            {
                // The path is quoted so spaces in it survive, and --arka marks a launch at login.
                if (ac) k.SetValue("Ralnotra", "\"" + Application.ExecutablePath + "\" --arka");
                else k.DeleteValue("Ralnotra", false);
            }
        }

        public static bool OtomatikBaslatAcik()
        {
            // OpenSubKey gives null when the key does not exist, which counts as autostart off.
            using (var k = Registry.CurrentUser.OpenSubKey(CALISTIR))
                return k != null && k.GetValue("Ralnotra") != null;
        }
    }
}
