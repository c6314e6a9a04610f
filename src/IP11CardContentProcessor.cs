/*
 * Declares the per-card hooks that the PKCS#11 content code calls with a wrapper, token details
 * and usually a session. They cover reading and switching the active applet, searching, creating,
 * importing and deleting content entries, building attribute templates, and PIN operations. The
 * interface extends ISCardProcessor and exposes the wrapper through a settable property. Every
 * hook returns a PKCS11ReturnCode and hands data back through out or ref parameters, so callers
 * check the code before using them.
 */
using HSPKCS11Wrapper;
using HSSmartCardProcessor;
using SmartCardInfo;
using System;
using System.Collections.Generic;

namespace HSPKCS11Utils
{
    public interface IP11CardContentProcessor : ISCardProcessor
    {
        string AssociationIDString(byte[] associationID);
        PKCS11Wrapper PKCS11WrapperInstance { get; set; }
        PKCS11ReturnCode OnGetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, out IAppletInfo outAppletInfo);
        PKCS11ReturnCode OnSetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, IAppletInfo appletInfo);
        PKCS11ReturnCode OnGetSerialNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, out string outSerialNo);
        /// <summary>
        /// Creates a key pair for an association ID and returns both object handles; the entries
        /// already on the token are passed in alongside.
        /// </summary>
        PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11ContentEntryKeyDetails keyPairDetails, List<IP11CardContentEntry> existingCardContentEntries, out uint outPublicKeyHandle, out uint outPrivateKeyHandle);
        /// <summary>
        /// Same as the overload above, plus the new public key as ASN.1 bytes in outASN1PublicKey.
        /// </summary>
        PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11ContentEntryKeyDetails keyPairDetails, List<IP11CardContentEntry> existingCardContentEntries, out uint outPublicKeyHandle, out uint outPrivateKeyHandle, out byte[] outASN1PublicKey);
        
        /// <summary>
        /// Derives the association reference from a single object container passed by ref, while
        /// GetAssociationReference below derives it from a whole content entry.
        /// </summary>
        PKCS11ReturnCode GetAssociationReferenceForContentEntryObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, ref PKCS11ObjectContainer objCont, out byte[] outAssociationReference);
        PKCS11ReturnCode GetAssociationReference(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, IP11CardContentEntry contentEntry, out byte[] outAssociationReference);

        PKCS11ReturnCode OnSearchForAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession, byte[] associationID, P11CONTENTSRCH searchCriteria, ref List<IP11CardContentEntry> contentEntries);
        PKCS11ReturnCode ProcessContentEntrySearchRequest(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11CONTENTSRCH searchCriteria, ref PKCS11ObjectContainer objCont, out IP11CardContentEntry outContentEntry);
        PKCS11ReturnCode OnFilterAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, byte[] associationID);
        /// <summary>
        /// Unlike ProcessContentEntrySearchRequest, this hook takes the search criteria by ref, so
        /// it can change the mode or content bits the caller sees afterwards.
        /// </summary>
        PKCS11ReturnCode OnProcessContentEntrySearchRequest(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, ref P11CONTENTSRCH searchCriteria, ref PKCS11ObjectContainer objCont, out IP11CardContentEntry contentEntry);
        PKCS11ReturnCode OnProcessContentEntrySearchRequestGetComparisionAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11CONTENTSRCH searchCriteria, ref PKCS11ObjectContainer objCont, out byte[] outAssociationID);


        PKCS11ReturnCode OnProcessPublicKeyObjectLookup(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, ref PKCS11ObjectContainer objCont, ref IP11CardContentEntry contentEntry);
        PKCS11ReturnCode OnProcessPrivateKeyObjectLookup(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, ref PKCS11ObjectContainer objCont, ref IP11CardContentEntry contentEntry);
        PKCS11ReturnCode OnProcessCertificateObjectLookup(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, ref PKCS11ObjectContainer objCont, ref IP11CardContentEntry contentEntry);
        /// <summary>
        /// The criteria carry the match mode in the bits kept by SRCH_MASK, for example
        /// SRCH_ALL_PARTIAL (4) versus SRCH_ALL (3); the outcome comes back as a return code, not a
        /// bool.
        /// </summary>
        PKCS11ReturnCode AssociationIDMatch(byte[] associationID, byte[] srchAssociationID, P11CONTENTSRCH searchCriteria);

        /// <summary>
        /// Matches onObjectDetectedExDelegate except for the extra reference argument, so using it
        /// as that callback needs a wrapper that supplies the reference.
        /// </summary>
        PKCS11ReturnCode OnFindAssocObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, UInt32 session, byte[] reference, ref PKCS11ObjectContainer objCont, ref bool addObject, ref P11ObjectDetectedResult result);

        PKCS11ReturnCode OnAppletHasSpaceAvailable(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, List<IP11CardContentEntry> existingContentEntries);

        //Template Processing
        PKCS11ReturnCode OnCreatePopulatedRSAPublicKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationReference, out CK_ATTRIBUTE?[] outPublicKeyTemplate);
        PKCS11ReturnCode OnCreatePopulatedRSAPrivateKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, out CK_ATTRIBUTE?[] outPrivateKeyTemplate);
        PKCS11ReturnCode OnCreatePopulatedX509CertificateTemplate(byte[] ASN1CertData, byte[] association, out CK_ATTRIBUTE?[] outX509CertTemplate);

        /// <summary>
        /// Receives the association ID by ref, so it can replace the ID used for the import.
        /// </summary>
        PKCS11ReturnCode OnBeforeImport(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, IP11CardContentEntry contEntry, byte[] associationReference, ref byte[] assoicationID);
        PKCS11ReturnCode OnImportCompleted(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, byte[] ASN1CertData, ref CK_ATTRIBUTE?[] X509CertTemplate);

        PKCS11ReturnCode OnDeleteAllAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session);
        PKCS11ReturnCode OnDeleteAssociatedCardContentByAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, bool partial);

        PKCS11ReturnCode OnChangeUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldPin, string newPin);
        PKCS11ReturnCode OnChangeAdminPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldAdminPin, string newAdminPin);
        PKCS11ReturnCode OnUnblockUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string adminPin, string newUserPin);

        /// <summary>
        /// Takes the session handle by ref, so it may hand back a different session;
        /// OnUpdateCryptokiSessionDelegate below has the same signature, so this method can be
        /// assigned to it.
        /// </summary>
        PKCS11ReturnCode OnUpdateCryptokiSession(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, ref uint session);

        /// <summary>
        /// retries is passed by ref, so the hook can report a count back to the caller.
        /// </summary>
        PKCS11ReturnCode OnVerifySmartCardPin(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, CK_USER_TYPE userType, string pinNumber, ref int retries);
    }

    public delegate PKCS11ReturnCode OnUpdateCryptokiSessionDelegate(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, ref UInt32 session);
}
