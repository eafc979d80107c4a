/*
 * Signs bytes with a key on a PKCS#11 token and packs the result as a detached CMS SignedData, or
 * lists the token's certificates as JSON text. ImzalaBellekte drives the P11 wrapper in a fixed
 * order: initialize, walk the slots until a certificate is chosen, find the matching private key,
 * and sign the signed-attribute SET. It then assembles SignerInfo, SignedData and ContentInfo with
 * the Der helpers. ImzalaVeYaz adds file input and output, and the JSON strings are built by hand
 * through Kacis.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Quadanor.P11
{
    // Kartla imzalama: ayrık (detached) SignedData (PKCS#7), eImza sertifikası gömülü.
    // İmzalı öznitelikler: content-type, signing-time, message-digest.
    public static class Imza
    {
        public sealed class ImzaSonucu
        {
            public byte[] Imza;           // CMS/PKCS#7, DER
            public string Imzaci;         // sertifika konusu
            public string SeriNo;
            public string VeriOzeti;      // SHA-256 (onay için)
            /// <summary>
            /// Zero when no signature is set; otherwise the byte length of the encoded ContentInfo.
            /// </summary>
            public int Boyut { get { return Imza == null ? 0 : Imza.Length; } }
        }

        // ---------- DER üreticileri (yalnız bunlar lazım, asgari) ----------
        static byte[] AlgorithmSha256()
        {
            return Der.Dizi(Der.NesneKimligi("2.16.840.1.101.3.4.2.1"), Der.Bos);
        }
        static byte[] AlgorithmRsa()
        {
            return Der.Dizi(Der.NesneKimligi("1.2.840.113549.1.1.1"), Der.Bos);
        }
        static byte[] Ozellik(string oid, byte[] deger)
        {
            return Der.Dizi(Der.NesneKimligi(oid), Der.Kume(deger));
        }
        /// <summary>
        /// Escapes backslash and double quote for a JSON string value and turns CR and LF into
        /// spaces; null becomes an empty string. Backslashes are replaced first so that the
        /// backslashes added before quotes are not doubled.
        /// </summary>
        static string Kacis(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }

        // ---------- Listele: kart sertifikaları (imza yok, yalnız okuma) ----------
        public static string Listele(string pin)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            // The same PIN is used to log into every slot, and each OturumAc replaces the session
            // P11 keeps. Certificates from all slots end up in one flat array, separated by commas
            // through ilk.
            using (P11 p11 = new P11())
            {
                p11.Baslat();
                bool ilk = true;
                foreach (uint slot in p11.Slotlar())
                {
                    p11.OturumAc(slot, pin);
                    foreach (P11.Aday a in p11.Sertifikalar())
                    {
                        if (!ilk) sb.Append(",");
                        ilk = false;
                        sb.Append("{");
                        sb.Append("\"konu\":\"" + Kacis(a.Sert.Subject) + "\",");
                        sb.Append("\"veren\":\"" + Kacis(a.Sert.Issuer) + "\",");
                        sb.Append("\"seriNo\":\"" + a.Sert.SerialNumber + "\",");
                        sb.Append("\"bitis\":\"" + a.Sert.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",");
                        sb.Append("\"etiket\":\"" + Kacis(a.Etiket) + "\",");
                        sb.Append("\"eImza\":" + (a.EImza ? "true" : "false"));
                        sb.Append("}");
                    }
                }
            }
            sb.Append("]");
            return sb.ToString();
        }

        // ---------- İmzala (bellekte çalışır; dosyaya yazmaz) ----------
        public static ImzaSonucu ImzalaBellekte(string pin, string seriNo, byte[] veri)
        {
            // Veri ozeti
            byte[] ozet;
            // The digest of the content goes into the message-digest attribute. The content itself
            // is never placed in the output, which is what makes the signature detached.
            using (SHA256 s = SHA256.Create()) ozet = s.ComputeHash(veri);

            using (P11 p11 = new P11())
            {
                p11.Baslat();
                P11.Aday hedef = null;
                // Slots are scanned in order, and the loop stops at the first slot that yields a
                // target. The session P11 holds afterwards therefore belongs to that slot, which
                // the key lookup and signing below rely on. With a serial number, only a
                // case-insensitive exact match counts, and the next slot is tried if none matches.
                // Without one, the first certificate flagged EImza wins; otherwise the slot's
                // first certificate is used.
                foreach (uint slot in p11.Slotlar())
                {
                    p11.OturumAc(slot, pin);
                    var adaylar = p11.Sertifikalar();
                    if (adaylar.Count == 0) continue;
                    if (!string.IsNullOrEmpty(seriNo))
                    {
                        foreach (var a in adaylar)
                            if (string.Equals(a.Sert.SerialNumber, seriNo, StringComparison.OrdinalIgnoreCase))
                            { hedef = a; break; }
                    }
                    else
                    {
                        foreach (var a in adaylar) { if (a.EImza) { hedef = a; break; } }
                        if (hedef == null) hedef = adaylar[0];
                    }
                    if (hedef != null) break;
                }
                if (hedef == null) throw new InvalidOperationException("Kartta sertifika bulunamadı. PIN doğru mu, token takılı mı?");

                // --- signedAttrs (SET olarak imzalanır, SignerInfo'ya [0] ile konur) ---
                byte[] cType = Ozellik("1.2.840.113549.1.9.3", Der.NesneKimligi("1.2.840.113549.1.7.1")); // id-data
                byte[] sZaman = Ozellik("1.2.840.113549.1.9.5", Der.Zaman(DateTime.UtcNow));
                byte[] mDigest = Ozellik("1.2.840.113549.1.9.4", Der.Okteti(ozet));
                // The three attributes are concatenated in this order inside one SET. This exact
                // SET encoding, tag 0x31 included, is what gets hashed and signed.
                byte[] attrKume = Der.Kume(Der.Birles(cType, sZaman, mDigest));

                // --- imza ---
                uint oz = p11.OzelAnahtar(hedef.Id ?? new byte[0]);
                byte[] imza = p11.Imzala(oz, attrKume);

                // --- SignedData ---
                var cert = hedef.Sert;
                byte[] issuerRaw = cert.IssuerName.RawData;            // zaten DER
                // Reversing the little-endian serial gives big-endian bytes for the INTEGER, and
                // Tamsayi adds a leading zero if the top bit is set. Issuer and serial together
                // form the issuerAndSerialNumber signer identifier.
                byte[] serialDer = Der.Tamsayi(TersCevir(cert.GetSerialNumber()));
                byte[] sid = Der.Dizi(issuerRaw, serialDer);

                // Version 1 goes with the issuerAndSerialNumber identifier. The attribute SET is
                // retagged to [0] only here, after signing, so the signature still covers the 0x31
                // form.
                byte[] signerInfo = Der.Dizi(
                    Der.Tamsayi(new byte[] { 1 }),
                    sid,
                    AlgorithmSha256(),
                    Der.Ile(0xA0, attrKume),                    // [0] IMPLICIT SignedAttributes
                    AlgorithmRsa(),
                    Der.Okteti(imza));

                // encapContentInfo carries only the id-data type with no content. The certificates
                // field wraps the single certificate DER exactly as read from the token.
                byte[] signedData = Der.Dizi(
                    Der.Tamsayi(new byte[] { 1 }),
                    Der.Kume(AlgorithmSha256()),
                    Der.Dizi(Der.NesneKimligi("1.2.840.113549.1.7.1")),  // encapContentInfo: id-data, içerik yok
                    Der.Etiket(0xA0, hedef.Sertifika),                    // certificates [0] → eImza sertifikası
                    Der.Kume(signerInfo));

                byte[] icerikBilgisi = Der.Dizi(         // ContentInfo
                    Der.NesneKimligi("1.2.840.113549.1.7.2"),
                    Der.Etiket(0xA0, signedData));

                return new ImzaSonucu
                {
                    Imza = icerikBilgisi,
                    Imzaci = cert.Subject,
                    SeriNo = cert.SerialNumber,
                    VeriOzeti = BitConverter.ToString(ozet).Replace("-", "").ToLowerInvariant()
                };
            }
        }

        // Dosya okur → imzalar → çıktı dosyasına yazar. Özet döndürür.
        public static string ImzalaVeYaz(string pin, string seriNo, string girdiYol, string ciktiYol)
        {
            // The whole input is read into memory, and the output file receives only the DER
            // signature, not the signed data.
            byte[] veri = File.ReadAllBytes(girdiYol);
            ImzaSonucu r = ImzalaBellekte(pin, seriNo, veri);
            File.WriteAllBytes(ciktiYol, r.Imza);
            return "{\"cikti\":\"" + Kacis(ciktiYol) + "\",\"boyut\":" + r.Boyut +
                   ",\"imzaci\":\"" + Kacis(r.Imzaci) + "\",\"seriNo\":\"" + r.SeriNo +
                   "\",\"veriOzeti\":\"" + r.VeriOzeti + "\"}";
        }

        // GetSerialNumber() küçük-sonlu döner; DER INTEGER için ters çevrilir.
        static byte[] TersCevir(byte[] gelen)
        {
            // Reversing a clone leaves the passed array in its original order.
            byte[] o = (byte[])gelen.Clone();
            Array.Reverse(o);
            return o;
        }
    }
}
