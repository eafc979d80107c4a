/*
 * Checks the DER encoders in Der against fixed byte sequences for length prefixes, INTEGER values
 * and object identifiers.
 */
using Quadanor.P11;
using Xunit;

namespace SysaVo.Tests
{
    public sealed class DerTestleri
    {
        [Fact]
        public void Uzunluk_kisa_ve_uzun_bicim()
        {
            Assert.Equal(new byte[] { 0x7F }, Der.Uzunluk(127));
            // Up to 127 the length fits in one byte; 128 needs the long form, where 0x81 means one
            // length byte follows. 300 is 0x012C, two bytes, hence 0x82.
            Assert.Equal(new byte[] { 0x81, 0x80 }, Der.Uzunluk(128));
            Assert.Equal(new byte[] { 0x82, 0x01, 0x2C }, Der.Uzunluk(300));
            Assert.Equal(new byte[] { 0x83, 0x01, 0x00, 0x00 }, Der.Uzunluk(0x10000));
        }

        [Fact]
        public void Tamsayi_bastaki_sifirlari_atar_ve_isaret_bayti_ekler()
        {
            // Leading zeros are dropped, so {0,0,1} encodes as the single byte 0x01, and an
            // all-zero input keeps one zero byte.
            Assert.Equal(new byte[] { 0x02, 0x01, 0x01 }, Der.Tamsayi(new byte[] { 0, 0, 1 }));
            // 0x80 has its high bit set, so a 0x00 byte is prefixed to keep the value positive,
            // making the length 2.
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x80 }, Der.Tamsayi(new byte[] { 0x80 }));
            Assert.Equal(new byte[] { 0x02, 0x01, 0x00 }, Der.Tamsayi(new byte[] { 0, 0 }));
        }

        [Fact]
        public void NesneKimligi_ilk_iki_yayi_birlestirir_ve_7_bitlik_yazar()
        {
            // 1.2.840.113549.1.7.2 (signedData)
            Assert.Equal(new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x02 }, Der.NesneKimligi("1.2.840.113549.1.7.2"));
        }
    }
}
