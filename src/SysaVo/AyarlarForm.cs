/*
 * A modal settings dialog that edits the port, certificate serial number, auto-approve flag and
 * start-with-Windows flag, and shows the token read-only. The caller passes the current settings,
 * shows the dialog and reads Sonuc afterwards. Sonuc is only replaced when Kaydet is clicked;
 * cancelling leaves it pointing at the object that was passed in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SysaVo;

internal sealed class AyarlarForm : Form
{
    /// <summary>
    /// Starts as the passed-in object itself, not a copy. After İptal or closing the window it
    /// still refers to the unchanged current settings, so callers should check DialogResult rather
    /// than test Sonuc for null.
    /// </summary>
    public Ayarlar? Sonuc;
    public AyarlarForm(Ayarlar mevcut)
    {
        Text = "TalveDex Asistanı · Ayarlar"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen; MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(520,330);
        BackColor = Color.FromArgb(243, 246, 253);
        Sonuc = mevcut;
        // The initializer sets Minimum and Maximum before Value, so mevcut.port must lie in
        // 1024–65535. A stored port outside that range, such as 80, makes the Value assignment
        // throw and the constructor fail.
        NumericUpDown port = new NumericUpDown { Minimum=1024, Maximum=65535, Value=mevcut.port, Location=new Point(190,24), Width=100};
        TextBox seri = new TextBox { Text=mevcut.seriNo, Location=new Point(190,62), Width=300 };
        CheckBox otomatik = new CheckBox { Text="Onay sormadan otomatik imzala (yalnız test)", Checked=mevcut.otomatikOnay, Location=new Point(190,100), AutoSize=true };
        CheckBox basla = new CheckBox { Text="Windows açılınca başlat", Checked=mevcut.windowsIleBasla, Location=new Point(190,128), AutoSize=true };
        // The token box is read-only, and Kaydet copies belirtec from mevcut rather than from this
        // box, so the dialog can never change the token.
        TextBox belirtec = new TextBox { Text=mevcut.belirtec, Location=new Point(190,166), Width=300, ReadOnly=true, BackColor=Color.White };
        Controls.Add(Etiket("Yerel port",24)); Controls.Add(port);
        Controls.Add(Etiket("Sertifika seri no",62)); Controls.Add(seri);
        Controls.Add(Etiket("Belirteç",166)); Controls.Add(belirtec);
        Controls.Add(otomatik); Controls.Add(basla);
        Button kaydet = new Button { Text="Kaydet", Location=new Point(300,270), Size=new Size(100,36), BackColor=Color.FromArgb(31,99,236), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        kaydet.FlatAppearance.BorderSize=0;
        // Builds a new object from the dialog's fields. Every setting the dialog does not show is
        // carried over from the current one, so the pairing and the panel password survive a save.
        kaydet.Click += (s,e) => { Sonuc = new Ayarlar { port=(int)port.Value, belirtec=mevcut.belirtec, seriNo=seri.Text.Trim(), otomatikOnay=otomatik.Checked, windowsIleBasla=basla.Checked, izinliKaynaklar=mevcut.izinliKaynaklar, sunucu=mevcut.sunucu, cihazId=mevcut.cihazId, cihazAnahtar=mevcut.cihazAnahtar, panelSifreHash=mevcut.panelSifreHash, panelAc=mevcut.panelAc}; DialogResult=DialogResult.OK; Close(); };
        Controls.Add(kaydet);
        Button vazgec = new Button { Text="İptal", Location=new Point(410,270), Size=new Size(84,36), BackColor=Color.FromArgb(238,242,250), FlatStyle=FlatStyle.Flat};
        vazgec.FlatAppearance.BorderSize=0;
        // Only sets DialogResult.Cancel and closes; Sonuc is not touched.
        vazgec.Click += (s,e)=>{ DialogResult=DialogResult.Cancel; Close();};
        Controls.Add(vazgec);
    }
    /// <summary>
    /// Places each label at x 24 and 4 pixels below y, so its text lines up with the control placed
    /// at the same y at x 190.
    /// </summary>
    static Label Etiket(string metin,int y)=>new Label{Text=metin,Location=new Point(24,y+4),AutoSize=true,ForeColor=Color.FromArgb(91,104,132)};
}
