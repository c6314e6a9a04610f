using HSPKCS11Wrapper;
using HSUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HSPKCS11Utils
{
    /// <summary>
    /// Holds one token object: its handle, its CKA_CLASS value if one has been added, and its
    /// attributes, each with its value copied into unmanaged memory. The container owns those
    /// buffers and frees them in clearAttributes or in the finalizer.
    /// </summary>
    public class PKCS11ObjectContainer
    {
        /// <summary>
        /// Return code used when no attribute matches the given type or value
        /// </summary>
        private const PKCS11ReturnCode ATTRIBUTE_NOT_FOUND = (PKCS11ReturnCode)0x800003F3;

        /// <summary>
        /// Object Handle
        /// </summary>
        private uint m_hndlObj;

        /// <summary>
        /// Object class type
        /// </summary>
        CK_OBJECT m_classValue;

        /// <summary>
        /// Object Attribute List
        /// </summary>
        List<CK_ATTRIBUTE_CLASS> m_objAttributes;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="hndlObj"></param>
        public PKCS11ObjectContainer(uint hndlObj)
        {
            // Handle 0 is rejected because PKCS#11 reserves zero as the invalid object handle.
            if (hndlObj == 0)
            {
                throw new PKCS11Exception("PKCS11ObjectContainer: Object Handle is invalid",
                    PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
            }

            m_hndlObj = hndlObj;
            // 0xffffffff marks that no CKA_CLASS attribute has been added yet; getClassType hands
            // this value back until addCK_ATTRIBUTE records a class.
            m_classValue = (CK_OBJECT)0xffffffff;
            m_objAttributes = new List<CK_ATTRIBUTE_CLASS>();
        }

        /// <summary>
        /// Auto Destructor
        /// </summary>
        ~PKCS11ObjectContainer()
        {
            // The finalizer releases the unmanaged attribute buffers. clearAttributes checks
            // m_objAttributes for null, so it copes with a finalizer running on a partly built
            // object, such as one whose constructor threw on a zero handle.
            clearAttributes();
        }

        /// <summary>
        /// Get Object Class Type
        /// </summary>
        /// <returns></returns>
        public CK_OBJECT getClassType()
        {
            // The stored value is the 0xffffffff marker until a CKA_CLASS attribute has been added.
            return m_classValue;
        }

        /// <summary>
        /// Get Number of Attributes in list
        /// </summary>
        /// <returns></returns>
        public int getAttributeCount()
        {
            // Counts every stored attribute, including ones that getAttributes would skip because
            // they fail to convert.
            return m_objAttributes.Count;
        }

        /// <summary>
        /// Get Attributes list
        /// </summary>
        /// <returns></returns>
        public List<CK_ATTRIBUTE> getAttributes()
        {
            // The result stays null until at least one attribute converts. An empty container
            // therefore returns null, not an empty list, and callers must check for null.
            // Attributes that fail to convert are logged and skipped, so the result can be shorter
            // than getAttributeCount.
            List<CK_ATTRIBUTE> attribs = null;
            CK_ATTRIBUTE? attrib = null;

            try
            {
                foreach (CK_ATTRIBUTE_CLASS objAttrib in m_objAttributes)
                {
                    attrib = null;
                    if (objAttrib.toStruct(out attrib) == PKCS11ReturnCode.CKR_OK)
                    {
                        if (attribs == null)
                        {
                            attribs = new List<CK_ATTRIBUTE>();
                        }

                        attribs.Add(attrib.Value);
                        continue;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Warn
                        ("Failed to convert attribute class to attribute structure");
                }


            }
            catch (Exception ex)
            {
                // Any exception throws away the attributes gathered so far and returns null.
                attribs = null;
                NLog.LogManager.GetCurrentClassLogger()?.Error
                    ("Exception Occurred - " + ex.Message + ".");
            }

            return attribs;
        }

        /// <summary>
        /// Set the attributes
        /// </summary>
        /// <param name="attribs"></param>
        /// <returns></returns>
        public PKCS11ReturnCode setAttributes(ref List<CK_ATTRIBUTE> attribs)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (attribs == null)
                {
                    throw new PKCS11Exception("Attributes list in invalid",
                        PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Attributes are added in order and the loop stops at the first failure.
                // Attributes added before it stay in the container, so a failed call can leave a
                // partial list. Duplicates of a type are kept; the lookups only ever see the first
                // one.
                for (int i = 0; i < attribs.Count; i++)
                {
                    CK_ATTRIBUTE attrib = attribs[i];
                    returnCode = addCK_ATTRIBUTE(ref attrib);
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("Failed to add Attribute",
                            returnCode);
                    }
                }
            }
            catch (Exception ex)
            {
                string err = null;
                // An exact type match is used, so exceptions derived from PKCS11Exception fall
                // into the general-error branch and their own code is lost.
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (ex as PKCS11Exception).returnCode;
                    err = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    err = "Exception Occurred - " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(err);
            }

            return returnCode;
        }

        /// <summary>
        /// Set the attributes
        /// </summary>
        /// <param name="attribs"></param>
        /// <returns></returns>
        public PKCS11ReturnCode setAttributes(ref CK_ATTRIBUTE[] attribs)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (attribs == null)
                {
                    throw new PKCS11Exception("Attributes list in invalid",
                        PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Count() here is the LINQ extension, evaluated on each pass; for an array it
                // gives the Length. Adding follows the same stop-at-first-failure rule as the list
                // overload.
                for (int i = 0; i < attribs.Count(); i++)
                {
                    CK_ATTRIBUTE attrib = attribs[i];
                    returnCode = addCK_ATTRIBUTE(ref attrib);
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("Failed to add Attribute",
                            returnCode);
                    }
                }
            }
            catch (Exception ex)
            {
                string err = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (ex as PKCS11Exception).returnCode;
                    err = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    err = "Exception Occurred - " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(err);
            }

            return returnCode;
        }


        /// <summary>
        /// Find Attribute in the list by attribute type
        /// </summary>
        /// <param name="attribType">Attribute type to check</param>
        /// <param name="attrib">Return Attribute if found</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode findAttribute(CK_ATTRIBUTE_TYPE attribType, out CK_ATTRIBUTE? attrib)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            attrib = null;
            try
            {
                CK_ATTRIBUTE_CLASS attribClass = null;

                // Use Find to check if the list contains an attribute of given attrib type
                attribClass = m_objAttributes.Find(delegate(CK_ATTRIBUTE_CLASS pAttrib)
                        {
                            if (pAttrib.type == attribType)
                            {
                                return true;
                            }

                            return false;
                        }
                    );

                if (attribClass != null)
                {
                    // The returned structure is built by toStruct from the stored attribute.
                    returnCode = attribClass.toStruct(out attrib);
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception(
                            "Failed to convert CK_ATTRIBUTE class to CK_ATTRIBUTE structure",
                            returnCode);
                    }
                }
                else
                {
                    returnCode = ATTRIBUTE_NOT_FOUND;
                }
            }
            catch (Exception ex)
            {
                string err = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (ex as PKCS11Exception).returnCode;
                    err = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    err = "Exception Occurred - " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(err);
            }

            return returnCode;
        }


        /// <summary>
        /// Find attribute with a given value.
        /// </summary>
        /// <param name="attribType">Attribute that will be verified</param>
        /// <param name="options">
        ///                 Use P11ATTRIBVALSRCH.FULL to match whole value.
        ///                 Use P11ATTRIBVALSRCH.PARTIAL to match the
        ///                 first bytes of the attribute
        /// </param>
        /// <param name="val">Expecting value</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode hasAttributeWithValue(CK_ATTRIBUTE_TYPE attribType,
            P11ATTRIBVALSRCH options, string val)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                // ASCII encoding turns each character outside the ASCII range into '?', so "né"
                // gives the bytes 0x6E 0x3F. A null string makes GetBytes throw, and the method
                // returns CKR_GENERAL_ERROR.
                byte[] valBytes = Encoding.ASCII.GetBytes(val);
                returnCode = this.hasAttributeWithValue(attribType, options,
                    valBytes, valBytes.Length);
            }
            catch (Exception ex)
            {
                if (returnCode == PKCS11ReturnCode.CKR_OK)
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception Occurred - " + ex.Message
                    + ". Error Code - " + PKCS11.ErrorString(returnCode));
            }

            return returnCode;
        }

        /// <summary>
        /// Find attribute with a given integer value
        /// </summary>
        /// <param name="attribType">Attribute that will be verified</param>
        /// <param name="options">
        ///                 Use P11ATTRIBVALSRCH.FULL to match whole value.
        ///                 Use P11ATTRIBVALSRCH.PARTIAL to match the
        ///                 first bytes of the attribute
        /// </param>
        /// <param name="val">Expecting value</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode hasAttributeWithValue(CK_ATTRIBUTE_TYPE attribType, 
            P11ATTRIBVALSRCH options, int val)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                // BitConverter uses machine byte order. On little-endian Windows, 1 becomes the
                // four bytes 01 00 00 00. A stored attribute therefore only matches if it holds
                // the same four bytes.
                byte[] valBytes = BitConverter.GetBytes(val);
                returnCode = this.hasAttributeWithValue(attribType, options, 
                    valBytes, valBytes.Length);
            }
            catch (Exception ex)
            {
                if (returnCode == PKCS11ReturnCode.CKR_OK)
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception Occurred - " + ex.Message
                    + ". Error Code - " + PKCS11.ErrorString(returnCode));
            }

            return returnCode;
        }

        /// <summary>
        /// Find attribute with a given unsigned integer value
        /// </summary>
        /// <param name="attribType">Attribute that will be verified</param>
        /// <param name="options">
        ///                 Use P11ATTRIBVALSRCH.FULL to match whole value.
        ///                 Use P11ATTRIBVALSRCH.PARTIAL to match the
        ///                 first bytes of the attribute
        /// </param>
        /// <param name="val">Expecting value</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode hasAttributeWithValue(CK_ATTRIBUTE_TYPE attribType, 
            P11ATTRIBVALSRCH options, uint val)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                byte[] valBytes = BitConverter.GetBytes(val);
                returnCode = this.hasAttributeWithValue(attribType, options, 
                    valBytes, valBytes.Length);
            }
            catch (Exception ex)
            {
                if (returnCode == PKCS11ReturnCode.CKR_OK)
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception Occurred - " + ex.Message
                    + ". Error Code - " + PKCS11.ErrorString(returnCode));
            }

            return returnCode;
        }

        /// <summary>
        /// Find attribute with a given boolean value
        /// </summary>
        /// <param name="attribType">Attribute that will be verified</param>
        /// <param name="options">
        ///                 Use P11ATTRIBVALSRCH.FULL to match whole value.
        ///                 Use P11ATTRIBVALSRCH.PARTIAL to match the
        ///                 first bytes of the attribute
        /// </param>
        /// <param name="val">Expecting value</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode hasAttributeWithValue(CK_ATTRIBUTE_TYPE attribType, 
            P11ATTRIBVALSRCH options, bool val)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                // A bool converts to a single byte: true gives 01 and false gives 00. A stored
                // flag matches in FULL mode only if it is one byte long.
                byte[] valBytes = BitConverter.GetBytes(val);
                returnCode = this.hasAttributeWithValue(attribType, options,
                    valBytes, valBytes.Length);
            }
            catch (Exception ex)
            {
                if (returnCode == PKCS11ReturnCode.CKR_OK)
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception Occurred - " + ex.Message
                    + ". Error Code - " + PKCS11.ErrorString(returnCode));
            }

            return returnCode;
        }

        /// <summary>
        /// Find attribute with a given set of bytes for a value
        /// </summary>
        /// <param name="attribType">Attribute that will be verified</param>
        /// <param name="options">
        ///                 Use P11ATTRIBVALSRCH.FULL to match whole value.
        ///                 Use P11ATTRIBVALSRCH.PARTIAL to match the
        ///                 first bytes of the attribute
        /// </param>
        /// <param name="val">Expecting value</param>
        /// <param name="valSz">Size of the expecting value</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode hasAttributeWithValue(CK_ATTRIBUTE_TYPE attribType, 
            P11ATTRIBVALSRCH options, byte[] val, int valSz)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                CK_ATTRIBUTE? attrib = null;

                // Use findAttributeValue to check the attribute value
                returnCode = this.findAttributeValue(attribType,
                    options, val, valSz, out attrib);
                // A missing or non-matching attribute still returns ATTRIBUTE_NOT_FOUND to the
                // caller, without being logged as an error. Any other code is logged.
                if (returnCode != PKCS11ReturnCode.CKR_OK &&
                    returnCode != ATTRIBUTE_NOT_FOUND)
                {
                    throw new PKCS11Exception("findAttributeValue failed for " 
                        + attribType.ToStringValue(), returnCode);
                }
            }
            catch (Exception ex)
            {
                string err = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (ex as PKCS11Exception).returnCode;
                    err = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    err = "Exception Occurred - " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(err);
            }

            return returnCode;
        }


        /// <summary>
        /// Find an attribute by its value given as string
        /// </summary>
        /// <param name="attribType">Attribute that will be verified</param>
        /// <param name="options">
        ///                 Use P11ATTRIBVALSRCH.FULL to match whole value.
        ///                 Use P11ATTRIBVALSRCH.PARTIAL to match the
        ///                 first bytes of the attribute
        /// </param>
        /// <param name="val">Expecting value</param>
        /// <param name="attrib">Return matching attribute</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode findAttributeValue(CK_ATTRIBUTE_TYPE attribType,
            P11ATTRIBVALSRCH options, string val, out CK_ATTRIBUTE? attrib)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            attrib = null;

            try
            {
                // The string is encoded the same way as in hasAttributeWithValue. On a non-match,
                // attrib stays null.
                byte[] valBytes = Encoding.ASCII.GetBytes(val);
                returnCode = this.findAttributeValue(attribType, options, 
                    valBytes, valBytes.Length, out attrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK && 
                    returnCode != ATTRIBUTE_NOT_FOUND)
                {
                    throw new PKCS11Exception("findAttributeValue failed for " +
                        attribType.ToStringValue(), returnCode);
                }
            }
            catch (Exception ex)
            {
                string err = null;
                // Clearing attrib means a caller never receives a partly filled result together
                // with an error code.
                attrib = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (ex as PKCS11Exception).returnCode;
                    err = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    err = "Exception Occurred - " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(err);
            }

            return returnCode;
        }

        /// <summary>
        /// Find an attribute by a value given as integer
        /// </summary>
        /// <param name="attribType">Attribute that will be verified</param>
        /// <param name="options">
        ///                 Use P11ATTRIBVALSRCH.FULL to match whole value.
        ///                 Use P11ATTRIBVALSRCH.PARTIAL to match the
        ///                 first bytes of the attribute
        /// </param>
        /// <param name="val">Expecting value</param>
        /// <param name="attrib">Return matching attribute</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode findAttributeValue(CK_ATTRIBUTE_TYPE attribType, 
            P11ATTRIBVALSRCH options, int val, out CK_ATTRIBUTE? attrib)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            attrib = null;

            try
            {
                byte[] valBytes = BitConverter.GetBytes(val);
                returnCode = this.findAttributeValue(attribType, options,
                    valBytes, valBytes.Length, out attrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK &&
                    returnCode != ATTRIBUTE_NOT_FOUND)
                {
                    throw new PKCS11Exception("findAttributeValue failed for " +
                        attribType.ToStringValue(), returnCode);
                }
            }
            catch (Exception ex)
            {
                string err = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (ex as PKCS11Exception).returnCode;
                    err = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    err = "Exception Occurred - " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(err);
            }

            return returnCode;
        }

        /// <summary>
        /// Find an attribute by a value given as unsigned integer
        /// </summary>
        /// <param name="attribType">Attribute that will be verified</param>
        /// <param name="options">
        ///                 Use P11ATTRIBVALSRCH.FULL to match whole value.
        ///                 Use P11ATTRIBVALSRCH.PARTIAL to match the
        ///                 first bytes of the attribute
        /// </param>
        /// <param name="val">Expecting value</param>
        /// <param name="attrib">Return matching attribute</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode findAttributeValue(CK_ATTRIBUTE_TYPE attribType, 
            P11ATTRIBVALSRCH options, uint val, out CK_ATTRIBUTE? attrib)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            attrib = null;

            try
            {
                byte[] valBytes = BitConverter.GetBytes(val);
                returnCode = this.findAttributeValue(attribType, options,
                    valBytes, valBytes.Length, out attrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK &&
                    returnCode != ATTRIBUTE_NOT_FOUND)
                {
                    throw new PKCS11Exception("findAttributeValue failed for " +
                        attribType.ToStringValue(), returnCode);
                }
            }
            catch (Exception ex)
            {
                string err = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (ex as PKCS11Exception).returnCode;
                    err = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    err = "Exception Occurred - " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(err);
            }

            return returnCode;
        }

        /// <summary>
        /// Find an attribute by a value given as a boolean
        /// </summary>
        /// <param name="attribType">Attribute that will be verified</param>
        /// <param name="options">
        ///                 Use P11ATTRIBVALSRCH.FULL to match whole value.
        ///                 Use P11ATTRIBVALSRCH.PARTIAL to match the
        ///                 first bytes of the attribute
        /// </param>
        /// <param name="val">Expecting value</param>
        /// <param name="attrib">Return matching attribute</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode findAttributeValue(CK_ATTRIBUTE_TYPE attribType,
            P11ATTRIBVALSRCH options, bool val, out CK_ATTRIBUTE? attrib)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            attrib = null;

            try
            {
                byte[] valBytes = BitConverter.GetBytes(val);
                returnCode = this.findAttributeValue(attribType, options,
                    valBytes, valBytes.Length, out attrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK &&
                    returnCode != ATTRIBUTE_NOT_FOUND)
                {
                    throw new PKCS11Exception("findAttributeValue failed for " +
                        attribType.ToStringValue(), returnCode);
                }
            }
            catch (Exception ex)
            {
                string err = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (ex as PKCS11Exception).returnCode;
                    err = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    err = "Exception Occurred - " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(err);
            }

            return returnCode;
        }

        /// <summary>
        /// Find an attribute by a value given as set of bytes
        /// </summary>
        /// <param name="attribType">Attribute that will be verified</param>
        /// <param name="options">
        ///                 Use P11ATTRIBVALSRCH.FULL to match whole value.
        ///                 Use P11ATTRIBVALSRCH.PARTIAL to match the
        ///                 first bytes of the attribute
        /// </param>
        /// <param name="val">Expecting value</param>
        /// <param name="valSz">Size of the expecting value</param>
        /// <param name="attrib">Return matching attribute</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode findAttributeValue(CK_ATTRIBUTE_TYPE attribType, 
            P11ATTRIBVALSRCH options, byte[] val, int valSz, out CK_ATTRIBUTE? attrib)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            attrib = null;

            try
            {
                CK_ATTRIBUTE_CLASS attribClass = null;

                // Use Find to check if the list contains an attribute of given attrib type
                attribClass = m_objAttributes.Find(delegate(CK_ATTRIBUTE_CLASS pAttribClass)
                        {
                            if (pAttribClass.type == attribType)
                            {
                                return true;
                            }

                            return false;
                        }
                    );

                if (attribClass != null)
                {
                    // Match Full value
                    if ((options & P11ATTRIBVALSRCH.FULL) == P11ATTRIBVALSRCH.FULL ||
                        options == P11ATTRIBVALSRCH.NONE)
                    {
                        // A length check comes before reading the buffer. This avoids copying
                        // unmanaged memory when the sizes already differ: for example, a 4-byte
                        // stored value never matches a 1-byte bool.
                        if (attribClass.ulValueLen == valSz)
                        {
                            // Convert the IntPtr buffer to bye array and then
                            // use SequenceEqual to compare two byte arrays
                            if (attribClass.pValue.IntPtrToByteArray((int)
                                    attribClass.ulValueLen).SequenceEqual(val.Take(valSz)))
                            {
                                attrib = null;
                                // On a match, the returned structure comes from toStruct on the
                                // stored attribute.
                                returnCode = attribClass.toStruct(out attrib);
                                if (returnCode != PKCS11ReturnCode.CKR_OK)
                                {
                                    throw new PKCS11Exception(
                                        "Failed to convert CK_ATTRIBUTE class to CK_ATTRIBUTE structure",
                                        returnCode);
                                }
                            }
                            else
                            {
                                returnCode = ATTRIBUTE_NOT_FOUND;
                            }
                        }
                        else
                        {
                            returnCode = ATTRIBUTE_NOT_FOUND;
                        }
                    }
                    // Match only partial
                    else if ((options & P11ATTRIBVALSRCH.PARTIAL) == P11ATTRIBVALSRCH.PARTIAL)
                    {
                        // Convert the IntPtr buffer to bye array and then
                        // use SequenceEqual to compare its first valSz bytes
                        if (attribClass.pValue.IntPtrToByteArray((int)
                                attribClass.ulValueLen).Take(valSz).SequenceEqual(val.Take(valSz)))
                        {
                            attrib = null;
                            returnCode = attribClass.toStruct(out attrib);
                            if (returnCode != PKCS11ReturnCode.CKR_OK)
                            {
                                throw new PKCS11Exception(
                                    "Failed to convert CK_ATTRIBUTE class to CK_ATTRIBUTE structure",
                                    returnCode);
                            }
                        }
                        else
                        {
                            returnCode = ATTRIBUTE_NOT_FOUND;
                        }
                    }
                    else
                    {
                        returnCode = ATTRIBUTE_NOT_FOUND;
                    }
                }
                else
                {
                    returnCode = ATTRIBUTE_NOT_FOUND;
                }
            }
            catch (Exception ex)
            {
                string err = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (ex as PKCS11Exception).returnCode;
                    err = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    err = "Exception Occurred - " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(err);
            }

            return returnCode;
        }

        /// <summary>
        /// Add attribute to the list
        /// </summary>
        /// <param name="attrib">Attribute to be added</param>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode addCK_ATTRIBUTE(ref CK_ATTRIBUTE attrib)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                // One CK_ATTRIBUTE_CLASS is made per call. No check is done against types already
                // in the list.
                CK_ATTRIBUTE_CLASS attribClass = new CK_ATTRIBUTE_CLASS();

                attribClass.type = attrib.type;
                attribClass.ulValueLen = attrib.ulValueLen;
                // The value is copied into memory this container owns, so the caller may free its
                // own buffer after the call. With a zero length or a null pointer, no memory is
                // allocated and pValue keeps whatever the new CK_ATTRIBUTE_CLASS starts with,
                // while ulValueLen still carries the caller's length.
                if (attrib.ulValueLen > 0 && attrib.pValue != IntPtr.Zero)
                {
                    attribClass.pValue = UnmanagedMemoryUtils.AllocateMemory((int)attrib.ulValueLen);
                    attribClass.pValue.CopyMemory(attrib.pValue, attrib.ulValueLen);
                }

                // Add to the list
                m_objAttributes.Add(attribClass);

                // Save the class separately to potentially 
                // retrieve the class during find object operations
                if (attrib.type == CK_ATTRIBUTE_TYPE.CKA_CLASS &&
                    attrib.pValue != IntPtr.Zero)
                {
                    // The attribute is already in the list by this point, so if this conversion
                    // throws (a value shorter than four bytes makes ToUInt32 throw) the attribute
                    // stays stored while the method returns CKR_GENERAL_ERROR. Only the first four
                    // bytes are read, in machine byte order; a later CKA_CLASS attribute
                    // overwrites the saved class.
                    m_classValue = (CK_OBJECT)BitConverter.ToUInt32(
                        attrib.pValue.IntPtrToByteArray((int)attrib.ulValueLen), 0);
                }
            }
            catch (Exception ex)
            {
                // returnCode is always CKR_OK when this line is reached, so every exception ends
                // up reported as CKR_GENERAL_ERROR.
                if (returnCode == PKCS11ReturnCode.CKR_OK)
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception Occurred - " + ex.Message
                    + ". Error Code - " + PKCS11.ErrorString(returnCode));
            }

            return returnCode;
        }

        /// <summary>
        /// Clear current attribute list
        /// </summary>
        /// <returns>PKCS11ReturnCode.CKR_OK</returns>
        public PKCS11ReturnCode clearAttributes()
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            IntPtr memPtrTemp = IntPtr.Zero;

            try
            {
                // Every buffer allocated in addCK_ATTRIBUTE is freed here before the list is
                // emptied. Clearing the list first would drop the only references to that memory.
                for (int i = 0; i < m_objAttributes?.Count; i++)
                {
                    if (m_objAttributes[i].pValue != IntPtr.Zero)
                    {
                        // FreeMemory takes the pointer by ref, so a copy is passed. The pValue
                        // stored in the list is not changed, but the list is cleared straight
                        // after this loop.
                        memPtrTemp = m_objAttributes[i].pValue;
                        UnmanagedMemoryUtils.FreeMemory(ref memPtrTemp);
                    }
                }

                // The null-conditional operator keeps this safe to call from the finalizer even if
                // the list was never assigned.
                m_objAttributes?.Clear();
                m_classValue = (CK_OBJECT)0xffffffff;
            }
            catch (Exception ex)
            {
                if (returnCode == PKCS11ReturnCode.CKR_OK)
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception Occurred - " + ex.Message
                    + ". Error Code - " + PKCS11.ErrorString(returnCode));
            }

            return returnCode;
        }

        /// <summary>
        /// Get Object Handle
        /// </summary>
        /// <returns></returns>
        public uint getObjectHandle()
        {
            return (m_hndlObj);
        }
    }
}
