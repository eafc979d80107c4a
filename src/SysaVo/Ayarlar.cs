using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SysaVo;

internal sealed class Ayarlar
{
    public int port = 8098;
    public string belirtec = "";
    public string seriNo = "";
    public bool otomatikOnay = false;
    public bool windowsIleBasla = true;
    public bool panelAc = true;
    public string panelSifreHash = "";
    public string sunucu = "https://quadanor.example";
    public string cihazId = "";
    public string cihazAnahtar = "";
    public string[] izinliKaynaklar = new string[] { "https://quadanor.example", "https://www.quadanor.example" };

    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();

    /// <summary>
    /// This never throws. A missing, unreadable or unparsable file yields fresh defaults with a new
    /// token. Only when no file exists are they written to disk, so a file that cannot be read
    /// now keeps its contents.
    /// </summary>
    public static Ayarlar Yukle()
    {
        try
        {
            if (File.Exists(Sabit.AyarlarYol))
            {
                Ayarlar? a = Json.Deserialize<Ayarlar>(File.ReadAllText(Sabit.AyarlarYol, System.Text.Encoding.UTF8));
                // After loading, a missing token and an empty allowed-origin list are filled in,
                // so callers never see either one empty.
                if (a != null) { if (string.IsNullOrEmpty(a.belirtec)) a.belirtec = UretBelirtec(); if (a.izinliKaynaklar == null || a.izinliKaynaklar.Length == 0) a.izinliKaynaklar = new string[] { "https://quadanor.example" }; return a; }
            }
        }
        catch { }
        Ayarlar y = new Ayarlar { belirtec = UretBelirtec() };
        if (!File.Exists(Sabit.AyarlarYol)) y.Kaydet();
        return y;
    }
    public void Kaydet()
    {
        Directory.CreateDirectory(Sabit.Klasor);
        File.WriteAllText(Sabit.AyarlarYol, Json.Serialize(this), new UTF8Encoding(false));
    }
    /// <summary>
    /// 24 random bytes encode to exactly 32 base64 characters with no padding. Swapping '+' and '/'
    /// for '-' and '_' makes the token URL-safe.
    /// </summary>
    public static string UretBelirtec()
    {
        byte[] b = new byte[24];
        using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return Convert.ToBase64String(b).Replace("+", "-").Replace("/", "_").Replace("=", "");
    }
}
