using System;
using System.Runtime.InteropServices;
using XSharp;
using Classmate;

namespace Classmate_SMApi
{
    /// <summary>The handle of the loaded MAPI32.DLL and the addresses of its functions.</summary>
    public static unsafe class Globals
    {
        /// <summary>
        /// Null until _LoadMAPIDLL succeeds, and reset to null by _UnLoadMapiDLL; it is the only
        /// marker of whether the library is loaded.
        /// </summary>
        public static void* hMapiDLL;
        /// <summary>
        /// Each entry point stays IntPtr.Zero when the library does not export it or has been freed,
        /// and the matching wrapper then returns 1000 instead of calling through.
        /// </summary>
        public static IntPtr pfMapiAddress;
        public static IntPtr pfMapiDeleteMail;
        public static IntPtr pfMapiDetails;
        public static IntPtr pfMapiFindNext;
        public static IntPtr pfMapiFreeBuffer;
        public static IntPtr pfMapiLogoff;
        public static IntPtr pfMapiLogon;
        public static IntPtr pfMapiReadMail;
        public static IntPtr pfMapiResolveName;
        public static IntPtr pfMapiSendMail;
    }

    public static partial class Functions
    {
        /// <summary>
        /// Values compared with UsualType to tell an array argument from a single object in the
        /// Obj2 converters.
        /// </summary>
        private const uint ARRAY = 5;
        private const uint OBJECT = 6;

        /// <summary>
        /// Parameter order must match the native export exactly, because the pointer is bound to
        /// this delegate without any signature checking.
        /// </summary>
        internal unsafe delegate uint MapiAddress(uint lhSession, int ulUIParam, __Psz pszCaption, uint nEditFields, __Psz pszLabels,
            uint nRecips, void* ptrRecips, uint flFlags, uint ulReserved, void* lpnNewRecips, void* lppNewRecips);
        internal delegate uint MapiDeleteMail(uint lhSession, uint ulUIParam, __Psz pszMessageID, uint flag, uint ulReserved);
        internal unsafe delegate uint MapiDetails(uint lhSession, uint ulUIParam, void* lpRecip, uint flFlags, uint ulReserved);
        internal delegate uint MapiFindNext(uint lhSession, uint ulUIParam, __Psz pszMessageType, __Psz pszSeedMessageID,
            uint flFlags, uint ulReserved, __Psz pszMessageID);
        internal unsafe delegate uint MapiFreeBuffer(void* pv);
        internal delegate uint MapiLogoff(uint lhSession, uint ulUIParam, uint flags, uint ulReserved);
        internal unsafe delegate uint MapiLogon(uint ulUIParam, __Psz lpszProfileName, __Psz lpszPassword, uint flFlags, uint ulReserved,
            void* lplhSession);
        internal unsafe delegate uint MapiReadMail(uint lhSession, uint ulUIParam, __Psz pszMessageID, uint flFlags, uint ulReserved, void* ptrMessage);
        internal unsafe delegate uint MapiResolveName(uint lhSession, uint ulUIParam, __Psz lpszName, uint flFlags, uint ulReserved,
            void* ptrRecip);
        internal unsafe delegate uint MapiSendMail(uint lhSession, uint ulUIParam, void* lpMapiMessage, uint flFlags, uint ulReserved);

        public static void InitAppFunctions()
        {
        }

        public static void ClassInit()
        {
        }

        /// <summary>
        /// The pointer must be non-zero and must match the shape of T; a new delegate is built on
        /// every call, so nothing is cached.
        /// </summary>
        internal static T _GetDelegate<T>(IntPtr p)
        {
            return Marshal.GetDelegateForFunctionPointer<T>(p);
        }

        /// <summary>
        /// Idempotent: once the handle is set it returns true at once, so the exports are looked up
        /// and the exit handler is attached only once per load.
        /// </summary>
        public static unsafe bool _LoadMAPIDLL()
        {
            if ((IntPtr)Globals.hMapiDLL != IntPtr.Zero)
            {
                return true;
            }
            // A failed load leaves the handle null, so a later call tries the load again.
            Globals.hMapiDLL = VOWin32APILibrary.Functions.LoadLibraryW("MAPI32.DLL");
            if ((IntPtr)Globals.hMapiDLL == IntPtr.Zero)
            {
                return false;
            }
            // Each name is looked up separately, and a missing export leaves only that wrapper
            // returning 1000, so the other calls can still work.
            Globals.pfMapiAddress = (IntPtr)Classmate_Function.Functions.cmGetProcAddress(Globals.hMapiDLL, "MAPIAddress");
            Globals.pfMapiDeleteMail = (IntPtr)Classmate_Function.Functions.cmGetProcAddress(Globals.hMapiDLL, "MAPIDeleteMail");
            Globals.pfMapiDetails = (IntPtr)Classmate_Function.Functions.cmGetProcAddress(Globals.hMapiDLL, "MAPIDetails");
            Globals.pfMapiFindNext = (IntPtr)Classmate_Function.Functions.cmGetProcAddress(Globals.hMapiDLL, "MAPIFindNext");
            Globals.pfMapiFreeBuffer = (IntPtr)Classmate_Function.Functions.cmGetProcAddress(Globals.hMapiDLL, "MAPIFreeBuffer");
            Globals.pfMapiLogoff = (IntPtr)Classmate_Function.Functions.cmGetProcAddress(Globals.hMapiDLL, "MAPILogoff");
            Globals.pfMapiLogon = (IntPtr)Classmate_Function.Functions.cmGetProcAddress(Globals.hMapiDLL, "MAPILogon");
            Globals.pfMapiReadMail = (IntPtr)Classmate_Function.Functions.cmGetProcAddress(Globals.hMapiDLL, "MAPIReadMail");
            Globals.pfMapiResolveName = (IntPtr)Classmate_Function.Functions.cmGetProcAddress(Globals.hMapiDLL, "MAPIResolveName");
            Globals.pfMapiSendMail = (IntPtr)Classmate_Function.Functions.cmGetProcAddress(Globals.hMapiDLL, "MAPISendMail");
            // Frees the library at process exit; it is subscribed only after a successful load, so
            // FreeLibrary is only reached with a real handle.
            AppDomain.CurrentDomain.ProcessExit += _UnLoadMapiDLL;
            return true;
        }

        /// <summary>
        /// Clears the handle even when it was already null, which lets _LoadMAPIDLL load again
        /// afterwards, and the entry points, so no later call reaches the freed library.
        /// </summary>
        public static unsafe void _UnLoadMapiDLL(object o, EventArgs e)
        {
            if ((IntPtr)Globals.hMapiDLL != IntPtr.Zero)
            {
                VOWin32APILibrary.Functions.FreeLibrary(Globals.hMapiDLL);
            }
            Globals.hMapiDLL = null;
            Globals.pfMapiAddress = IntPtr.Zero;
            Globals.pfMapiDeleteMail = IntPtr.Zero;
            Globals.pfMapiDetails = IntPtr.Zero;
            Globals.pfMapiFindNext = IntPtr.Zero;
            Globals.pfMapiFreeBuffer = IntPtr.Zero;
            Globals.pfMapiLogoff = IntPtr.Zero;
            Globals.pfMapiLogon = IntPtr.Zero;
            Globals.pfMapiReadMail = IntPtr.Zero;
            Globals.pfMapiResolveName = IntPtr.Zero;
            Globals.pfMapiSendMail = IntPtr.Zero;
        }

        public static unsafe uint MAPIAddress(uint lhSession, int ulUIParam, __Psz pszCaption, uint nEditFields, __Psz pszLabels,
            uint nRecips, void* ptrRecips, uint flFlags, uint ulReserved, void* lpnNewRecips,
            void* lppNewRecips)
        {
            // 1000 is this module's own code for an entry point that was not resolved, and it lies
            // outside the MAPI codes listed in cSimpleMAPI; ErrorText gives an empty string for
            // it.
            if (Globals.pfMapiAddress == IntPtr.Zero)
            {
                return 1000u;
            }
            return _GetDelegate<MapiAddress>(Globals.pfMapiAddress)(lhSession, ulUIParam, pszCaption, nEditFields, pszLabels, nRecips,
                ptrRecips, flFlags, ulReserved, lpnNewRecips, lppNewRecips);
        }

        public static uint MAPIDeleteMail(uint lhSession, uint ulUIParam, __Psz pszMessageID, uint flFlags, uint ulReserved)
        {
            if (Globals.pfMapiDeleteMail == IntPtr.Zero)
            {
                return 1000u;
            }
            return _GetDelegate<MapiDeleteMail>(Globals.pfMapiDeleteMail)(lhSession, ulUIParam, pszMessageID, flFlags, ulReserved);
        }

        public static unsafe uint MAPIDetails(uint lhSession, uint ulUIParam, void* lpRecip, uint flFlags, uint ulReserved)
        {
            if (Globals.pfMapiDetails == IntPtr.Zero)
            {
                return 1000u;
            }
            return _GetDelegate<MapiDetails>(Globals.pfMapiDetails)(lhSession, ulUIParam, lpRecip, flFlags, ulReserved);
        }

        public static uint MAPIFindNext(uint lhSession, uint ulUIParam, __Psz pszMessageType, __Psz pszSeedMessageID,
            uint flFlags, uint ulReserved, __Psz pszMessageID)
        {
            if (Globals.pfMapiFindNext == IntPtr.Zero)
            {
                return 1000u;
            }
            return _GetDelegate<MapiFindNext>(Globals.pfMapiFindNext)(lhSession, ulUIParam, pszMessageType, pszSeedMessageID, flFlags,
                ulReserved, pszMessageID);
        }

        public static unsafe uint MAPIFreeBuffer(void* pv)
        {
            if (Globals.pfMapiFreeBuffer == IntPtr.Zero)
            {
                return 1000u;
            }
            return _GetDelegate<MapiFreeBuffer>(Globals.pfMapiFreeBuffer)(pv);
        }

        public static uint MAPILogoff(uint lhSession, uint ulUIParam, uint flFlags, uint ulReserved)
        {
            if (Globals.pfMapiLogoff == IntPtr.Zero)
            {
                return 1000u;
            }
            return _GetDelegate<MapiLogoff>(Globals.pfMapiLogoff)(lhSession, ulUIParam, flFlags, ulReserved);
        }

        public static unsafe uint MAPILogon(uint ulUIParam, __Psz lpszProfileName, __Psz lpszPassword, uint flFlags,
            uint ulReserved, void* lplhSession)
        {
            if (Globals.pfMapiLogon == IntPtr.Zero)
            {
                return 1000u;
            }
            return _GetDelegate<MapiLogon>(Globals.pfMapiLogon)(ulUIParam, lpszProfileName, lpszPassword, flFlags, ulReserved, lplhSession);
        }

        public static unsafe uint MAPIReadMail(uint lhSession, uint ulUIParam, __Psz pszMessageID, uint flFlags, uint ulReserved,
            void* ptrMessage)
        {
            if (Globals.pfMapiReadMail == IntPtr.Zero)
            {
                return 1000u;
            }
            return _GetDelegate<MapiReadMail>(Globals.pfMapiReadMail)(lhSession, ulUIParam, pszMessageID, flFlags, ulReserved, ptrMessage);
        }

        public static unsafe uint MAPIResolveName(uint lhSession, uint ulUIParam, __Psz lpszName, uint flFlags, uint ulReserved,
            void* ptrRecip)
        {
            if (Globals.pfMapiResolveName == IntPtr.Zero)
            {
                return 1000u;
            }
            return _GetDelegate<MapiResolveName>(Globals.pfMapiResolveName)(lhSession, ulUIParam, lpszName, flFlags, ulReserved, ptrRecip);
        }

        public static unsafe uint MAPISendMail(uint lhSession, uint ulUIParam, void* lpMapiMessage, uint flFlags, uint ulReserved)
        {
            if (Globals.pfMapiSendMail == IntPtr.Zero)
            {
                return 1000u;
            }
            return _GetDelegate<MapiSendMail>(Globals.pfMapiSendMail)(lhSession, ulUIParam, lpMapiMessage, flFlags, ulReserved);
        }

        /// <summary>
        /// Frees a block built by Obj2MAPIFileDesc: first each entry's strings, then the block
        /// itself; a null base does nothing.
        /// </summary>
        public static unsafe void FreeMAPIFileDesc(_winMapiFileDesc* ptrBase, uint nCount)
        {
            _winMapiFileDesc* posMsg = ptrBase;

            if ((IntPtr)ptrBase == IntPtr.Zero)
            {
                return;
            }
            while (nCount > 0)
            {
                // These strings were allocated with StringAlloc, so they go back to MemFree rather
                // than MAPIFreeBuffer, and null fields are skipped.
                if (posMsg->lpszPathName != default(__Psz))
                {
                    XSharp.RT.Functions.MemFree((IntPtr)posMsg->lpszPathName);
                }
                if (posMsg->lpszFileName != default(__Psz))
                {
                    XSharp.RT.Functions.MemFree((IntPtr)posMsg->lpszFileName);
                }
                // Steps through the block with the same entry-sized stride used when it was allocated;
                // nCount must not exceed the number of entries allocated.
                posMsg = (_winMapiFileDesc*)((byte*)posMsg + sizeof(_winMapiFileDesc));
                nCount--;
            }
            XSharp.RT.Functions.MemFree((IntPtr)ptrBase);
        }

        /// <summary>
        /// Mirror of FreeMAPIFileDesc for recipient blocks: entry strings first, then the block.
        /// </summary>
        public static unsafe void FreeMAPIRecipDesc(_winMapiRecipDesc* ptrBase, uint nCount)
        {
            _winMapiRecipDesc* posMsg = ptrBase;

            if ((IntPtr)ptrBase == IntPtr.Zero)
            {
                return;
            }
            while (nCount > 0)
            {
                if (posMsg->lpszName != default(__Psz))
                {
                    XSharp.RT.Functions.MemFree((IntPtr)posMsg->lpszName);
                }
                if (posMsg->lpszAddress != default(__Psz))
                {
                    XSharp.RT.Functions.MemFree((IntPtr)posMsg->lpszAddress);
                }

                // The stride must equal the entry size used by Obj2MAPIRecipDesc; with 3
                // entries the walk covers entries 0, 1 and 2.
                posMsg = (_winMapiRecipDesc*)((byte*)posMsg + sizeof(_winMapiRecipDesc));
                nCount--;
            }
            XSharp.RT.Functions.MemFree((IntPtr)ptrBase);
        }

        /// <summary>
        /// Copies a native message into oMsg; the caller still owns sMsg and frees it after this
        /// returns, so only copies are kept.
        /// </summary>
        public static unsafe void MAPIMessage2Obj(_winMapiMessage* sMsg, cSimpleMAPIMsg oMsg, string cMsgID)
        {
            // First the Message Content Strings.
            oMsg.cSubject = XSharp.RT.Functions.Psz2String(sMsg->lpszSubject);
            // The conversation ID comes from the caller, not from the native structure.
            oMsg.cText = XSharp.RT.Functions.Psz2String(sMsg->lpszNoteText);
            oMsg.cMessageType = XSharp.RT.Functions.Psz2String(sMsg->lpszMessageType);
            oMsg.cDateReceived = XSharp.RT.Functions.Psz2String(sMsg->lpszDateReceived);
            oMsg.cConversationID = cMsgID;
            oMsg.nFlags = sMsg->flFlags;

            // Then our Sender
            oMsg.oOriginator = (cSimpleMAPIRecipient)__Usual.ToObject(MAPIRecipDesc2Obj(sMsg->lpOriginator, 1u)[0]);

            // Then our Recipient(s)
            oMsg.aRecips = MAPIRecipDesc2Obj(sMsg->lpRecips, sMsg->nRecipCount);

            // Last our Attachments
            oMsg.aFiles = MAPIFileDesc2Obj(sMsg->lpFiles, sMsg->nFileCount);
        }

        /// <summary>
        /// Copies nCount native recipients into an array of cSimpleMAPIRecipient; the caller still
        /// owns the block.
        /// </summary>
        public static unsafe __Array MAPIRecipDesc2Obj(_winMapiRecipDesc* ptrBase, uint nCount)
        {
            __Array aRecips = new __Array();
            uint l;

            for (l = 0; l < nCount; l++)
            {
                XSharp.RT.Functions.AAdd(aRecips, new __Usual(new cSimpleMAPIRecipient(XSharp.RT.Functions.Psz2String(ptrBase[l].lpszName),
                    XSharp.RT.Functions.Psz2String(ptrBase[l].lpszAddress), ptrBase[l].ulRecipClass)));
            }
            return aRecips;
        }

        /// <summary>
        /// Copies nCount native attachments into an array of cSimpleMAPIFileAttachment, each with
        /// its full path.
        /// </summary>
        public static unsafe __Array MAPIFileDesc2Obj(_winMapiFileDesc* ptrBase, uint nCount)
        {
            __Array aFiles = new __Array();
            uint l;

            for (l = 0; l < nCount; l++)
            {
                XSharp.RT.Functions.AAdd(aFiles, new __Usual(new cSimpleMAPIFileAttachment(XSharp.RT.Functions.Psz2String(ptrBase[l].lpszPathName),
                    ptrBase[l].nPosition, ptrBase[l].flFlags)));
            }
            return aFiles;
        }

        /// <summary>
        /// Returns null for an empty array or for anything that is neither an array nor an object;
        /// otherwise a zeroed block of one entry per attachment, which the caller frees with
        /// FreeMAPIFileDesc.
        /// </summary>
        public static unsafe void* Obj2MAPIFileDesc(__Usual aFiles)
        {
            uint wMemSize, l;
            _winMapiFileDesc* ptr2 = null;
            _winMapiFileDesc* posMsg;

            // Is this an Array?
            if (XSharp.RT.Functions.UsualType(aFiles) == ARRAY)
            {
                // For example, 3 files allocate 3 entries, and after the decrement the loop runs l
                // = 0..2.
                wMemSize = XSharp.RT.Functions.ALen((__Array)aFiles);
                // Any Content in the Array?
                if (wMemSize == 0)
                {
                    // Returns before wMemSize-- runs, so the unsigned count can never wrap below
                    // zero.
                    return ptr2;
                }

                // Allocate the Memory Block
                ptr2 = (_winMapiFileDesc*)(void*)XSharp.RT.Functions.MemAlloc((uint)sizeof(_winMapiFileDesc) * wMemSize);
                // Zeroing the block leaves unset pointer fields null, which the free routine
                // relies on to skip them.
                posMsg = ptr2;
                if ((IntPtr)ptr2 == IntPtr.Zero)
                {
                    Classmate_Function.Functions.ThrowOutOfMemoryError("GUI");
                }

                // Clear the Memory Block
                XSharp.RT.Functions.MemClear((IntPtr)ptr2, (uint)sizeof(_winMapiFileDesc) * wMemSize);

                // Transfer the Array Content to the structure
                wMemSize--;
                // Array elements that are not file attachments fail the cast and throw, leaving
                // the block unfreed.
                for (l = 0; l <= wMemSize; l++)
                {
                    // The cast expects every array element to be a cSimpleMAPIFileAttachment.
                    SetMAPIFileDesc(posMsg, (cSimpleMAPIFileAttachment)__Usual.ToObject(((__Array)aFiles)[(int)l]));
                    posMsg = (_winMapiFileDesc*)((byte*)posMsg + sizeof(_winMapiFileDesc));
                }
            }
            // Is it a single Object?
            else if (XSharp.RT.Functions.UsualType(aFiles) == OBJECT)
            {
                ptr2 = (_winMapiFileDesc*)(void*)XSharp.RT.Functions.MemAlloc((uint)sizeof(_winMapiFileDesc));
                posMsg = ptr2;
                if ((IntPtr)ptr2 == IntPtr.Zero)
                {
                    Classmate_Function.Functions.ThrowOutOfMemoryError("GUI");
                }
                XSharp.RT.Functions.MemClear((IntPtr)ptr2, (uint)sizeof(_winMapiFileDesc));
                SetMAPIFileDesc(posMsg, (cSimpleMAPIFileAttachment)__Usual.ToObject(aFiles));
            }

            return ptr2;
        }

        /// <summary>
        /// Same layout rules as Obj2MAPIFileDesc, for recipients; release the result with
        /// FreeMAPIRecipDesc.
        /// </summary>
        public static unsafe void* Obj2MAPIRecipDesc(__Usual aRecipients)
        {
            uint wMemSize, l;
            _winMapiRecipDesc* ptr2 = null;
            _winMapiRecipDesc* posMsg;

            // Is this an Array?
            if (XSharp.RT.Functions.UsualType(aRecipients) == ARRAY)
            {
                // For example, 2 recipients allocate 2 entries, and the loop fills entries 0 and
                // 1.
                wMemSize = XSharp.RT.Functions.ALen((__Array)aRecipients);

                // Any Content in the Array?
                if (wMemSize == 0)
                {
                    // An empty array gives null, and the callers pass that on together with a
                    // count of zero.
                    return ptr2;
                }

                // Allocate the Memory Block
                ptr2 = (_winMapiRecipDesc*)(void*)XSharp.RT.Functions.MemAlloc((uint)sizeof(_winMapiRecipDesc) * wMemSize);
                posMsg = ptr2;
                if ((IntPtr)ptr2 == IntPtr.Zero)
                {
                    Classmate_Function.Functions.ThrowOutOfMemoryError("GUI");
                }

                // Clear the Memory Block
                XSharp.RT.Functions.MemClear((IntPtr)ptr2, (uint)sizeof(_winMapiRecipDesc) * wMemSize);

                // Transfer the Array Content to the structure
                wMemSize--;
                for (l = 0; l <= wMemSize; l++)
                {
                    // The cast expects every array element to be a cSimpleMAPIRecipient.
                    SetMAPIRecipDesc(posMsg, (cSimpleMAPIRecipient)__Usual.ToObject(((__Array)aRecipients)[(int)l]));
                    posMsg = (_winMapiRecipDesc*)((byte*)posMsg + sizeof(_winMapiRecipDesc));
                }
            }
            // Is it a single Object?
            else if (XSharp.RT.Functions.UsualType(aRecipients) == OBJECT)
            {
                ptr2 = (_winMapiRecipDesc*)(void*)XSharp.RT.Functions.MemAlloc((uint)sizeof(_winMapiRecipDesc));
                posMsg = ptr2;
                if ((IntPtr)ptr2 == IntPtr.Zero)
                {
                    Classmate_Function.Functions.ThrowOutOfMemoryError("GUI");
                }
                XSharp.RT.Functions.MemClear((IntPtr)ptr2, (uint)sizeof(_winMapiRecipDesc));
                SetMAPIRecipDesc(posMsg, (cSimpleMAPIRecipient)__Usual.ToObject(aRecipients));
            }

            return ptr2;
        }

        /// <summary>
        /// Fills one entry; the path string is owned by the block and is freed by FreeMAPIFileDesc.
        /// </summary>
        public static unsafe void SetMAPIFileDesc(_winMapiFileDesc* sFile, cSimpleMAPIFileAttachment oFile)
        {
            string cFile = "";
            // Flags
            sFile->flFlags = oFile.nFlags;

            // Position
            sFile->nPosition = oFile.nPosition;

            // No File Type Description
            sFile->lpFileType = null;

            // The File Name(s)
            cFile = oFile.cFile;
            // An empty name leaves both name fields null, so no file is attached for this entry.
            if (XSharp.Core.Functions.SLen(cFile) == 0)
            {
                // Attachment without a File, OLE BLOB?
                // This is not supported yet, so we'll send a Loner
                sFile->lpszPathName = default(__Psz);
                sFile->lpszFileName = default(__Psz);
            }
            else
            {
                // Always only the full path, as otherwise there will be no chance
                // for Outlook to determine where the file is...
                sFile->lpszPathName = XSharp.RT.Functions.StringAlloc(cFile);
            }
        }

        /// <summary>
        /// Empty strings become null pointers rather than empty allocations, so the free routine
        /// has nothing to release for them.
        /// </summary>
        public static unsafe void SetMAPIRecipDesc(_winMapiRecipDesc* sRecip, cSimpleMAPIRecipient oRecip)
        {
            // Recipient Class
            sRecip->ulRecipClass = oRecip.nClass;

            // Name
            if (XSharp.Core.Functions.SLen(oRecip.cName) == 0)
            {
                sRecip->lpszName = default(__Psz);
            }
            else
            {
                sRecip->lpszName = XSharp.RT.Functions.StringAlloc(oRecip.cName);
            }

            // Address
            if (XSharp.Core.Functions.SLen(oRecip.cAddress) == 0)
            {
                sRecip->lpszAddress = default(__Psz);
            }
            else
            {
                sRecip->lpszAddress = XSharp.RT.Functions.StringAlloc(oRecip.cAddress);
            }
        }
    }
}

/// <summary>The Classmates internal namespace.</summary>
namespace Classmate
{
    /// <summary>
    /// Wraps one Simple MAPI session: hSession holds the logon handle and nError the last result
    /// code.
    /// </summary>
    public class cSimpleMAPI
    {
        private const uint SUCCESS_SUCCESS = 0;
        private const uint MAPI_E_USER_ABORT = 1;
        private const uint MAPI_E_FAILURE = 2;
        private const uint MAPI_E_LOGIN_FAILURE = 3;
        private const uint MAPI_E_INSUFFICIENT_MEMORY = 5;
        private const uint MAPI_E_TOO_MANY_FILES = 9;
        private const uint MAPI_E_TOO_MANY_RECIPIENTS = 10;
        private const uint MAPI_E_ATTACHMENT_NOT_FOUND = 11;
        private const uint MAPI_E_ATTACHMENT_OPEN_FAILURE = 12;
        private const uint MAPI_E_UNKNOWN_RECIPIENT = 14;
        private const uint MAPI_E_BAD_RECIPTYPE = 15;
        private const uint MAPI_E_TEXT_TOO_LARGE = 18;
        private const uint MAPI_E_AMBIGUOUS_RECIPIENT = 21;
        private const uint MAPI_E_INVALID_RECIPS = 25;

        /// <summary>
        /// Values for the predefined HKEY_LOCAL_MACHINE handle and for KEY_READ access, used by the
        /// constructor's registry check.
        /// </summary>
        private const int HKEY_LOCAL_MACHINE = unchecked((int)0x80000002);
        private const uint KEY_READ = 0x20019;

        /// <summary>The Logon Session Handle.</summary>
        public uint hSession;
        /// <summary>The MAPI Error Code.</summary>
        public uint nError;

        /// <summary>Retrieves the Text for the encountered nError.</summary>
        public virtual string ErrorText
        {
            // Codes with no case here, including this module's own 1000 and 1001, give an empty
            // string.
            get
            {
                string cText = "";
                switch (this.nError)
                {
                    case MAPI_E_AMBIGUOUS_RECIPIENT:
                        cText = "A recipient matched more than one of the recipient descriptor structures and MAPI_DIALOG was not set.";
                        break;
                    case MAPI_E_ATTACHMENT_NOT_FOUND:
                        cText = "The specified attachment was not found.";
                        break;
                    case MAPI_E_ATTACHMENT_OPEN_FAILURE:
                        cText = "The specified attachment could not be opened.";
                        break;
                    case MAPI_E_BAD_RECIPTYPE:
                        cText = "The type of a recipient was not MAPI_TO, MAPI_CC, or MAPI_BCC.";
                        break;
                    case MAPI_E_FAILURE:
                        cText = "One or more unspecified errors occurred.";
                        break;
                    case MAPI_E_INSUFFICIENT_MEMORY:
                        cText = "There was insufficient memory to proceed.";
                        break;
                    case MAPI_E_INVALID_RECIPS:
                        cText = "One or more recipients were invalid or did not resolve to any address.";
                        break;
                    case MAPI_E_LOGIN_FAILURE:
                        cText = "There was no default logon, and the user failed to log on successfully when the logon dialog box was displayed.";
                        break;
                    case MAPI_E_TEXT_TOO_LARGE:
                        cText = "The text in the message was too large.";
                        break;
                    case MAPI_E_TOO_MANY_FILES:
                        cText = "There were too many file attachments.";
                        break;
                    case MAPI_E_TOO_MANY_RECIPIENTS:
                        cText = "There were too many recipients.";
                        break;
                    case MAPI_E_UNKNOWN_RECIPIENT:
                        cText = "A recipient did not appear in the address list.";
                        break;
                    case MAPI_E_USER_ABORT:
                        cText = "The user canceled one of the dialog boxes.";
                        break;
                    case SUCCESS_SUCCESS:
                        cText = "The call succeeded.";
                        break;
                }
                return cText;
            }
        }

        /// <summary>Whether or not the Simple MAPI Session is logged on.</summary>
        public virtual bool IsLoggedOn
        {
            get { return this.hSession != 0; }
        }

        /// <summary>Default Constructor.</summary>
        public unsafe cSimpleMAPI()
        {
            // Sets nError to 0 when MAPI is registered and the library loads, to 1000 when the
            // load fails, and to 1001 when the registry check fails.
            cRegistry oReg = new cRegistry();
            void* pKey;
            __Usual xRet;

            // First Check for a Registry Entry confirming Exchange/Outlook MAPI Compatibility.
            // Key: HKEY_LOCAL_MACHINE
            // SubKey: Software\Microsoft\Windows Messaging Subsystem
            // MAPI = REG_SZ = 1
            if (oReg.OpenKey(HKEY_LOCAL_MACHINE, "SOFTWARE\\Microsoft\\Windows Messaging Subsystem", KEY_READ, out pKey))
            {
                // The key is closed right after reading, whatever the value turns out to be.
                xRet = oReg.GetValue(pKey, "MAPI");
                oReg.CloseKey(pKey);
                // Only the string "1" counts as registered; any other value or type gives 1001.
                if (XSharp.RT.Functions.IsString(xRet) && xRet == "1")
                {
                    // Second, we can load MAPI32.DLL
                    if (Classmate_SMApi.Functions._LoadMAPIDLL())
                    {
                        this.nError = SUCCESS_SUCCESS;
                    }
                    else
                    {
                        this.nError = 1000u;
                    }
                }
                else
                {
                    this.nError = 1001u;
                }
            }
            else
            {
                // CloseKey is still called after a failed open, with pKey as OpenKey left it.
                oReg.CloseKey(pKey);
                this.nError = 1001u;
            }
        }

        /// <summary>Finalizer.</summary>
        ~cSimpleMAPI()
        {
            // Safety net for sessions that were never closed through Logoff.
            if (this.hSession != 0)
            {
                Classmate_SMApi.Functions.MAPILogoff(this.hSession, 0, 0, 0);
            }
        }

        /// <summary>
        /// Returns 0 when there is no parent window; otherwise passes the window handle truncated
        /// to 32 bits as ulUIParam.
        /// </summary>
        public virtual unsafe uint _GethWnd(cWindow oParentWindow)
        {
            if (oParentWindow == null)
            {
                return 0u;
            }
            return (uint)oParentWindow.Handle(0u);
        }

        /// <summary>Continues or starts the MAPIAddress.</summary>
        /// Original Signature:<br/>
        /// FUNCTION MAPIAddress(lhSession AS DWORD , ulUIParam AS DWORD , lpszCaption AS PSZ , nEditFields AS DWORD , lpszLabels AS PSZ , nRecips AS DWORD , lpMapiRecipDesc AS PTR , flFlags AS DWORD , ulReserved AS DWORD , lpnNewRecips AS PTR , lppNewRecips AS PTR) AS DWORD<br/>
        /// Marshaled Parameters:<br/>
        ///    hSession AS DWORD<br/>
        ///    ulUIParam AS DWORD<br/>
        ///    lpszCaption AS PSZ<br/>
        ///    nEditFields AS DWORD<br/>
        ///    lpszLabels AS PSZ<br/>
        ///    nRecips AS DWORD<br/>
        ///    lpMapiRecipDesc AS PTR<br/>
        ///    flFlags AS DWORD<br/>
        ///    ulReserved AS DWORD<br/>
        ///    lpnNewRecips AS PTR<br/>
        ///    lppNewRecips AS PTR<br/>
        /// For more information, please refer to:<br/>
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winmsg/winmsg/mapiaddress.asp <br/>
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winmsg/winmsg/structures.asp <br/>
        public virtual unsafe bool Address(cWindow oParentWindow, string cCaption, uint nEditFields, __Array aRecips)
        {
            // Converts aRecips into a native block for the dialog and, on success, replaces the
            // contents of aRecips with the recipients the dialog returned.
            uint _hWnd = this._GethWnd(oParentWindow), nRecipCount = 0;
            _winMapiRecipDesc* ptrBase = (_winMapiRecipDesc*)Classmate_SMApi.Functions.Obj2MAPIRecipDesc(aRecips);
            __Psz pszCaption = XSharp.RT.Functions.StringAlloc(cCaption);
            _winMapiRecipDesc* ptrNewRecips;

            __Array _aNewRecips;

            // Call External MAPI implementation
            this.nError = Classmate_SMApi.Functions.MAPIAddress(this.hSession, (int)_hWnd, pszCaption, nEditFields, default(__Psz), XSharp.RT.Functions.ALen(aRecips), ptrBase, 0, 0,
                &nRecipCount, &ptrNewRecips);
            // The caption and the input block are freed before the result is looked at, since MAPI
            // no longer needs them after the call returns.
            XSharp.RT.Functions.MemFree((IntPtr)pszCaption);
            // The same ALen count as was passed to MAPI keeps this free in step with the
            // allocation.
            Classmate_SMApi.Functions.FreeMAPIRecipDesc(ptrBase, XSharp.RT.Functions.ALen(aRecips));

            // Add any new Recipients to the aRecips ARRAY
            if (this.nError == SUCCESS_SUCCESS)
            {
                _aNewRecips = Classmate_SMApi.Functions.MAPIRecipDesc2Obj(ptrNewRecips, nRecipCount);
                // Empties the caller's array in place, so its reference stays valid while it takes
                // the new contents.
                XSharp.RT.Functions.ASize(aRecips, 0);
                foreach (__Usual x in _aNewRecips)
                {
                    XSharp.RT.Functions.AAdd(aRecips, x);
                }
            }

            // Clean up the Memory Block of the new recipients
            Classmate_SMApi.Functions.MAPIFreeBuffer(ptrNewRecips);

            return this.nError == SUCCESS_SUCCESS;
        }

        /// <summary>Continues or starts the MAPIDeleteMail.</summary>
        /// Original Signature:<br/>
        /// FUNCTION MAPIDeleteMail(lhSession AS DWORD , ulUIParam AS DWORD , lpszMessageID AS PSZ , flags AS DWORD , ulReserved AS DWORD) AS DWORD<br/>
        /// Marshaled Parameters:<br/>
        ///    hSession AS DWORD<br/>
        ///    ulUIParam AS DWORD<br/>
        ///    lpszMessageID AS PSZ<br/>
        ///    flags AS DWORD<br/>
        ///    ulReserved AS DWORD<br/>
        /// For more information, please refer to:<br/>
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winmsg/winmsg/mapideletemail.asp <br/>
        public virtual bool DeleteMail(cWindow oParentWindow, cSimpleMAPIMsg oMsg)
        {
            uint _hWnd = this._GethWnd(oParentWindow);
            // The message is identified by the ID that ReadMail stored in cConversationID.
            __Psz pszMessageID = XSharp.RT.Functions.StringAlloc(oMsg.cConversationID);

            this.nError = Classmate_SMApi.Functions.MAPIDeleteMail(this.hSession, _hWnd, pszMessageID, 0, 0);
            XSharp.RT.Functions.MemFree((IntPtr)pszMessageID);
            return this.nError == SUCCESS_SUCCESS;
        }

        /// <summary>Continues or starts the MAPIDetails.</summary>
        /// Original Signature:<br/>
        /// FUNCTION MAPIDetails(lhSession AS DWORD , ulUIParam AS DWORD , lpRecip AS PTR , flFlags AS DWORD , ulReserved AS DWORD) AS DWORD<br/>
        /// Marshaled Parameters:<br/>
        ///    hSession AS DWORD<br/>
        ///    ulUIParam AS DWORD<br/>
        ///    lpRecip AS PTR<br/>
        ///    flFlags AS DWORD<br/>
        ///    ulReserved AS DWORD<br/>
        /// For more information, please refer to:<br/>
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winmsg/winmsg/mapidetails.asp <br/>
        public virtual unsafe bool Details(cWindow oParentWindow, cSimpleMAPIRecipient oRecip, uint nFlags)
        {
            // Builds a one-entry native block from the recipient and frees it again after the
            // call, count 1.
            uint _hWnd = this._GethWnd(oParentWindow);
            _winMapiRecipDesc* ptrRecip = (_winMapiRecipDesc*)Classmate_SMApi.Functions.Obj2MAPIRecipDesc(new __Usual(oRecip));

            this.nError = Classmate_SMApi.Functions.MAPIDetails(this.hSession, _hWnd, ptrRecip, nFlags, 0);
            Classmate_SMApi.Functions.FreeMAPIRecipDesc(ptrRecip, 1);

            return this.nError == SUCCESS_SUCCESS;
        }

        /// <summary>Continues or starts the MAPIFindNext.</summary>
        /// Original Signature:<br/>
        /// FUNCTION MAPIFindNext(lhSession AS DWORD , ulUIParam AS DWORD , lpszMessageType AS PSZ , lpszSeedMessageID AS PSZ , flFlags AS DWORD , ulReserved AS DWORD , lpszMessageID AS PSZ) AS DWORD<br/>
        /// Marshaled Parameters:<br/>
        ///    hSession AS DWORD<br/>
        ///    ulUIParam AS DWORD<br/>
        ///    lpszMessageType AS PSZ<br/>
        ///    lpszSeedMessageID AS PSZ<br/>
        ///    flFlags AS DWORD<br/>
        ///    ulReserved AS DWORD<br/>
        ///    lpszMessageID AS PSZ<br/>
        /// For more information, please refer to:<br/>
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winmsg/winmsg/mapifindnext.asp <br/>
        public virtual unsafe string FindNext(cWindow oParentWindow, string cFilter, string cSeed, uint nFlags)
        {
            // Returns the next message ID, or an empty string when the call fails.
            string cConvId = "";
            void* ptr2MessageID;

            // A zeroed 512-byte buffer that MAPI writes the found ID into; the ID must fit within
            // it.
            ptr2MessageID = (void*)XSharp.RT.Functions.MemAlloc(512);
            if ((IntPtr)ptr2MessageID == IntPtr.Zero)
            {
                Classmate_Function.Functions.ThrowOutOfMemoryError("GUI");
                return cConvId;
            }

            XSharp.RT.Functions.MemClear((IntPtr)ptr2MessageID, 512);

            uint _hWnd = this._GethWnd(oParentWindow);
            __Psz pszFilter = XSharp.RT.Functions.StringAlloc(cFilter);
            __Psz pszSeed = XSharp.RT.Functions.StringAlloc(cSeed);

            // Call External MAPI Implementation
            this.nError = Classmate_SMApi.Functions.MAPIFindNext(this.hSession, _hWnd, pszFilter, pszSeed, nFlags, 0, new __Psz((IntPtr)ptr2MessageID));
            XSharp.RT.Functions.MemFree((IntPtr)pszFilter);
            XSharp.RT.Functions.MemFree((IntPtr)pszSeed);

            if (this.nError == SUCCESS_SUCCESS)
            {
                // The buffer is read only on success; on failure the empty default is returned.
                cConvId = XSharp.RT.Functions.Psz2String(new __Psz((IntPtr)ptr2MessageID));
            }

            XSharp.RT.Functions.MemFree((IntPtr)ptr2MessageID);
            return cConvId;
        }

        /// <summary>Continues or closes the current logon session.</summary>
        /// Visibility: Public Method<br/>
        public virtual bool Logoff()
        {
            // Clears the handle even when the logoff fails, so the finalizer will not try again;
            // with no session it returns true without calling MAPI.
            if (this.hSession != 0)
            {
                this.nError = Classmate_SMApi.Functions.MAPILogoff(this.hSession, 0, 0, 0);
                this.hSession = 0;
                return this.nError == SUCCESS_SUCCESS;
            }
            else
            {
                return true;
            }
        }

        /// <summary>Continues or starts the logon session.</summary>
        /// Original Signature:<br/>
        /// FUNCTION MAPILogon(ulUIParam AS DWORD , lpszProfileName AS PSZ , lpszPassword AS PSZ , flFlags AS DWORD , ulReserved AS DWORD , lplhSession AS PTR) AS DWORD<br/>
        /// Marshaled Parameters:<br/>
        ///    hSession AS DWORD<br/>
        ///    ulUIParam AS DWORD<br/>
        ///    lpszProfileName AS PSZ<br/>
        ///    lpszPassword AS PSZ<br/>
        ///    flFlags AS DWORD<br/>
        ///    ulReserved AS DWORD<br/>
        ///    lplhSession AS PTR<br/>
        /// For more information, please refer to:<br/>
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winmsg/winmsg/mapilogon.asp <br/>
        public virtual unsafe bool Logon(cWindow oParentWindow, string cProfile, string cPassword, uint nFlags)
        {
            // Returns true on success and stores the new handle in hSession.
            uint _hWnd = this._GethWnd(oParentWindow);
            __Psz pszProfile, pszPassword;
            uint hNewSession;

            // A session still open is logged off first, so its handle is not lost.
            this.Logoff();

            // Convert the Strings
            pszProfile = XSharp.RT.Functions.StringAlloc(cProfile);
            pszPassword = XSharp.RT.Functions.StringAlloc(cPassword);

            // Call External MAPI Implementation
            this.nError = Classmate_SMApi.Functions.MAPILogon(_hWnd, pszProfile, pszPassword, nFlags, 0, &hNewSession);
            // The handle is copied even when the call fails, so IsLoggedOn follows whatever MAPI
            // wrote into it.
            this.hSession = hNewSession;
            XSharp.RT.Functions.MemFree((IntPtr)pszProfile);
            XSharp.RT.Functions.MemFree((IntPtr)pszPassword);

            return this.nError == SUCCESS_SUCCESS;
        }

        /// <summary>Continues or starts the MAPIReadMail.</summary>
        /// Original Signature:<br/>
        /// FUNCTION MAPIReadMail(lhSession AS DWORD , ulUIParam AS DWORD , lpszMessageID AS PSZ , flFlags AS DWORD , ulReserved AS DWORD , lppMessage AS PTR) AS DWORD<br/>
        /// Marshaled Parameters:<br/>
        ///    hSession AS DWORD<br/>
        ///    ulUIParam AS DWORD<br/>
        ///    lpszMessageID AS PSZ<br/>
        ///    flFlags AS DWORD<br/>
        ///    ulReserved AS DWORD<br/>
        ///    lppMessage AS PTR<br/>
        /// For more information, please refer to:<br/>
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winmsg/winmsg/mapireadmail.asp <br/>
        public virtual unsafe cSimpleMAPIMsg ReadMail(cWindow oParentWindow, string cMessageID, uint nFlags)
        {
            // Returns null when the read fails.
            cSimpleMAPIMsg oMessage = null;
            uint _hWnd = this._GethWnd(oParentWindow);
            __Psz pszMessageID = XSharp.RT.Functions.StringAlloc(cMessageID);
            _winMapiMessage* ptrMessage;

            // Call External MAPI Implementation
            this.nError = Classmate_SMApi.Functions.MAPIReadMail(this.hSession, _hWnd, pszMessageID, nFlags, 0, &ptrMessage);
            XSharp.RT.Functions.MemFree((IntPtr)pszMessageID);

            if (this.nError == SUCCESS_SUCCESS)
            {
                oMessage = new cSimpleMAPIMsg();
                // The message is copied into managed strings and objects before the native buffer
                // below is freed.
                Classmate_SMApi.Functions.MAPIMessage2Obj(ptrMessage, oMessage, cMessageID);
            }

            // Freed through MAPIFreeBuffer even when the call failed.
            Classmate_SMApi.Functions.MAPIFreeBuffer(ptrMessage);
            return oMessage;
        }

        /// <summary>Continues or does a MAPIFindNext combined with a MAPIReadMail for the first hit.</summary>
        /// Original Signature:<br/>
        /// FUNCTION MAPIFindNext(lhSession AS DWORD , ulUIParam AS DWORD , lpszMessageType AS PSZ , lpszSeedMessageID AS PSZ , flFlags AS DWORD , ulReserved AS DWORD , lpszMessageID AS PSZ) AS DWORD<br/>
        /// Marshaled Parameters:<br/>
        ///    hSession AS DWORD<br/>
        ///    ulUIParam AS DWORD<br/>
        ///    lpszMessageType AS PSZ<br/>
        ///    lpszSeedMessageID AS PSZ<br/>
        ///    flFlags AS DWORD<br/>
        ///    ulReserved AS DWORD<br/>
        ///    lpszMessageID AS PSZ<br/>
        /// For more information, please refer to:<br/>
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winmsg/winmsg/mapifindnext.asp <br/>
        public virtual cSimpleMAPIMsg ReadNextMail(cWindow oParentWindow, string cFilter, uint nFindFlags, uint nReadFlags)
        {
            string cConversationID = "";

            // An empty seed starts the search from the first message matching the filter.
            cConversationID = this.FindNext(oParentWindow, cFilter, "", nFindFlags);

            // An empty ID covers both "no more messages" and a failed call; nError tells them
            // apart.
            if (cConversationID == "")
            {
                return null;
            }
            else
            {
                return this.ReadMail(oParentWindow, cConversationID, nReadFlags);
            }
        }

        /// <summary>Continues or starts the MAPIResolveName.</summary>
        /// Original Signature:<br/>
        /// FUNCTION MAPIResolveName(lhSession AS DWORD , ulUIParam AS DWORD , lpszName AS PSZ , flFlags AS DWORD , ulReserved AS DWORD , lppRecip AS PTR) AS DWORD<br/>
        /// Marshaled Parameters:<br/>
        ///    hSession AS DWORD<br/>
        ///    ulUIParam AS DWORD<br/>
        ///    lpszName AS PSZ<br/>
        ///    flFlags AS DWORD<br/>
        ///    ulReserved AS DWORD<br/>
        ///    lppRecip AS PTR<br/>
        /// For more information, please refer to:<br/>
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winmsg/winmsg/mapiresolvename.asp <br/>
        public virtual unsafe bool ResolveName(cWindow oParentWindow, cSimpleMAPIRecipient oRecipient, uint nFlags)
        {
            // Looks up oRecipient.cName and, on success, overwrites its name and address with the
            // values MAPI returns; null fields leave the current values as they are.
            uint _hWnd = this._GethWnd(oParentWindow);
            __Psz pszName = XSharp.RT.Functions.StringAlloc(oRecipient.cName);
            _winMapiRecipDesc* ptrRecip;

            this.nError = Classmate_SMApi.Functions.MAPIResolveName(this.hSession, _hWnd, pszName, nFlags, 0, &ptrRecip);
            XSharp.RT.Functions.MemFree((IntPtr)pszName);

            if (this.nError == SUCCESS_SUCCESS)
            {
                if (ptrRecip->lpszName != default(__Psz))
                {
                    oRecipient.cName = XSharp.RT.Functions.Psz2String(ptrRecip->lpszName);
                }
                if (ptrRecip->lpszAddress != default(__Psz))
                {
                    oRecipient.cAddress = XSharp.RT.Functions.Psz2String(ptrRecip->lpszAddress);
                }
            }
            // MAPI owns the returned descriptor, so it is released through MAPIFreeBuffer and not
            // the module's own free routines.
            Classmate_SMApi.Functions.MAPIFreeBuffer(ptrRecip);
            return this.nError == SUCCESS_SUCCESS;
        }
    }

    /// <summary>
    /// The managed form of one attachment, turned into a native entry by SetMAPIFileDesc.
    /// </summary>
    public class cSimpleMAPIFileAttachment
    {
        /// <summary>The File Path</summary>
        public string cFile;
        /// <summary>The Position in the Text</summary>
        public int nPosition;
        /// <summary>Flags.</summary>
        public uint nFlags;

        /// <summary>Default Constructor.</summary>
        [XSharp.Internal.ClipperCallingConvention(new string[] { "cFullFileName", "nPosition", "nFlags" })]
        public cSimpleMAPIFileAttachment(params __Usual[] args)
        {
            // Uses the Clipper calling convention, so any argument left out or NIL takes its
            // default: an empty path, position -1 and flags 0.
            int nArgs = args != null ? args.Length : 0;
            __Usual cFullFileName = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual nPosition = nArgs >= 2 ? args[1] : __Usual._NIL;
            __Usual nFlags = nArgs >= 3 ? args[2] : __Usual._NIL;

            XSharp.RT.Functions.Default(ref cFullFileName, "");
            XSharp.RT.Functions.Default(ref nPosition, -1);
            XSharp.RT.Functions.Default(ref nFlags, 0);
            this.cFile = (string)cFullFileName;
            this.nPosition = (int)nPosition;
            this.nFlags = (uint)nFlags;
        }
    }
}
