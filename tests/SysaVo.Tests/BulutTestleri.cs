/*
 * Tests the cloud client Bulut against a Python script served over HTTP on a free local port.
 * BulutSunucu starts the script, waits until it accepts connections, and offers Panel for the
 * calls a web panel would make. The class fixture shares one script server across these tests, and
 * the "uygulama" collection supplies the running app. Each test pairs a device with a code issued
 * by the server and queues documents through Panel. It then drives Bulut.Bekleyen and Bulut.Sonuc
 * and reads the outcome back through Panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace SysaVo.Tests
{
    // stubs/bulut/bulut.py: bulut panelinin sunucusu yerine geçen betik, boş bir portta.
    public sealed class BulutSunucu : IDisposable
    {
        /// <summary>
        /// Picked at construction and passed to the script as its only argument.
        /// </summary>
        public readonly int Port = Uygulama.BosPort();
        public string Adres => "http://127.0.0.1:" + Port;
        private readonly Process _surec;
        private static readonly HttpClient Istemci = new HttpClient();

        public BulutSunucu()
        {
            _surec = Process.Start(new ProcessStartInfo("python3", Uygulama.Stub("bulut", "bulut.py") + " " + Port) { UseShellExecute = false, RedirectStandardError = true });
            // Stderr is read asynchronously into an empty handler so the pipe keeps draining and
            // the script never blocks writing to it.
            _surec.ErrorDataReceived += (s, e) => { };
            _surec.BeginErrorReadLine();
            // Polls up to 100 times, 100 ms apart, returning as soon as a TCP connect to the port
            // succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
        }

        // Web panelinin E-imza sayfasının yaptığı çağrılar.
        public Dictionary<string, object> Panel(string yontem, string yol, string govde = null)
        {
            var m = new HttpRequestMessage(new HttpMethod(yontem), Adres + yol);
            if (govde != null) m.Content = new StringContent(govde, Encoding.UTF8, "application/json");
            // Blocks on Result; the body is parsed as a JSON object whatever the status code.
            string metin = Istemci.SendAsync(m).Result.Content.ReadAsStringAsync().Result;
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(metin);
        }

        /// <summary>
        /// Kills the script; any exception, such as the process having already exited, is
        /// swallowed.
        /// </summary>
        public void Dispose() { try { _surec.Kill(); } catch { } }
    }

    [Collection("uygulama")]
    public sealed class BulutTestleri : IClassFixture<BulutSunucu>
    {
        private readonly BulutSunucu _b;
        private readonly Uygulama _u;
        public BulutTestleri(BulutSunucu b, Uygulama u) { _b = b; _u = u; }

        /// <summary>
        /// Pairs a new device: it fetches a fresh code from /panel/kod, hands it to Bulut.Esles and
        /// copies the returned cihazId and anahtar into a new Ayarlar. The address ends with '/'
        /// here but not in the first test, so pairing runs with both forms.
        /// </summary>
        private Ayarlar Eslesmis()
        {
            var a = new Ayarlar { sunucu = _b.Adres + "/" };
            var s = Bulut.Esles(a, (string)_b.Panel("POST", "/panel/kod")["kod"], "deneme-pc", Uygulama.SeriNo, "CN=Deneme");
            a.cihazId = (string)s["cihazId"];
            a.cihazAnahtar = (string)s["anahtar"];
            return a;
        }

        [Fact]
        public void Esles_yanlis_kodu_sunucunun_hatasiyla_reddeder_verilen_kodu_bir_kez_kabul_eder()
        {
            var a = new Ayarlar { sunucu = _b.Adres };
            // A wrong code surfaces as InvalidOperationException carrying the server's own message
            // text.
            var e = Assert.Throws<InvalidOperationException>(() => Bulut.Esles(a, "YANLIS12", "pc", "", ""));
            Assert.Equal("Kod geçersiz ya da kullanılmış.", e.Message);

            string kod = (string)_b.Panel("POST", "/panel/kod")["kod"];
            var s = Bulut.Esles(a, kod, "deneme-pc", Uygulama.SeriNo, "CN=Deneme");
            Assert.False(string.IsNullOrEmpty((string)s["anahtar"]));
            // The device list must hold exactly one entry with the new cihazId, and that entry
            // records the serial sent during pairing.
            var cihaz = ((System.Collections.ArrayList)_b.Panel("GET", "/panel/cihazlar")["cihazlar"]).Cast<Dictionary<string, object>>().Single(c => (string)c["cihazId"] == (string)s["cihazId"]);
            Assert.Equal(Uygulama.SeriNo, cihaz["sertifikaSeri"]);
            // The same code used a second time is refused, so a code pairs only once.
            Assert.Throws<InvalidOperationException>(() => Bulut.Esles(a, kod, "baska-pc", "", ""));
        }

        [Fact]
        public void Bekleyen_kuyruktaki_belgeyi_verir_Sonuc_panele_ulasir()
        {
            var a = Eslesmis();
            string id = (string)_b.Panel("POST", "/panel/belge", "{\"cihazId\":\"" + a.cihazId + "\",\"ad\":\"dilekce.pdf\",\"veri_b64\":\"AQID\"}")["id"];

            // Exactly one queued request for this device, with the id, name and base64 payload
            // that were posted.
            var istek = Assert.Single(Bulut.Bekleyen(a));
            Assert.Equal(id, istek["id"]);
            Assert.Equal("dilekce.pdf", istek["ad"]);
            Assert.Equal("AQID", istek["veri_b64"]);
            // A second, freshly paired device sees an empty queue, so queues are kept per device.
            Assert.Empty(Bulut.Bekleyen(Eslesmis()));

            // After the signature is reported, the panel shows status imzalandi with that
            // signature and serial, and the device's queue is empty.
            Bulut.Sonuc(a, id, "TUlJ", "CN=Deneme", Uygulama.SeriNo, null);
            var sonuc = _b.Panel("GET", "/panel/sonuc/" + id);
            Assert.Equal("imzalandi", sonuc["durum"]);
            Assert.Equal("TUlJ", sonuc["imza"]);
            Assert.Equal(Uygulama.SeriNo, sonuc["seriNo"]);
            Assert.Empty(Bulut.Bekleyen(a));

            string red = (string)_b.Panel("POST", "/panel/belge", "{\"cihazId\":\"" + a.cihazId + "\",\"ad\":\"b\",\"veri_b64\":\"AQID\"}")["id"];
            // A rejection sends only the error text, which the panel returns under hata.
            Bulut.Sonuc(a, red, null, null, null, "Kullanıcı reddetti");
            Assert.Equal("Kullanıcı reddetti", _b.Panel("GET", "/panel/sonuc/" + red)["hata"]);

            // An unknown device key makes Bekleyen throw with the server's message.
            a.cihazAnahtar = "bilinmeyen";
            Assert.Equal("Cihaz anahtarı geçersiz.", Assert.Throws<InvalidOperationException>(() => Bulut.Bekleyen(a)).Message);
        }

        [Fact]
        public void AyarlarForm_kaydederken_eslesmeyi_ve_panel_sifresini_korur()
        {
            var mevcut = new Ayarlar { port = 9123, sunucu = _b.Adres, cihazId = "c-1", cihazAnahtar = "anahtar-1", panelSifreHash = "ozet", panelAc = false, belirtec = "b" };
            // The form is built, shown and clicked on the app's UI thread, and it is disposed
            // there before its result is returned.
            Ayarlar sonuc = _u.UIde(() =>
            {
                using (var f = new AyarlarForm(mevcut))
                {
                    f.Show();
                    f.Controls.OfType<Button>().Single(d => d.Text == "Kaydet").PerformClick();
                    return f.Sonuc;
                }
            });
            // Sonuc is a new object, yet the port, address, pairing fields, panel hash and panelAc
            // all carry over unchanged.
            Assert.NotSame(mevcut, sonuc);
            Assert.Equal(9123, sonuc.port);
            Assert.Equal(_b.Adres, sonuc.sunucu);
            Assert.Equal("c-1", sonuc.cihazId);
            Assert.Equal("anahtar-1", sonuc.cihazAnahtar);
            Assert.Equal("ozet", sonuc.panelSifreHash);
            Assert.False(sonuc.panelAc);
        }
    }
}
