using System.Security.Cryptography;
using HSPKCS11Wrapper;
using Xunit;

namespace HSPKCS11Utils.Tests
{
    /// <summary>
    /// Issue 2: the DER RSAPublicKey built from PKCS#11 modulus and exponent attributes.
    /// </summary>
    public class UtilsTests
    {
        [Theory]
        [InlineData(false, false)]   // a 2048-bit modulus: top bit set, needs a leading 0x00
        [InlineData(true, false)]    // top bit clear
        [InlineData(false, true)]    // leading zero byte as a token may return it
        public void CreateASN1DERPublicKey_LoadsIntoRSAWithTheSameModulus(bool clearTopBit, bool leadingZero)
        {
            using RSA rsa = RSA.Create(2048);
            RSAParameters p = rsa.ExportParameters(false);
            byte[] modulus = p.Modulus;
            if (clearTopBit)
                modulus[0] &= 0x7F;
            byte[] given = leadingZero ? new byte[] { 0x00 }.Concat(modulus).ToArray() : modulus;

            Assert.Equal(PKCS11ReturnCode.CKR_OK, PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_MODULUS, given, out CK_ATTRIBUTE? mod));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT, p.Exponent, out CK_ATTRIBUTE? exp));
            CK_ATTRIBUTE?[] attributes = { mod, exp };

            PKCS11ReturnCode rc = PKCS11Utilities.createASN1DERPublicKey(mod, exp, out byte[] der);
            PKCS11Utilities.createASN1DERPublicKey(exp, mod, out byte[] swapped);
            PKCS11CKAUtils.destroyAttributes(ref attributes);

            Assert.Equal(PKCS11ReturnCode.CKR_OK, rc);
            Assert.Null(swapped);   // wrong attribute types are rejected
            using RSA imported = RSA.Create();
            imported.ImportRSAPublicKey(der, out int read);
            Assert.Equal(der.Length, read);
            Assert.Equal(modulus, imported.ExportParameters(false).Modulus);
            Assert.Equal(p.Exponent, imported.ExportParameters(false).Exponent);
        }
    }
}
