/*
 * A modal dialog asking the user to approve or reject one signing request. It shows the document
 * name, the size in bytes and the start of its SHA-256 hex digest. When pinGerekli is true, it
 * also asks for the e-signature PIN, pre-filled from mevcutPin. The caller reads Onaylandi, Pin
 * and PinHatirla after the dialog closes. Onaylandi becomes true only through the confirm button,
 * and only after a non-empty PIN when one is required.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SysaVo;

internal sealed class OnayForm : Form
{
    /// <summary>
    /// Stays false when the window is closed any other way than the confirm button.
    /// </summary>
    public bool Onaylandi { get; private set; }
    /// <summary>
    /// Null when pinGerekli is false; the confirm handler relies on that pairing.
    /// </summary>
    private readonly TextBox _pin;
    /// <summary>
    /// Set only on confirm. It is null when there is no PIN box, and also null after a rejection.
    /// </summary>
    public string? Pin { get; private set; }
    public bool PinHatirla { get; private set; }

    public OnayForm(Istek istek, bool pinGerekli, string? mevcutPin)
    {
        // The window is 55 pixels taller when a PIN is required, to make room for the PIN row and
        // the remember checkbox. TopMost keeps it above other windows.
        Text = "Quadanor · İmza isteği"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen; MaximizeBox = false; MinimizeBox = false; TopMost = true; ShowInTaskbar = true; ClientSize = new Size(520, pinGerekli ? 330 : 275);
        BackColor = Color.FromArgb(243, 246, 253);
        Label baslik = new Label { Text = "İmza isteği onayı", Font = new Font("Segoe UI Semibold", 16, FontStyle.Bold), ForeColor = Color.FromArgb(7, 18, 51), Location = new Point(24, 20), AutoSize = true };
        Controls.Add(baslik);
        Label rozet = new Label { Text = "QUADANOR · E-İMZA", Font = new Font("Consolas", 8, FontStyle.Bold), ForeColor = Color.FromArgb(31, 99, 236), Location = new Point(26, 52), AutoSize = true };
        Controls.Add(rozet);
        Controls.Add(new Label { Text = "Belge", ForeColor = Color.FromArgb(91,104,132), Location = new Point(26,88), AutoSize = true });
        Controls.Add(new Label { Text = istek.ad!, Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold), ForeColor = Color.FromArgb(7,18,51), Location = new Point(150,86), Size = new Size(340,34) });
        // The digest is computed over the whole content. Only its first 32 characters are shown,
        // with an ellipsis, so Substring throws if Sha256Hex returns fewer than 32 characters.
        string ozet = Yardim.Sha256Hex(istek.veri!);
        Controls.Add(new Label { Text = "Boyut", ForeColor = Color.FromArgb(91,104,132), Location = new Point(26,126), AutoSize = true });
        // Uses Turkish grouping, so 1234567 bytes shows as "1.234.567 bayt".
        Controls.Add(new Label { Text = istek.veri!.Length.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " bayt", Location = new Point(150,124), AutoSize = true });
        Controls.Add(new Label { Text = "SHA-256", ForeColor = Color.FromArgb(91,104,132), Location = new Point(26,152), AutoSize = true });
        Controls.Add(new Label { Text = ozet.Substring(0,32) + "…", Font = new Font("Consolas", 8.5f), Location = new Point(150,150), AutoSize = true });
        // Running vertical offset for the lower controls. The PIN block adds 56, moving the
        // buttons from 200 down to 256.
        int y = 190;
        if (pinGerekli)
        {
            Controls.Add(new Label { Text = "E-imza PIN", ForeColor = Color.FromArgb(91,104,132), Location = new Point(26,y+4), AutoSize = true });
            _pin = new TextBox { Location = new Point(150,y), Width = 220, UseSystemPasswordChar = true, Text = mevcutPin ?? "" };
            Controls.Add(_pin);
            // The box starts checked when a PIN was passed in. PinHatirla starts from that state
            // and follows each toggle in CheckedChanged.
            CheckBox hatirla = new CheckBox { Text = "Bu oturumda hatırla", Location = new Point(150, y+28), AutoSize = true, Checked = !string.IsNullOrEmpty(mevcutPin) };
            PinHatirla = hatirla.Checked;
            hatirla.CheckedChanged += (s,e) => PinHatirla = hatirla.Checked;
            Controls.Add(hatirla);
            y += 56;
        }
        Button tamam = new Button { Text = "Onayla ve imzala", Location = new Point(150,y+10), Size = new Size(196,42), BackColor = Color.FromArgb(31,99,236), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        tamam.FlatAppearance.BorderSize = 0;
        // An empty PIN shows a warning and leaves the dialog open. Any non-empty text is accepted
        // untrimmed, including spaces only. When no PIN is required, Pin is set to null.
        tamam.Click += (s,e) => { if (pinGerekli && _pin!.TextLength==0){ MessageBox.Show(this,"E-imza PIN'i gerekli.","TalveDex Asistanı",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; } Pin = _pin?.Text; Onaylandi=true; DialogResult=DialogResult.OK; Close(); };
        Controls.Add(tamam);
        // Pressing Enter goes through the same handler, including the empty-PIN check.
        AcceptButton = tamam;
        Button red = new Button { Text = "Reddet", Location = new Point(356,y+10), Size = new Size(138,42), BackColor = Color.FromArgb(238,242,250), ForeColor = Color.FromArgb(7,18,51), FlatStyle = FlatStyle.Flat };
        red.FlatAppearance.BorderSize = 0;
        red.Click += (s,e) => { Onaylandi=false; DialogResult=DialogResult.Cancel; Close(); };
        Controls.Add(red);
        // The notice sits 70 pixels below the running offset, so it moves down together with the
        // buttons.
        Controls.Add(new Label { Text = "Bu istek yalnız bu bilgisayarda onaylanır. Belgenin ne olduğundan emin ol.", ForeColor = Color.FromArgb(91,104,132), Location = new Point(26,y+70), Size = new Size(470,40) });
    }
}
