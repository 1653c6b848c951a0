/*
 * Looks up the SMTP address behind an Outlook address, either late-bound through the Outlook
 * object model's Exchange user or through raw MAPI32 calls against the MAPI address book.
 * GetSMTPAddress gets an address book from GetAddrBook, which initializes MAPI and logs on. It
 * builds a one-entry ADRLIST in unmanaged memory, resolves it, opens the resolved entry by its
 * entry ID and scans that entry's proxy address list. The nested MAPI class holds the property
 * tags, flags and P/Invoke entry points. IMAPISession, IAddrBook and SPropValue describe the COM
 * vtables and the native property value layout that this pointer arithmetic reads.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Reflection;

namespace WelneVik.Impl.MAPI
{
    #region Wrapper for the MAPI_OLK32 functions to extract the smtp Address out of an AddressEntry object.
    /// <summary>
    /// This class implements a wrapper for the MAPI_OLK32 functions. It's only used for 
    /// recipients which aren't of type person where the SMPT Address isn't directly available.
    /// Note that all these functions are undocumented and might change in later versions of 
    /// Outlook. We recommend you test this function on all Outlook application versions
    /// </summary>
    public class MAPILogic
    {
        /// <summary>
        /// Erzeugt anhand einer AddressEntry den SMTP Benutzer.
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public string GetSMTPAddressViaOutlookObjectModel(Outlook.AddressEntry entry)
        {
            // The result is an empty string when the entry is null or has no Exchange user, so
            // callers can test for empty rather than null on those paths.
            string address;

            if (entry != null)
            {
                // Wenn es sich um einen Exchange Eintrag handelt dann müssen wir die SMTP adresse
                // aus dem Exchange holen.
                object exchUser = entry.GetType().InvokeMember("GetExchangeUser", BindingFlags.InvokeMethod, null, entry, null);
                // GetExchangeUser is invoked through reflection; a null result sends control to
                // the empty-string branch, and no COM object needs releasing there.
                if (exchUser != null)
                {
                    // PrimarySmtpAddress is read the same late-bound way. The finally releases the
                    // Exchange user wrapper even when the property read throws, and that exception
                    // then reaches the caller.
                    try
                    {
                        address = exchUser.GetType().InvokeMember("PrimarySmtpAddress", BindingFlags.GetProperty, null, exchUser, null).ToString();
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(exchUser);
                    }
                }
                else
                {
                    address = string.Empty;
                }
            }
            else
            {
                address = string.Empty;
            }

            return address;
        }

        /// <summary>
        /// Resolves an exchange address via the MAPI address book and returns its primary SMTP proxy address.
        /// </summary>
        /// <param name="exchangeAddress">the exchange address</param>
        /// <returns></returns>
        public string GetSMTPAddress(string exchangeAddress)
        {
            // Stays empty when no address book is obtained, when the name does not resolve, or
            // when no proxy address carries the uppercase prefix.
            string smtpAddress = string.Empty;

            // GetAddrBook throws if MAPIInitialize fails. It returns null if no session or address
            // book is obtained, and it has already uninitialized MAPI in that case, so nothing
            // here needs undoing.
            IAddrBook oAddrBook = GetAddrBook();

            if (oAddrBook != null)
            {
                // The matching finally releases the address book wrapper and then calls
                // MAPIUninitialize, balancing the initialization that GetAddrBook left open on
                // success.
                try
                {
                    IntPtr lpPropValue = IntPtr.Zero;
                    // ResolveName frees the entry's property array with MAPIFreeBuffer and puts its
                    // own in its place, so the array must come from MAPIAllocateBuffer.
                    IntPtr lpColumns;
                    // The 16 bytes hold one SPropValue: tag at offset 0, padding at 4 and the
                    // value at 8, the same layout as the SPropValue struct at the end of this
                    // class.
                    MAPI.MAPIAllocateBuffer(16, out lpColumns);
                    // The 16 bytes hold an ADRLIST with one ADRENTRY in 4-byte fields: entry count
                    // at 0, reserved at 4, property count at 8 and the property array pointer at
                    // 12.
                    IntPtr lpRowChangeList = Marshal.AllocHGlobal(16);

                    // The only input property is PR_DISPLAY_NAME, which ResolveName needs at a
                    // minimum; the padding after the tag is zeroed.
                    Marshal.WriteInt32(lpColumns, (int)MAPI.PR_DISPLAY_NAME);
                    Marshal.WriteInt32(new IntPtr(lpColumns.ToInt32() + 4), 0);

                    // The ANSI copy of the address lives on the HGlobal heap and is freed with
                    // FreeHGlobal below. This is separate from the MAPI-allocated property array
                    // that points at it.
                    lpPropValue = Marshal.StringToHGlobalAnsi(exchangeAddress);
                    Marshal.WriteInt64(new IntPtr(lpColumns.ToInt32() + 8), lpPropValue.ToInt32());

                    // Fills the ADRLIST with one entry, a zero reserved field, one property, and
                    // the pointer to the property array built above.
                    Marshal.WriteInt32(lpRowChangeList, 1);
                    Marshal.WriteInt32(new IntPtr(lpRowChangeList.ToInt32() + 4), 0);
                    Marshal.WriteInt32(new IntPtr(lpRowChangeList.ToInt32() + 8), 1);
                    Marshal.WriteInt32(new IntPtr(lpRowChangeList.ToInt32() + 12), lpColumns.ToInt32());

                    try
                    {
                        // On S_OK the provider has replaced the entry's property array with the
                        // resolved properties. Any other result skips straight to the cleanup,
                        // leaving smtpAddress empty.
                        if (oAddrBook.ResolveName(0, MAPI.MAPI_DIALOG, null, lpRowChangeList) == MAPI.S_OK)
                        {
                            // Properties
                            SPropValue props = new SPropValue();

                            // The count and array pointer are read again from offsets 8 and 12
                            // because ResolveName may change both.
                            int cValues = Marshal.ReadInt32(new IntPtr(lpRowChangeList.ToInt32() + 8));
                            IntPtr lpPropArray = new IntPtr(Marshal.ReadInt32(new IntPtr(lpRowChangeList.ToInt32() + 12)));

                            // Each SPropValue is 16 bytes, so property i starts at 16 * i; for i =
                            // 2 that is byte 32 of the array.
                            for (int i = 0; i < cValues; i++)
                            {
                                props = (SPropValue)Marshal.PtrToStructure(new IntPtr(lpPropArray.ToInt32() + 16 * i),
                                    typeof(SPropValue));

                                // Only the entry ID is used to reach the address book entry; the
                                // other resolved properties are skipped.
                                if (props.ulPropTag == MAPI.PR_ENTRYID)
                                {
                                    IntPtr lpEntryID = IntPtr.Zero;
                                    IntPtr lpProps = IntPtr.Zero;
                                    uint nObjType = 0;

                                    // PR_ENTRYID is binary, so the 8-byte value holds the byte
                                    // count in its low 32 bits and the data pointer in its high 32
                                    // bits. For example, 0x0012345600000024 gives a 36-byte ID at
                                    // 0x00123456.
                                    uint cbEntryID = (uint)(props.Value & 0xffffffff);
                                    IntPtr lpEntryIDMem = new IntPtr((int)(props.Value >> 32));

                                    // A null interface pointer asks for the entry's default
                                    // interface with zero flags. On success lpEntryID is a raw COM
                                    // pointer that the finally releases.
                                    if (oAddrBook.OpenEntry(cbEntryID, lpEntryIDMem, IntPtr.Zero, 0, out nObjType, out lpEntryID) == MAPI.S_OK)
                                    {
                                        try
                                        {
                                            // HrGetOneProp allocates its result with MAPI, so
                                            // lpProps goes back through MAPIFreeBuffer rather than
                                            // a managed free.
                                            if (MAPI.HrGetOneProp(lpEntryID, MAPI.PR_EMS_AB_PROXY_ADDRESSES, out lpProps) == MAPI.S_OK)
                                            {
                                                IntPtr lpProp = IntPtr.Zero;
                                                SPropValue mvProps = (SPropValue)Marshal.PtrToStructure(lpProps, typeof(SPropValue));

                                                // The proxy addresses are a multivalued string
                                                // property, split like the entry ID: the count is in
                                                // the low 32 bits, and the high 32 bits point to an
                                                // array of string pointers.
                                                int cProxy = (int)(mvProps.Value & 0xffffffff);
                                                IntPtr lpPropProxies = new IntPtr((int)(mvProps.Value >> 32));

                                                for (int j = 0; j < cProxy; j++)
                                                {
                                                    // Element j is a 4-byte pointer at offset 4 * j; for
                                                    // j = 3 that is byte 12 of the array. It is then
                                                    // read as an ANSI string.
                                                    lpProp = new IntPtr(Marshal.ReadInt32(new IntPtr(lpPropProxies.ToInt32() + 4 * j)));
                                                    string proxyAddress = Marshal.PtrToStringAnsi(lpProp);

                                                    // Only the uppercase "SMTP:" prefix matches, so
                                                    // lowercase "smtp:" entries are skipped. If none
                                                    // match, smtpAddress stays empty.
                                                    if (proxyAddress.IndexOf("SMTP:") == 0)
                                                    {
                                                        // Strips the five prefix characters, so a
                                                        // 20-character proxy yields the 15 characters after
                                                        // the colon. The break keeps the first match.
                                                        smtpAddress = proxyAddress.Substring(5, proxyAddress.Length - 5);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            // Both pointers stay zero when their call fails, so
                                            // each release is guarded. The entry is released after
                                            // its property buffer is freed.
                                            if (lpProps != IntPtr.Zero)
                                                MAPI.MAPIFreeBuffer(lpProps);

                                            if (lpEntryID != IntPtr.Zero)
                                                Marshal.Release(lpEntryID);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // The entry's property array, the one written above or the one ResolveName
                        // put in its place, goes back to MAPI; the rest was allocated here.
                        MAPI.MAPIFreeBuffer(new IntPtr(Marshal.ReadInt32(new IntPtr(lpRowChangeList.ToInt32() + 12))));
                        Marshal.FreeHGlobal(lpPropValue);
                        Marshal.FreeHGlobal(lpRowChangeList);
                    }

                }
                finally
                {
                    // Runs even when the lookup throws, so a successful GetAddrBook is matched by
                    // one release of the wrapper followed by one MAPIUninitialize.
                    Marshal.ReleaseComObject(oAddrBook);
                    MAPI.MAPIUninitialize();
                }
            }

            return smtpAddress;
        }

        /// <summary>
        /// Opens the address book of a MAPI session.
        /// </summary>
        /// <returns></returns>
        private IAddrBook GetAddrBook()
        {
            // On success the address book is returned with MAPI still initialized. When no session
            // or address book is obtained, control reaches the MAPIUninitialize at the end
            // instead.
            if (MAPI.MAPIInitialize(IntPtr.Zero) == MAPI.S_OK)
            {
                IntPtr lpSession = IntPtr.Zero;

                // Log on with an extended MAPI session that shares the session Outlook already has open.
                MAPI.MAPILogonEx(0, null, null, MAPI.MAPI_EXTENDED | MAPI.MAPI_ALLOW_OTHERS, out lpSession);

                // If that fails, log on to a new session with the default profile.
                if (lpSession == IntPtr.Zero)
                    MAPI.MAPILogonEx(0, null, null, MAPI.MAPI_USE_DEFAULT | MAPI.MAPI_EXTENDED | MAPI.MAPI_NEW_SESSION, out lpSession);

                // Both logon attempts may fail, leaving lpSession zero; the method then falls
                // through to uninitialize and return null.
                if (lpSession != IntPtr.Zero)
                {
                    try
                    {
                        // The runtime callable wrapper takes its own reference to the session, so
                        // the raw pointer and the wrapper are released separately: the wrapper in
                        // the inner finally, the pointer in the outer one.
                        object oblnh = Marshal.GetObjectForIUnknown(lpSession);

                        if (oblnh != null)
                        {
                            try
                            {
                                // The as-cast queries for IMAPISession by the interface's GUID; a
                                // null result skips opening the address book.
                                IMAPISession oSession = oblnh as IMAPISession;

                                if (oSession != null)
                                {
                                    IntPtr lpAdrBook = IntPtr.Zero;

                                    // AB_NO_DIALOG keeps the open from showing any dialog. A zero
                                    // lpAdrBook afterwards means the open failed.
                                    oSession.OpenAddressBook(0, IntPtr.Zero, MAPI.AB_NO_DIALOG, out lpAdrBook);

                                    if (lpAdrBook != IntPtr.Zero)
                                    {
                                        try
                                        {
                                            // The wrapper holds its own reference, so releasing
                                            // the raw pointer in the finally does not close the
                                            // address book handed to the caller.
                                            object oAddrBook = Marshal.GetObjectForIUnknown(lpAdrBook);

                                            // The returned wrapper outlives this method; the
                                            // caller must release it with ReleaseComObject and
                                            // then call MAPIUninitialize.
                                            if (oAddrBook != null)
                                                return oAddrBook as IAddrBook;
                                        }
                                        finally
                                        {
                                            Marshal.Release(lpAdrBook);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // The return path also runs this and the session releases below,
                                // so the method keeps no session reference of its own once it
                                // returns.
                                Marshal.ReleaseComObject(oblnh);
                            }
                        }

                    }
                    finally
                    {
                        Marshal.Release(lpSession);
                    }
                }

            }
            else
            {
                // A failed initialize is reported by throwing, not by a null return, so
                // GetSMTPAddress passes the exception on instead of yielding an empty address.
                throw new System.ApplicationException("MAPI can not be initialized.");
            }

            // Reached only after a successful MAPIInitialize that produced no address book; this
            // undoes that initialization before returning null.
            MAPI.MAPIUninitialize();
            return null;
        }

        /// <summary>
        /// Reads a string property of a MAPI object.
        /// </summary>
        /// <param name="oMAPIObject"></param>
        /// <param name="uiPropertyTag"></param>
        /// <returns></returns>
        private string GetMAPIProp(object oMAPIObject, uint uiPropertyTag)
        {
            // A null object yields an empty string without initializing MAPI.
            if (oMAPIObject == null)
                return "";

            string strResult = "";

            IntPtr pPropSMTP = System.IntPtr.Zero;
            IntPtr pRawMailItem = System.IntPtr.Zero;
            IntPtr pMAPIProperty = System.IntPtr.Zero;
            bool bInitialized = false;

            try
            {
                // A failed initialize is not an error here, unlike GetAddrBook; only a successful one
                // is matched by MAPIUninitialize.
                bInitialized = MAPI.MAPIInitialize(System.IntPtr.Zero) == MAPI.S_OK;

                // GetIUnknownForObject adds a reference to the object's IUnknown, and
                // QueryInterface adds one for IMAPIProp; the finally releases both.
                pRawMailItem = Marshal.GetIUnknownForObject(oMAPIObject);
                Guid gIID_IMAPIProp = new Guid(MAPI.IID_IMAPIProp);

                // A nonzero HRESULT means the object does not expose IMAPIProp. The method then
                // returns an empty string, and the finally still releases pRawMailItem and
                // uninitializes.
                if (Marshal.QueryInterface(pRawMailItem, ref gIID_IMAPIProp, out pMAPIProperty) != 0)
                    return "";

                try
                {
                    // Success is judged by the output pointer: if it stays zero the method returns
                    // an empty string.
                    MAPI.HrGetOneProp(pMAPIProperty, uiPropertyTag, out pPropSMTP);

                    if (pPropSMTP == System.IntPtr.Zero)
                        return "";

                    SPropValue oProp = (SPropValue)Marshal.PtrToStructure(pPropSMTP, typeof(SPropValue));
                    // For a string8 tag the value field holds the string pointer. PtrToStringAnsi
                    // copies the text into a managed string, so it stays valid after pPropSMTP is
                    // freed.
                    strResult = Marshal.PtrToStringAnsi(new System.IntPtr(oProp.Value));
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            finally
            {
                // Cleanup runs in reverse order of acquisition, and each step is guarded, so an
                // early return frees only what was obtained.
                if (pPropSMTP != IntPtr.Zero)
                    MAPI.MAPIFreeBuffer(pPropSMTP);

                if (pMAPIProperty != IntPtr.Zero)
                    Marshal.Release(pMAPIProperty);

                if (pRawMailItem != IntPtr.Zero)
                    Marshal.Release(pRawMailItem);

                if (bInitialized)
                    MAPI.MAPIUninitialize();
            }

            return strResult;
        }

        internal class MAPI
        {
            public const int S_OK = 0x0;

            /// <summary>
            /// Setting this bit on a property type marks it multivalued; PT_MV_TSTRING is
            /// PT_STRING8 with the bit set.
            /// </summary>
            public const uint MV_FLAG = 0x1000;
            /// <summary>
            /// Property types fill the low 16 bits of a property tag. Each PR_ tag below shifts its
            /// property ID into the high 16 bits and ORs in one of these types.
            /// </summary>
            public const uint PT_UNSPECIFIED = 0x0;
            public const uint PT_NULL = 0x1;
            public const uint PT_I2 = 0x2;
            public const uint PT_LONG = 0x3;
            public const uint PT_R4 = 0x4;
            public const uint PT_DOUBLE = 0x5;
            public const uint PT_CURRENCY = 0x6;
            public const uint PT_APPTIME = 0x7;
            public const uint PT_ERROR = 0xa;
            public const uint PT_BOOLEAN = 0xb;
            public const uint PT_OBJECT = 0xd;
            public const uint PT_I8 = 0x14;
            public const uint PT_STRING8 = 0x1e;
            public const uint PT_UNICODE = 0x1f;
            public const uint PT_SYSTIME = 0x40;
            public const uint PT_CLSID = 0x48;
            public const uint PT_BINARY = 0x102;
            public const uint PT_MV_TSTRING = (PT_STRING8 + MV_FLAG);

            /// <summary>
            /// For example, ID 0x0c1e shifted left by 16 gives 0x0c1e0000, and ORing in PT_STRING8
            /// (0x1e) gives the tag.
            /// </summary>
            public const uint PR_SENDER_ADDRTYPE = (uint)((0x0c1e << 16) | PT_STRING8);        // 0x0c1e001e
            public const uint PR_SENDER_EMAIL_ADDRESS = (uint)((0x0c1f << 16) | PT_STRING8);  // 0x0c1f001e
            public const uint PR_SENDER_NAME = (uint)((0x0c1a << 16) | PT_STRING8);           // 0x0c1a001e

            /// <summary>
            /// Each _W tag differs from its plain one only in its type bits, PT_UNICODE instead of
            /// PT_STRING8.
            /// </summary>
            public const uint PR_ADDRTYPE = (uint)((0x3002 << 16) | PT_STRING8);               // 0x3002001E
            public const uint PR_ADDRTYPE_W = (uint)((0x3002 << 16) | PT_UNICODE);             // 0x3002001F
            public const uint PR_EMAIL_ADDRESS = (uint)((0x3003 << 16) | PT_STRING8);          // 0x3003001E 
            public const uint PR_EMAIL_ADDRESS_W = (uint)((0x3003 << 16) | PT_UNICODE);        // 0x3003001F
            public const uint PR_DISPLAY_NAME = (uint)((0x3001 << 16) | PT_STRING8);          // 0x3001001E 
            public const uint PR_DISPLAY_NAME_W = (uint)((0x3001 << 16) | PT_UNICODE);        // 0x3001001F
            public const uint PR_ENTRYID = (uint)((0x0FFF << 16) | PT_BINARY);               // 0x0FFF0102
            /// <summary>
            /// The u suffix keeps the shift unsigned; the result has its top bit set and does not
            /// fit a signed int.
            /// </summary>
            public const uint PR_EMS_AB_PROXY_ADDRESSES = (uint)((0x800fu << 16) | (PT_MV_TSTRING)); // 0x800F101E
            public const uint PR_SMTP_ADDRESS = (uint)((0x39FE << 16) | PT_STRING8);          // 0x39FE001E 
            public const uint PR_SMTP_ADDRESS_W = (uint)((0x39FE << 16) | PT_UNICODE);        // 0x39FE001F

            /// <summary>
            /// These logon flags are ORed together for MAPILogonEx. GetAddrBook first combines
            /// MAPI_EXTENDED with MAPI_ALLOW_OTHERS, and then with MAPI_USE_DEFAULT and
            /// MAPI_NEW_SESSION.
            /// </summary>
            public const uint MAPI_NEW_SESSION = (uint)(0x00002);
            public const uint MAPI_FORCE_DOWNLOAD = (uint)(0x01000);
            public const uint MAPI_LOGON_UI = (uint)(0x00001);
            public const uint MAPI_ALLOW_OTHERS = (uint)(0x00008);
            public const uint MAPI_EXPLICIT_PROFILE = (uint)(0x00010);
            public const uint MAPI_EXTENDED = (uint)(0x00020);
            public const uint MAPI_SERVICE_UI_ALWAYS = (uint)(0x02000);
            public const uint MAPI_NO_MAIL = (uint)(0x08000);
            public const uint MAPI_USE_DEFAULT = (uint)(0x00040);

            /// <summary>
            /// AB_NO_DIALOG goes to OpenAddressBook and MAPI_DIALOG to ResolveName.
            /// </summary>
            public const uint AB_NO_DIALOG = (uint)(0x00001);
            public const uint MAPI_DIALOG = (uint)(0x00008);

            /// <summary>
            /// Interface ID handed to QueryInterface in GetMAPIProp.
            /// </summary>
            public const string IID_IMAPIProp = "00020303-0000-0000-C000-000000000046";

            /// <summary>
            /// Wrapper um auf die MAPI_OLK32 Menthode zuzugreifen.
            /// </summary>
            /// <param name="pmp"></param>
            /// <param name="ulPropTag"></param>
            /// <param name="ppProp"></param>
            /// <returns></returns>
            [DllImport("MAPI32.DLL", EntryPoint = "HrGetOneProp@12", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern int HrGetOneProp(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

            /// <summary>
            /// Gibt den MAPI BUffer wieder frei.
            /// </summary>
            /// <param name="lpBuffer"></param>
            [DllImport("MAPI32.DLL", EntryPoint = "MAPIFreeBuffer@4", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void MAPIFreeBuffer(IntPtr lpBuffer);

            /// <summary>
            /// Memory from here must be released through MAPIFreeBuffer, not FreeHGlobal.
            /// </summary>
            [DllImport("MAPI32.DLL", EntryPoint = "MAPIAllocateBuffer@8", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern int MAPIAllocateBuffer(uint cbSize, out IntPtr lppBuffer);

            /// <summary>
            /// Ends one MAPIInitialize; this class calls it once the address book or property work
            /// is done.
            /// </summary>
            [DllImport("MAPI32.DLL", EntryPoint = "MAPIUninitialize@0", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern void MAPIUninitialize();

            /// <summary>
            /// Wrapper um auf die MAPI_OLK32 Menthode zuzugreifen (Initialiserung eines MAPI Objekts zugreifen).
            /// </summary>
            /// <param name="lpMapiInit"></param>
            /// <returns></returns>
            [DllImport("MAPI32.DLL", EntryPoint = "MAPIInitialize@4", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern int MAPIInitialize(IntPtr lpMapiInit);

            /// <summary>
            /// Wrapper um auf die MAPI_OLK32 Menthode zuzugreifen.
            /// </summary>
            /// <param name="ulUIParam"></param>
            /// <param name="lpszProfileName"></param>
            /// <param name="lpszPassword"></param>
            /// <param name="flFlags"></param>
            /// <param name="lppSession"></param>
            /// <returns></returns>
            [DllImport("MAPI32.DLL", EntryPoint = "MAPILogonEx@20", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern int MAPILogonEx(uint ulUIParam,
                [MarshalAs(UnmanagedType.LPWStr)] string lpszProfileName,
                [MarshalAs(UnmanagedType.LPWStr)] string lpszPassword,
                uint flFlags,
                out IntPtr lppSession);
        }
        #endregion

        #region Interfaces (undocumented)


        /// <summary>
        /// With InterfaceIsIUnknown, the declaration order fixes each method's vtable slot after
        /// the IUnknown ones. Methods that are never called must therefore stay in place, or
        /// OpenAddressBook would land on the wrong slot.
        /// </summary>
        [ComImport, ComVisible(false), InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown),
        GuidAttribute("00020300-0000-0000-C000-000000000046")]
        public interface IMAPISession
        {
            int GetLastError([In] int hResult, uint ulFlags, out IntPtr lppMAPIError);
            int GetMsgStoresTable(uint ulFlags, out IntPtr lppTable);
            int OpenMsgStore([In] uint ulUIParam, uint cbEntryID, [In] IntPtr lpEntryID, ref Guid lpInterface, [In] uint ulFlags, [Out] out IntPtr lppMDB);
            /// <summary>
            /// A zero lpInterface requests the default address book interface. The out pointer
            /// carries a reference that the caller releases.
            /// </summary>
            int OpenAddressBook([In] uint ulUIParam, [In] IntPtr lpInterface, [In] uint ulFlags, [Out] out IntPtr lppAdrBook);
            int OpenProfileSection([In] ref Guid lpUID, [In] ref Guid lpInterface, [In] uint ulFlags, [Out] out IntPtr lppProfSect);
            int GetStatusTable(uint ulFlags, out IntPtr lppTable);
            int OpenEntry(uint cbEntryID, IntPtr lpEntryID, [In] ref Guid lpInterface, [In] uint ulFlags, [Out] out uint lpulObjType, [Out] out IntPtr lppUnk);
            int CompareEntryIDs(uint cbEntryID1, IntPtr lpEntryID1, uint cbEntryID2, IntPtr lpEntryID2, [In] uint ulFlags, [Out] out uint lpulResult);
            int Advise(uint cbEntryID, IntPtr lpEntryID, uint ulEventMask, [In] IntPtr lpAdviseSink, [Out] out uint lpulConnection);
            int Unadvise(uint ulConnection);
            int MessageOptions([In] uint ulUIParam, uint ulFlags, [In, MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, [In] IntPtr lpMessage);
            int QueryDefaultMessageOpt([In, MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, [In] uint ulFlags, [Out] out uint lpcValues, [Out] out IntPtr lppOptions);
            int EnumAdrTypes([In] uint ulFlags, [Out] out uint lpcAdrTypes, [Out] out IntPtr lpppszAdrTypes);
            int QueryIdentity([Out] out uint lpcbEntryID, out IntPtr lppEntryID);
            int Logoff([In] uint ulUIParam, uint ulFlags, uint ulReserved);
            int SetDefaultStore([In] uint ulFlags, uint cbEntryID, IntPtr lpEntryID);
            int AdminServices([In] uint ulFlags, out IntPtr lppServiceAdmin);
            int ShowForm([In] uint ulUIParam, IntPtr lpMsgStore, IntPtr lpParentFolder, [In] ref Guid lpInterface, [In] uint ulMessageToken, IntPtr lpMessageSent, uint ulFlags, uint ulMessageStatus, uint ulMessageFlags, uint ulAccess, [In, MarshalAs(UnmanagedType.LPWStr)] string lpszMessageClass);
            int PrepareForm([In] ref Guid lpInterface, IntPtr lpMessage, out uint lpulMessageToken);
        }

        /// <summary>
        /// The first eleven methods occupy the inherited IMAPIProp slots, and OpenEntry through
        /// PrepareRecips follow. As with IMAPISession, the members must not be reordered or
        /// removed.
        /// </summary>
        [ComImport, ComVisible(false), InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown),
        GuidAttribute("00020309-0000-0000-C000-000000000046")]
        public interface IAddrBook
        {
            int GetLastError(int hResult, uint ulFlags, out IntPtr lppMAPIError);
            int SaveChanges(uint ulFlags);
            int GetProps(IntPtr lpPropTagArray, uint ulFlags, out uint lpcValues, [Out] out IntPtr lppPropArray);
            int GetPropList(uint ulFlags, out IntPtr lppPropTagArray);
            int OpenProperty(uint ulPropTag, ref Guid lpiid, uint ulInterfaceOptions, uint ulFlags, [Out] out IntPtr lppUnk);
            int SetProps(uint cValues, IntPtr lpPropArray, out IntPtr lppProblems);
            int DeleteProps(IntPtr lpPropTagArray, out IntPtr lppProblems);
            int CopyTo(uint ciidExclude, ref Guid rgiidExclude, IntPtr lpExcludeProps, uint ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems);
            int CopyProps(IntPtr lpIncludeProps, uint ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems);
            int GetNamesFromIDs(out IntPtr lppPropTags, ref Guid lpPropSetGuid, uint ulFlags, out uint lpcPropNames, out IntPtr lpppPropNames);
            int GetIDsFromNames(uint cPropNames, ref IntPtr lppPropNames, uint ulFlags, out IntPtr lppPropTags);
            int OpenEntry(uint cbEntryID, IntPtr lpEntryID, IntPtr lpInterface, uint ulFlags, out uint lpulObjType, [Out] out IntPtr lppUnk);
            int CompareEntryIDs(uint cbEntryID1, IntPtr lpEntryID1, uint cbEntryID2, IntPtr lpEntryID2, uint ulFlags, out uint lpulResult);
            int Advise(uint cbEntryID, IntPtr lpEntryID, uint ulEventMask, IntPtr lpAdviseSink, out uint lpulConnection);
            int Unadvise(uint ulConnection);

            int CreateOneOff([In, MarshalAs(UnmanagedType.LPWStr)] string lpszName, [In, MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, [In, MarshalAs(UnmanagedType.LPWStr)] string lpszAddress, uint ulFlags, out uint lpcbEntryID, out IntPtr lppEntryID);

            int NewEntry(uint ulUIParam, uint ulFlags, uint cbEIDContainer, IntPtr lpEIDContainer, uint cbEIDNewEntryTpl, IntPtr lpEIDNewEntryTpl, out uint lpcbEIDNewEntry, out IntPtr lppEIDNewEntry);

            /// <summary>
            /// Try to to resolve a name.
            /// </summary>
            /// <param name="ulUIParam">is the handle of a window used as the parent window for any dialog box. If no dialog box is to be displayed, this parameter must be NULL.</param>
            /// <param name="ulFlags">is a set of bit flags that determine the display of the dialog box, if any. If the AB_NO_DIALOG flag is missing, then MAPI_DIALOG  is automatically used. Use either AB_NO_DIALOG or MAPI_DIALOG.</param>
            /// <param name="lpszNewEntryTitle">is a pointer to a string that is displayed in the caption of the dialog box. </param>
            /// <param name="lpAdrList">is a pointer to an ADRLIST structure containing the names that the provider attempts to resolve. On input, the structure must have the PR_DISPLAY_NAME property type at a minimum.</param>
            /// <returns></returns>
            int ResolveName(uint ulUIParam, uint ulFlags, [In, MarshalAs(UnmanagedType.LPWStr)]string lpszNewEntryTitle, IntPtr lpAdrList);

            int Address(out uint lpulUIParam, IntPtr lpAdrParms, out IntPtr lppAdrList);
            int Details(out uint lpulUIParam, IntPtr lpfnDismiss, IntPtr lpvDismissContext, uint cbEntryID, IntPtr lpEntryID, IntPtr lpfButtonCallback, IntPtr lpvButtonContext, [In, MarshalAs(UnmanagedType.LPWStr)]string lpszButtonText, uint ulFlags);
            int RecipOptions(uint ulUIParam, uint ulFlags, IntPtr lpRecip);
            int QueryDefaultRecipOpt([In, MarshalAs(UnmanagedType.LPWStr)]string lpszAdrType, uint ulFlags, out uint lpcValues, out IntPtr lppOptions);
            int GetPAB(out uint lpcbEntryID, out IntPtr lppEntryID);
            int SetPAB(uint cbEntryID, IntPtr lpEntryID);
            int GetDefaultDir(out uint lpcbEntryID, out IntPtr lppEntryID);
            int SetDefaultDir(uint cbEntryID, IntPtr lpEntryID);
            int GetSearchPath(uint ulFlags, out IntPtr lppSearchPath);
            int SetSearchPath(uint ulFlags, IntPtr lpSearchPath);
            int PrepareRecips(uint ulFlags, IntPtr lpSPropTagArray, IntPtr lpRecipList);
        }

        #endregion

        #region Structures (undocumented)

        /// <summary>
        /// Mirrors the 16-byte native property value, with the value union kept as a raw 64-bit
        /// field. Callers split that field by type, for example a count in the low half and a
        /// pointer in the high half for binary and multivalued properties.
        /// </summary>
        public struct SPropValue
        {
            public uint ulPropTag;
            /// <summary>
            /// The padding keeps Value at offset 8 and the struct at 16 bytes, which the 16 * i
            /// stride in GetSMTPAddress relies on.
            /// </summary>
            public uint dwAlignPad;
            public long Value;
        }

        #endregion
    }
}
