/*
 * Shared fixture for the "uygulama" collection. It runs one TepsiUygulama on its own STA thread,
 * with a temporary data folder, a free port and automatic approval, and shuts it down after the
 * collection. Environment variables and saved settings are written before the thread starts. The
 * thread's SynchronizationContext is captured so code can later be run on the UI thread. Helpers
 * send raw HTTP to the app, read replies, poll a request until it settles and verify signatures
 * with openssl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SysaVo;
using Xunit;

namespace SysaVo.Tests
{
    // Programın kendisi gibi: geçici veri klasörü ve boş bir portla TepsiUygulama'yı kendi UI iş parçacığında çalıştırır.
    public sealed class Uygulama : IDisposable
    {
        /// <summary>
        /// A GUID per fixture, so separate runs never share a data folder.
        /// </summary>
        public readonly string Klasor = Path.Combine(Path.GetTempPath(), "sysavo-test-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = BosPort();
        // test.sh'in kart-yap.sh ile yaptığı kart klasörü (akisp11 yerine geçen kütüphane bunu okur).
        public static readonly string Kart = Environment.GetEnvironmentVariable("AKISP11_KART");
        /// <summary>
        /// Static initializers run in textual order, so Kart is read before Pin and SeriNo use it
        /// to find files in the card folder.
        /// </summary>
        public static readonly string Pin = File.ReadAllText(Path.Combine(Kart, "pin"));
        public static readonly string SeriNo = new System.Security.Cryptography.X509Certificates.X509Certificate2(Path.Combine(Kart, "sertifika.der")).SerialNumber;
        internal TepsiUygulama App;
        private SynchronizationContext _baglam;
        private readonly Thread _is;
        /// <summary>
        /// Cookies are off so tests can send a Cookie header themselves, and redirects are off so
        /// 3xx replies are seen as they are.
        /// </summary>
        private static readonly HttpClient Istemci = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });

        public Uygulama()
        {
            Environment.SetEnvironmentVariable("QUADANOR_KLASOR", Klasor);
            // İmza istekleri onay penceresi açmadan imzalanır; pencere elle sınanır.
            Environment.SetEnvironmentVariable("QUADANOR_OTOMATIK", "1");
            Environment.SetEnvironmentVariable("QUADANOR_PIN", Pin);
            // The saved settings give the app the free port and a fresh agent token, with the
            // panel and Windows autostart turned off.
            new Ayarlar { port = Port, belirtec = Ayarlar.UretBelirtec(), panelAc = false, windowsIleBasla = false }.Kaydet();
            var hazir = new ManualResetEventSlim();
            // The app is created on the new thread so its controls belong to it; _baglam is
            // captured before hazir is set, so the constructor never returns while it is still
            // unset.
            _is = new Thread(() =>
            {
                App = new TepsiUygulama();
                _baglam = SynchronizationContext.Current;
                hazir.Set();
                Application.Run(App);
            }) { IsBackground = true };
            // WinForms requires a single-threaded apartment.
            _is.SetApartmentState(ApartmentState.STA);
            _is.Start();
            // Fails if the app has not started within 60 seconds.
            Assert.True(hazir.Wait(60000), "TepsiUygulama başlamadı");
        }

        public T UIde<T>(Func<T> islem)
        {
            T sonuc = default;
            // Send is synchronous, so sonuc has been assigned when it returns.
            _baglam.Send(_ => sonuc = islem(), null);
            return sonuc;
        }

        public HttpResponseMessage Iste(string yontem, string yol, string govde = null, params string[] basliklar)
        {
            var m = new HttpRequestMessage(new HttpMethod(yontem), "http://127.0.0.1:" + Port + yol);
            // Without a media type StringContent sends text/plain, unlike BulutSunucu.Panel, which
            // sends application/json.
            if (govde != null) m.Content = new StringContent(govde, Encoding.UTF8);
            // Names and values come in pairs, and an odd trailing entry is ignored;
            // TryAddWithoutValidation lets headers such as Origin through without checks.
            for (int i = 0; i + 1 < basliklar.Length; i += 2) m.Headers.TryAddWithoutValidation(basliklar[i], basliklar[i + 1]);
            return Istemci.SendAsync(m).Result;
        }

        public static string Ham(HttpResponseMessage y) => y.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Entities are decoded so assertions can look for the text a browser would show.
        /// </summary>
        public static string Metin(HttpResponseMessage y) => WebUtility.HtmlDecode(Ham(y));

        public static Dictionary<string, object> Json(HttpResponseMessage y) =>
            new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Ham(y));

        // stubs/ içindeki bir dosya: test derlemesinin üst klasörlerinden stubs/ tutan ilkinde.
        public static string Stub(params string[] yol)
        {
            string kok = Path.GetDirectoryName(typeof(Uygulama).Assembly.Location);
            while (!Directory.Exists(Path.Combine(kok, "stubs"))) kok = Path.GetDirectoryName(kok);
            return Path.Combine(kok, "stubs", Path.Combine(yol));
        }

        // İstek onay ya da imza aşamasından çıkana dek /imza/{id} sorulur.
        public Dictionary<string, object> Bekle(string id)
        {
            for (int i = 0; ; i++)
            {
                var j = Json(Iste("GET", "/imza/" + id));
                string durum = (string)j["durum"];
                // Returns once the status is neither onay-bekliyor nor imzalaniyor, or after the
                // 301st poll (about 30 seconds), with the last reply.
                if ((durum != "onay-bekliyor" && durum != "imzalaniyor") || i == 300) return j;
                Thread.Sleep(100);
            }
        }

        // openssl cms -verify: imza belgeye ve içindeki sertifikaya uyuyorsa true.
        public static bool ImzaDogru(byte[] imza, byte[] belge)
        {
            string p7s = Path.GetTempFileName(), icerik = Path.GetTempFileName();
            File.WriteAllBytes(p7s, imza);
            File.WriteAllBytes(icerik, belge);
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl",
                "cms -verify -binary -inform DER -noverify -out /dev/null -in " + p7s + " -content " + icerik) { UseShellExecute = false, RedirectStandardError = true });
            // Stderr is read to the end before waiting, so a full pipe cannot stall openssl.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0;
        }

        public static int BosPort()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once and only the
            // number is returned.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Dispose()
        {
            // Tepsideki "Çıkış" gibi: simge kaldırılır, sunucu durur, UI iş parçacığı biter.
            _baglam.Send(_ => typeof(TepsiUygulama).GetMethod("Cikis", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(App, null), null);
            // Waits at most 10 seconds for the UI thread to end.
            _is.Join(10000);
        }
    }

    /// <summary>
    /// Binds the name used by [Collection("uygulama")] to a single Uygulama shared by every class
    /// in that collection.
    /// </summary>
    [CollectionDefinition("uygulama")]
    public sealed class UygulamaKoleksiyonu : ICollectionFixture<Uygulama> { }
}
