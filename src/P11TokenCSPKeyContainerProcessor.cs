using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using NLog;

using HSUtils;

using HSPKCS11Wrapper;

using SmartCardInfo;

namespace HSPKCS11Utils
{
    /// <summary>
    /// Card content processor of a plain PKCS#11 token (a SoftHSM2 token stands in for the card). A
    /// key container is a CKO_DATA object whose CKA_LABEL is the association ID; its keys and its
    /// certificate carry the container's association reference, which is that same ID, in CKA_ID.
    /// The registry hands it out as the plugin of its CSP_PROCESSOR entry.
    /// </summary>
    public class P11TokenCSPKeyContainerProcessor : P11CSPKeyContainerProcessor, HSSmartCardProcessor.ISCardProcessorPlugin
    {
        /// <summary>
        /// The plugin is its own processor: the card information and arguments are not needed.
        /// </summary>
        public object GetProcessorInstance(object cardInfo, object arguments)
        {
            return this;
        }

        /// <summary>
        /// Printable ASCII IDs are shown as text, any other ID as colon-separated hex.
        /// </summary>
        public override string AssociationIDString(byte[] associationID)
        {
            if (associationID == null) return string.Empty;

            if (associationID.All(b => b >= 0x20 && b < 0x7F)) return Encoding.ASCII.GetString(associationID);

            return ConversionUtilities.ByteArrayToHexString(associationID, ":");
        }

        /// <summary>
        /// The plain token has one applet: the one the registry lists for its card.
        /// </summary>
        public override PKCS11ReturnCode OnGetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, out IAppletInfo outAppletInfo)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;
            outAppletInfo = null;

            try
            {
                outAppletInfo = tokenDetails?.cardInfo?.Applets.FirstOrDefault();
                if (outAppletInfo == null) throw new PKCS11Exception("The card information lists no applet", PKCS11ReturnCode.PKCS11ItemNotFound);
            }
            catch (Exception e)
            {
                retVal = ExceptionToReturnCode(e);
            }

            return retVal;
        }

        /// <summary>
        /// Only the token's one applet (compared by name) can be made active; it always is.
        /// </summary>
        public override PKCS11ReturnCode OnSetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, IAppletInfo appletInfo)
        {
            PKCS11ReturnCode retVal = OnGetActiveApplet(wrapper, tokenDetails, out IAppletInfo activeApplet);

            if ((retVal == PKCS11ReturnCode.CKR_OK) && (appletInfo?.Name != activeApplet.Name))
            {
                retVal = PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
                LogManager.GetCurrentClassLogger()?.Error("Applet '" + appletInfo?.Name + "' is not an applet of the token");
            }

            return retVal;
        }

        /// <summary>
        /// The serial number of the session's token (CK_TOKEN_INFO.serialNumber, trimmed).
        /// </summary>
        public override PKCS11ReturnCode OnGetSerialNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, out string outSerialNo)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;
            CK_SESSION_INFO sessionInfo = new CK_SESSION_INFO();
            CK_TOKEN_INFO tokenInfo = new CK_TOKEN_INFO();
            outSerialNo = null;

            try
            {
                retVal = wrapper.C_GetSessionInfo(session, ref sessionInfo);
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("C_GetSessionInfo failed", retVal);

                retVal = wrapper.C_GetTokenInfo(sessionInfo.slotID, ref tokenInfo);
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("C_GetTokenInfo failed", retVal);

                outSerialNo = tokenInfo.serialNumber?.Trim();
            }
            catch (Exception e)
            {
                retVal = ExceptionToReturnCode(e);
            }

            return retVal;
        }

        /// <summary>
        /// No association is hidden from enumeration.
        /// </summary>
        public override PKCS11ReturnCode OnFilterAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, byte[] associationID)
        {
            return PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>
        /// The reference of a key container is its association ID, read from its CKA_LABEL (not
        /// from associationID, which is null during a full enumeration and may be partial).
        /// </summary>
        public override PKCS11ReturnCode GetAssociationReferenceForContentEntryObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, ref PKCS11ObjectContainer objCont, out byte[] outAssociationReference)
        {
            return OnProcessContentEntrySearchRequestGetComparisionAssociationID(wrapper, tokenDetails, session, associationID, P11CONTENTSRCH.NONE, ref objCont, out outAssociationReference);
        }

        /// <summary>
        /// Keeps the key or certificate whose CKA_ID is the reference and ends the search there. A
        /// non-matching object is skipped with CKR_OK, so the enumeration goes on and still hands
        /// over the match.
        /// </summary>
        public override PKCS11ReturnCode OnFindAssocObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] reference, ref PKCS11ObjectContainer objCont, ref bool addObject, ref P11ObjectDetectedResult result)
        {
            addObject = (reference != null) && (objCont.hasAttributeWithValue(CK_ATTRIBUTE_TYPE.CKA_ID, P11ATTRIBVALSRCH.FULL, reference, reference.Length) == PKCS11ReturnCode.CKR_OK);

            if (addObject) result = P11ObjectDetectedResult.END_SEARCH_OK;

            return PKCS11ReturnCode.CKR_OK;
        }

        public override PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11ContentEntryKeyDetails keyPairDetails, List<IP11CardContentEntry> existingCardContentEntries, out uint outPublicKeyHandle, out uint outPrivateKeyHandle)
        {
            return OnProcessCreateAssociatedKeyPair(wrapper, tokenDetails, session, associationID, keyPairDetails, existingCardContentEntries, out outPublicKeyHandle, out outPrivateKeyHandle, out byte[] asn1PublicKey);
        }

        /// <summary>
        /// Creates the key container for the ID, then the RSA key pair tied to it through CKA_ID.
        /// outASN1PublicKey is the DER RSAPublicKey of the new key.
        /// </summary>
        public override PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11ContentEntryKeyDetails keyPairDetails, List<IP11CardContentEntry> existingCardContentEntries, out uint outPublicKeyHandle, out uint outPrivateKeyHandle, out byte[] outASN1PublicKey)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;
            byte[] associationReference = null;
            outPublicKeyHandle = 0;
            outPrivateKeyHandle = 0;
            outASN1PublicKey = null;

            try
            {
                retVal = CreateCyptoKeyContainer(wrapper, tokenDetails, session, associationID, keyPairDetails, associationID, existingCardContentEntries, out associationReference);
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("CreateCyptoKeyContainer failed", retVal);

                retVal = CreateRSAKeyPairAndAssociateWithContentEntry(wrapper, tokenDetails, session, keyPairDetails, associationReference, out outPublicKeyHandle, out outPrivateKeyHandle, out outASN1PublicKey);
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("CreateRSAKeyPairAndAssociateWithContentEntry failed", retVal);
            }
            catch (Exception e)
            {
                retVal = ExceptionToReturnCode(e);
            }

            return retVal;
        }

        /// <summary>
        /// The reference of the entry that the search found (null entry: CKR_ARGUMENTS_BAD).
        /// </summary>
        public override PKCS11ReturnCode GetAssociationReference(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, IP11CardContentEntry contentEntry, out byte[] outAssociationReference)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;
            outAssociationReference = contentEntry?.associationReference as byte[];

            if (outAssociationReference == null)
            {
                retVal = PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
                LogManager.GetCurrentClassLogger()?.Error("No content entry with a reference for the Association ID '" + AssociationIDString(associationID) + "'");
            }

            return retVal;
        }

        /// <summary>
        /// C_Login with the PIN. A session already logged in does not check a PIN again, so it is
        /// logged out and in with the PIN; if that fails it is logged back in with the PIN the
        /// session was opened with (tokenDetails.pin). The token reports no retry count.
        /// </summary>
        public override PKCS11ReturnCode OnVerifySmartCardPin(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, CK_USER_TYPE userType, string pinNumber, ref int retries)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;
            CK_USER_TYPE loginType = (userType == CK_USER_TYPE.CKU_SO) ? CK_USER_TYPE.CKU_SO : CK_USER_TYPE.CKU_USER;

            try
            {
                if (pinNumber == null) throw new PKCS11Exception("PIN argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                retVal = wrapper.C_Login(session, loginType, pinNumber, (uint)pinNumber.Length);
                if (retVal == PKCS11ReturnCode.CKR_USER_ALREADY_LOGGED_IN)
                {
                    wrapper.C_Logout(session);

                    retVal = wrapper.C_Login(session, loginType, pinNumber, (uint)pinNumber.Length);
                    if ((retVal != PKCS11ReturnCode.CKR_OK) && !string.IsNullOrEmpty(tokenDetails.pin))
                        wrapper.C_Login(session, loginType, tokenDetails.pin, (uint)tokenDetails.pin.Length);
                }

                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("C_Login failed", retVal);
            }
            catch (Exception e)
            {
                retVal = ExceptionToReturnCode(e);
            }

            return retVal;
        }

        /// <summary>
        /// C_SetPIN in the user's (or a public read-write) session; refused in an SO session, where
        /// C_SetPIN would change the SO PIN. The session's recorded PIN follows the change.
        /// </summary>
        public override PKCS11ReturnCode OnChangeUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldPin, string newPin)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;
            CK_SESSION_INFO sessionInfo = new CK_SESSION_INFO();

            try
            {
                if (oldPin == null || newPin == null) throw new PKCS11Exception("PIN argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                retVal = wrapper.C_GetSessionInfo(session, ref sessionInfo);
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("C_GetSessionInfo failed", retVal);

                if (sessionInfo.state == CK_STATE.CKS_RW_SO_FUNCTIONS) throw new PKCS11Exception("The user PIN cannot be changed in an SO session", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                retVal = wrapper.C_SetPIN(session, oldPin, (uint)oldPin.Length, newPin, (uint)newPin.Length);
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("C_SetPIN failed", retVal);

                if (tokenDetails.pin == oldPin) tokenDetails.pin = newPin;
            }
            catch (Exception e)
            {
                retVal = ExceptionToReturnCode(e);
            }

            return retVal;
        }

        /// <summary>
        /// C_SetPIN in an SO session: the session's own SO login, or one made here with the old
        /// admin PIN (and ended afterwards).
        /// </summary>
        public override PKCS11ReturnCode OnChangeAdminPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldAdminPin, string newAdminPin)
        {
            return RunAsSO(wrapper, session, oldAdminPin, newAdminPin, () => wrapper.C_SetPIN(session, oldAdminPin, (uint)oldAdminPin.Length, newAdminPin, (uint)newAdminPin.Length));
        }

        /// <summary>
        /// Logs in as SO with the admin PIN and sets the new user PIN with C_InitPIN.
        /// </summary>
        public override PKCS11ReturnCode OnUnblockUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string adminPin, string newUserPin)
        {
            return RunAsSO(wrapper, session, adminPin, newUserPin, () => wrapper.C_InitPIN(session, newUserPin, (uint)newUserPin.Length));
        }

        /// <summary>
        /// The token reports its own lack of room when an object is created.
        /// </summary>
        public override PKCS11ReturnCode OnAppletHasSpaceAvailable(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, List<IP11CardContentEntry> existingKeyContainers)
        {
            return PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>
        /// The default RSA public key template with CKA_ID set to the association reference.
        /// </summary>
        public override PKCS11ReturnCode OnCreatePopulatedRSAPublicKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, out CK_ATTRIBUTE?[] outPublicKeyTemplate)
        {
            PKCS11ReturnCode retVal = PKCS11Utilities.createRSAPublicKeyTemplate(keyPairDetails, out outPublicKeyTemplate);

            return (retVal == PKCS11ReturnCode.CKR_OK) ? AddAttribute(ref outPublicKeyTemplate, CK_ATTRIBUTE_TYPE.CKA_ID, associationID) : retVal;
        }

        /// <summary>
        /// The default RSA private key template with CKA_ID set to the association reference.
        /// </summary>
        public override PKCS11ReturnCode OnCreatePopulatedRSAPrivateKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, out CK_ATTRIBUTE?[] outPrivateKeyTemplate)
        {
            PKCS11ReturnCode retVal = PKCS11Utilities.createRSAPrivateKeyTemplate(keyPairDetails, out outPrivateKeyTemplate);

            return (retVal == PKCS11ReturnCode.CKR_OK) ? AddAttribute(ref outPrivateKeyTemplate, CK_ATTRIBUTE_TYPE.CKA_ID, associationID) : retVal;
        }

        /// <summary>
        /// The default certificate template, labelled from the certificate's names, with CKA_ID set
        /// to the association reference.
        /// </summary>
        public override PKCS11ReturnCode OnCreatePopulatedX509CertificateTemplate(byte[] ASN1CertData, byte[] association, out CK_ATTRIBUTE?[] outX509CertTemplate)
        {
            PKCS11ReturnCode retVal = DefaultCreateCertificateLabel(ASN1CertData, out string label);
            outX509CertTemplate = null;

            if (retVal == PKCS11ReturnCode.CKR_OK)
                retVal = DefaultCreatePopulatedX509CertificateTemplate(ASN1CertData, label, association, out outX509CertTemplate);

            return retVal;
        }

        public override PKCS11ReturnCode OnBeforeImport(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, IP11CardContentEntry contEntry, byte[] associationReference, ref byte[] assoicationID)
        {
            return PKCS11ReturnCode.CKR_OK;
        }

        public override PKCS11ReturnCode OnImportCompleted(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, byte[] ASN1CertData, ref CK_ATTRIBUTE?[] X509CertTemplate)
        {
            return PKCS11ReturnCode.CKR_OK;
        }

        public override PKCS11ReturnCode OnDeleteAllAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session)
        {
            return PKCS11Utilities.deleteAllCSPCardContent(wrapper, tokenDetails, session);
        }

        /// <summary>
        /// Destroys the certificate, keys and container of each entry the ID finds (partial: each
        /// entry whose ID starts with it).
        /// </summary>
        public override PKCS11ReturnCode OnDeleteAssociatedCardContentByAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, bool partial)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> entries = null;

            try
            {
                if (associationID == null || associationID.Length == 0) throw new PKCS11Exception("The Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                retVal = OnSearchForAssociatedCardContentEntries(wrapper, tokenDetails, session, associationID, (partial ? P11CONTENTSRCH.SRCH_PARTIAL : P11CONTENTSRCH.SRCH_EXACT_MATCH) | P11CONTENTSRCH.GET_ALL_CONTENT, ref entries);
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("No content entry found for the Association ID '" + AssociationIDString(associationID) + "'", retVal);

                foreach (IP11CardContentEntry entry in entries)
                {
                    foreach (PKCS11ObjectContainer obj in new[] { entry.certificateObject, entry.privateKeyObject, entry.publicKeyObject, entry.containerObject })
                    {
                        if (obj == null) continue;

                        retVal = wrapper.C_DestroyObject(session, obj.getObjectHandle());
                        if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("C_DestroyObject failed", retVal);
                    }
                }
            }
            catch (Exception e)
            {
                retVal = ExceptionToReturnCode(e);
            }

            return retVal;
        }

        /// <summary>
        /// A CKO_DATA token object labelled with the association ID.
        /// </summary>
        public override PKCS11ReturnCode onCreatePopulatedKeyContainerTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] assocaitionID, byte[] associationReference, out CK_ATTRIBUTE?[] outPublicKeyTemplate)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;
            CK_ATTRIBUTE? cka = null;
            CK_ATTRIBUTE?[] template = new CK_ATTRIBUTE?[3];
            outPublicKeyTemplate = null;

            try
            {
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_CLASS, (uint)CK_OBJECT.CKO_DATA, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("Failed to create CKA_CLASS attribute", retVal);
                template[0] = cka;

                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, true, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", retVal);
                template[1] = cka;

                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, assocaitionID, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("Failed to create CKA_LABEL attribute", retVal);
                template[2] = cka;

                outPublicKeyTemplate = template;
            }
            catch (Exception e)
            {
                PKCS11CKAUtils.destroyAttributes(ref template);
                retVal = ExceptionToReturnCode(e);
            }

            return retVal;
        }

        /// <summary>
        /// The container's keys and certificate are tied to it by the reference it was created with.
        /// </summary>
        public override PKCS11ReturnCode onKeyContainerObjectCreated(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, uint keyContainerHandle, byte[] associationReference, out byte[] outAssociationID)
        {
            outAssociationID = associationReference ?? associationID;

            return PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>
        /// Runs soAction in an SO session: a session already logged in as SO is used as it is,
        /// otherwise the session logs in as SO with adminPin and out again afterwards. A session
        /// logged in as user is refused by the token.
        /// </summary>
        private PKCS11ReturnCode RunAsSO(PKCS11Wrapper wrapper, uint session, string adminPin, string newPin, Func<PKCS11ReturnCode> soAction)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;
            bool loggedIn = false;

            try
            {
                if (adminPin == null || newPin == null) throw new PKCS11Exception("PIN argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                retVal = wrapper.C_Login(session, CK_USER_TYPE.CKU_SO, adminPin, (uint)adminPin.Length);
                loggedIn = (retVal == PKCS11ReturnCode.CKR_OK);
                if (!loggedIn && retVal != PKCS11ReturnCode.CKR_USER_ALREADY_LOGGED_IN) throw new PKCS11Exception("C_Login as SO failed", retVal);

                retVal = soAction();
                if (retVal != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("SO PIN operation failed", retVal);
            }
            catch (Exception e)
            {
                retVal = ExceptionToReturnCode(e);
            }
            finally
            {
                if (loggedIn) wrapper.C_Logout(session);
            }

            return retVal;
        }

        /// <summary>
        /// Appends one attribute to a template; on failure the template is destroyed.
        /// </summary>
        private static PKCS11ReturnCode AddAttribute(ref CK_ATTRIBUTE?[] template, CK_ATTRIBUTE_TYPE type, byte[] value)
        {
            PKCS11ReturnCode retVal = PKCS11CKAUtils.createAttribute(type, value ?? new byte[0], out CK_ATTRIBUTE? cka);

            if (retVal == PKCS11ReturnCode.CKR_OK)
            {
                Array.Resize(ref template, template.Length + 1);
                template[template.Length - 1] = cka;
            }
            else
            {
                PKCS11CKAUtils.destroyAttributes(ref template);
                template = null;
            }

            return retVal;
        }

        /// <summary>
        /// Only an exact PKCS11Exception keeps its own code; anything else becomes
        /// CKR_GENERAL_ERROR. The message is logged.
        /// </summary>
        private static PKCS11ReturnCode ExceptionToReturnCode(Exception e)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
            string message = "Exception Occurred - " + e.Message + ".";

            if (e.GetType() == typeof(PKCS11Exception))
            {
                retVal = ((PKCS11Exception)e).returnCode;
                message = "PKCS#11 Exception Occurred - " + e.Message;
            }

            LogManager.GetCurrentClassLogger()?.Error(message);

            return retVal;
        }
    }
}
