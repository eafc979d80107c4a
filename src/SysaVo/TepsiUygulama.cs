/*
 * Runs a tray-icon application context that signs data with a token through P11.Imza and reports
 * results. Local requests come from YerelSunucu through YeniIstek, which either approves them
 * automatically or posts an approval dialog to the UI thread; Karar then signs on a pool thread.
 * Cloud requests are polled every six seconds by a background thread in BulutDongu and marshalled
 * onto a hidden form with UIde. Every ImzalaBellekte call is serialized on _imzaKilit, and the
 * remembered session PIN in _oturumPin is shared by all paths. Certificate details are cached for
 * sixty seconds for the status line and health JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using P11 = Quadanor.P11;

namespace SysaVo
{
    internal sealed class TepsiUygulama : ApplicationContext
    {
        /// <summary>
        /// AyarlariAc replaces this object as a whole, while the polling and pool threads keep
        /// reading port, seriNo and cihazAnahtar from it.
        /// </summary>
        public Ayarlar Ayar;
        private readonly NotifyIcon _tepsi;
        private readonly ToolStripMenuItem _durumSatiri;
        private YerelSunucu _sunucu;
        private string _sertifikaJson;
        /// <summary>
        /// Filled only when the user asks a dialog to remember the PIN. It is consulted before the
        /// QUADANOR_PIN environment variable wherever both are read.
        /// </summary>
        private string _oturumPin;
        /// <summary>
        /// Captured in the constructor after the hidden form is created and shown, so it is the
        /// WinForms context of the UI thread.
        /// </summary>
        private readonly SynchronizationContext _baglam;
        /// <summary>
        /// Never visible; it exists so the cloud thread can Invoke dialogs onto the UI thread
        /// through its handle.
        /// </summary>
        private readonly Form _ui;
        private Thread _bulutIsi;
        /// <summary>
        /// Volatile so the polling loop sees the false written by Cikis without a lock.
        /// </summary>
        private volatile bool _bulutCalisiyor;
        private ToolStripMenuItem _baglantiSatiri;

        public string Bolum { get => _bolum; set => _bolum = value; }
        public int BekleyenSayisi() => Depo.BekleyenSayisi();

        /// <summary>
        /// Returns the token's raw certificate list, or null on any failure. Unlike SertifikaJson,
        /// it neither picks one entry nor caches.
        /// </summary>
        public List<Dictionary<string, object>> SertifikaListesi()
        {
            try
            {
                var sifre = _oturumPin ?? Environment.GetEnvironmentVariable("QUADANOR_PIN") ?? "";
                var json = P11.Imza.Listele(sifre);
                return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(json);
            }
            catch { return null; }
        }

        public void WebPanelAc() { try { Process.Start("https://imza-panel.example/imza/"); } catch { } }

        /// <summary>
        /// Opens the admin page on the loopback address at the configured port; failures to launch
        /// are ignored.
        /// </summary>
        public void PanelAc() { try { Process.Start("http://127.0.0.1:" + Ayar.port + "/admin"); } catch { } }
        /// <summary>
        /// MinValue makes the first SertifikaJson call query the token.
        /// </summary>
        private DateTime _sertifikaZaman = DateTime.MinValue;
        private readonly object _imzaKilit = new object();
        private string _bolum = "durum";

        /// <summary>
        /// The order matters: creating and showing the form installs the WinForms synchronization
        /// context that the next line captures, and settings must be loaded before the server binds
        /// Ayar.port.
        /// </summary>
        public TepsiUygulama()
        {
            // The far-off-screen location, 1x1 size and zero opacity hide the form while it still
            // gets a window handle.
            _ui = new Form()
            {
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Location = new System.Drawing.Point(-4000, -4000),
                Size = new System.Drawing.Size(1, 1),
                Opacity = 0
            };
            _ui.Show();
            _baglam = SynchronizationContext.Current;
            Ayar = Ayarlar.Yukle();

            _tepsi = new NotifyIcon()
            {
                Icon = Simge(),
                Visible = true,
                Text = "TalveDex Asistanı"
            };

            _durumSatiri = new ToolStripMenuItem("Durum: başlatılıyor…") { Enabled = false };
            var menu = new ContextMenuStrip();
            menu.Items.Add(_durumSatiri);
            menu.Items.Add(new ToolStripSeparator());
            // Kept in a field so BaglantiDurumuGuncelle can rewrite its text after pairing.
            _baglantiSatiri = new ToolStripMenuItem("Cihazı bağla…", null, (s, e) => Baglan());
            menu.Items.Add(_baglantiSatiri);
            menu.Items.Add(new ToolStripMenuItem("E-imza paneli (web)", null, (s, e) => WebPanelAc()));
            menu.Items.Add(new ToolStripMenuItem("Yönetim paneli", null, (s, e) => PanelAc()));
            menu.Items.Add(new ToolStripMenuItem("Ayarlar", null, (s, e) => AyarlariAc()));
            menu.Items.Add(new ToolStripMenuItem("Kartı sına", null, (s, e) => KartSina()));
            menu.Items.Add(new ToolStripMenuItem("İmza kayıtları", null, (s, e) => KayitlariAc()));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Çıkış", null, (s, e) => Cikis()));
            _tepsi.ContextMenuStrip = menu;
            _tepsi.DoubleClick += (s, e) => YerelAdresGoster();

            // The server starts before the first status refresh, and cloud polling starts only
            // when a device key is already stored.
            SunucuyuBaslat();
            BaglantiDurumuGuncelle();
            if (!string.IsNullOrEmpty(Ayar.cihazAnahtar)) BulutBaslat();
            if (Ayar.panelAc) PanelAc();
            BaslangicaEkle(Ayar.windowsIleBasla);
            DurumGuncelle();
        }

        /// <summary>
        /// Tries ikon.ico next to the executable, then the executable's associated icon, then the
        /// stock shield icon. The shield is also returned on any exception.
        /// </summary>
        private static System.Drawing.Icon Simge()
        {
            try
            {
                // önce dosyadan yükle
                string yol = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ikon.ico");
                if (File.Exists(yol)) return new System.Drawing.Icon(yol);
                var ic = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (ic != null) return ic;
                return System.Drawing.SystemIcons.Shield;
            }
            catch { return System.Drawing.SystemIcons.Shield; }
        }

        /// <summary>
        /// If binding fails, it tries once to kill an older instance that holds the port and bind
        /// again. The error box appears only when that retry also fails, in which case _sunucu
        /// keeps its previous value.
        /// </summary>
        private void SunucuyuBaslat()
        {
            try
            {
                _sunucu = new YerelSunucu(Ayar.port, this);
                _tepsi.ShowBalloonTip(3000, "TalveDex Asistanı", "Çalışıyor · port " + Ayar.port + " · token bekleniyor", ToolTipIcon.Info);
            }
            catch (Exception e)
            {
                if (EskiOrnegiKapat(Ayar.port))
                {
                    try
                    {
                        _sunucu = new YerelSunucu(Ayar.port, this);
                        _tepsi.ShowBalloonTip(3000, "TalveDex Asistanı", "Eski örnek kapatıldı · port " + Ayar.port + " devralındı", ToolTipIcon.Info);
                        return;
                    }
                    catch { }
                }
                MessageBox.Show(
                    "Yerel port açılamadı (" + Ayar.port + "): " + e.Message +
                    "\n\nPortu başka bir program kullanıyor. Tepsideki eski Quadanor örneğini kapatmayı dene.",
                    "TalveDex Asistanı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Built by concatenation. With no token the result looks like
        /// {"durum":"calisiyor",...,"sertifika":null,"bekleyen":0,"port":N}.
        /// </summary>
        public string SaglikJson()
        {
            string sert = SertifikaJson(false);
            return "{\"durum\":\"calisiyor\",\"surum\":\"" + Sabit.Surum + "\",\"mod\":\"pkcs11\"," +
                   "\"sertifika\":" + (sert ?? "null") + "," +
                   "\"bekleyen\":" + Depo.BekleyenSayisi() + "," +
                   "\"port\":" + Ayar.port + "}";
        }

        /// <summary>
        /// zorla skips the cache. If the cache was filled at 10:00:00, a call at 10:00:59 returns
        /// the cached text and a call at 10:01:00 queries the token again.
        /// </summary>
        public string SertifikaJson(Boolean zorla)
        {
            if (!zorla && _sertifikaJson != null && (DateTime.UtcNow - _sertifikaZaman).TotalSeconds < 60) return _sertifikaJson;
            try
            {
                // PIN precedence: the remembered session PIN, then the QUADANOR_PIN environment
                // variable, then an empty string.
                var sifre = _oturumPin ?? Environment.GetEnvironmentVariable("QUADANOR_PIN") ?? "";
                string json = Quadanor.P11.Imza.Listele(sifre);
                var liste = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<List<Dictionary<string, object>>>(json) ?? new List<Dictionary<string, object>>();
                Dictionary<string, object> s = null;
                // Prefers the first entry whose eImza flag is true and falls back to the first
                // entry. An empty list returns null and leaves the cache untouched.
                foreach (var k in liste)
                    if (k.ContainsKey("eImza") && Convert.ToBoolean(k["eImza"])) { s = k; break; }
                if (s == null && liste.Count > 0) s = liste[0];
                if (s == null) return null;
                // Only konu, seriNo and bitis are copied, each escaped with YerelSunucu.Kacis. A
                // missing key throws, and the catch then returns null.
                _sertifikaJson = "{\"imzaci\":\"" + YerelSunucu.Kacis(Convert.ToString(s["konu"])) + "\"," +
                                 "\"seriNo\":\"" + YerelSunucu.Kacis(Convert.ToString(s["seriNo"])) + "\"," +
                                 "\"bitis\":\"" + YerelSunucu.Kacis(Convert.ToString(s["bitis"])) + "\"}";
                _sertifikaZaman = DateTime.UtcNow;
                return _sertifikaJson;
            }
            catch { return null; }
        }

        /// <summary>
        /// Logs the request with its byte size. Auto-approval through the setting or
        /// QUADANOR_OTOMATIK set to "1" skips the dialog entirely, and the PIN passed on may be
        /// null, in which case Karar falls back further.
        /// </summary>
        public void YeniIstek(Istek istek)
        {
            Kayit.Yaz(new Dictionary<string, object> { { "olay", "istek" }, { "id", istek.id }, { "ad", istek.ad }, { "boyut", istek.veri.Length } });
            if (Ayar.otomatikOnay || Environment.GetEnvironmentVariable("QUADANOR_OTOMATIK") == "1")
            {
                Karar(istek, true, _oturumPin ?? Environment.GetEnvironmentVariable("QUADANOR_PIN"));
                return;
            }
            TepsiyeGonder(() =>
            {
                _tepsi.ShowBalloonTip(5000, "İmza isteği geldi", istek.ad, ToolTipIcon.Warning);
                var sifre = _oturumPin;
                // The dialog asks for a PIN only when no session PIN is remembered.
                bool sor = string.IsNullOrEmpty(sifre);
                using (var onay = new OnayForm(istek, sor, sifre))
                {
                    var sonuc = onay.ShowDialog();
                    // The PIN is stored before Karar runs, so it also applies to requests that
                    // arrive later.
                    if (onay.PinHatirla && !string.IsNullOrEmpty(onay.Pin)) _oturumPin = onay.Pin;
                    // Approval needs both the dialog's own flag and an OK result.
                    Karar(istek, onay.Onaylandi && sonuc == DialogResult.OK, onay.Pin);
                }
            });
        }

        /// <summary>
        /// Acts only on requests still in "onay-bekliyor", so a second decision for the same
        /// request is ignored. Rejection becomes "reddedildi" at once; approval becomes
        /// "imzalaniyor" and then "imzalandi" or "hata" on a pool thread.
        /// </summary>
        public void Karar(Istek istek, bool onay, string pin)
        {
            if (istek.durum != "onay-bekliyor") return;
            if (!onay)
            {
                istek.durum = "reddedildi";
                Kayit.Yaz(new Dictionary<string, object> { { "olay", "red" }, { "id", istek.id }, { "ad", istek.ad } });
                DurumGuncelle();
                return;
            }
            istek.durum = "imzalaniyor";
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (_imzaKilit)
                {
                    try
                    {
                        // The PIN passed in wins, then the session PIN, then the environment
                        // variable, then an empty string.
                        var sifre = pin ?? _oturumPin ?? Environment.GetEnvironmentVariable("QUADANOR_PIN") ?? "";
                        var sonuc = P11.Imza.ImzalaBellekte(sifre, Ayar.seriNo, istek.veri);
                        istek.imza = sonuc.Imza;
                        istek.imzaci = sonuc.Imzaci;
                        istek.seriNo = sonuc.SeriNo;
                        istek.durum = "imzalandi";
                        Kayit.Yaz(new Dictionary<string, object> { { "olay", "imzalandi" }, { "id", istek.id }, { "ad", istek.ad }, { "boyut", istek.veri.Length }, { "imzaBoyut", sonuc.Boyut }, { "imzaci", sonuc.Imzaci }, { "seriNo", sonuc.SeriNo }, { "veriOzeti", sonuc.VeriOzeti } });
                        TepsiyeGonder(() => _tepsi.ShowBalloonTip(4000, "İmza atıldı", istek.ad, ToolTipIcon.Info));
                    }
                    catch (Exception e)
                    {
                        istek.durum = "hata";
                        istek.hata = e.Message;
                        Kayit.Yaz(new Dictionary<string, object> { { "olay", "hata" }, { "id", istek.id }, { "ad", istek.ad }, { "hata", e.Message } });
                        TepsiyeGonder(() => _tepsi.ShowBalloonTip(6000, "İmza atılamadı", e.Message, ToolTipIcon.Error));
                    }
                    // Refreshes the status after either outcome. Posting does not block, so the
                    // lock is released promptly.
                    TepsiyeGonder(DurumGuncelle);
                }
            });
        }

        /// <summary>Yerel istekler sunucunun iş parçacığında doğar; bildirim/form işlemleri süreç içi tepsiye gönderilir.</summary>
        private void TepsiyeGonder(Action islem)
        {
            // With a captured context the action is queued with Post and runs later; without one
            // it runs inline on the calling thread. Exceptions from the action are swallowed in
            // both cases.
            try
            {
                if (_baglam != null)
                {
                    _baglam.Post(_ =>
                    {
                        try { islem(); } catch { }
                    }, null);
                }
                else
                {
                    try { islem(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Parses "netstat -ano" for a LISTENING line containing ":port ". The PID is taken from
        /// the last column. Only a process whose name starts with SysaVo is killed.
        /// </summary>
        private static bool EskiOrnegiKapat(int port)
        {
            try
            {
                // Reading all output before WaitForExit keeps netstat from stalling on a full
                // output pipe.
                var psi = new ProcessStartInfo("netstat", "-ano") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                var p = Process.Start(psi);
                string cikti = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                int pid = 0;
                foreach (var satir in cikti.Split('\n'))
                {
                    // The trailing space stops a search for :80 from matching :8080. The first
                    // matching line wins.
                    if (satir.IndexOf(":" + port + " ", StringComparison.Ordinal) < 0) continue;
                    if (satir.IndexOf("LISTENING", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var parca = satir.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Lines with fewer than five columns are skipped; TCP listening rows end in
                    // the PID as their fifth column.
                    if (parca.Length < 5) continue;
                    int k;
                    if (int.TryParse(parca[parca.Length - 1], out k) && k > 0) { pid = k; break; }
                }
                if (pid <= 0) return false;
                var proc = Process.GetProcessById(pid);
                if (!proc.ProcessName.StartsWith("SysaVo", StringComparison.OrdinalIgnoreCase)) return false;
                proc.Kill();
                proc.WaitForExit(5000);
                // Short pause before the caller binds the port again.
                System.Threading.Thread.Sleep(600);
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Shows the first eight characters of cihazId once a device key exists. Any exception
        /// leaves the label as it was.
        /// </summary>
        private void BaglantiDurumuGuncelle()
        {
            try
            {
                _baglantiSatiri.Text = string.IsNullOrEmpty(Ayar.cihazAnahtar)
                    ? "Cihazı bağla…"
                    : "Bağlı: " + (String.IsNullOrEmpty(Ayar.cihazId) ? "cihaz" : Ayar.cihazId.Substring(0, 8)) + " · yeniden bağla…";
            }
            catch { }
        }

        /// <summary>
        /// After a successful pairing, it refreshes the label and starts polling. BulutBaslat does
        /// nothing if a poller is already alive.
        /// </summary>
        private void Baglan()
        {
            using (var f = new BaglantiForm(Ayar))
            {
                if (f.ShowDialog() != DialogResult.OK) return;
                BaglantiDurumuGuncelle();
                BulutBaslat();
                _tepsi.ShowBalloonTip(4000, "Cihaz bağlandı", "Panelden gelen imza istekleri artık bu bilgisayara düşecek.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Allows at most one live polling thread. The thread is a background thread, so it does
        /// not keep the process alive.
        /// </summary>
        private void BulutBaslat()
        {
            if (_bulutIsi != null && _bulutIsi.IsAlive) return;
            _bulutCalisiyor = true;
            _bulutIsi = new Thread(BulutDongu) { IsBackground = true };
            _bulutIsi.Start();
        }

        /// <summary>Onay penceresi ve bildirim STA olmayan iş parçacığında açılamaz — süreç içi pencerenin iş parçacığına gönder.</summary>
        private void UIde(Action islem)
        {
            try
            {
                // Invoke needs a created handle, so without one the code goes straight to the
                // fallback.
                if (_ui != null && _ui.IsHandleCreated)
                {
                    Program.Iz("UIde: invoke");
                    // Invoke blocks the polling thread until the dialog closes, so cloud requests
                    // are shown one at a time. An exception from the action is swallowed here, so
                    // only a failed Invoke reaches the fallback below.
                    _ui.Invoke((Action)(() => { try { islem(); } catch { } }));
                    Program.Iz("UIde: invoke bitti");
                    return;
                }
                Program.Iz("UIde: handle yok, baglam=" + (_baglam == null ? "null" : "var"));
            }
            catch (Exception e) { Program.Iz("UIde invoke hatası: " + e.Message); }
            // Send is also synchronous; with no context, the action runs directly on the polling
            // thread.
            try
            {
                if (_baglam != null) _baglam.Send(_ => { try { islem(); } catch { } }, null);
                else islem();
            }
            catch (Exception e) { Program.Iz("UIde yedek yol hatası: " + e.Message); }
        }

        /// <summary>
        /// gorulmus is local to this thread, so request ids are deduplicated only while this thread
        /// lives. Errors in a pass are logged, and the six-second sleep still follows.
        /// </summary>
        private void BulutDongu()
        {
            var gorulmus = new HashSet<string>();
            while (_bulutCalisiyor)
            {
                try
                {
                    if (!string.IsNullOrEmpty(Ayar.cihazAnahtar))
                    {
                        var bekleyenler = Bulut.Bekleyen(Ayar);
                        if (bekleyenler.Count > 0) Program.Iz("bulut: " + bekleyenler.Count + " istek geldi");
                        foreach (var a in bekleyenler)
                        {
                            var id = Convert.ToString(a.ContainsKey("id") ? a["id"] : "");
                            if (string.IsNullOrEmpty(id) || gorulmus.Contains(id)) continue;
                            // The id is marked as seen before decoding, so a payload that is not
                            // valid base64 is skipped and never retried.
                            gorulmus.Add(id);
                            var ad = Convert.ToString(a.ContainsKey("ad") ? a["ad"] : "belge");
                            var b64 = Convert.ToString(a.ContainsKey("veri_b64") ? a["veri_b64"] : "");
                            byte[] veri;
                            try { veri = Convert.FromBase64String(b64); } catch { continue; }
                            var istek = new Istek { id = id, ad = ad, veri = veri };
                            Program.Iz("onay isteniyor: " + ad);
                            UIde(() =>
                            {
                                Program.Iz("onay penceresi aciliyor");
                                var sifre = _oturumPin;
                                bool sor = string.IsNullOrEmpty(sifre);
                                using (var onay = new OnayForm(istek, sor, sifre))
                                {
                                    var sonuc = onay.ShowDialog();
                                    bool evet = onay.Onaylandi && sonuc == DialogResult.OK;
                                    if (onay.PinHatirla && !string.IsNullOrEmpty(onay.Pin)) _oturumPin = onay.Pin;
                                    if (!evet)
                                    {
                                        // A rejection is reported with a null signature and a
                                        // reason text; reporting errors are ignored.
                                        try { Bulut.Sonuc(Ayar, id, null, null, null, "Kullanıcı reddetti"); } catch { }
                                        return;
                                    }
                                    try
                                    {
                                        P11.Imza.ImzaSonucu imza;
                                        // This runs inside the Invoke, so the UI thread waits on
                                        // the lock while signing. Unlike Karar, there is no
                                        // environment-variable PIN fallback here.
                                        lock (_imzaKilit) imza = P11.Imza.ImzalaBellekte(onay.Pin ?? _oturumPin ?? "", Ayar.seriNo, veri);
                                        Bulut.Sonuc(Ayar, id, Convert.ToBase64String(imza.Imza), imza.Imzaci, imza.SeriNo, null);
                                        _tepsi.ShowBalloonTip(3000, "İmza gönderildi", ad, ToolTipIcon.Info);
                                        Kayit.Yaz(new Dictionary<string, object> { { "olay", "bulut-imza" }, { "id", id }, { "ad", ad }, { "imzaci", imza.Imzaci }, { "seriNo", imza.SeriNo } });
                                    }
                                    catch (Exception e)
                                    {
                                        try { Bulut.Sonuc(Ayar, id, null, null, null, e.Message); } catch { }
                                        _tepsi.ShowBalloonTip(5000, "İmza atılamadı", e.Message, ToolTipIcon.Error);
                                    }
                                }
                            });
                        }
                    }
                }
                catch (Exception e) { Program.Iz("bulut dongu hatasi: " + e.Message); }
                Thread.Sleep(6000);
            }
        }

        /// <summary>
        /// Uses the cached certificate, so the status can lag the token by up to sixty seconds.
        /// Text is cut to 60 characters because NotifyIcon.Text rejects long strings.
        /// </summary>
        public void DurumGuncelle()
        {
            string sert = SertifikaJson(false);
            string metin = sert == null
                ? "Durum: token bulunamadı (kart takılı mı?)"
                : "Durum: hazır · " + DateTime.Now.ToString("HH:mm");
            try
            {
                _durumSatiri.Text = metin.Length > 60 ? metin.Substring(0, 60) : metin;
                _tepsi.Text = metin.Length > 60 ? metin.Substring(0, 60) : metin;
            }
            catch { }
        }

        /// <summary>
        /// Signs a timestamped UTF-8 test string on a pool thread without prompting, using the
        /// session PIN, then the environment variable, then an empty string. Both result boxes are
        /// shown from that pool thread.
        /// </summary>
        private void KartSina()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var sifre = _oturumPin ?? Environment.GetEnvironmentVariable("QUADANOR_PIN") ?? "";
                    P11.Imza.ImzaSonucu imza;
                    lock (_imzaKilit) imza = P11.Imza.ImzalaBellekte(sifre, Ayar.seriNo, Encoding.UTF8.GetBytes("Quadanor kart testi " + DateTime.UtcNow.ToString("s")));
                    MessageBox.Show("Kart çalışıyor.\n\nİmzalayan: " + imza.Imzaci + "\nSeri no: " + imza.SeriNo + "\nİmza boyutu: " + imza.Boyut + " bayt",
                        "TalveDex Asistanı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception e)
                {
                    MessageBox.Show("Kart sınanamadı:\n" + e.Message, "TalveDex Asistanı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
        }

        /// <summary>
        /// The form's result replaces Ayar and is saved, and the startup entry is updated. The
        /// server restarts only when the port changed; clearing _sertifikaJson makes DurumGuncelle
        /// query the token again.
        /// </summary>
        private void AyarlariAc()
        {
            using (var form = new AyarlarForm(Ayar))
            {
                if (form.ShowDialog() != DialogResult.OK || form.Sonuc == null) return;
                int eskiPort = Ayar.port;
                Ayar = form.Sonuc;
                Ayar.Kaydet();
                BaslangicaEkle(Ayar.windowsIleBasla);
                if (eskiPort != Ayar.port)
                {
                    if (_sunucu != null) _sunucu.Durdur();
                    SunucuyuBaslat();
                }
                _sertifikaJson = null;
                DurumGuncelle();
            }
        }

        /// <summary>
        /// Creates the log folder if needed, then opens it in Explorer.
        /// </summary>
        private void KayitlariAc()
        {
            try
            {
                Directory.CreateDirectory(Sabit.Klasor);
                Process.Start("explorer.exe", Sabit.Klasor);
            }
            catch { }
        }

        /// <summary>
        /// Shows the loopback health URL and the token the panel must be given.
        /// </summary>
        private void YerelAdresGoster()
        {
            MessageBox.Show(
                "Yerel adres: http://127.0.0.1:" + Ayar.port + "/saglik\n\n" +
                "Belirteç: " + Ayar.belirtec + "\n\n" +
                "Bu belirteci Quadanor paneline tanımlaman gerekir.",
                "TalveDex Asistanı", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes the per-user Run value "SysaVo" with the executable path in quotes so spaces
        /// survive. Removal passes false, so a missing value does not throw, and a missing key
        /// returns early.
        /// </summary>
        private void BaslangicaEkle(bool ekle)
        {
            try
            {
                using (var anahtar = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (anahtar == null) return;
                    if (ekle)
                    {
                        string exe = Application.ExecutablePath;
                        anahtar.SetValue("SysaVo", "\"" + exe + "\"");
                    }
                    else anahtar.DeleteValue("SysaVo", false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the loop flag first so the poller stops after its current sleep, then stops the
        /// server. The icon is hidden before disposal so no stale tray icon remains, and ExitThread
        /// ends Application.Run.
        /// </summary>
        private void Cikis()
        {
            _bulutCalisiyor = false;
            if (_sunucu != null) _sunucu.Durdur();
            _tepsi.Visible = false;
            _tepsi.Dispose();
            ExitThread();
        }
    }
}
