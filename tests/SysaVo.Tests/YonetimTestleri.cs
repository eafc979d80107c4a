using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using SysaVo;
using Xunit;

namespace SysaVo.Tests
{
    [Collection("uygulama")]
    public sealed class YonetimTestleri
    {
        private readonly Uygulama _u;
        public YonetimTestleri(Uygulama u) { _u = u; }

        private static string Cerez(HttpResponseMessage y)
        {
            string c = y.Headers.GetValues("Set-Cookie").Single();
            // Keeps only name=value, the part before the first ';', so it can be sent back as a
            // Cookie header.
            return c.Substring(0, c.IndexOf(';'));
        }

        private string Ayarlar => File.ReadAllText(Path.Combine(_u.Klasor, "ayarlar.json"));

        [Fact]
        public void Sifre_giris_bolumler_ayar_ve_cikis()
        {
            // These steps depend on order: the password can be set only once, and the Uygulama
            // fixture is shared by the whole collection.
            Assert.Contains("/admin/sifre-belirle", Uygulama.Metin(_u.Iste("GET", "/admin")));
            Assert.Contains("Şifre en az 6 karakter olmalı.", Uygulama.Metin(_u.Iste("POST", "/admin/sifre-belirle", "sifre=kisa&sifre2=kisa")));
            Assert.Contains("İki şifre aynı değil.", Uygulama.Metin(_u.Iste("POST", "/admin/sifre-belirle", "sifre=gizli123&sifre2=gizli124")));
            var y = _u.Iste("POST", "/admin/sifre-belirle", "sifre=gizli123&sifre2=gizli123");
            Assert.StartsWith("quadanor_yonetim=", Cerez(y));
            Assert.Contains(Yardim.Sha256Hex(Encoding.UTF8.GetBytes("gizli123")), Ayarlar);
            // Şifre belirlendikten sonra çerezsiz istek yeni şifre koyamaz.
            Assert.Contains("/admin/giris", Uygulama.Metin(_u.Iste("POST", "/admin/sifre-belirle", "sifre=baskasi1&sifre2=baskasi1")));

            Assert.Contains("Şifre hatalı.", Uygulama.Metin(_u.Iste("POST", "/admin/giris", "sifre=gizli999")));
            string cerez = Cerez(_u.Iste("POST", "/admin/giris", "sifre=gizli123"));

            string durum = Uygulama.Metin(_u.Iste("GET", "/admin", null, "Cookie", cerez));
            Assert.Contains("Port", durum);
            Assert.Contains(_u.Port.ToString(), durum);
            Assert.Contains(Uygulama.SeriNo, durum);
            Assert.Contains(Uygulama.SeriNo, Uygulama.Metin(_u.Iste("GET", "/admin?b=sertifikalar", null, "Cookie", cerez)));
            Assert.Contains("name='seriNo'", Uygulama.Metin(_u.Iste("GET", "/admin?b=ayarlar", null, "Cookie", cerez)));

            Assert.DoesNotContain("\"otomatikOnay\":true", Ayarlar);
            // otomatikOnay=on is the value a checked checkbox sends.
            _u.Iste("POST", "/admin/ayar", "port=" + _u.Port + "&seriNo=&otomatikOnay=on", "Cookie", cerez);
            Assert.Contains("\"otomatikOnay\":true", Ayarlar);

            // Max-Age=0 makes the browser delete the cookie. The check after it shows the session
            // was also dropped on the server.
            Assert.Contains("Max-Age=0", _u.Iste("POST", "/admin/cikis", null, "Cookie", cerez).Headers.GetValues("Set-Cookie").Single());
            Assert.Contains("/admin/giris", Uygulama.Metin(_u.Iste("GET", "/admin", null, "Cookie", cerez)));
        }

        [Fact]
        public void Okunamayan_ayar_dosyasi_varsayilanlarla_ezilmez()
        {
            // Removing the colon after "seriNo" makes the JSON unreadable. Yukle must then leave
            // the file exactly as it was.
            string yol = Path.Combine(_u.Klasor, "ayarlar.json"), eski = Ayarlar, bozuk = eski.Replace("\"seriNo\":", "\"seriNo\"");
            File.WriteAllText(yol, bozuk);
            try
            {
                SysaVo.Ayarlar.Yukle();
                Assert.Equal(bozuk, Ayarlar);
            }
            finally { File.WriteAllText(yol, eski); }
        }
    }
}
