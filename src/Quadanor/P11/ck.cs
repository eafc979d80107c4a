/*
 * PKCS#11 (Cryptoki) interop declarations: two sequentially laid-out structs for passing
 * mechanisms and attributes to the native token library, plus the numeric return codes, session
 * and user flags, object classes, attribute types and mechanism IDs used with them.
 */
using System;
using System.Runtime.InteropServices;

namespace Quadanor.P11
{
    /// <summary>
    /// Pack = 1 removes padding, so the fields sit back to back in declaration order in the
    /// marshalled layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] internal struct CK_MECHANISM { public uint mechanism; public IntPtr parameter; public uint parameterLen; }
    [StructLayout(LayoutKind.Sequential, Pack = 1)] internal struct CK_ATTRIBUTE { public uint type; public IntPtr value; public uint len; }
    internal static class Ck
    {
        public const uint OK = 0, CKR_USER_ALREADY_LOGGED_IN = 0x100, CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x191;
        public const uint CKF_SERIAL_SESSION = 0x4, CKF_RW_SESSION = 0x2, CKU_USER = 1;
        public const uint CKO_CERTIFICATE = 1, CKO_PRIVATE_KEY = 3;
        public const uint CKA_CLASS = 0, CKA_LABEL = 3, CKA_VALUE = 0x11, CKA_ID = 0x102;
        public const uint CKM_RSA_PKCS = 1, CKM_SHA256_RSA_PKCS = 0x40;
    }
}
