/*
 * Tests the app's local HTTP server through the shared fixture. It covers health reporting,
 * unknown paths and the token and body checks on /imzala. It follows a request through history,
 * the approval page and the decision endpoint, and it also covers the approval window and CORS.
 * Requests go to the real port with raw headers, and the agent token is read live from the running
 * app's settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SysaVo;
using Xunit;

namespace SysaVo.Tests
{
    [Collection("uygulama")]
    public sealed class YerelSunucuTestleri
    {
        private readonly Uygulama _u;
        public YerelSunucuTestleri(Uygulama u) { _u = u; }

        private string Belirtec => _u.App.Ayar.belirtec;

        [Fact]
        public void Saglik_calistigini_ve_portu_bildirir()
        {
            var y = _u.Iste("GET", "/saglik");
            Assert.Equal(200, (int)y.StatusCode);
            var j = Uygulama.Json(y);
            Assert.Equal("calisiyor", j["durum"]);
            Assert.Equal(_u.Port, Convert.ToInt32(j["port"]));
        }

        [Fact]
        public void Bilinmeyen_yol_404()
        {
            Assert.Equal(404, (int)_u.Iste("GET", "/yok/boyle").StatusCode);
        }

        [Fact]
        public void Imzala_belirteci_ve_veriyi_denetler()
        {
            // A wrong token gets 401; a correct token with no veri gets 400 and an error naming
            // veri.
            var y = _u.Iste("POST", "/imzala", "{\"veri\":\"AAEC\"}", "X-Quadanor-Ajan", "yanlis");
            Assert.Equal(401, (int)y.StatusCode);
            y = _u.Iste("POST", "/imzala", "{\"ad\":\"a.pdf\"}", "X-Quadanor-Ajan", Belirtec);
            Assert.Equal(400, (int)y.StatusCode);
            Assert.Contains("veri", (string)Uygulama.Json(y)["hata"]);
        }

        [Fact]
        public void Istek_gecmise_onay_sayfasina_ve_karara_duser()
        {
            // The name contains angle brackets so the test can check that history keeps it
            // verbatim while the page encodes it.
            var y = _u.Iste("POST", "/imzala", "{\"ad\":\"sozlesme <taslak>.pdf\",\"veri\":\"" + Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "\"}", "X-Quadanor-Ajan", Belirtec);
            Assert.Equal(202, (int)y.StatusCode);
            string id = (string)Uygulama.Json(y)["id"];

            var kayitlar = ((IEnumerable)Uygulama.Json(_u.Iste("GET", "/gecmis?adet=50"))["kayitlar"]).Cast<Dictionary<string, object>>();
            Assert.Contains(kayitlar, k => (string)k["olay"] == "istek" && (string)k["id"] == id && (string)k["ad"] == "sozlesme <taslak>.pdf");

            var sayfa = _u.Iste("GET", "/onay/" + id);
            Assert.Contains("sozlesme <taslak>.pdf", Uygulama.Metin(sayfa));
            // Belge adı sayfaya işaretleme olarak değil, metin olarak girer.
            Assert.DoesNotContain("<taslak>", Uygulama.Ham(sayfa));
            // For an unknown id the approval page's text reports the request as not found.
            Assert.Contains("İstek bulunamadı", Uygulama.Metin(_u.Iste("GET", "/onay/" + Guid.NewGuid())));

            // A decision on an unknown id gives 404; a wrong gizli on a real id gives 403.
            Assert.Equal(404, (int)_u.Iste("POST", "/imza/" + Guid.NewGuid() + "/karar", "{\"karar\":\"onay\",\"gizli\":\"x\"}").StatusCode);
            Assert.Equal(403, (int)_u.Iste("POST", "/imza/" + id + "/karar", "{\"karar\":\"onay\",\"gizli\":\"yanlis\"}").StatusCode);
            // Auto-approval signs the request in the background; Bekle waits until it leaves the
            // pending states before the test ends.
            _u.Bekle(id);
        }

        [Fact]
        public void Onay_penceresi_hatirlanan_pini_isaretli_kutuyla_birakir()
        {
            var istek = new Istek { id = "1", ad = "a.pdf", veri = new byte[] { 1 } };
            OnayForm onay = _u.UIde(() =>
            {
                // Built with true and a PIN; after the approve button is clicked, the form reports
                // approval, returns that PIN and has PinHatirla set.
                var f = new OnayForm(istek, true, "123456");
                f.Show();
                f.Controls.OfType<System.Windows.Forms.Button>().Single(d => d.Text == "Onayla ve imzala").PerformClick();
                return f;
            });
            Assert.True(onay.Onaylandi);
            Assert.Equal("123456", onay.Pin);
            Assert.True(onay.PinHatirla);
        }

        [Fact]
        public void Cors_yalniz_izinli_kaynaga()
        {
            // A preflight from the allowed origin gets 204, that origin echoed back and the agent
            // header listed; a request from another origin gets no Access-Control-Allow-Origin
            // header.
            var izinli = _u.Iste("OPTIONS", "/imzala", null, "Origin", "https://quadanor.example");
            Assert.Equal(204, (int)izinli.StatusCode);
            Assert.Equal("https://quadanor.example", izinli.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("X-Quadanor-Ajan", izinli.Headers.GetValues("Access-Control-Allow-Headers").Single());
            var yabanci = _u.Iste("GET", "/saglik", null, "Origin", "https://kotu.example");
            Assert.False(yabanci.Headers.Contains("Access-Control-Allow-Origin"));
        }
    }
}
