/*
 * Wraps three JSON endpoints of the server behind one shared HttpClient with a 20-second timeout.
 * Each call builds its request through Istek, which takes the base URL from Kok, adds the fixed
 * X-Quadanor header, and adds the device key header once Ayarlar holds a key. Calls block on the
 * async API, and a non-success status becomes an InvalidOperationException whose text HataMetni
 * pulls from the response body. Esles returns the credentials that later Bekleyen and Sonuc calls
 * send in that device header.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;

namespace SysaVo
{
    /// <summary>quadanor.net yüzeyi — düz HttpClient (sunucu kuralları).</summary>
    internal static class Bulut
    {
        /// <summary>
        /// One instance for the whole process, so connections are reused; when the timeout is
        /// exceeded, SendAsync throws rather than returning a status.
        /// </summary>
        private static readonly HttpClient Istemci = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private static string Kok(Ayarlar a)
        {
            string b = string.IsNullOrEmpty(a.sunucu) ? "https://quadanor.net" : a.sunucu.Trim();
            return b.TrimEnd('/');
        }

        private static HttpRequestMessage Istek(HttpMethod yontem, Ayarlar a, string yol)
        {
            var m = new HttpRequestMessage(yontem, Kok(a) + yol);
            m.Headers.Add("X-Quadanor", "1");
            // While cihazAnahtar is null or empty the header is left out.
            if (!string.IsNullOrEmpty(a.cihazAnahtar))
                m.Headers.Add("X-Imza-Cihaz", a.cihazAnahtar);
            return m;
        }

        public static Dictionary<string, object> Esles(Ayarlar a, string kod, string ad,
            string seri, string konu)
        {
            var gov = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "kod", kod }, { "ad", ad },
                { "sertifikaSeri", seri ?? "" }, { "sertifikaKonu", konu ?? "" },
            });

            using (var mesaj = Istek(HttpMethod.Post, a, "/api/imza/eslesme"))
            {
                mesaj.Content = new StringContent(gov, Encoding.UTF8, "application/json");
                // The body is read before the status check so an error message can be taken from
                // it.
                HttpResponseMessage yanit = Istemci.SendAsync(mesaj).GetAwaiter().GetResult();
                string govde = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!yanit.IsSuccessStatusCode)
                    throw new InvalidOperationException(HataMetni(govde, yanit.StatusCode));
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(govde);
            }
        }

        public static List<Dictionary<string, object>> Bekleyen(Ayarlar a)
        {
            using (var mesaj = Istek(HttpMethod.Get, a, "/api/imza/bekleyen"))
            {
                var cevap = Istemci.SendAsync(mesaj).GetAwaiter().GetResult();
                string govde = cevap.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!cevap.IsSuccessStatusCode)
                    throw new InvalidOperationException(HataMetni(govde, cevap.StatusCode));

                Dictionary<string, object> ust = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(govde);
                var liste = new List<Dictionary<string, object>>();
                object kayit;
                // istekler must be present, non-null and a non-string sequence; strings are
                // excluded because a string is itself enumerable over its characters.
                if (ust.TryGetValue("istekler", out kayit) && kayit != null && !(kayit is string))
                {
                    var dizi = kayit as System.Collections.IEnumerable;
                    if (dizi != null)
                        foreach (object o in dizi)
                        {
                            // Nested JSON objects arrive as Dictionary<string, object>; elements
                            // that are not objects (numbers, strings, null) are skipped instead of
                            // failing the call.
                            var satir = o as Dictionary<string, object>;
                            if (satir != null) liste.Add(satir);
                        }
                }
                return liste;
            }
        }

        public static void Sonuc(Ayarlar a, string id, string imza, string imzaci,
            string seri, string hata)
        {
            var gov = new Dictionary<string, object> { { "id", id } };
            // A non-empty hata sends only id and hata. Otherwise imza, imzaci and seriNo are sent
            // with id, and null values are serialized as JSON null.
            if (!string.IsNullOrEmpty(hata)) gov["hata"] = hata;
            else { gov["imza"] = imza; gov["imzaci"] = imzaci; gov["seriNo"] = seri; }
            string json = new JavaScriptSerializer().Serialize(gov);

            using (var mesaj = Istek(HttpMethod.Post, a, "/api/imza/sonuc"))
            {
                mesaj.Content = new StringContent(json, Encoding.UTF8, "application/json");
                var yanit = Istemci.SendAsync(mesaj).GetAwaiter().GetResult();
                string govde = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!yanit.IsSuccessStatusCode)
                    throw new InvalidOperationException(HataMetni(govde, yanit.StatusCode));
            }
        }

        private static string HataMetni(string govde, HttpStatusCode kod)
        {
            try
            {
                var sozluk = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(govde);
                object h;
                if (sozluk != null && sozluk.TryGetValue("hata", out h) && h != null)
                    return Convert.ToString(h);
            }
            catch { }
            // Used when the body is not JSON, has no hata key, or hata is null; for example a 404
            // gives 'Sunucu hatası (404)'.
            return "Sunucu hatası (" + ((int)kod) + ")";
        }
    }
}
