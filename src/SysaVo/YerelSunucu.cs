/*
 * Runs a loopback-only HTTP/1.1 listener. A background thread accepts TCP connections and hands
 * each one to the thread pool. There, Islet reads the request head and body by hand, and Cevapla
 * routes on the method and the path segments. JSON endpoints cover health, the certificate,
 * queueing a document, polling its status, posting a decision and history; /onay and /admin return
 * HTML, and admin routes go through YoneticiIsle with its cookie session. Every response carries
 * Connection: close, and the pool delegate closes the client after one request. Durdur clears
 * _calisiyor before stopping the listener, so the accept loop returns instead of retrying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SysaVo
{
    // Tarayıcının çağırdığı yerel HTTP uç noktaları. İmzalama burada yapılmaz; "imzala" çağrısı
    // belgeyi depoya bırakır ve onay penceresini açtırır.
    internal sealed class YerelSunucu
    {
        private readonly TcpListener _dinleyici;
        private readonly TepsiUygulama _uygulama;
        /// <summary>
        /// Volatile because Durdur writes it on the caller's thread while Dongu reads it on its own
        /// thread; it starts true so the loop runs as soon as the constructor starts it.
        /// </summary>
        private volatile bool _calisiyor = true;

        public YerelSunucu(int port, TepsiUygulama uygulama)
        {
            _uygulama = uygulama;
            // Binding to IPAddress.Loopback limits connections to processes on this machine; Start
            // runs here, so a port already in use makes the constructor throw before any thread
            // starts.
            _dinleyici = new TcpListener(IPAddress.Loopback, port);
            _dinleyici.Start();
            // IsBackground lets the process exit without waiting for this thread, which spends
            // most of its time blocked in AcceptTcpClient.
            Thread is_parcasi = new Thread(Dongu) { IsBackground = true };
            is_parcasi.Start();
        }

        public void Durdur()
        {
            _calisiyor = false;
            // Stopping the listener makes a blocked AcceptTcpClient throw, which Dongu reads
            // together with the cleared flag; errors from Stop itself are ignored.
            try { _dinleyici.Stop(); } catch { }
        }

        private void Dongu()
        {
            while (_calisiyor)
            {
                TcpClient istemci;
                // When Accept throws, the flag decides the outcome: after Durdur the loop returns,
                // otherwise the error is ignored and accepting continues.
                try { istemci = _dinleyici.AcceptTcpClient(); }
                catch { if (!_calisiyor) return; continue; }
                // A pool thread per connection keeps a slow client from holding up accepting; the
                // finally closes the client whether Islet returned or threw, and exceptions are
                // dropped without a response.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { Islet(istemci); }
                    catch { }
                    finally { try { istemci.Close(); } catch { } }
                });
            }
        }

        private void Islet(TcpClient istemci)
        {
            using (NetworkStream akis = istemci.GetStream())
            {
                // Each Read waits at most 15 seconds; a timeout throws IOException, which ends the
                // request with no response through the catch in Dongu.
                akis.ReadTimeout = 15000;
                // İstek başlığını oku.
                byte[] tampon = new byte[8192];
                MemoryStream baslik_akisi = new MemoryStream();
                int okunan;
                // Reads in 8 KB chunks until the blank line ending the headers appears, the client
                // closes, or more than 128 KB has built up; the last chunk may already hold the
                // start of the body, which is recovered below.
                while ((okunan = akis.Read(tampon, 0, tampon.Length)) > 0)
                {
                    baslik_akisi.Write(tampon, 0, okunan);
                    if (BaslikBitti(baslik_akisi.ToArray())) break;
                    if (baslik_akisi.Length > 131072) break;
                }
                // ASCII decoding yields one char per byte (non-ASCII bytes become '?'), so char
                // offsets in baslik equal byte offsets in the buffer, which the body offset below
                // relies on.
                string baslik = Encoding.ASCII.GetString(baslik_akisi.ToArray());
                string[] satirlar = baslik.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                if (satirlar.Length == 0) return;
                // The request line splits on single spaces, so "POST /imzala HTTP/1.1" gives
                // method POST and path /imzala; a line with no space ends the request with no
                // response.
                string[] ilk = satirlar[0].Split(' ');
                if (ilk.Length < 2) return;
                string yontem = ilk[0].ToUpperInvariant();
                string yol = ilk[1];
                Dictionary<string, string> basliklar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int icerik_boyu = 0;
                for (int i = 1; i < satirlar.Length; i++)
                {
                    string satir = satirlar[i];
                    // Parsing stops at the first empty line, the separator before the body.
                    if (string.IsNullOrEmpty(satir)) break;
                    int ayirac = satir.IndexOf(':');
                    if (ayirac <= 0) continue;
                    string ad = satir.Substring(0, ayirac).Trim();
                    string deger = satir.Substring(ayirac + 1).Trim();
                    // A repeated header overwrites the earlier one, and names match
                    // case-insensitively through the dictionary comparer.
                    basliklar[ad] = deger;
                    // A missing or unparsable Content-Length leaves icerik_boyu at 0, so no body
                    // is read.
                    if (ad.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) int.TryParse(deger, out icerik_boyu);
                }
                // Gövdeyi okumayı bitir.
                byte[] govde = new byte[0];
                if (icerik_boyu > 0)
                {
                    byte[] bas = baslik_akisi.ToArray();
                    int baslik_sonu = baslik.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    // Example: if the blank line starts at index 116, gercek_bas is 120; a
                    // 160-byte buffer then seeds the body with its last 40 bytes.
                    int gercek_bas = baslik_sonu < 0 ? bas.Length : baslik_sonu + 4;
                    MemoryStream govde_akisi = new MemoryStream();
                    if (gercek_bas < bas.Length) govde_akisi.Write(bas, gercek_bas, bas.Length - gercek_bas);
                    // Reading stops at Content-Length bytes or when the client closes early, in
                    // which case the shorter body is passed on as is.
                    while (govde_akisi.Length < icerik_boyu)
                    {
                        okunan = akis.Read(tampon, 0, tampon.Length);
                        if (okunan <= 0) break;
                        govde_akisi.Write(tampon, 0, okunan);
                    }
                    govde = govde_akisi.ToArray();
                    // Bytes past the declared length are cut off, so govde is never longer than
                    // Content-Length.
                    if (govde.Length > icerik_boyu) { byte[] kes = new byte[icerik_boyu]; Array.Copy(govde, kes, icerik_boyu); govde = kes; }
                }
                // A fresh dictionary collects extra response headers, such as the Set-Cookie
                // values that the admin handlers add.
                Cevapla(akis, yontem, yol, basliklar, govde, new Dictionary<string, string>());
            }
        }

        // Yönetim panelinin uç noktaları — belirteçle değil, HttpOnly çerez + şifreyle yetkili.
        private string YoneticiIsle(string yontem, string[] parca, Dictionary<string, string> sorgu, byte[] govde,
                                    Dictionary<string, string> basliklar, Dictionary<string, string> ek)
        {
            TepsiUygulama u = _uygulama;
            Dictionary<string, string> gelen = FormCoz(govde);
            // The session cookie is checked once up front; sifre-belirle, giris and cikis are
            // handled before the general authorization check, so a user without a session can
            // reach them.
            string cerez = Yonetim.CerezJetonu(basliklar);
            bool yetkili = Yonetim.OturumGecerli(cerez);

            if (yontem == "POST" && parca.Length >= 2 && parca[1] == "sifre-belirle")
            {
                // A password can be set without a session only while none is stored; once
                // panelSifreHash is set, changing it needs a valid session, and otherwise the
                // login page comes back.
                if (!string.IsNullOrEmpty(u.Ayar.panelSifreHash) && !yetkili) return Yonetim.GirisSayfasi(null);
                gelen.TryGetValue("sifre", out string yeni); gelen.TryGetValue("sifre2", out string yeni2);
                // Length is checked before equality, so a 4-character entry reports the length
                // error even if both fields differ; a missing field counts as empty.
                if ((yeni ?? "").Length < 6) return Yonetim.SifreBelirleSayfasi("Şifre en az 6 karakter olmalı.");
                if (yeni != yeni2) return Yonetim.SifreBelirleSayfasi("İki şifre aynı değil.");
                // Only the Yonetim.Ozet result is stored, and a session is issued at once, so the
                // user lands in the panel without a separate login.
                u.Ayar.panelSifreHash = Yonetim.Ozet(yeni);
                u.Ayar.Kaydet();
                string jeton = Yonetim.YeniOturum();
                ek["Set-Cookie"] = "quadanor_yonetim=" + jeton + "; Path=/; HttpOnly; SameSite=Lax";
                return Yonlendir("/admin");
            }
            if (yontem == "POST" && parca.Length >= 2 && parca[1] == "giris")
            {
                gelen.TryGetValue("sifre", out string sifre);
                // Login always fails while no password is stored, because the stored value must be
                // non-empty before the comparison runs.
                if (!string.IsNullOrEmpty(u.Ayar.panelSifreHash) && Yonetim.Ozet(sifre ?? "") == u.Ayar.panelSifreHash)
                {
                    string jeton = Yonetim.YeniOturum();
                    ek["Set-Cookie"] = "quadanor_yonetim=" + jeton + "; Path=/; HttpOnly; SameSite=Lax";
                    return Yonlendir("/admin");
                }
                return Yonetim.GirisSayfasi("Şifre hatalı.");
            }
            if (yontem == "POST" && parca.Length >= 2 && parca[1] == "cikis")
            {
                // Logout needs no valid session; the cookie is expired with Max-Age=0 and its
                // session closed.
                Yonetim.OturumKapat(cerez);
                ek["Set-Cookie"] = "quadanor_yonetim=; Path=/; Max-Age=0";
                return Yonlendir("/admin");
            }
            // Every remaining admin route requires a session: without one, a setup with no stored
            // password gets the password form and any other gets the login page.
            if (!yetkili) return string.IsNullOrEmpty(u.Ayar.panelSifreHash) ? Yonetim.SifreBelirleSayfasi(null) : Yonetim.GirisSayfasi(null);
            if (yontem == "POST" && parca.Length >= 2 && parca[1] == "ayar")
            {
                // Only ports from 1024 to 65535 are taken; "80" or "abc" leave the saved port
                // unchanged. The value is only saved, and this listener keeps the port it was
                // started on.
                if (gelen.TryGetValue("port", out string portMetni) && int.TryParse(portMetni, out int yeniPort) && yeniPort >= 1024 && yeniPort <= 65535) u.Ayar.port = yeniPort;
                if (gelen.TryGetValue("seriNo", out string seri)) u.Ayar.seriNo = (seri ?? "").Trim();
                // Checkboxes are read by presence alone, because browsers leave unchecked boxes
                // out of form posts; a missing key turns the option off.
                u.Ayar.otomatikOnay = gelen.ContainsKey("otomatikOnay");
                u.Ayar.windowsIleBasla = gelen.ContainsKey("windowsIleBasla");
                u.Ayar.panelAc = gelen.ContainsKey("panelAc");
                u.Ayar.Kaydet();
                u.Bolum = "ayarlar";
                return Yonlendir("/admin?b=ayarlar");
            }
            string bolum;
            // A missing or empty b value falls back to the durum section, which is also stored in
            // u.Bolum before rendering.
            if (!sorgu.TryGetValue("b", out bolum) || string.IsNullOrEmpty(bolum)) bolum = "durum";
            u.Bolum = bolum;
            return Yonetim.Panel(u, bolum);
        }

        private static string Yonlendir(string adres)
        {
            // Redirects through an HTML meta refresh with a fallback link rather than a 3xx
            // status, because Cevapla sends 200 for admin pages; any Set-Cookie still travels with
            // that response.
            return "<!doctype html><html lang='tr'><head><meta charset='utf-8'>"
                 + "<meta http-equiv='refresh' content='0;url=" + adres + "'>"
                 + "<title>Yönlendiriliyor</title></head><body style='font:15px system-ui;background:#050a15;color:#e8ecf6;padding:40px'>"
                 + "Yönlendiriliyor... <a href='" + adres + "' style='color:#7db4ff'>devam</a></body></html>";
        }

        /// <summary>
        /// Decodes a form-encoded body: '+' becomes a space before percent-decoding, a pair without
        /// '=' gets an empty value, and a repeated key keeps its last value. For example,
        /// "sifre=a%2Bb+c" gives sifre = "a+b c".
        /// </summary>
        private static Dictionary<string, string> FormCoz(byte[] govde)
        {
            Dictionary<string, string> s = new Dictionary<string, string>();
            if (govde == null || govde.Length == 0) return s;
            string metin = Encoding.UTF8.GetString(govde);
            foreach (string parca in metin.Split('&'))
            {
                if (parca.Length == 0) continue;
                int e = parca.IndexOf('=');
                string a = e < 0 ? parca : parca.Substring(0, e);
                string v = e < 0 ? "" : parca.Substring(e + 1);
                s[Uri.UnescapeDataString(a.Replace("+", " "))] = Uri.UnescapeDataString(v.Replace("+", " "));
            }
            return s;
        }

        /// <summary>
        /// Scans the whole buffer for 13 10 13 10; the bound i + 3 &lt; Length keeps all four reads
        /// in range, so a buffer shorter than four bytes returns false.
        /// </summary>
        private static bool BaslikBitti(byte[] veri)
        {
            for (int i = 0; i + 3 < veri.Length; i++)
                if (veri[i] == 13 && veri[i + 1] == 10 && veri[i + 2] == 13 && veri[i + 3] == 10) return true;
            return false;
        }

        private void Cevapla(Stream akis, string yontem, string yol, Dictionary<string, string> basliklar, byte[] govde, Dictionary<string, string> ekBasliklar)
        {
            Ayarlar ayar = _uygulama.Ayar;
            string govdeMetni; int durum = 200; string tur = "application/json; charset=utf-8";
            // Origin does not affect routing; it only decides whether CORS headers are added at
            // the end.
            string kaynak = basliklar.ContainsKey("Origin") ? basliklar["Origin"] : null;

            // The query is dropped and outer slashes trimmed before splitting, so
            // "/imza/42/karar?x=1" gives imza, 42, karar, and "/" gives one empty part; parca is
            // never empty.
            string yolSade = yol.Split('?')[0].Trim('/');
            string[] parca = yolSade.Split('/');
            Dictionary<string, string> sorgu = SorguAyikla(yol);

            // Any exception thrown while routing, such as from bad base64 or malformed JSON, turns
            // into a 500 whose body carries the escaped exception message.
            try
            {
                // CORS ön kontrolü
                if (yontem == "OPTIONS") { durum = 204; govdeMetni = ""; }
                else if (yontem == "GET" && (parca.Length == 0 || parca[0] == "" || parca[0] == "saglik"))
                    { govdeMetni = _uygulama.SaglikJson(); }
                else if (yontem == "GET" && parca[0] == "sertifika")
                    { string jsn = _uygulama.SertifikaJson(true); if (jsn == null) { durum = 503; govdeMetni = "{\"hata\":\"Sertifika okunamadı. Token takılı mı?\"}"; } else govdeMetni = jsn; }
                else if (yontem == "POST" && parca[0] == "imzala")
                    {
                        // Signing requests must carry the configured belirtec in the custom agent
                        // header; a missing header leaves ajan null, which fails against any
                        // non-null belirtec.
                        string ajan; basliklar.TryGetValue("X-Quadanor-Ajan", out ajan);
                        if (ajan != ayar.belirtec) { durum = 401; govdeMetni = "{\"hata\":\"Belirteç geçersiz\"}"; }
                        else
                        {
                            // A null deserialization result is replaced by an empty dictionary,
                            // which then fails the veri check with 400.
                            Dictionary<string, object> donen = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(govde)) ?? new Dictionary<string, object>();
                            // İstek otomatik imzalanmaz; belge kullanıcının onayını bekler.
                            if (!donen.ContainsKey("veri") || donen["veri"] == null) { durum = 400; govdeMetni = "{\"hata\":\"veri (base64) zorunlu\"}"; }
                            else {
                                // veri must be base64 text; invalid input throws and becomes the
                                // 500 response. ad defaults to "belge" when absent.
                                byte[] belge = Convert.FromBase64String(Convert.ToString(donen["veri"]));
                                string ad = donen.ContainsKey("ad") ? Convert.ToString(donen["ad"]) : "belge";
                                Istek yeni = Depo.Ekle(ad, belge);
                                // The document is only stored and handed to the tray application;
                                // the 202 reply returns the id that the caller polls at
                                // /imza/{id}.
                                _uygulama.YeniIstek(yeni);
                                durum = 202; govdeMetni = "{\"id\":\"" + yeni.id + "\",\"durum\":\"onay-bekliyor\"}";
                            }
                        }
                    }
                else if (yontem == "GET" && parca.Length >= 2 && parca[0] == "imza")
                    {
                        Istek istek = Depo.Al(parca[1]);
                        if (istek == null) { durum = 404; govdeMetni = "{\"hata\":\"İstek bulunamadı\"}"; }
                        else {
                            StringBuilder sb = new StringBuilder();
                            // The JSON is built by hand, with the free-text fields passed through
                            // Kacis.
                            sb.Append("{\"id\":\"" + istek.id + "\",\"ad\":\"" + Kacis(istek.ad) + "\",\"durum\":\"" + istek.durum + "\"");
                            if (istek.hata != null) sb.Append(",\"hata\":\"" + Kacis(istek.hata) + "\"");
                            // Signature, size and signer details are added only when the status is
                            // imzalandi and a signature exists; boyut counts raw signature bytes,
                            // not base64 characters.
                            if (istek.durum == "imzalandi" && istek.imza != null)
                            {
                                sb.Append(",\"imza\":\"" + Convert.ToBase64String(istek.imza) + "\"");
                                sb.Append(",\"boyut\":" + istek.imza.Length);
                                sb.Append(",\"kunye\":{\"imzaci\":\"" + Kacis(istek.imzaci) + "\",\"seriNo\":\"" + Kacis(istek.seriNo) + "\"}");
                            }
                            sb.Append("}");
                            govdeMetni = sb.ToString();
                        }
                    }
                else if (yontem == "POST" && parca.Length >= 3 && parca[0] == "imza" && parca[2] == "karar")
                    {
                        // This branch is POST-only and the earlier /imza branch GET-only, so they
                        // never overlap.
                        Istek istek = Depo.Al(parca[1]);
                        Dictionary<string, object> donen = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(govde)) ?? new Dictionary<string, object>();
                        string gelenGizli = donen.ContainsKey("gizli") ? Convert.ToString(donen["gizli"]) : "";
                        string karar = donen.ContainsKey("karar") ? Convert.ToString(donen["karar"]) : "";
                        // gizli must match exactly, and a missing one is compared as an empty
                        // string; any karar other than "onay" is passed to Karar as a rejection.
                        if (istek == null) { durum = 404; govdeMetni = "{\"hata\":\"İstek bulunamadı\"}"; }
                        else if (gelenGizli != istek.gizli) { durum = 403; govdeMetni = "{\"hata\":\"Onay anahtarı geçersiz\"}"; }
                        else {
                            _uygulama.Karar(istek, karar == "onay", null);
                            // Reports istek.durum as it stands once Karar has returned.
                            govdeMetni = "{\"durum\":\"" + istek.durum + "\"}";
                        }
                    }
                else if (yontem == "GET" && parca[0] == "gecmis")
                    {
                        // adet defaults to 20; an unparsable value makes TryParse set it to 0,
                        // which reaches Kayit.Son as is.
                        int adet = 20; string adetMetni;
                        if (sorgu.TryGetValue("adet", out adetMetni)) int.TryParse(adetMetni, out adet);
                        govdeMetni = "{\"kayitlar\":" + new JavaScriptSerializer().Serialize(Kayit.Son(adet)) + "}";
                    }
                else if (yontem == "GET" && parca.Length >= 2 && parca[0] == "onay")
                    { tur = "text/html; charset=utf-8"; govdeMetni = OnaySayfasi(parca[1]); }
                else if (parca[0] == "admin")
                    { tur = "text/html; charset=utf-8"; govdeMetni = YoneticiIsle(yontem, parca, sorgu, govde, basliklar, ekBasliklar); }
                else { durum = 404; govdeMetni = "{\"hata\":\"Bilinmeyen yol\"}"; }
            }
            catch (Exception ex)
            {
                durum = 500; govdeMetni = "{\"hata\":\"" + Kacis(ex.Message) + "\"}";
            }

            // Content-Length is the UTF-8 byte count rather than the string length, so a 'ş'
            // counts as two bytes.
            byte[] govPaket = Encoding.UTF8.GetBytes(govdeMetni);
            StringBuilder cevap = new StringBuilder();
            cevap.Append("HTTP/1.1 " + durum + " " + DurumMetni(durum) + "\r\n");
            cevap.Append("Content-Type: " + tur + "\r\n");
            cevap.Append("Content-Length: " + govPaket.Length + "\r\n");
            cevap.Append("Cache-Control: no-store\r\n");
            cevap.Append("Connection: close\r\n");
            // Extra headers, such as Set-Cookie from the admin routes, follow the fixed ones.
            if (ekBasliklar != null) foreach (KeyValuePair<string, string> ek in ekBasliklar) cevap.Append(ek.Key + ": " + ek.Value + "\r\n");
            // CORS başlıkları yalnız izinli kaynaklara gönderilir.
            if (kaynak != null && Array.IndexOf(ayar.izinliKaynaklar, kaynak) >= 0)
            {
                // The origin is echoed only on an exact, case-sensitive match in izinliKaynaklar,
                // found through Array.IndexOf; Vary: Origin tells caches that the response differs
                // per origin.
                cevap.Append("Access-Control-Allow-Origin: " + kaynak + "\r\n");
                cevap.Append("Vary: Origin\r\n");
                cevap.Append("Access-Control-Allow-Headers: Content-Type, X-Quadanor-Ajan\r\n");
                cevap.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            }
            cevap.Append("\r\n");
            // The head is ASCII-encoded and the body UTF-8.
            byte[] basPaket = Encoding.ASCII.GetBytes(cevap.ToString());
            akis.Write(basPaket, 0, basPaket.Length);
            // An empty body, as in the 204 preflight reply, sends only the head.
            if (govPaket.Length > 0) akis.Write(govPaket, 0, govPaket.Length);
            akis.Flush();
        }

        private string OnaySayfasi(string id)
        {
            // Shows a read-only status page with the document name HTML-encoded; it offers no
            // approve or reject control.
            Istek istek = Depo.Al(id);
            if (istek == null) return "<html><body style='font-family:Segoe UI'><p>İstek bulunamadı.</p></body></html>";
            return "<!doctype html><html lang='tr'><head><meta charset='utf-8'><title>Sysavo</title></head>"
                 + "<body style='font-family:Segoe UI,sans-serif;background:#f3f6fd;color:#071233;display:grid;place-items:center;height:100vh;margin:0'>"
                 + "<div style='background:#fff;border:1px solid #dde5f5;border-radius:14px;padding:28px;max-width:520px'>"
                 + "<p style='font:600 11px monospace;letter-spacing:.16em;color:#1f63ec;margin:0'>QUADANOR · E-İMZA</p>"
                 + "<h1 style='font-size:22px;margin:8px 0 16px'>Onay bu bilgisayardaki pencereden verilir</h1>"
                 + "<p style='color:#5b6884'>Belge: <b>" + WebUtility.HtmlEncode(istek.ad) + "</b><br>Durum: <b>" + istek.durum + "</b></p>"
                 + "<p style='color:#5b6884;font-size:14px'>Güvenlik için onay yalnız uygulamanın kendi penceresinde alınır.</p></div></body></html>";
        }

        /// <summary>
        /// Pairs with no '=' or an empty name are skipped, and '+' is not turned into a space as it
        /// is in FormCoz; "?b=ayarlar&amp;x" gives only b = ayarlar.
        /// </summary>
        private static Dictionary<string, string> SorguAyikla(string yol)
        {
            Dictionary<string, string> s = new Dictionary<string, string>();
            int i = yol.IndexOf('?');
            if (i < 0) return s;
            foreach (string parca in yol.Substring(i + 1).Split('&'))
            {
                int e = parca.IndexOf('=');
                if (e <= 0) continue;
                s[Uri.UnescapeDataString(parca.Substring(0, e))] = Uri.UnescapeDataString(parca.Substring(e + 1));
            }
            return s;
        }

        private static string DurumMetni(int kod)
        {
            // Any code not listed, 500 included, gets "Internal Server Error" as its reason
            // phrase.
            switch (kod) { case 200: return "OK"; case 202: return "Accepted"; case 204: return "No Content"; case 400: return "Bad Request"; case 401: return "Unauthorized"; case 403: return "Forbidden"; case 404: return "Not Found"; case 503: return "Service Unavailable"; default: return "Internal Server Error"; }
        }

        /// <summary>
        /// Backslashes are escaped first so those added before quotes are not doubled; CR and LF
        /// become spaces rather than escape sequences, and null gives "".
        /// </summary>
        public static string Kacis(string s) { if (s == null) return ""; return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " "); }
    }
}
