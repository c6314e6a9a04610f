/*
 * Loads a PKCS#11 module with NativeLibrary, takes the address of its function table from
 * C_GetFunctionList, and calls each Cryptoki function through an unmanaged function pointer found
 * by its index in that table. Every C_ method returns PKCS11NotLoaded when no module is loaded.
 * Otherwise it converts managed arguments to native structures that use CULong for CK_ULONG and
 * converts the results back to uint. Callers load with initPKCS11Library, call C_Initialize before
 * the other functions, and end with uninitPKCS11Library, which finalizes the module if this
 * wrapper initialized it and then unloads it.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace HSPKCS11Wrapper
{
    /// <summary>
    /// Calls a PKCS#11 module (Cryptoki 2.x) loaded at run time. The entry points come from the
    /// module's C_GetFunctionList. CK_ULONG is C unsigned long (CULong); handles and lengths are
    /// uint in the managed API.
    /// </summary>
    public unsafe class PKCS11Wrapper
    {
        /// <summary>
        /// Shared by all instances; it records load failures only.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set together with _functions on a successful load and cleared together on unload;
        /// isP11LibraryLoaded needs both.
        /// </summary>
        private IntPtr _module = IntPtr.Zero;
        /// <summary>
        /// Points just past the CK_VERSION at the head of the module's CK_FUNCTION_LIST, so index 0
        /// is C_Initialize.
        /// </summary>
        private IntPtr* _functions = null;      // first entry point of CK_FUNCTION_LIST

        // Indexes of the entry points in CK_FUNCTION_LIST (after CK_VERSION).
        private const int F_Initialize = 0, F_Finalize = 1, F_GetSlotList = 4, F_GetSlotInfo = 5,
            F_GetTokenInfo = 6, F_InitPIN = 10, F_SetPIN = 11, F_OpenSession = 12, F_CloseSession = 13,
            F_CloseAllSessions = 14, F_GetSessionInfo = 15, F_Login = 18, F_Logout = 19,
            F_CreateObject = 20, F_DestroyObject = 22, F_GetAttributeValue = 24, F_FindObjectsInit = 26,
            F_FindObjects = 27, F_FindObjectsFinal = 28, F_SignInit = 42, F_Sign = 43, F_GenerateKeyPair = 59;

        #region native structures (natural layout)
        /// <summary>
        /// Native CK_ATTRIBUTE. Arrays of it are passed by pointer, so the field order and CULong
        /// sizes must match the module's structure.
        /// </summary>
        private struct N_ATTRIBUTE { public CULong type; public IntPtr pValue; public CULong ulValueLen; }
        private struct N_MECHANISM { public CULong mechanism; public IntPtr pParameter; public CULong ulParameterLen; }
        /// <summary>
        /// 64 and 32 are the fixed field widths of CK_SLOT_INFO in PKCS#11.
        /// </summary>
        private struct N_SLOT_INFO
        {
            public fixed byte slotDescription[64];
            public fixed byte manufacturerID[32];
            public CULong flags;
            public CK_VERSION hardwareVersion, firmwareVersion;
        }
        /// <summary>
        /// Every field of CK_TOKEN_INFO is declared, even those never copied out, so that later
        /// fields such as the versions sit at the module's offsets.
        /// </summary>
        private struct N_TOKEN_INFO
        {
            public fixed byte label[32];
            public fixed byte manufacturerID[32];
            public fixed byte model[16];
            public fixed byte serialNumber[16];
            public CULong flags, ulMaxSessionCount, ulSessionCount, ulMaxRwSessionCount, ulRwSessionCount,
                ulMaxPinLen, ulMinPinLen, ulTotalPublicMemory, ulFreePublicMemory, ulTotalPrivateMemory, ulFreePrivateMemory;
            public CK_VERSION hardwareVersion, firmwareVersion;
            public fixed byte utcTime[16];
        }
        private struct N_SESSION_INFO { public CULong slotID, state, flags, ulDeviceError; }
        /// <summary>
        /// Left at default, the four mutex pointers are zero, which means no mutex callbacks.
        /// </summary>
        private struct N_INITIALIZE_ARGS
        {
            public IntPtr CreateMutex, DestroyMutex, LockMutex, UnlockMutex;
            public CULong flags;
            public IntPtr pReserved;
        }
        #endregion

        /// <summary>
        /// V and R keep only the low 32 bits of a CK_ULONG; on a 64-bit Linux host, all ones
        /// (0xFFFFFFFFFFFFFFFF) becomes 0xFFFFFFFF.
        /// </summary>
        private static CULong U(uint v) { return new CULong(v); }
        private static uint V(CULong v) { return (uint)v.Value; }
        private static PKCS11ReturnCode R(CULong rv) { return (PKCS11ReturnCode)(uint)rv.Value; }
        /// <summary>
        /// Decodes the whole fixed-width field as UTF-8 and strips only trailing NUL bytes. A
        /// 32-byte label holding "Token" followed by 27 blanks therefore yields a 32-character
        /// string.
        /// </summary>
        private static string Text(byte* p, int len) { return Encoding.UTF8.GetString(p, len).TrimEnd('\0'); }

        /// <summary>
        /// Reads the table entry at the given position; callers pass only the F_ constants.
        /// </summary>
        private IntPtr Fn(int index) { return _functions[index]; }

        public bool isP11LibraryLoaded { get { return _module != IntPtr.Zero && _functions != null; } }

        /// <summary>True between a successful C_Initialize and C_Finalize.</summary>
        public bool isInitialized { get; private set; }

        /// <summary>File name of the loaded module.</summary>
        public string loadedLibrary { get; private set; } = string.Empty;

        /// <summary>
        /// Loads the module and takes its entry points through C_GetFunctionList.
        /// </summary>
        public PKCS11ReturnCode initPKCS11Library(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return PKCS11ReturnCode.ARGUMENTS_BAD;

                // Loading again first unloads the current module, finalizing it if this wrapper
                // initialized it.
                if (isP11LibraryLoaded)
                    uninitPKCS11Library();

                // NativeLibrary.Load and GetExport throw when the file or the export is missing;
                // the catch below turns that into PKCS11NotLoaded.
                IntPtr module = NativeLibrary.Load(path);
                IntPtr list = IntPtr.Zero;
                PKCS11ReturnCode rv = R(((delegate* unmanaged<IntPtr*, CULong>)NativeLibrary.GetExport(module, "C_GetFunctionList"))(&list));
                // On failure the module is released at once, so nothing stays loaded; a success
                // code with a null list becomes FUNCTION_FAILED.
                if (rv != PKCS11ReturnCode.CKR_OK || list == IntPtr.Zero)
                {
                    NativeLibrary.Free(module);
                    return rv != PKCS11ReturnCode.CKR_OK ? rv : PKCS11ReturnCode.FUNCTION_FAILED;
                }

                _module = module;
                // The function pointers follow CK_VERSION, aligned to pointer size.
                _functions = (IntPtr*)(list + IntPtr.Size);
                loadedLibrary = Path.GetFileName(path);
                // A newly loaded module has not been initialized by this wrapper, so unloading
                // will not finalize it unless C_Initialize succeeds first.
                isInitialized = false;
                return PKCS11ReturnCode.CKR_OK;
            }
            catch (Exception e)
            {
                _logger.Error("Failed to load PKCS#11 library '" + path + "' - " + e.Message);
                return PKCS11ReturnCode.PKCS11NotLoaded;
            }
        }

        /// <summary>Finalizes the module if this wrapper initialized it, then unloads it.</summary>
        public PKCS11ReturnCode uninitPKCS11Library()
        {
            if (!isP11LibraryLoaded)
                return PKCS11ReturnCode.PKCS11NotLoaded;

            // The result of C_Finalize is not checked; the module is unloaded either way.
            if (isInitialized)
                C_Finalize(IntPtr.Zero);

            NativeLibrary.Free(_module);
            _module = IntPtr.Zero;
            _functions = null;
            loadedLibrary = string.Empty;
            return PKCS11ReturnCode.CKR_OK;
        }

        public PKCS11ReturnCode C_Initialize(CK_C_INITIALIZE_ARGS args)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            // default also zeroes pReserved, which PKCS#11 requires to be NULL.
            N_INITIALIZE_ARGS nArgs = default;
            if (args != null)
                nArgs.flags = U(args.flags);

            // With args null the module receives NULL; otherwise the structure carries only the
            // flags.
            PKCS11ReturnCode rv = R(((delegate* unmanaged<N_INITIALIZE_ARGS*, CULong>)Fn(F_Initialize))(args != null ? &nArgs : null));
            if (rv == PKCS11ReturnCode.CKR_OK)
                isInitialized = true;
            return rv;
        }

        public PKCS11ReturnCode C_Finalize(IntPtr reserved)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            PKCS11ReturnCode rv = R(((delegate* unmanaged<IntPtr, CULong>)Fn(F_Finalize))(reserved));
            // CKR_CRYPTOKI_NOT_INITIALIZED also clears the flag, because the module is not
            // initialized in that case either.
            if (rv == PKCS11ReturnCode.CKR_OK || rv == PKCS11ReturnCode.CKR_CRYPTOKI_NOT_INITIALIZED)
                isInitialized = false;
            return rv;
        }

        /// <summary>Allocates slots with exactly count entries.</summary>
        public PKCS11ReturnCode C_GetSlotList(bool tokenPresent, ref uint[] slots, ref uint count)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            // The PKCS#11 two-call pattern: a call with a NULL list returns the count, then a
            // second call fills a buffer of that size.
            var f = (delegate* unmanaged<byte, CULong*, CULong*, CULong>)Fn(F_GetSlotList);
            byte present = (byte)(tokenPresent ? 1 : 0);
            PKCS11ReturnCode rv;
            CULong n;
            CULong[] buf;
            do
            {
                n = default;
                // n is reset each round so the size query starts from zero.
                rv = R(f(present, null, &n));
                if (rv != PKCS11ReturnCode.CKR_OK) return rv;

                // With no slots the buffer is empty and NULL is passed again, so the result is
                // count 0 and an empty array.
                buf = new CULong[(int)n.Value];
                fixed (CULong* p = buf)
                    rv = R(f(present, buf.Length > 0 ? p : null, &n));
            } while (rv == PKCS11ReturnCode.CKR_BUFFER_TOO_SMALL);

            // The loop repeats when the slot count grew between the two calls: for example, 2
            // slots at the query and 3 at the fill give CKR_BUFFER_TOO_SMALL and a new round.
            if (rv != PKCS11ReturnCode.CKR_OK) return rv;

            // The n from the fill call is used, since it can be smaller than the buffer.
            slots = new uint[(int)n.Value];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = V(buf[i]);
            count = (uint)slots.Length;
            return rv;
        }

        public PKCS11ReturnCode C_GetSlotInfo(uint slotID, ref CK_SLOT_INFO info)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            N_SLOT_INFO n;
            PKCS11ReturnCode rv = R(((delegate* unmanaged<CULong, N_SLOT_INFO*, CULong>)Fn(F_GetSlotInfo))(U(slotID), &n));
            // info changes only on success; on failure it keeps whatever the caller put in it.
            if (rv == PKCS11ReturnCode.CKR_OK)
            {
                info.slotDescription = Text(n.slotDescription, 64);
                info.manufacturerID = Text(n.manufacturerID, 32);
                info.flags = V(n.flags);
                info.hardwareVersion = n.hardwareVersion;
                info.firmwareVersion = n.firmwareVersion;
            }
            return rv;
        }

        public PKCS11ReturnCode C_GetTokenInfo(uint slotID, ref CK_TOKEN_INFO info)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            N_TOKEN_INFO n;
            PKCS11ReturnCode rv = R(((delegate* unmanaged<CULong, N_TOKEN_INFO*, CULong>)Fn(F_GetTokenInfo))(U(slotID), &n));
            if (rv == PKCS11ReturnCode.CKR_OK)
            {
                info.label = Text(n.label, 32);
                info.manufacturerID = Text(n.manufacturerID, 32);
                info.model = Text(n.model, 16);
                info.serialNumber = Text(n.serialNumber, 16);
                info.flags = V(n.flags);
                // Only the strings, flags, PIN length limits and versions are copied; the session
                // and memory counters are dropped.
                info.ulMaxPinLen = V(n.ulMaxPinLen);
                info.ulMinPinLen = V(n.ulMinPinLen);
                info.hardwareVersion = n.hardwareVersion;
                info.firmwareVersion = n.firmwareVersion;
            }
            return rv;
        }

        /// <summary>Sets the user PIN (session logged in as SO).</summary>
        public PKCS11ReturnCode C_InitPIN(uint session, string pin, uint pinLen)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            // The PIN is sent as its UTF-8 bytes, and the length sent is their count: "1234" sends
            // 4, and a PIN containing "é" counts that letter as 2.
            byte[] p = pin == null ? null : Encoding.UTF8.GetBytes(pin);
            // fixed on a null array yields a null pointer, so a null PIN is sent as NULL with
            // length 0.
            fixed (byte* pp = p)
                return R(((delegate* unmanaged<CULong, byte*, CULong, CULong>)Fn(F_InitPIN))(U(session), pp, U(p == null ? 0 : (uint)p.Length)));
        }

        /// <summary>Changes the PIN of the user logged in on the session.</summary>
        public PKCS11ReturnCode C_SetPIN(uint session, string oldPin, uint oldLen, string newPin, uint newLen)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            byte[] o = oldPin == null ? null : Encoding.UTF8.GetBytes(oldPin);
            // Both PINs follow the same UTF-8 and null rules as C_InitPIN.
            byte[] n = newPin == null ? null : Encoding.UTF8.GetBytes(newPin);
            fixed (byte* po = o)
            fixed (byte* pn = n)
                return R(((delegate* unmanaged<CULong, byte*, CULong, byte*, CULong, CULong>)Fn(F_SetPIN))(
                    U(session), po, U(o == null ? 0 : (uint)o.Length), pn, U(n == null ? 0 : (uint)n.Length)));
        }

        /// <summary>Opens a session; notify callbacks are not supported (pass null).</summary>
        public PKCS11ReturnCode C_OpenSession(uint slotID, CK_FLAGS flags, IntPtr pApplication, Delegate notify, ref uint phSession)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            CULong h = default;
            PKCS11ReturnCode rv = R(((delegate* unmanaged<CULong, CULong, IntPtr, IntPtr, CULong*, CULong>)Fn(F_OpenSession))(
                U(slotID), U((uint)flags), pApplication, IntPtr.Zero, &h));
            // phSession is written only on success; on failure it keeps the caller's value.
            if (rv == PKCS11ReturnCode.CKR_OK)
                phSession = V(h);
            return rv;
        }

        public PKCS11ReturnCode C_CloseSession(uint session)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;
            return R(((delegate* unmanaged<CULong, CULong>)Fn(F_CloseSession))(U(session)));
        }

        public PKCS11ReturnCode C_CloseAllSessions(uint slotID)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;
            return R(((delegate* unmanaged<CULong, CULong>)Fn(F_CloseAllSessions))(U(slotID)));
        }

        public PKCS11ReturnCode C_GetSessionInfo(uint session, ref CK_SESSION_INFO info)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            N_SESSION_INFO n;
            PKCS11ReturnCode rv = R(((delegate* unmanaged<CULong, N_SESSION_INFO*, CULong>)Fn(F_GetSessionInfo))(U(session), &n));
            if (rv == PKCS11ReturnCode.CKR_OK)
            {
                info.slotID = V(n.slotID);
                info.state = (CK_STATE)V(n.state);
                info.flags = V(n.flags);
                info.ulDeviceError = V(n.ulDeviceError);
            }
            return rv;
        }

        /// <summary>Logs in; PKCSNULLPIN is sent as CKU_USER. A null PIN is passed as NULL.</summary>
        public PKCS11ReturnCode C_Login(uint session, CK_USER_TYPE userType, string pin, uint pinLen)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            if (userType == CK_USER_TYPE.PKCSNULLPIN)
                userType = CK_USER_TYPE.CKU_USER;

            // The length sent is the UTF-8 byte count of the PIN, as in C_InitPIN.
            byte[] p = pin == null ? null : Encoding.UTF8.GetBytes(pin);
            fixed (byte* pp = p)
                return R(((delegate* unmanaged<CULong, CULong, byte*, CULong, CULong>)Fn(F_Login))(
                    U(session), U((uint)userType), pp, U(p == null ? 0 : (uint)p.Length)));
        }

        public PKCS11ReturnCode C_Logout(uint session)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;
            return R(((delegate* unmanaged<CULong, CULong>)Fn(F_Logout))(U(session)));
        }

        /// <summary>Creates an object; null template entries are skipped.</summary>
        public PKCS11ReturnCode C_CreateObject(uint session, CK_ATTRIBUTE?[] template, uint count, ref uint phObject)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            // Null entries among the first count are dropped and the module gets only the present
            // ones; for example, a template of 5 with one null and count 5 sends 4 attributes.
            N_ATTRIBUTE[] t = ToNative(template, count);
            CULong h = default;
            PKCS11ReturnCode rv;
            // An empty template is passed as NULL with count 0.
            fixed (N_ATTRIBUTE* pt = t)
                rv = R(((delegate* unmanaged<CULong, N_ATTRIBUTE*, CULong, CULong*, CULong>)Fn(F_CreateObject))(
                    U(session), t.Length > 0 ? pt : null, U((uint)t.Length), &h));
            // phObject is written only on success.
            if (rv == PKCS11ReturnCode.CKR_OK)
                phObject = V(h);
            return rv;
        }

        public PKCS11ReturnCode C_DestroyObject(uint session, uint hObject)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;
            return R(((delegate* unmanaged<CULong, CULong, CULong>)Fn(F_DestroyObject))(U(session), U(hObject)));
        }

        /// <summary>
        /// Reads attribute values into the caller's buffers (pValue). With pValue zero only the
        /// length is returned. Each ulValueLen is written back into template.
        /// </summary>
        public PKCS11ReturnCode C_GetAttributeValue(uint session, uint hObject, CK_ATTRIBUTE[] template, uint count)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;
            // A count larger than the array is refused before any native call.
            if (template == null || count > template.Length) return PKCS11ReturnCode.ARGUMENTS_BAD;

            // The native entries keep the caller's pValue pointers, so the module writes values
            // straight into the caller's buffers and only the lengths need copying back.
            N_ATTRIBUTE[] t = ToNative(template, count);
            PKCS11ReturnCode rv;
            // The lengths are copied back whatever the call returns, so after an error for one
            // attribute the other entries still carry the lengths the module set.
            fixed (N_ATTRIBUTE* pt = t)
                rv = R(((delegate* unmanaged<CULong, CULong, N_ATTRIBUTE*, CULong, CULong>)Fn(F_GetAttributeValue))(
                    U(session), U(hObject), pt, U(count)));

            // CK_UNAVAILABLE_INFORMATION (~0) becomes 0xFFFFFFFF.
            for (int i = 0; i < t.Length; i++)
                template[i].ulValueLen = V(t[i].ulValueLen);
            return rv;
        }

        /// <summary>A null template (count 0) matches every object.</summary>
        public PKCS11ReturnCode C_FindObjectsInit(uint session, CK_ATTRIBUTE[] template, uint count)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            // count is capped at the template length, and an empty result is passed as NULL with
            // count 0.
            N_ATTRIBUTE[] t = ToNative(template, count);
            fixed (N_ATTRIBUTE* pt = t)
                return R(((delegate* unmanaged<CULong, N_ATTRIBUTE*, CULong, CULong>)Fn(F_FindObjectsInit))(
                    U(session), t.Length > 0 ? pt : null, U((uint)t.Length)));
        }

        public PKCS11ReturnCode C_FindObjects(uint session, uint[] objects, uint maxCount, ref uint count)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;
            if (objects == null || maxCount > objects.Length) return PKCS11ReturnCode.ARGUMENTS_BAD;

            // The module writes at most maxCount handles into a native buffer; only the first
            // count are copied into objects, so later entries keep their old values.
            CULong[] buf = new CULong[maxCount];
            CULong n = default;
            PKCS11ReturnCode rv;
            fixed (CULong* pb = buf)
                rv = R(((delegate* unmanaged<CULong, CULong*, CULong, CULong*, CULong>)Fn(F_FindObjects))(
                    U(session), pb, U(maxCount), &n));
            // On failure, count and objects are left unchanged.
            if (rv == PKCS11ReturnCode.CKR_OK)
            {
                count = V(n);
                for (int i = 0; i < count; i++)
                    objects[i] = V(buf[i]);
            }
            return rv;
        }

        public PKCS11ReturnCode C_FindObjectsFinal(uint session)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;
            return R(((delegate* unmanaged<CULong, CULong>)Fn(F_FindObjectsFinal))(U(session)));
        }

        public PKCS11ReturnCode C_GenerateKeyPair(uint session, ref CK_MECHANISM mechanism, CK_ATTRIBUTE[] pubTemplate, uint pubCount,
                                                  CK_ATTRIBUTE[] privTemplate, uint privCount, ref uint hPublicKey, ref uint hPrivateKey)
        {
            // Both overloads convert their templates and share GenerateKeyPair; this one sends the
            // first pubCount and privCount entries, capped at the array lengths.
            return GenerateKeyPair(session, ref mechanism, ToNative(pubTemplate, pubCount), ToNative(privTemplate, privCount), ref hPublicKey, ref hPrivateKey);
        }

        /// <summary>Null template entries are skipped.</summary>
        public PKCS11ReturnCode C_GenerateKeyPair(uint session, ref CK_MECHANISM mechanism, CK_ATTRIBUTE?[] pubTemplate, uint pubCount,
                                                  CK_ATTRIBUTE?[] privTemplate, uint privCount, ref uint hPublicKey, ref uint hPrivateKey)
        {
            return GenerateKeyPair(session, ref mechanism, ToNative(pubTemplate, pubCount), ToNative(privTemplate, privCount), ref hPublicKey, ref hPrivateKey);
        }

        private PKCS11ReturnCode GenerateKeyPair(uint session, ref CK_MECHANISM mechanism, N_ATTRIBUTE[] pub, N_ATTRIBUTE[] priv, ref uint hPublicKey, ref uint hPrivateKey)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            // The mechanism is copied, but pParameter is passed as given, so its memory must stay
            // valid for the call.
            N_MECHANISM m = ToNative(mechanism);
            CULong hPub = default, hPriv = default;
            PKCS11ReturnCode rv;
            // An empty template is passed as NULL with count 0.
            fixed (N_ATTRIBUTE* pPub = pub)
            fixed (N_ATTRIBUTE* pPriv = priv)
                rv = R(((delegate* unmanaged<CULong, N_MECHANISM*, N_ATTRIBUTE*, CULong, N_ATTRIBUTE*, CULong, CULong*, CULong*, CULong>)Fn(F_GenerateKeyPair))(
                    U(session), &m, pub.Length > 0 ? pPub : null, U((uint)pub.Length), priv.Length > 0 ? pPriv : null, U((uint)priv.Length), &hPub, &hPriv));
            // The two handles are written only on success.
            if (rv == PKCS11ReturnCode.CKR_OK)
            {
                hPublicKey = V(hPub);
                hPrivateKey = V(hPriv);
            }
            return rv;
        }

        public PKCS11ReturnCode C_SignInit(uint session, ref CK_MECHANISM mechanism, uint hKey)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;

            // As in key generation, pParameter is passed as given and must stay valid for the
            // call.
            N_MECHANISM m = ToNative(mechanism);
            return R(((delegate* unmanaged<CULong, N_MECHANISM*, CULong, CULong>)Fn(F_SignInit))(U(session), &m, U(hKey)));
        }

        /// <summary>
        /// Signs data. With signature null only signatureLen is returned (the operation stays
        /// active); otherwise signature receives signatureLen bytes (shrunk to the actual length).
        /// </summary>
        public PKCS11ReturnCode C_Sign(uint session, byte[] data, uint dataLen, ref byte[] signature, ref uint signatureLen)
        {
            if (!isP11LibraryLoaded) return PKCS11ReturnCode.PKCS11NotLoaded;
            if (data == null || dataLen > data.Length) return PKCS11ReturnCode.ARGUMENTS_BAD;

            // The size offered to the module never exceeds the array: with a 256-byte array and
            // signatureLen 512, the module is told 256.
            CULong len = U(signature == null ? 0 : Math.Min(signatureLen, (uint)signature.Length));
            PKCS11ReturnCode rv;
            fixed (byte* pd = data)
            fixed (byte* ps = signature)
                rv = R(((delegate* unmanaged<CULong, byte*, CULong, byte*, CULong*, CULong>)Fn(F_Sign))(
                    U(session), pd, U(dataLen), signature == null ? null : ps, &len));
            // CKR_BUFFER_TOO_SMALL also reports the length required, so the caller can enlarge the
            // array and call again.
            if (rv == PKCS11ReturnCode.CKR_OK || rv == PKCS11ReturnCode.CKR_BUFFER_TOO_SMALL)
                signatureLen = V(len);
            // An array larger than the signature is cut to fit: with 512 bytes offered and 256
            // written, a 256-byte array comes back.
            if (rv == PKCS11ReturnCode.CKR_OK && signature != null && signatureLen < signature.Length)
                Array.Resize(ref signature, (int)signatureLen);
            return rv;
        }

        #region conversions
        private static N_MECHANISM ToNative(CK_MECHANISM m)
        {
            return new N_MECHANISM { mechanism = U((uint)m.mechanism), pParameter = m.pParameter, ulParameterLen = U(m.ulParameterLen) };
        }

        private static N_ATTRIBUTE ToNative(CK_ATTRIBUTE a)
        {
            return new N_ATTRIBUTE { type = U((uint)a.type), pValue = a.pValue, ulValueLen = U(a.ulValueLen) };
        }

        private static N_ATTRIBUTE[] ToNative(CK_ATTRIBUTE[] template, uint count)
        {
            // count is capped at the template length and a null template gives an empty array, so
            // the loop never reads past the end.
            int n = template == null ? 0 : (int)Math.Min(count, (uint)template.Length);
            N_ATTRIBUTE[] t = new N_ATTRIBUTE[n];
            for (int i = 0; i < n; i++)
                t[i] = ToNative(template[i]);
            return t;
        }

        private static N_ATTRIBUTE[] ToNative(CK_ATTRIBUTE?[] template, uint count)
        {
            List<N_ATTRIBUTE> t = new List<N_ATTRIBUTE>();
            // Same cap as above; the result holds only the entries that have a value, in their
            // original order.
            for (int i = 0; template != null && i < Math.Min(count, (uint)template.Length); i++)
                if (template[i].HasValue)
                    t.Add(ToNative(template[i].Value));
            return t.ToArray();
        }
        #endregion
    }
}
