/*
 * Wraps a PKCS#11 library, called through P/Invoke, in a disposable object that holds one current
 * session and a list of unmanaged buffers. Baslat must run first, then Slotlar and OturumAc for a
 * slot, before Sertifikalar, OzelAnahtar or Imzala, since all three use the session stored by the
 * last OturumAc. Native return codes mostly go through Kontrol, which throws with a readable name
 * from Kod; Oku, C_FindObjectsFinal and Dispose check none. Dispose logs out, closes that session,
 * finalizes the library only if this instance initialized it, and frees the buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Quadanor.P11
{
    // PKCS#11 (akisp11.dll) üzerinden basit erişim. Yalnız bildiğimiz şeyler:
    // oturum aç, sertifikaları oku, RSA özel anahtarıyla SHA256-RSA PKCS#1 v1.5 imzala.
    internal sealed class P11 : IDisposable
    {
        /// <summary>
        /// Handles, counts and return values are all marshalled as uint, with the cdecl calling
        /// convention.
        /// </summary>
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_Initialize(IntPtr args);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_Finalize(IntPtr reserved);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_GetSlotList(byte tokenPresent, uint[] slotList, ref uint count);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_OpenSession(uint slot, uint flags, IntPtr app, IntPtr notify, out uint session);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_CloseSession(uint session);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_Login(uint session, uint userType, byte[] pin, uint pinLen);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_Logout(uint session);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_FindObjectsInit(uint session, CK_ATTRIBUTE[] template, uint count);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_FindObjects(uint session, uint[] objects, uint maxCount, ref uint count);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_FindObjectsFinal(uint session);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_GetAttributeValue(uint session, uint obj, CK_ATTRIBUTE[] template, uint count);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_SignInit(uint session, ref CK_MECHANISM mech, uint key);
        [DllImport("akisp11.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint C_Sign(uint session, byte[] data, uint dataLen, byte[] signature, ref uint sigLen);

        // --- hata kodları ---
        public static string Kod(uint rv)
        {
            // Turns a return value into a name for error messages. Any value not listed prints as
            // hex; for example, 0x82 gives CKR_0x82.
            switch (rv)
            {
                case 0x00000000: return "CKR_OK";
                case 0x00000005: return "CKR_GENERAL_ERROR";
                case 0x00000007: return "CKR_ARGUMENTS_BAD";
                case 0x000000A0: return "CKR_PIN_INCORRECT (PIN hatalı)";
                case 0x000000A1: return "CKR_PIN_INVALID";
                case 0x000000A4: return "CKR_PIN_LOCKED (PIN kilitli)";
                case 0x000000E0: return "CKR_DEVICE_ERROR (kart okunamadı)";
                case 0x000000E2: return "CKR_DEVICE_REMOVED (kart çıkarıldı)";
                case 0x00000101: return "CKR_USER_NOT_LOGGED_IN";
                case 0x00000191: return "CKR_CRYPTOKI_ALREADY_INITIALIZED";
                case 0x00000192: return "CKR_CRYPTOKI_NOT_INITIALIZED";
                default: return "CKR_0x" + rv.ToString("X");
            }
        }

        /// <summary>
        /// A second login on an already open session does not raise an error, because
        /// CKR_USER_ALREADY_LOGGED_IN counts as success.
        /// </summary>
        static void Kontrol(uint rv, string islem)
        {
            // 0 (OK) ve 0x100 (kullanıcı zaten giriş yapmış) başarı sayılır
            if (rv != Ck.OK && rv != Ck.CKR_USER_ALREADY_LOGGED_IN)
                throw new InvalidOperationException(islem + " başarısız: " + Kod(rv));
        }

        // --- belleğe yaz (p11 çağrılarının operand pointer'ları için) ---
        IntPtr Ayir(byte[] veri)
        {
            // Ayir copies a byte array, and AyirSayi writes a 32-bit value, into unmanaged memory
            // whose pointer can sit in a CK_ATTRIBUTE. Both record the pointer so it stays valid
            // until Dispose frees it. Ayir allocates at least one byte, so an empty array still
            // gets a pointer.
            IntPtr p = Marshal.AllocHGlobal(Math.Max(1, veri.Length));
            if (veri.Length > 0) Marshal.Copy(veri, 0, p, veri.Length);
            ayrilanlar.Add(p);
            return p;
        }
        IntPtr AyirSayi(uint deger)
        {
            IntPtr p = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(p, unchecked((int)deger));
            ayrilanlar.Add(p);
            return p;
        }
        /// <summary>
        /// Unmanaged blocks owned by this instance. They are freed only in Dispose, so they
        /// accumulate over the object's life.
        /// </summary>
        readonly List<IntPtr> ayrilanlar = new List<IntPtr>();

        /// <summary>
        /// Handle of the most recently opened session; zero means none was opened.
        /// </summary>
        uint oturum;
        bool basladi;

        public void Baslat()
        {
            uint rv = C_Initialize(IntPtr.Zero);
            // CKR_CRYPTOKI_ALREADY_INITIALIZED means another caller has already initialized the
            // library. basladi stays false, so Dispose does not call C_Finalize on that caller's
            // instance.
            if (rv == Ck.CKR_CRYPTOKI_ALREADY_INITIALIZED) { basladi = false; return; } // zaten başlatılmış — normal
            Kontrol(rv, "C_Initialize");
            basladi = true;
        }

        public uint[] Slotlar()
        {
            uint n = 0;
            // Two-call pattern: the first call passes a null list and only returns the count, and
            // the second fills the array. Passing 1 asks only for slots with a token present, so
            // readers without a card lead to the exception.
            Kontrol(C_GetSlotList(1, null, ref n), "C_GetSlotList");
            if (n == 0) throw new InvalidOperationException("Takılı kart bulunamadı. Token takılı mı?");
            uint[] s = new uint[n];
            Kontrol(C_GetSlotList(1, s, ref n), "C_GetSlotList(2)");
            return s;
        }

        public void OturumAc(uint slot, string pin)
        {
            uint ses;
            // The session has only the serial flag and replaces any earlier handle in oturum.
            // Login is skipped for a null or empty PIN, and without login PKCS#11 exposes only the
            // token's public objects.
            Kontrol(C_OpenSession(slot, Ck.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, out ses), "C_OpenSession");
            oturum = ses;
            if (!string.IsNullOrEmpty(pin))
            {
                byte[] b = Encoding.UTF8.GetBytes(pin);
                uint rv = C_Login(oturum, Ck.CKU_USER, b, (uint)b.Length);
                // The PIN bytes are wiped before Kontrol can throw, so a rejected PIN does not
                // leave them in the array either.
                Array.Clear(b, 0, b.Length); // PIN bellekte kalmasın
                Kontrol(rv, "C_Login");
            }
        }

        uint[] Bul(params CK_ATTRIBUTE[] sablon)
        {
            // Handles are fetched in batches of 16 until a call returns zero; for example, 20
            // certificates come back as 16, then 4, then 0. The result of C_FindObjectsFinal is
            // not checked, so a finished search always returns its list.
            Kontrol(C_FindObjectsInit(oturum, sablon, (uint)sablon.Length), "C_FindObjectsInit");
            var sonuc = new List<uint>();
            uint[] h = new uint[16];
            for (;;)
            {
                uint n = 0;
                Kontrol(C_FindObjects(oturum, h, 16, ref n), "C_FindObjects");
                if (n == 0) break;
                for (uint i = 0; i < n; i++) sonuc.Add(h[i]);
            }
            C_FindObjectsFinal(oturum);
            return sonuc.ToArray();
        }

        /// <summary>
        /// Reads one attribute into a fixed 16384-byte buffer. An error, an empty value or a
        /// reported length above the buffer size all yield null rather than an exception, so
        /// callers treat a missing attribute and a failed read alike. The buffer is freed on every
        /// path.
        /// </summary>
        byte[] Oku(uint nesne, uint ozellik)
        {
            var sablon = new CK_ATTRIBUTE[1];
            IntPtr p = Marshal.AllocHGlobal(16384);
            try
            {
                sablon[0].type = ozellik;
                sablon[0].value = p;
                sablon[0].len = 16384;
                uint rv = C_GetAttributeValue(oturum, nesne, sablon, 1);
                if (rv != Ck.OK || sablon[0].len == 0 || sablon[0].len > 16384) return null;
                byte[] b = new byte[sablon[0].len];
                Marshal.Copy(p, b, 0, b.Length);
                return b;
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        // Sondaki sıfır baytlarını kırpar; hepsi sıfırsa null döner.
        static byte[] SifirKirp(byte[] veri)
        {
            if (veri == null) return null;
            // For example, 41 42 00 00 becomes 41 42, while an empty array gives null just as all
            // zeros do.
            int son = veri.Length - 1;
            while (son >= 0 && veri[son] == 0) son--;
            if (son < 0) return null;
            byte[] k = new byte[son + 1];
            Array.Copy(veri, k, k.Length);
            return k;
        }

        // DER başlığındaki uzunluğa göre sondaki fazlalığı keser; başlık okunamazsa sıfırları kırpar.
        static byte[] DerKirp(byte[] veri)
        {
            if (veri == null || veri.Length < 2) return null;
            // Cuts the value to exactly one outer DER element. The short form takes the length
            // from the second byte, and the long form decodes one to three length bytes. For
            // example, 30 82 04 A1 gives 1185 content bytes plus a 4-byte header, 1189 in all.
            // More than three length bytes, a truncated header or a total beyond the data falls
            // back to SifirKirp.
            int baslik = 2, uzunluk = veri[1];
            if (uzunluk > 0x80)
            {
                int n = uzunluk & 0x7F;
                if (n > 3 || veri.Length < 2 + n) return SifirKirp(veri);
                uzunluk = 0;
                for (int i = 0; i < n; i++) uzunluk = (uzunluk << 8) | veri[2 + i];
                baslik = 2 + n;
            }
            int toplam = baslik + uzunluk;
            if (toplam <= 0 || toplam > veri.Length) return SifirKirp(veri);
            byte[] k = new byte[toplam];
            Array.Copy(veri, k, toplam);
            return k;
        }

        public List<Aday> Sertifikalar()
        {
            var liste = new List<Aday>();
            // Certificates are found by CKA_CLASS. The template points to memory from AyirSayi, so
            // the 4-byte class value lives as long as this object.
            uint[] bulunan = Bul(
                new CK_ATTRIBUTE { type = Ck.CKA_CLASS, value = AyirSayi(Ck.CKO_CERTIFICATE), len = 4 });
            foreach (uint o in bulunan)
            {
                // Objects whose value is unreadable, or whose DER fails to parse as X.509, are
                // skipped without error. ID and label may be null, and a null label is shown as an
                // empty string.
                byte[] der = DerKirp(Oku(o, Ck.CKA_VALUE));
                if (der == null) continue;
                byte[] id = SifirKirp(Oku(o, Ck.CKA_ID));
                byte[] lab = SifirKirp(Oku(o, Ck.CKA_LABEL));
                string etiket = lab == null ? "" : Encoding.UTF8.GetString(lab).Trim();
                X509Certificate2 s;
                try { s = new X509Certificate2(der); } catch { continue; }
                // EImza is a heuristic: subject and issuer texts are joined and searched
                // case-insensitively for a fixed set of substrings, and any hit sets the flag.
                // ImzalaBellekte uses the flag to prefer this certificate when no serial number is
                // given.
                string yayimci = (s.Subject + " " + s.Issuer);
                bool eimza = yayimci.IndexOf("E-Güven", StringComparison.OrdinalIgnoreCase) >= 0
                          || yayimci.IndexOf("EGUVEN", StringComparison.OrdinalIgnoreCase) >= 0
                          || yayimci.IndexOf("Elektronik Bilgi", StringComparison.OrdinalIgnoreCase) >= 0
                          || yayimci.IndexOf("Kamu SM", StringComparison.OrdinalIgnoreCase) >= 0
                          || yayimci.IndexOf("TÜBİTAK", StringComparison.OrdinalIgnoreCase) >= 0
                          || yayimci.IndexOf("TUBITAK", StringComparison.OrdinalIgnoreCase) >= 0
                          || yayimci.IndexOf("Tuğra", StringComparison.OrdinalIgnoreCase) >= 0;
                liste.Add(new Aday { Nesne = o, Sertifika = der, Id = id, Etiket = etiket, Sert = s, EImza = eimza });
            }
            return liste;
        }

        public uint OzelAnahtar(byte[] sertifikaId)
        {
            uint[] bulunan = Bul(
                new CK_ATTRIBUTE { type = Ck.CKA_CLASS, value = AyirSayi(Ck.CKO_PRIVATE_KEY), len = 4 });
            // A single private key is returned without checking its ID.
            if (bulunan.Length == 0) throw new InvalidOperationException("Kartta özel anahtar bulunamadı (PIN doğru mu?).");
            if (bulunan.Length == 1) return bulunan[0];
            // Birden fazla: ID'si sertifikanınkiyle aynı olanı seç.
            foreach (uint o in bulunan)
            {
                byte[] id = SifirKirp(Oku(o, Ck.CKA_ID));
                if (id == null || sertifikaId == null) continue;
                // Matching counts how many leading bytes are shared. At least 16 bytes counts as a
                // match, and so do two equal IDs of any length.
                int ortak = 0, n = Math.Min(id.Length, sertifikaId.Length);
                while (ortak < n && id[ortak] == sertifikaId[ortak]) ortak++;
                if (ortak >= 16 || (ortak == id.Length && ortak == sertifikaId.Length)) return o;
            }
            // No key's ID matched, or the IDs were missing, so the first key found is used.
            return bulunan[0];
        }

        public byte[] Imzala(uint anahtar, byte[] veri)
        {
            byte[] ozet;
            // The hash is computed here, and the token receives a finished DigestInfo, so
            // CKM_RSA_PKCS only pads it and applies the RSA key. The 19-byte prefix plus the
            // 32-byte digest makes 51 bytes. Callers therefore pass the data itself, not its
            // digest.
            using (SHA256 h = SHA256.Create()) { ozet = h.ComputeHash(veri); }
            // SHA-256 DigestInfo öneki + ozet
            byte[] onek = new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03,
                                       0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
            byte[] digestInfo = new byte[onek.Length + ozet.Length];
            Buffer.BlockCopy(onek, 0, digestInfo, 0, onek.Length);
            Buffer.BlockCopy(ozet, 0, digestInfo, onek.Length, ozet.Length);

            CK_MECHANISM mech = new CK_MECHANISM { mechanism = Ck.CKM_RSA_PKCS, parameter = IntPtr.Zero, parameterLen = 0 };
            Kontrol(C_SignInit(oturum, ref mech, anahtar), "C_SignInit");
            uint n = 0;
            // Two-call sign: a null buffer asks for the signature length, then the buffer is
            // filled and trimmed to the length actually written.
            Kontrol(C_Sign(oturum, digestInfo, (uint)digestInfo.Length, null, ref n), "C_Sign(uzunluk)");
            byte[] imza = new byte[n];
            Kontrol(C_Sign(oturum, digestInfo, (uint)digestInfo.Length, imza, ref n), "C_Sign");
            Array.Resize(ref imza, (int)n);
            return imza;
        }

        public void Dispose()
        {
            // Only the session in oturum is logged out and closed. Errors are swallowed so that
            // cleanup continues to finalization and to freeing memory.
            try { if (oturum != 0) { C_Logout(oturum); C_CloseSession(oturum); } } catch { }
            try { if (basladi) C_Finalize(IntPtr.Zero); } catch { }
            foreach (IntPtr p in ayrilanlar) { try { Marshal.FreeHGlobal(p); } catch { } }
            ayrilanlar.Clear();
        }

        /// <summary>
        /// Nesne is the token object handle and Sertifika the trimmed certificate DER. Id and
        /// Etiket are the zero-trimmed CKA_ID and label, Sert is the parsed certificate, and EImza
        /// is the flag from the substring heuristic.
        /// </summary>
        public sealed class Aday
        {
            public uint Nesne;
            public byte[] Sertifika;
            public byte[] Id;
            public string Etiket;
            public X509Certificate2 Sert;
            public bool EImza;
        }
    }
}
