/*
 * Creates and frees the unmanaged attribute values that PKCS#11 templates carry. Each
 * createAttribute overload turns a managed value into bytes, and Make copies them into memory from
 * Marshal.AllocHGlobal, so every attribute with a value must later pass through destroyAttributes.
 * getObjectAttributeValues fills an empty read template from the module, attribute by attribute,
 * with a length query followed by a read. The RSA key attribute classes build generation
 * templates: initializeKeyAttributes fills the list, getAttributes hands it out, and
 * uninitializeKeyAttributes frees the values, after which arrays obtained earlier hold freed
 * pointers.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace HSPKCS11Wrapper
{
    /// <summary>
    /// Builds CK_ATTRIBUTE values in unmanaged memory (Marshal.AllocHGlobal) and frees them.
    /// CK_ULONG values are written in the module's size (CULong), CK_BBOOL as one byte.
    /// </summary>
    public static class PKCS11CKAUtils
    {
        private static CK_ATTRIBUTE Make(CK_ATTRIBUTE_TYPE type, byte[] value)
        {
            CK_ATTRIBUTE a = new CK_ATTRIBUTE { type = type, pValue = IntPtr.Zero, ulValueLen = 0 };
            // A null or zero-length value gives pValue zero and length 0, the form used for read
            // templates; for example, an empty string with any encoding allocates nothing.
            if (value != null && value.Length > 0)
            {
                a.pValue = Marshal.AllocHGlobal(value.Length);
                Marshal.Copy(value, 0, a.pValue, value.Length);
                a.ulValueLen = (uint)value.Length;
            }
            return a;
        }

        /// <summary>Empty attribute (no value) for read templates.</summary>
        public static PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, out CK_ATTRIBUTE? attrib)
        {
            attrib = Make(type, null);
            return PKCS11ReturnCode.CKR_OK;
        }

        public static PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, bool value, out CK_ATTRIBUTE? attrib)
        {
            // CK_BBOOL is one byte: true is written as 1, false as 0.
            attrib = Make(type, new byte[] { (byte)(value ? 1 : 0) });
            return PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>CK_ULONG value (class, key type, modulus bits, ...).</summary>
        public static unsafe PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, uint value, out CK_ATTRIBUTE? attrib)
        {
            CULong v = new CULong(value);
            // sizeof(CULong) follows the platform's C unsigned long, which is 4 bytes on Windows
            // and 8 on 64-bit Linux. On a little-endian 64-bit Linux host the value 2048 becomes
            // 00 08 00 00 00 00 00 00.
            byte[] bytes = new byte[sizeof(CULong)];
            fixed (byte* p = bytes)
                *(CULong*)p = v;
            attrib = Make(type, bytes);
            return PKCS11ReturnCode.CKR_OK;
        }

        public static PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, byte[] value, out CK_ATTRIBUTE? attrib)
        {
            attrib = Make(type, value);
            return PKCS11ReturnCode.CKR_OK;
        }

        public static PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, string value, Encoding encoding, out CK_ATTRIBUTE? attrib)
        {
            // attrib is null only when the encoding is missing; a result passed on to add must not
            // come from that path.
            attrib = null;
            if (encoding == null)
                return PKCS11ReturnCode.ARGUMENTS_BAD;

            attrib = Make(type, value == null ? null : encoding.GetBytes(value));
            return PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>Frees every value and sets the array to null; null is accepted.</summary>
        public static void destroyAttributes(ref CK_ATTRIBUTE?[] attribs)
        {
            if (attribs == null)
                return;

            for (int i = 0; i < attribs.Length; i++)
            {
                // Entries that are null or carry no value are skipped, and each slot is set to
                // null so the caller's array holds no freed pointers.
                if (attribs[i].HasValue && attribs[i].Value.pValue != IntPtr.Zero)
                    Marshal.FreeHGlobal(attribs[i].Value.pValue);
                attribs[i] = null;
            }
            attribs = null;
        }

        /// <summary>Frees every value and sets the array to null; null is accepted.</summary>
        public static void destroyAttributes(ref CK_ATTRIBUTE[] attribs)
        {
            if (attribs == null)
                return;

            for (int i = 0; i < attribs.Length; i++)
            {
                if (attribs[i].pValue != IntPtr.Zero)
                    Marshal.FreeHGlobal(attribs[i].pValue);
                // clearValue zeroes the slot in this array only; copies of the struct held
                // elsewhere keep the freed pointer.
                attribs[i].clearValue();
            }
            attribs = null;
        }

        private static CK_ATTRIBUTE[] EmptyTemplate(params CK_ATTRIBUTE_TYPE[] types)
        {
            // Every entry has a zero pointer and length, which makes C_GetAttributeValue report
            // lengths only.
            CK_ATTRIBUTE[] t = new CK_ATTRIBUTE[types.Length];
            for (int i = 0; i < types.Length; i++)
                t[i] = new CK_ATTRIBUTE { type = types[i], pValue = IntPtr.Zero, ulValueLen = 0 };
            return t;
        }

        /// <summary>Empty read template of every known attribute, CKA_CLASS first.</summary>
        public static CK_ATTRIBUTE[] createAllAttributesTemplate()
        {
            // Enum.GetValues orders members by unsigned value, which puts CKA_CLASS (0) first.
            return EmptyTemplate((CK_ATTRIBUTE_TYPE[])Enum.GetValues(typeof(CK_ATTRIBUTE_TYPE)));
        }

        /// <summary>Empty read template of an RSA public key: modulus and public exponent.</summary>
        public static CK_ATTRIBUTE[] createPublicKeyAttributesTemplate()
        {
            return EmptyTemplate(CK_ATTRIBUTE_TYPE.CKA_MODULUS, CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT);
        }

        /// <summary>
        /// Reads every attribute of the template into newly allocated values (freed with
        /// destroyAttributes). Stops at the first failure.
        /// </summary>
        public static PKCS11ReturnCode getObjectAttributeValues(PKCS11Wrapper wrapper, uint session, uint hObject, CK_ATTRIBUTE[] template)
        {
            PKCS11ReturnCode retCode = PKCS11ReturnCode.CKR_OK;
            try
            {
                if (wrapper == null || template == null)
                    throw new PKCS11Exception("Wrapper or template is null", PKCS11ReturnCode.ARGUMENTS_BAD);

                for (int i = 0; i < template.Length; i++)
                {
                    // Each attribute is read on its own, so the first failure names the type that
                    // failed.
                    CK_ATTRIBUTE[] one = new CK_ATTRIBUTE[] { new CK_ATTRIBUTE { type = template[i].type } };

                    retCode = wrapper.C_GetAttributeValue(session, hObject, one, 1);
                    if (retCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("C_GetAttributeValue (length) failed for " + template[i].type, retCode);

                    // A length of 0 leaves the entry with no value and no allocation.
                    if (one[0].ulValueLen > 0)
                    {
                        one[0].pValue = Marshal.AllocHGlobal((int)one[0].ulValueLen);
                        retCode = wrapper.C_GetAttributeValue(session, hObject, one, 1);
                        if (retCode != PKCS11ReturnCode.CKR_OK)
                        {
                            // The buffer just allocated is freed before throwing. Entries already
                            // copied into the template keep their values, so after a failure the
                            // caller must still free the template with destroyAttributes.
                            Marshal.FreeHGlobal(one[0].pValue);
                            throw new PKCS11Exception("C_GetAttributeValue failed for " + template[i].type, retCode);
                        }
                    }

                    // A value already in the template is freed before it is overwritten, so
                    // reading the same template twice does not leak.
                    if (template[i].pValue != IntPtr.Zero)
                        Marshal.FreeHGlobal(template[i].pValue);
                    template[i] = one[0];
                }
            }
            catch (Exception e)
            {
                // Only an exception of exactly type PKCS11Exception keeps its code; any other,
                // such as a failed allocation, becomes EXCEPTION_OCCURRED.
                retCode = e.GetType() == typeof(PKCS11Exception) ? (e as PKCS11Exception).returnCode : PKCS11ReturnCode.EXCEPTION_OCCURRED;
                LogManager.GetCurrentClassLogger()?.Error("getObjectAttributeValues - " + e.Message);
            }
            return retCode;
        }
    }

    /// <summary>
    /// Arguments of an RSA key pair: the modulus size in bits.
    /// </summary>
    public class PKCS11RSAKeyPairArgs
    {
        public uint keySize;
    }

    /// <summary>
    /// Common part of the RSA key templates: collects attributes and frees their values.
    /// </summary>
    public abstract class PKCS11RSAKeyAttributes
    {
        /// <summary>
        /// Ordered list of the attributes added so far; _array caches its ToArray copy, and every
        /// change resets that cache.
        /// </summary>
        private List<CK_ATTRIBUTE> _attributes = new List<CK_ATTRIBUTE>();
        private CK_ATTRIBUTE[] _array;

        protected void add(CK_ATTRIBUTE? attrib)
        {
            // attrib.Value throws InvalidOperationException when the attribute is null.
            _attributes.Add(attrib.Value);
            _array = null;
        }

        /// <summary>
        /// Every key in both templates gets CKA_TOKEN true, so the generated keys are token
        /// objects; isPrivate sets CKA_PRIVATE.
        /// </summary>
        protected void addCommon(bool isPrivate)
        {
            CK_ATTRIBUTE? a;
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, true, out a); add(a);
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_PRIVATE, isPrivate, out a); add(a);
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_KEY_TYPE, (uint)CK_KEY_TYPE.CKK_RSA, out a); add(a);
        }

        public abstract void initializeKeyAttributes(ref PKCS11RSAKeyPairArgs args);

        /// <summary>The template built by initializeKeyAttributes.</summary>
        public CK_ATTRIBUTE[] getAttributes
        {
            // The same cached array is returned until the next add or uninitializeKeyAttributes,
            // and it shares its value pointers with the list.
            get { return _array ?? (_array = _attributes.ToArray()); }
        }

        /// <summary>Frees the values; safe to call more than once.</summary>
        public void uninitializeKeyAttributes()
        {
            // The copy is freed and the list emptied, so a second call finds nothing to free.
            CK_ATTRIBUTE[] all = _attributes.ToArray();
            PKCS11CKAUtils.destroyAttributes(ref all);
            _attributes.Clear();
            _array = null;
        }
    }

    /// <summary>Public key template: token, not private, RSA, verify, encrypt, modulus bits, exponent.</summary>
    public class PKCS11RSAPublicKeyAttributes : PKCS11RSAKeyAttributes
    {
        public override void initializeKeyAttributes(ref PKCS11RSAKeyPairArgs args)
        {
            if (args == null)
                throw new PKCS11Exception("RSA key pair arguments are null", PKCS11ReturnCode.ARGUMENTS_BAD);

            // Freeing the previous template first keeps repeated initialization from piling up
            // duplicate attributes.
            uninitializeKeyAttributes();
            CK_ATTRIBUTE? a;
            addCommon(false);
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_VERIFY, true, out a); add(a);
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_ENCRYPT, true, out a); add(a);
            // CKA_MODULUS_BITS goes in the public template, where PKCS#11 RSA key pair generation
            // takes the modulus size; keySize is written as a CK_ULONG.
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_MODULUS_BITS, args.keySize, out a); add(a);
            // The public exponent is a big-endian byte string, the form PKCS#11 uses for big
            // integers.
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT, new byte[] { 0x01, 0x00, 0x01 }, out a); add(a);
        }
    }

    /// <summary>Private key template: token, private, RSA, sign, decrypt.</summary>
    public class PKCS11RSAPrivateKeyAttributes : PKCS11RSAKeyAttributes
    {
        public override void initializeKeyAttributes(ref PKCS11RSAKeyPairArgs args)
        {
            if (args == null)
                throw new PKCS11Exception("RSA key pair arguments are null", PKCS11ReturnCode.ARGUMENTS_BAD);

            uninitializeKeyAttributes();
            CK_ATTRIBUTE? a;
            addCommon(true);
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_SIGN, true, out a); add(a);
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_DECRYPT, true, out a); add(a);
        }
    }
}
