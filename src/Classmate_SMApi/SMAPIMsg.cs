using System.Runtime.InteropServices;
using XSharp;

namespace Classmate
{
    /// <summary>Simple MAPI's MapiRecipDesc: one recipient.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct _winMapiRecipDesc
    {
        public uint ulReserved;
        public uint ulRecipClass;
        public __Psz lpszName;
        public __Psz lpszAddress;
        public uint ulEIDSize;
        public void* lpEntryID;
    }

    /// <summary>Simple MAPI's MapiFileDesc: one attachment.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct _winMapiFileDesc
    {
        public uint ulReserved;
        public uint flFlags;
        public int nPosition;
        public __Psz lpszPathName;
        public __Psz lpszFileName;
        public void* lpFileType;
    }

    /// <summary>Simple MAPI's MapiMessage.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct _winMapiMessage
    {
        public uint ulReserved;
        public __Psz lpszSubject;
        public __Psz lpszNoteText;
        public __Psz lpszMessageType;
        public __Psz lpszDateReceived;
        public __Psz lpszConversationID;
        public uint flFlags;
        public _winMapiRecipDesc* lpOriginator;
        public uint nRecipCount;
        public _winMapiRecipDesc* lpRecips;
        public uint nFileCount;
        public _winMapiFileDesc* lpFiles;
    }

    /// <summary>A message as ReadMail returns it.</summary>
    public class cSimpleMAPIMsg
    {
        /// <summary>The Subject</summary>
        public string cSubject;
        /// <summary>The Note Text</summary>
        public string cText;
        /// <summary>The Message Type</summary>
        public string cMessageType;
        /// <summary>The Date Received, as YYYY/MM/DD HH:MM</summary>
        public string cDateReceived;
        /// <summary>The Message ID</summary>
        public string cConversationID;
        /// <summary>Flags.</summary>
        public uint nFlags;
        /// <summary>The Sender</summary>
        public cSimpleMAPIRecipient oOriginator;
        /// <summary>The Recipients, cSimpleMAPIRecipient objects</summary>
        public __Array aRecips;
        /// <summary>The Attachments, cSimpleMAPIFileAttachment objects</summary>
        public __Array aFiles;
    }

    /// <summary>
    /// The managed form of one recipient, turned into a native entry by SetMAPIRecipDesc.
    /// </summary>
    public class cSimpleMAPIRecipient
    {
        /// <summary>The Display Name</summary>
        public string cName;
        /// <summary>The Address</summary>
        public string cAddress;
        /// <summary>The Recipient Class: MAPI_ORIG 0, MAPI_TO 1, MAPI_CC 2, MAPI_BCC 3</summary>
        public uint nClass;

        /// <summary>Default Constructor.</summary>
        [XSharp.Internal.ClipperCallingConvention(new string[] { "cName", "cAddress", "nClass" })]
        public cSimpleMAPIRecipient(params __Usual[] args)
        {
            // Any argument left out or NIL takes its default: empty name and address, MAPI_TO.
            int nArgs = args != null ? args.Length : 0;
            __Usual cName = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual cAddress = nArgs >= 2 ? args[1] : __Usual._NIL;
            __Usual nClass = nArgs >= 3 ? args[2] : __Usual._NIL;

            XSharp.RT.Functions.Default(ref cName, "");
            XSharp.RT.Functions.Default(ref cAddress, "");
            XSharp.RT.Functions.Default(ref nClass, 1);
            this.cName = (string)cName;
            this.cAddress = (string)cAddress;
            this.nClass = (uint)nClass;
        }
    }
}
