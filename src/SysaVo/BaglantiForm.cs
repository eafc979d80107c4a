/*
 * Shows a fixed-size, always-on-top dialog where the user types an 8-character pairing code. The
 * Bağlan click handler checks the code and reads the token's signatures through Imza.Listele to
 * pick one certificate. It then sends the code, the machine name and that certificate's serial and
 * subject to Bulut.Esles. The returned device ID and key are written into the shared Ayarlar
 * object and saved, and the dialog closes with DialogResult.OK. A pairing failure leaves the
 * dialog open, with the error shown and the button enabled again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SysaVo
{
    /// <summary>8 hane kod → eşleme. Aktif e-imzayı bulup cihazı bağlar.</summary>
    internal sealed class BaglantiForm : Form
    {
        private readonly TextBox _kod;
        private readonly Label _durum;

        public BaglantiForm(Ayarlar ayar)
        {
            Text = "Quadanor · Cihazı bağla";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; TopMost = true;
            ClientSize = new Size(460, 300);
            BackColor = Color.FromArgb(243, 246, 253);

            Controls.Add(new Label
            {
                Text = "Cihazı bağla",
                Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold),
                ForeColor = Color.FromArgb(7, 18, 51),
                Location = new Point(24, 20), AutoSize = true,
            });
            // The fallback host matches Bulut.Kok, but the label shows ayar.sunucu untrimmed,
            // while requests use the trimmed value with trailing slashes removed.
            Controls.Add(new Label
            {
                Text = "Quadanor panelinde E-imza sayfasından kod üret, buraya gir.\nSunucu: " +
                    (string.IsNullOrEmpty(ayar.sunucu) ? "https://quadanor.net" : ayar.sunucu),
                ForeColor = Color.FromArgb(91, 104, 132),
                Location = new Point(24, 58), Size = new Size(410, 46),
            });

            Controls.Add(new Label
            {
                Text = "8 haneli kod", ForeColor = Color.FromArgb(91, 104, 132),
                Location = new Point(24, 112), AutoSize = true,
            });
            // MaxLength and upper casing only limit what is typed; the click handler checks the
            // text again, so text set from code or pasted is still validated.
            _kod = new TextBox
            {
                Location = new Point(24, 136), Width = 300,
                Font = new Font("Consolas", 16F, FontStyle.Bold),
                CharacterCasing = CharacterCasing.Upper, MaxLength = 8,
            };
            Controls.Add(_kod);

            _durum = new Label
            {
                Location = new Point(24, 178), Size = new Size(410, 40),
                ForeColor = Color.FromArgb(91, 104, 132),
            };
            Controls.Add(_durum);

            var baglan = new Button
            {
                Text = "Bağlan", Location = new Point(336, 134), Size = new Size(100, 34),
                BackColor = Color.FromArgb(31, 99, 236), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
            };
            baglan.FlatAppearance.BorderSize = 0;
            baglan.Click += delegate
            {
                // Null-safe, trimmed and upper-cased before the length check. For example, '
                // ab12cd3' trims to 7 characters and is rejected without any network call.
                string kod = (_kod.Text ?? "").Trim().ToUpperInvariant();
                if (kod.Length != 8)
                {
                    _durum.ForeColor = Color.FromArgb(200, 60, 60);
                    _durum.Text = "Kod 8 karakter olmalı.";
                    return;
                }
                // Disabling the button stops a second click from starting another pairing while
                // this one runs; it is enabled again only in the failure path, since success
                // closes the form.
                baglan.Enabled = false;
                _durum.ForeColor = Color.FromArgb(91, 104, 132);
                _durum.Text = "Sunucuya bağlanıyor…";
                // Lets the status label repaint before the synchronous token and HTTP work below
                // blocks the UI thread.
                Application.DoEvents();
                try
                {
                    // Cihaz bağlanırken aktif e-imzanın seri no ve konusu da gönderilir.
                    string seri = "", konu = "";
                    try
                    {
                        // The token PIN comes only from the QUADANOR_PIN environment variable. If
                        // it is unset, an empty PIN is passed.
                        string pin = Environment.GetEnvironmentVariable("QUADANOR_PIN") ?? "";
                        var imzalar = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(
                            Quadanor.P11.Imza.Listele(pin));
                        Dictionary<string, object> aktif = null;
                        // Takes the first entry whose eImza value converts to true; a missing key
                        // counts as false. If there is no such entry the first item is used, and
                        // an empty list leaves seri and konu empty.
                        foreach (var i in imzalar)
                        {
                            if (Convert.ToBoolean(i.ContainsKey("eImza") ? i["eImza"] : false)) { aktif = i; break; }
                        }
                        if (aktif == null && imzalar.Count > 0) aktif = imzalar[0];
                        if (aktif != null)
                        {
                            // A missing seriNo or konu key throws and is absorbed by the catch
                            // below, so seri can already be set while konu stays empty.
                            seri = Convert.ToString(aktif["seriNo"]);
                            konu = Convert.ToString(aktif["konu"]);
                        }
                    }
                    catch { /* e-imza okunamazsa cihaz yine bağlanır */ }

                    // Esles throws on a non-success status with the server's message, which the
                    // outer catch shows in the status label.
                    Dictionary<string, object> s = Bulut.Esles(ayar, kod, Environment.MachineName, seri, konu);
                    // The response must contain cihazId and anahtar; if one is missing the throw
                    // skips Kaydet, so nothing is saved.
                    ayar.cihazId = Convert.ToString(s["cihazId"]);
                    ayar.cihazAnahtar = Convert.ToString(s["anahtar"]);
                    ayar.Kaydet();
                    _durum.ForeColor = Color.FromArgb(19, 122, 63);
                    _durum.Text = "Cihaz bağlandı. Bu pencereyi kapatabilirsin.";
                    // Setting DialogResult tells a ShowDialog caller that pairing succeeded; Close
                    // then ends the modal loop.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception hata)
                {
                    _durum.ForeColor = Color.FromArgb(200, 60, 60);
                    _durum.Text = "Bağlanamadı: " + hata.Message;
                    baglan.Enabled = true;
                }
            };
            Controls.Add(baglan);
            // Enter in the code box runs the same click handler.
            AcceptButton = baglan;

            var kapat = new Button
            {
                Text = "Kapat", Location = new Point(24, 240), Size = new Size(90, 32),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(238, 242, 250),
            };
            kapat.FlatAppearance.BorderSize = 0;
            // Closes without setting DialogResult, so a modal caller gets Cancel.
            kapat.Click += delegate { Close(); };
            Controls.Add(kapat);
        }
    }
}
