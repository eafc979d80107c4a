/*
 * Tests card access through Imza against the card folder named by the AKISP11_KART environment
 * variable. The tests cover listing certificates, signing a file and in-memory data, and the
 * messages for a wrong PIN or a missing card. Signatures are checked with Uygulama.ImzaDogru,
 * which runs openssl over the detached output and the original bytes. Tests that repoint
 * AKISP11_KART set it back to Uygulama.Kart in finally, so later tests find the original card. The
 * last two tests go through the running app's HTTP endpoints instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Quadanor.P11;
using Xunit;

namespace SysaVo.Tests
{
    [Collection("uygulama")]
    public sealed class KartTestleri
    {
        private readonly Uygulama _u;
        public KartTestleri(Uygulama u) { _u = u; }

        [Fact]
        public void Listele_kartin_sertifikasini_verir()
        {
            var liste = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(Imza.Listele(""));
            // The folder's card holds exactly one certificate; its serial matches the one read
            // from sertifika.der, and it is flagged for e-signature.
            var s = Assert.Single(liste);
            Assert.Equal(Uygulama.SeriNo, s["seriNo"]);
            Assert.Contains("Kamu SM", (string)s["veren"]);
            Assert.True((bool)s["eImza"]);
        }

        [Fact]
        public void ImzalaVeYaz_belgenin_ayrik_imzasini_yazar()
        {
            // The output sits beside the input with a .p7s suffix, and the GUID makes the signed
            // content differ on each run.
            string girdi = Path.GetTempFileName(), cikti = girdi + ".p7s";
            byte[] belge = Encoding.UTF8.GetBytes("Sözleşme metni " + Guid.NewGuid());
            File.WriteAllBytes(girdi, belge);
            // The returned summary text must contain the serial of the certificate that signed.
            string ozet = Imza.ImzalaVeYaz(Uygulama.Pin, Uygulama.SeriNo, girdi, cikti);
            Assert.Contains(Uygulama.SeriNo, ozet);
            Assert.True(Uygulama.ImzaDogru(File.ReadAllBytes(cikti), belge));
            // The same signature fails against other content, which shows that openssl really
            // compares the bytes.
            Assert.False(Uygulama.ImzaDogru(File.ReadAllBytes(cikti), Encoding.UTF8.GetBytes("başka metin")));
        }

        [Fact]
        public void Cok_anahtarli_kartta_secilen_sertifikanin_anahtariyla_imzalar()
        {
            // İki çiftli kart: ikinci sertifika ve anahtarı sertifika2.der, anahtar2.pem; kısa CKA_ID'ler 01 ve 02.
            string kart = Path.Combine(Path.GetTempPath(), "kart-" + Guid.NewGuid().ToString("N")), ikinci = kart + "-2";
            // Builds two separate card folders with kart-yap.sh. The second folder's certificate
            // and key are then copied into the first under the "2" names, giving one folder with
            // two pairs.
            foreach (string k in new[] { kart, ikinci })
                System.Diagnostics.Process.Start(Uygulama.Stub("akisp11", "kart-yap.sh"), k + " " + Uygulama.Pin).WaitForExit();
            File.Copy(Path.Combine(ikinci, "sertifika.der"), Path.Combine(kart, "sertifika2.der"));
            File.Copy(Path.Combine(ikinci, "anahtar.pem"), Path.Combine(kart, "anahtar2.pem"));
            File.WriteAllText(Path.Combine(kart, "id"), "01");
            File.WriteAllText(Path.Combine(kart, "id2"), "02");
            // Serial of the second certificate. Signing with it has to use the second key, which
            // the returned SeriNo and the openssl check confirm.
            string seri = new System.Security.Cryptography.X509Certificates.X509Certificate2(Path.Combine(ikinci, "sertifika.der")).SerialNumber;
            byte[] belge = Encoding.UTF8.GetBytes("İkinci anahtar " + Guid.NewGuid());
            Environment.SetEnvironmentVariable("AKISP11_KART", kart);
            try
            {
                var sonuc = Imza.ImzalaBellekte(Uygulama.Pin, seri, belge);
                Assert.Equal(seri, sonuc.SeriNo);
                Assert.True(Uygulama.ImzaDogru(sonuc.Imza, belge));
            }
            finally
            {
                // The variable is restored before the temporary folders are deleted.
                Environment.SetEnvironmentVariable("AKISP11_KART", Uygulama.Kart);
                Directory.Delete(kart, true);
                Directory.Delete(ikinci, true);
            }
        }

        [Fact]
        public void Yanlis_pin_ve_kartsizlik_iletisiyle_durur()
        {
            // A wrong PIN stops signing with a message containing "PIN hatalı".
            var e = Assert.Throws<InvalidOperationException>(() => Imza.ImzalaBellekte("000000", "", new byte[] { 1 }));
            Assert.Contains("PIN hatalı", e.Message);
            // Pointing the variable at a folder that does not exist makes listing fail with the
            // no-card message.
            Environment.SetEnvironmentVariable("AKISP11_KART", Uygulama.Kart + "-yok");
            try
            {
                e = Assert.Throws<InvalidOperationException>(() => Imza.Listele(Uygulama.Pin));
                Assert.Contains("Takılı kart bulunamadı", e.Message);
            }
            finally { Environment.SetEnvironmentVariable("AKISP11_KART", Uygulama.Kart); }
        }

        [Fact]
        public void Sertifika_ve_saglik_karti_bildirir()
        {
            // Both /sertifika and the sertifika object inside /saglik report the card's serial.
            var s = Uygulama.Json(_u.Iste("GET", "/sertifika"));
            Assert.Equal(Uygulama.SeriNo, s["seriNo"]);
            Assert.Contains("Deneme", (string)s["imzaci"]);
            var sertifika = (Dictionary<string, object>)Uygulama.Json(_u.Iste("GET", "/saglik"))["sertifika"];
            Assert.Equal(Uygulama.SeriNo, sertifika["seriNo"]);
        }

        [Fact]
        public void Imza_istegi_otomatik_onayla_imzalanir_ve_gecmise_yazilir()
        {
            byte[] belge = Encoding.UTF8.GetBytes("Fatura " + Guid.NewGuid());
            // The agent token from the app's own settings goes in the X-Quadanor-Ajan header; 202
            // returns an id, and the outcome is fetched afterwards.
            var y = _u.Iste("POST", "/imzala", "{\"ad\":\"fatura.xml\",\"veri\":\"" + Convert.ToBase64String(belge) + "\"}", "X-Quadanor-Ajan", _u.App.Ayar.belirtec);
            Assert.Equal(202, (int)y.StatusCode);
            string id = (string)Uygulama.Json(y)["id"];

            // The fixture's QUADANOR_OTOMATIK setting lets the request reach imzalandi without a
            // dialog; Bekle polls until it leaves the pending states.
            var sonuc = _u.Bekle(id);
            Assert.Equal("imzalandi", sonuc["durum"]);
            Assert.Equal(Uygulama.SeriNo, ((Dictionary<string, object>)sonuc["kunye"])["seriNo"]);
            Assert.True(Uygulama.ImzaDogru(Convert.FromBase64String((string)sonuc["imza"]), belge));

            // History must hold an imzalandi entry with this id and the card's serial.
            var kayitlar = ((IEnumerable)Uygulama.Json(_u.Iste("GET", "/gecmis"))["kayitlar"]).Cast<Dictionary<string, object>>();
            Assert.Contains(kayitlar, k => (string)k["olay"] == "imzalandi" && (string)k["id"] == id && (string)k["seriNo"] == Uygulama.SeriNo);
        }
    }
}
