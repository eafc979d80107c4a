/*
 * Builds DER encodings by hand. Each helper returns a complete tag-length-value byte array. Birles
 * concatenates parts that are already encoded, and Etiket prefixes a tag and the length from
 * Uzunluk. Larger structures are made by nesting these calls, and nothing is parsed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Quadanor.P11
{
    // Asgari, elimizle yazılmış DER yardımcıları — yalnız CMS/PKCS#7 SignedData üretmek için.
    internal static class Der
    {
        /// <summary>
        /// Length octets: a value under 128 fits in one byte; otherwise 0x81, 0x82 or 0x83 is
        /// followed by one to three big-endian bytes. For example, 200 gives 81 C8 and 300 gives 82
        /// 01 2C.
        /// </summary>
        public static byte[] Uzunluk(int n)
        {
            if (n < 128) return new byte[] { (byte)n };
            if (n <= 0xFF) return new byte[] { 0x81, (byte)n };
            if (n <= 0xFFFF) return new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return new byte[] { 0x83, (byte)(n >> 16), (byte)(n >> 8), (byte)n };
        }

        public static byte[] Birles(params byte[][] parcalar)
        {
            int t = 0;
            foreach (var p in parcalar) t += p.Length;
            byte[] o = new byte[t];
            int i = 0;
            foreach (var p in parcalar) { Buffer.BlockCopy(p, 0, o, i, p.Length); i += p.Length; }
            return o;
        }

        public static byte[] Etiket(byte etiket, byte[] icerik)
        {
            return Birles(new byte[] { etiket }, Uzunluk(icerik.Length), icerik);
        }

        /// <summary>
        /// 0x30 is SEQUENCE and 0x31 is SET. Parts are joined in the order given, so the members of
        /// a SET are not reordered.
        /// </summary>
        public static byte[] Dizi(params byte[][] parcalar) { return Etiket(0x30, Birles(parcalar)); }
        public static byte[] Kume(params byte[][] parcalar) { return Etiket(0x31, Birles(parcalar)); }

        // Büyük-sonlu tamsayı baytları → DER INTEGER
        public static byte[] Tamsayi(byte[] buyukEndian)
        {
            // Leading zero bytes are stripped, but at least one byte is kept. A 0x00 is then added
            // if the top bit is set: 00 00 85 trims to 85, becomes 00 85 and encodes as 02 02 00
            // 85. An empty input ends as 02 01 00.
            int i = 0;
            while (i < buyukEndian.Length - 1 && buyukEndian[i] == 0) i++;
            byte[] kirp = new byte[buyukEndian.Length - i];
            Buffer.BlockCopy(buyukEndian, i, kirp, 0, kirp.Length);
            if (kirp.Length == 0) kirp = new byte[] { 0 };
            if ((kirp[0] & 0x80) != 0) // negatif görünmesin
            {
                byte[] y = new byte[kirp.Length + 1];
                Buffer.BlockCopy(kirp, 0, y, 1, kirp.Length);
                kirp = y;
            }
            return Etiket(0x02, kirp);
        }

        // Noktalı OID metnini DER OBJECT IDENTIFIER'a çevirir.
        public static byte[] NesneKimligi(string oid)
        {
            // The first two arcs share one byte as first*40+second, so 1.2 gives 42. Each later
            // arc is written in base 128, most significant group first, with the high bit set on
            // every byte but the last, so 840 gives 86 48.
            string[] p = oid.Split('.');
            List<byte> b = new List<byte>();
            b.Add((byte)(int.Parse(p[0]) * 40 + int.Parse(p[1])));
            for (int i = 2; i < p.Length; i++)
            {
                long v = long.Parse(p[i]);
                List<byte> parca = new List<byte>();
                parca.Insert(0, (byte)(v & 0x7F));
                v >>= 7;
                while (v > 0) { parca.Insert(0, (byte)((v & 0x7F) | 0x80)); v >>= 7; }
                b.AddRange(parca);
            }
            return Etiket(0x06, b.ToArray());
        }

        public static byte[] Okteti(byte[] veri) { return Etiket(0x04, veri); }
        public static byte[] Bos { get { return new byte[] { 0x05, 0x00 }; } }
        public static byte[] Zaman(DateTime t)
        {
            // UTCTime is a two-digit year in UTC plus Z, so the text is always 13 ASCII bytes.
            string s = t.ToUniversalTime().ToString("yyMMddHHmmss") + "Z";
            return Etiket(0x17, Encoding.ASCII.GetBytes(s));
        }

        public static byte[] Ile(byte etiket, byte[] derli)
        {
            // Hazır bir DER'in yalnız etiket baytını değiştirir:
            // SignerInfo'daki signedAttrs SET'i [0] IMPLICIT olarak yeniden etiketlenir.
            byte[] kopya = (byte[])derli.Clone();
            kopya[0] = etiket;
            return kopya;
        }
    }
}
