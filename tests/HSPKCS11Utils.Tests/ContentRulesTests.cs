/*
 * Runs without a token: each fact builds a processor or container in memory and checks only the
 * returned codes. A change in ID matching, attribute lookup or code mapping therefore shows up as
 * a different code, not as an exception. The container fact owns native attribute memory. It
 * destroys the attribute it created once that attribute is added, and it empties the container at
 * the end.
 */
using System.Text;
using HSPKCS11Wrapper;
using HSUtils;

namespace HSPKCS11Utils.Tests
{
    /// <summary>
    /// The rules under the jobs: association ID matching, object container lookups and the
    /// PKCS#11 to common return-code mapping.
    /// </summary>
    public class ContentRulesTests
    {
        /// <summary>
        /// Code that findAttribute, hasAttributeWithValue and findAttributeValue are expected to
        /// return when no attribute of the asked type or value is present.
        /// </summary>
        private const PKCS11ReturnCode ATTRIBUTE_NOT_FOUND = unchecked((PKCS11ReturnCode)0x800003F3);

        [Fact]
        public void AssociationIDMatch_ExactPartialAndNoMatch()
        {
            var processor = new P11TokenCSPKeyContainerProcessor();
            byte[] id = { 1, 2, 3, 4 };

            // SRCH_EXACT_MATCH combined with GET_ALL_CONTENT accepts two identical arrays,
            // {1,2,3,4} against {1,2,3,4}.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, processor.AssociationIDMatch(id, new byte[] { 1, 2, 3, 4 }, P11CONTENTSRCH.SRCH_EXACT_MATCH | P11CONTENTSRCH.GET_ALL_CONTENT));
            // SRCH_FIRST alone does not accept {1,2}, the leading two bytes of id. A non-match is
            // reported as CKR_FUNCTION_CANCELED, not as an argument error.
            Assert.Equal(PKCS11ReturnCode.CKR_FUNCTION_CANCELED, processor.AssociationIDMatch(id, new byte[] { 1, 2 }, P11CONTENTSRCH.SRCH_FIRST));
            // SRCH_PARTIAL accepts the same leading two bytes that SRCH_FIRST refused.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, processor.AssociationIDMatch(id, new byte[] { 1, 2 }, P11CONTENTSRCH.SRCH_PARTIAL));
            // {2,3} lies inside id but not at its start, and SRCH_FIRST_PARTIAL does not accept
            // it.
            Assert.Equal(PKCS11ReturnCode.CKR_FUNCTION_CANCELED, processor.AssociationIDMatch(id, new byte[] { 2, 3 }, P11CONTENTSRCH.SRCH_FIRST_PARTIAL));
            // GET_ALL_CONTENT with no search flag is refused as CKR_ARGUMENTS_BAD even though both
            // arrays are identical, so the outcome depends on the flags as well as on the bytes.
            Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD, processor.AssociationIDMatch(id, id, P11CONTENTSRCH.GET_ALL_CONTENT));
        }

        [Fact]
        public void ObjectContainerLookups_FindByTypeAndByFullOrPartialValue()
        {
            var container = new PKCS11ObjectContainer(7);
            Assert.Equal(PKCS11ReturnCode.CKR_OK, PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, Encoding.ASCII.GetBytes("container-1"), out CK_ATTRIBUTE? label));
            CK_ATTRIBUTE attrib = label.Value;
            // addCK_ATTRIBUTE takes the attribute by ref, so the nullable out value is first
            // unwrapped into a local.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, container.addCK_ATTRIBUTE(ref attrib));
            CK_ATTRIBUTE?[] created = { label };
            // The created attribute is destroyed right after it is added. The lookups below still
            // read "container-1", so the container is expected to hold a value that does not
            // depend on this one.
            PKCS11CKAUtils.destroyAttributes(ref created);

            Assert.Equal(PKCS11ReturnCode.CKR_OK, container.findAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, out CK_ATTRIBUTE? found));
            // pValue points to ulValueLen bytes of native memory, which are copied out and read as
            // ASCII.
            Assert.Equal("container-1", Encoding.ASCII.GetString(ConversionUtilities.IntPtrToByteArray(found.Value.pValue, (int)found.Value.ulValueLen)));
            // A type that was never added gives the not-found code and leaves found null.
            Assert.Equal(ATTRIBUTE_NOT_FOUND, container.findAttribute(CK_ATTRIBUTE_TYPE.CKA_ID, out found));
            Assert.Null(found);

            Assert.Equal(PKCS11ReturnCode.CKR_OK, container.hasAttributeWithValue(CK_ATTRIBUTE_TYPE.CKA_LABEL, P11ATTRIBVALSRCH.FULL, "container-1"));
            // "container" is only the start of "container-1": FULL refuses it and PARTIAL accepts
            // it, while "other" matches under neither.
            Assert.Equal(ATTRIBUTE_NOT_FOUND, container.hasAttributeWithValue(CK_ATTRIBUTE_TYPE.CKA_LABEL, P11ATTRIBVALSRCH.FULL, "container"));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, container.hasAttributeWithValue(CK_ATTRIBUTE_TYPE.CKA_LABEL, P11ATTRIBVALSRCH.PARTIAL, "container"));
            Assert.Equal(ATTRIBUTE_NOT_FOUND, container.hasAttributeWithValue(CK_ATTRIBUTE_TYPE.CKA_LABEL, P11ATTRIBVALSRCH.PARTIAL, "other"));

            // With NONE the label is still found by value. Under FULL, a type that is absent gives
            // the not-found code before any value is compared.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, container.findAttributeValue(CK_ATTRIBUTE_TYPE.CKA_LABEL, P11ATTRIBVALSRCH.NONE, "container-1", out found));
            Assert.Equal(CK_ATTRIBUTE_TYPE.CKA_LABEL, found.Value.type);
            Assert.Equal(ATTRIBUTE_NOT_FOUND, container.findAttributeValue(CK_ATTRIBUTE_TYPE.CKA_ID, P11ATTRIBVALSRCH.FULL, "container-1", out found));
            container.clearAttributes();
        }

        [Fact]
        public void ReturnCodeMapping_KeepsKnownCodesAndFoldsTheRest()
        {
            // Codes that have a direct common counterpart map one to one. TOKEN_NOT_PRESENT has
            // none of its own in these checks and folds into PKCS11_FUNCTION_FAILED.
            Assert.Equal(CommonReturnCode.OK, PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(PKCS11ReturnCode.CKR_OK));
            Assert.Equal(CommonReturnCode.ARGUMENTS_BAD, PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(PKCS11ReturnCode.InvalidArguments));
            Assert.Equal(CommonReturnCode.PKCS11_PIN_INCORRECT, PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(PKCS11ReturnCode.CKR_PIN_INCORRECT));
            Assert.Equal(CommonReturnCode.PKCS11_KEY_NOT_EXIST, PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(PKCS11ReturnCode.KEY_NOT_EXIST));
            Assert.Equal(CommonReturnCode.PKCS11_OBJECT_NOT_FOUND, PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(PKCS11ReturnCode.PKCS11ItemNotFound));
            Assert.Equal(CommonReturnCode.PKCS11_FUNCTION_FAILED, PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(PKCS11ReturnCode.TOKEN_NOT_PRESENT));
        }
    }
}
