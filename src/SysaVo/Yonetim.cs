/*
 * Serves the admin panel's HTML and keeps its login sessions. CerezJetonu pulls the panel token
 * out of a request's Cookie header, and OturumGecerli checks that token against an in-memory set.
 * YeniOturum and OturumKapat add tokens to that set and remove them, and all of them take Kilit
 * first. Ozet turns a password into a SHA-256 hex string. The page builders put together plain
 * strings, and each page goes through Sayfa. Certificate fields, the serial setting, status values
 * and error texts are HTML-encoded through Kodla.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SysaVo
{
    // /admin yönetim paneli: şifre, çerezle oturum ve HTML sayfaları. Oturumlar yalnız bellekte tutulur.
    internal static class Yonetim
    {
        /// <summary>
        /// Lock for Oturumlar; every read and write of the set in this class takes it, so
        /// concurrent callers never see the set mid-change.
        /// </summary>
        private static readonly object Kilit = new object();
        /// <summary>
        /// Private, so only OturumKapat removes entries here; a token stays valid until logout or
        /// until the process ends.
        /// </summary>
        private static readonly HashSet<string> Oturumlar = new HashSet<string>();

        /// <summary>
        /// Returns the panel cookie's value, or null when the header is missing or null, or has no
        /// such cookie. Each ';'-separated part is split at its first '=', so a value may itself
        /// contain '=': "x=1; quadanor_yonetim=ab=c" gives "ab=c". Names and values are trimmed,
        /// and the first matching part wins.
        /// </summary>
        public static string CerezJetonu(Dictionary<string, string> basliklar)
        {
            string cerezler;
            if (!basliklar.TryGetValue("Cookie", out cerezler) || cerezler == null) return null;
            foreach (string parca in cerezler.Split(';'))
            {
                // e > 0 skips parts with no '=' at all and parts with an empty name such as "=v".
                int e = parca.IndexOf('=');
                if (e > 0 && parca.Substring(0, e).Trim() == "quadanor_yonetim") return parca.Substring(e + 1).Trim();
            }
            return null;
        }

        public static bool OturumGecerli(string cerez)
        {
            // Null or empty tokens are rejected before the lock is taken.
            if (string.IsNullOrEmpty(cerez)) return false;
            lock (Kilit) return Oturumlar.Contains(cerez);
        }

        public static string YeniOturum()
        {
            // The token is generated outside the lock; only the insertion is locked, and the same
            // token returned is what the caller puts in the cookie.
            string jeton = Ayarlar.UretBelirtec();
            lock (Kilit) Oturumlar.Add(jeton);
            return jeton;
        }

        public static void OturumKapat(string cerez)
        {
            if (cerez == null) return;
            // Removing a token that is not in the set does nothing.
            lock (Kilit) Oturumlar.Remove(cerez);
        }

        public static string Ozet(string sifre)
        {
            // Null is hashed as the empty string, so Ozet(null) equals Ozet(""); the text is
            // hashed by its UTF-8 bytes, so Turkish letters count as multi-byte.
            return Yardim.Sha256Hex(Encoding.UTF8.GetBytes(sifre ?? ""));
        }

        public static string SifreBelirleSayfasi(string hata)
        {
            // First-run page; it posts fields sifre and sifre2 to /admin/sifre-belirle. The
            // six-character minimum appears here only as text, and a non-null hata is shown
            // encoded above the form.
            return Sayfa("Panel şifresini belirle",
                "<p>Yönetim paneli için ilk kez bir şifre belirle (en az 6 karakter).</p>" + HataKutusu(hata)
                + "<form method='post' action='/admin/sifre-belirle'>"
                + Alan("Şifre", "<input type='password' name='sifre' style='" + GirdiStil + "'>")
                + Alan("Şifre (tekrar)", "<input type='password' name='sifre2' style='" + GirdiStil + "'>")
                + "<button type='submit' style='" + DugmeStil + "'>Kaydet</button></form>");
        }

        public static string GirisSayfasi(string hata)
        {
            // Login page posting the single field sifre to /admin/giris, with an optional encoded
            // error above it.
            return Sayfa("Yönetim paneli girişi", HataKutusu(hata)
                + "<form method='post' action='/admin/giris'>"
                + Alan("Şifre", "<input type='password' name='sifre' style='" + GirdiStil + "'>")
                + "<button type='submit' style='" + DugmeStil + "'>Giriş</button></form>");
        }

        /// <summary>
        /// Builds the logged-in page for bolum. "sertifikalar" lists certificates, "ayarlar" shows
        /// the settings form, and any other value, including null, falls through to the status
        /// table. The nav bolds only the link whose key equals bolum, so an unknown value bolds
        /// none. The logout form is appended after every section.
        /// </summary>
        public static string Panel(TepsiUygulama u, string bolum)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<nav style='margin-bottom:20px'>");
            foreach (string[] b in new[] { new[] { "durum", "Durum" }, new[] { "sertifikalar", "Sertifikalar" }, new[] { "ayarlar", "Ayarlar" } })
                sb.Append("<a href='/admin?b=" + b[0] + "' style='color:#7db4ff;margin-right:18px;" + (b[0] == bolum ? "font-weight:700" : "") + "'>" + b[1] + "</a>");
            sb.Append("</nav>");
            if (bolum == "sertifikalar")
            {
                List<Dictionary<string, object>> liste = u.SertifikaListesi();
                // A null list shows the token hint; an empty list still produces the table with
                // only its header row.
                if (liste == null) sb.Append("<p>Sertifikalar okunamadı. Token takılı mı?</p>");
                else
                {
                    sb.Append("<table style='border-collapse:collapse;width:100%;font-size:13px'><tr>");
                    foreach (string s in new[] { "Konu", "Veren", "Seri no", "Bitiş", "E-imza" }) sb.Append("<th style='" + HucreStil + "'>" + s + "</th>");
                    sb.Append("</tr>");
                    foreach (Dictionary<string, object> k in liste)
                    {
                        sb.Append("<tr>");
                        // A missing key gives an empty cell; values go through Convert.ToString
                        // and are HTML-encoded.
                        foreach (string a in new[] { "konu", "veren", "seriNo", "bitis" }) sb.Append("<td style='" + HucreStil + "'>" + Kodla(k.ContainsKey(a) ? Convert.ToString(k[a]) : "") + "</td>");
                        // The column reads "evet" only when eImza exists and converts to true; a
                        // missing key counts as "hayır".
                        sb.Append("<td style='" + HucreStil + "'>" + (k.ContainsKey("eImza") && Convert.ToBoolean(k["eImza"]) ? "evet" : "hayır") + "</td></tr>");
                    }
                    sb.Append("</table>");
                }
            }
            else if (bolum == "ayarlar")
            {
                Ayarlar a = u.Ayar;
                // Field names mirror Ayarlar members and post to /admin/ayar; browsers leave
                // unchecked boxes out of the post, so only checked names arrive.
                sb.Append("<form method='post' action='/admin/ayar'>"
                    + Alan("Yerel port", "<input name='port' value='" + a.port + "' style='" + GirdiStil + "'>")
                    + Alan("Sertifika seri no", "<input name='seriNo' value='" + Kodla(a.seriNo) + "' style='" + GirdiStil + "'>")
                    + Kutu("otomatikOnay", "Onay sormadan otomatik imzala (yalnız test)", a.otomatikOnay)
                    + Kutu("windowsIleBasla", "Windows açılınca başlat", a.windowsIleBasla)
                    + Kutu("panelAc", "Açılışta yönetim panelini aç", a.panelAc)
                    + "<button type='submit' style='" + DugmeStil + "'>Kaydet</button></form>");
            }
            else
            {
                // Status is read back from the JSON SaglikJson returns; surum, port and bekleyen
                // are indexed directly, so each must be present.
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(u.SaglikJson());
                // A null or non-object sertifika value becomes null through 'as' and shows as no
                // token found.
                Dictionary<string, object> sert = d["sertifika"] as Dictionary<string, object>;
                sb.Append("<table style='border-collapse:collapse;font-size:14px'>"
                    + Satir("Sürüm", Convert.ToString(d["surum"]))
                    + Satir("Port", Convert.ToString(d["port"]))
                    + Satir("Bekleyen istek", Convert.ToString(d["bekleyen"]))
                    + Satir("Sertifika", sert == null ? "token bulunamadı" : Convert.ToString(sert["imzaci"]) + " · seri " + Convert.ToString(sert["seriNo"]) + " · bitiş " + Convert.ToString(sert["bitis"]))
                    + Satir("Cihaz", string.IsNullOrEmpty(u.Ayar.cihazAnahtar) ? "bağlı değil" : "bağlı (" + u.Ayar.cihazId + ")")
                    + "</table>");
            }
            sb.Append("<form method='post' action='/admin/cikis' style='margin-top:24px'><button type='submit' style='" + DugmeStil + "'>Çıkış</button></form>");
            return Sayfa("Yönetim paneli", sb.ToString());
        }

        /// <summary>
        /// Inline styles shared by inputs, buttons and cells; no stylesheet is emitted, so every
        /// element carries its own style attribute.
        /// </summary>
        private const string GirdiStil = "background:#0d1628;color:#e8ecf6;border:1px solid #24324f;border-radius:8px;padding:8px;width:260px";
        private const string DugmeStil = "background:#1f63ec;color:#fff;border:0;border-radius:8px;padding:9px 18px;font:inherit;cursor:pointer";
        private const string HucreStil = "border-bottom:1px solid #24324f;padding:6px 10px;text-align:left";

        /// <summary>
        /// Null becomes the empty string before HtmlEncode, so callers can pass missing values
        /// straight in.
        /// </summary>
        private static string Kodla(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        private static string HataKutusu(string hata)
        {
            // No error means no element at all, not an empty paragraph.
            return hata == null ? "" : "<p style='color:#ff8a8a'>" + Kodla(hata) + "</p>";
        }

        private static string Alan(string etiket, string girdi)
        {
            // etiket goes in unencoded; every caller in this class passes a fixed literal.
            return "<label style='display:block;margin:0 0 14px'><span style='display:block;color:#9aa6c0;margin-bottom:4px'>" + etiket + "</span>" + girdi + "</label>";
        }

        private static string Kutu(string ad, string etiket, bool isaretli)
        {
            // The bare checked attribute is added only when isaretli is true; ad becomes the
            // posted field name.
            return "<label style='display:block;margin:0 0 12px'><input type='checkbox' name='" + ad + "'" + (isaretli ? " checked" : "") + "> " + etiket + "</label>";
        }

        private static string Satir(string ad, string deger)
        {
            // The label cell is inserted as given, and only the value cell is encoded.
            return "<tr><td style='" + HucreStil + ";color:#9aa6c0'>" + ad + "</td><td style='" + HucreStil + "'>" + Kodla(deger) + "</td></tr>";
        }

        private static string Sayfa(string baslik, string icerik)
        {
            // Wraps the content in a complete UTF-8 document; baslik appears in both the title,
            // followed by Sabit.UygulamaAdi, and the heading.
            return "<!doctype html><html lang='tr'><head><meta charset='utf-8'><title>" + baslik + " · " + Sabit.UygulamaAdi + "</title></head>"
                 + "<body style='font:15px system-ui;background:#050a15;color:#e8ecf6;padding:40px'>"
                 + "<p style='font:600 11px monospace;letter-spacing:.16em;color:#7db4ff;margin:0'>QUADANOR · YÖNETİM</p>"
                 + "<h1 style='font-size:22px;margin:8px 0 20px'>" + baslik + "</h1>" + icerik + "</body></html>";
        }
    }
}
