/*
 * Exercises cSimpleMAPI against throwaway files. Each test instance makes its own temporary
 * folder, and Registry points REGISTRY_ROOT at a registry tree under it, where keys are folders
 * and values are files. LogOn then writes a mailbox of message files and an address book, and logs
 * a session on to it. The tests drive FindNext, ReadMail, ReadNextMail, DeleteMail, ResolveName,
 * Address, Details and a direct MAPISendMail, then check the results and the error codes left in
 * nError. Dispose removes the folder after each test.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Classmate;
using XSharp;
using Xunit;

// The tests share the loaded library and REGISTRY_ROOT, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class SMAPITests : IDisposable
{
    /// <summary>
    /// MAPI_UNREAD_ONLY limits the search to unread messages; MAPI_PEEK reads a message without
    /// marking it read.
    /// </summary>
    private const uint MAPI_UNREAD_ONLY = 0x20, MAPI_PEEK = 0x80;
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string cRoot = Directory.CreateTempSubdirectory("smapi").FullName;
    /// <summary>
    /// Set only by LogOn; tests that never call LogOn leave it null.
    /// </summary>
    private string cMailbox;

    /// <summary>
    /// Points REGISTRY_ROOT at a registry folder whose Windows Messaging Subsystem key holds
    /// MAPI = cValue; with "" the key has no value, with null there is no key.
    /// </summary>
    private void Registry(string cValue)
    {
        // The folder path mirrors the registry key that the MAPI constructor opens under
        // HKEY_LOCAL_MACHINE.
        string cKey = Path.Combine(this.cRoot, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Windows Messaging Subsystem");
        // With null, only the root is made, so opening the key fails; otherwise the key folder
        // exists, with or without a value.
        Directory.CreateDirectory(cValue != null ? cKey : this.cRoot);
        if (cValue != "" && cValue != null)
        {
            // RegQueryValueExW strips one trailing newline, so the value read back is exactly
            // cValue.
            File.WriteAllText(Path.Combine(cKey, "MAPI"), cValue + "\n");
        }
        // The variable is process-wide, which is why the tests are kept from running in parallel.
        Environment.SetEnvironmentVariable("REGISTRY_ROOT", Path.Combine(this.cRoot, "registry"));
    }

    /// <summary>A mailbox of three messages, the second and third unread, and a session logged on to it.</summary>
    private cSimpleMAPI LogOn()
    {
        // Only "1" lets the constructor load MAPI; "0", an empty value and a missing key all give
        // 1001.
        this.Registry("1");
        this.cMailbox = Directory.CreateDirectory(Path.Combine(this.cRoot, "mailbox")).FullName;
        // Each line is "Name <address>". Two entries both start with "Bob", so resolving "bob" is
        // ambiguous.
        File.WriteAllText(Path.Combine(this.cMailbox, "addressbook"),
            "Ann Baker <ann@example.org>\nBob Carter <bob@example.org>\nBobby Dunn <bobby@example.org>\n");
        // Headers, a blank line, then the body. The file name without ".msg" is the message ID
        // that FindNext returns. Flags 0 marks a read message and 1 an unread one.
        File.WriteAllText(Path.Combine(this.cMailbox, "0001.msg"), "Subject: Old\nFrom: Bob Carter <bob@example.org>\nTo: Ann Baker <ann@example.org>\n"
            + "Type: IPM.Note\nDate: 2026/12/01 09:30\nFlags: 0\n\nRead already.");
        // The Cc line gives recipient class 2, and Attach gives an attachment path; the body keeps
        // its inner newline.
        File.WriteAllText(Path.Combine(this.cMailbox, "0002.msg"), "Subject: Report\nFrom: Bob Carter <bob@example.org>\nTo: Ann Baker <ann@example.org>\n"
            + "Cc: Bobby Dunn <bobby@example.org>\nType: IPM.Report\nDate: 2026/12/02 10:15\nFlags: 1\nAttach: /tmp/report.txt\n\nSee the report.\nBob");
        // This message has no From line, no Date line and an empty body, and it is the last in the
        // mailbox.
        File.WriteAllText(Path.Combine(this.cMailbox, "0003.msg"), "Subject: New\nTo: Ann Baker <ann@example.org>\nType: IPM.Note\nFlags: 1\n\n");
        cSimpleMAPI oMapi = new cSimpleMAPI();
        // The assert sits in the helper, so a failed logon stops the test here rather than in a
        // later call.
        Assert.True(oMapi.Logon(null, this.cMailbox, "", 0));
        return oMapi;
    }

    private static cSimpleMAPIRecipient Recipient(__Array aRecips, int nIndex)
    {
        // The indexer counts from 0; ToObject unwraps the usual before the cast.
        return (cSimpleMAPIRecipient)__Usual.ToObject(aRecips[nIndex]);
    }

    public void Dispose()
    {
        // Deletes the registry and mailbox folders together. REGISTRY_ROOT keeps pointing here
        // until the next test calls Registry again.
        Directory.Delete(this.cRoot, true);
    }

    [Fact]
    public void ConstructorChecksTheRegistryAndLoadsMapi()
    {
        this.Registry("1");
        cSimpleMAPI oMapi = new cSimpleMAPI();
        // nError 0 means the registry check passed and the library was loaded.
        Assert.Equal(0u, oMapi.nError);
    }

    [Fact]
    public void NoCallReachesTheLibraryOnceItIsFreed()
    {
        cSimpleMAPI oMapi = this.LogOn();
        // A second reference keeps the library mapped, so a call through a stale pointer would succeed.
        IntPtr hKeep = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "MAPI32.DLL"));
        // Called directly with an event handler's arguments to unload the library while a session
        // is still logged on.
        Classmate_SMApi.Functions._UnLoadMapiDLL(null, EventArgs.Empty);
        Assert.False(oMapi.Logoff());
        // After the unload, Logoff fails with 1000 instead of calling through the stale entry
        // point.
        Assert.Equal(1000u, oMapi.nError);
        // A new instance loads the library again.
        Assert.Equal(0u, new cSimpleMAPI().nError);
        // Releases the extra reference taken above.
        NativeLibrary.Free(hKeep);
    }

    [Fact]
    public void ConstructorWithoutTheMapiValueGives1001()
    {
        this.Registry(null);
        cSimpleMAPI oMapi = new cSimpleMAPI();
        // For 1001, ErrorText stays empty.
        Assert.Equal(1001u, oMapi.nError);
        Assert.Equal("", oMapi.ErrorText);
        // A key without the MAPI value.
        this.Registry("");
        Assert.Equal(1001u, new cSimpleMAPI().nError);
        // A value other than "1".
        this.Registry("0");
        Assert.Equal(1001u, new cSimpleMAPI().nError);
    }

    [Fact]
    public void LogonAndLogoff()
    {
        cSimpleMAPI oMapi = this.LogOn();
        Assert.True(oMapi.IsLoggedOn);
        // Each logon releases the session before it, so more logons than MAPI has sessions succeed.
        for (int i = 0; i < 64; i++)
        {
            Assert.True(oMapi.Logon(null, this.cMailbox, "", 0));
        }
        // Logoff ends the session, so IsLoggedOn turns false afterwards.
        Assert.True(oMapi.Logoff());
        Assert.False(oMapi.IsLoggedOn);
    }

    [Fact]
    public void LogonToAMissingMailboxFails()
    {
        this.Registry("1");
        cSimpleMAPI oMapi = new cSimpleMAPI();
        // The folder does not exist, so logon fails with 3 and the session stays logged off.
        Assert.False(oMapi.Logon(null, Path.Combine(this.cRoot, "none"), "", 0));
        Assert.Equal(3u, oMapi.nError);
        Assert.StartsWith("There was no default logon", oMapi.ErrorText);
        Assert.False(oMapi.IsLoggedOn);
    }

    [Fact]
    public void FindNextGivesTheNextMessageOfTheType()
    {
        cSimpleMAPI oMapi = this.LogOn();
        // An empty seed gives the first message.
        Assert.Equal("0001", oMapi.FindNext(null, "", "", 0));
        Assert.Equal("0002", oMapi.FindNext(null, "", "0001", 0));
        // With a message type, 0002 is skipped because its type differs, so 0003 follows 0001.
        Assert.Equal("0003", oMapi.FindNext(null, "IPM.Note", "0001", 0));
    }

    [Fact]
    public void ReadMailGivesTheWholeMessage()
    {
        cSimpleMAPI oMapi = this.LogOn();
        cSimpleMAPIMsg oMsg = oMapi.ReadMail(null, "0002", MAPI_PEEK);
        // The conversation ID equals the message ID, and flags 1 match the file's Flags line.
        Assert.Equal(("Report", "See the report.\nBob", "IPM.Report", "2026/12/02 10:15", "0002", 1u),
            (oMsg.cSubject, oMsg.cText, oMsg.cMessageType, oMsg.cDateReceived, oMsg.cConversationID, oMsg.nFlags));
        // The sender comes from From with class 0; To and Cc recipients get classes 1 and 2.
        Assert.Equal(("Bob Carter", "bob@example.org", 0u), (oMsg.oOriginator.cName, oMsg.oOriginator.cAddress, oMsg.oOriginator.nClass));
        Assert.Equal(2u, XSharp.RT.Functions.ALen(oMsg.aRecips));
        Assert.Equal(("Ann Baker", "ann@example.org", 1u), (Recipient(oMsg.aRecips, 0).cName, Recipient(oMsg.aRecips, 0).cAddress, Recipient(oMsg.aRecips, 0).nClass));
        Assert.Equal(("Bobby Dunn", "bobby@example.org", 2u), (Recipient(oMsg.aRecips, 1).cName, Recipient(oMsg.aRecips, 1).cAddress, Recipient(oMsg.aRecips, 1).nClass));
        cSimpleMAPIFileAttachment oFile = (cSimpleMAPIFileAttachment)__Usual.ToObject(oMsg.aFiles[0]);
        // One attachment, taken from the Attach line, with position -1.
        Assert.Equal((1u, "/tmp/report.txt", -1), (XSharp.RT.Functions.ALen(oMsg.aFiles), oFile.cFile, oFile.nPosition));
    }

    [Fact]
    public void ReadNextMailGoesOnToTheNextUnreadMessage()
    {
        cSimpleMAPI oMapi = this.LogOn();
        // The session keeps its place between calls: 0001 is skipped as read, then 0002 and 0003
        // follow.
        Assert.Equal("Report", oMapi.ReadNextMail(null, "", MAPI_UNREAD_ONLY, 0).cSubject);
        Assert.Equal("New", oMapi.ReadNextMail(null, "", MAPI_UNREAD_ONLY, 0).cSubject);
        // Once no unread message is left, the result is null and nError is 16.
        Assert.Null(oMapi.ReadNextMail(null, "", MAPI_UNREAD_ONLY, 0));
        Assert.Equal(16u, oMapi.nError);
    }

    [Fact]
    public void DeleteMailRemovesTheMessage()
    {
        cSimpleMAPI oMapi = this.LogOn();
        // DeleteMail is given the message that ReadMail returned; afterwards the first message is
        // 0002.
        Assert.True(oMapi.DeleteMail(null, oMapi.ReadMail(null, "0001", 0)));
        Assert.Equal("0002", oMapi.FindNext(null, "", "", 0));
    }

    [Fact]
    public void MessagesThatAreNotThere()
    {
        cSimpleMAPI oMapi = this.LogOn();
        // A message ID that does not exist makes ReadMail give null with error 17.
        Assert.Null(oMapi.ReadMail(null, "0009", 0));
        Assert.Equal(17u, oMapi.nError);
        cSimpleMAPIMsg oMsg = new cSimpleMAPIMsg();
        // Only the ID is set, which is enough for DeleteMail to look the message up, and the
        // lookup fails.
        oMsg.cConversationID = "0009";
        Assert.False(oMapi.DeleteMail(null, oMsg));
        // Searching past the last message gives "" with error 16.
        Assert.Equal("", oMapi.FindNext(null, "", "0003", 0));
        Assert.Equal(16u, oMapi.nError);
    }

    [Fact]
    public void ResolveNameFillsNameAndAddress()
    {
        cSimpleMAPI oMapi = this.LogOn();
        // The lowercase partial name "ann" matches a single entry, and the recipient is filled in
        // place.
        cSimpleMAPIRecipient oRecip = new cSimpleMAPIRecipient("ann");
        Assert.True(oMapi.ResolveName(null, oRecip, 0));
        Assert.Equal(("Ann Baker", "ann@example.org"), (oRecip.cName, oRecip.cAddress));
    }

    [Fact]
    public void ResolveNameAmbiguousOrUnknown()
    {
        cSimpleMAPI oMapi = this.LogOn();
        cSimpleMAPIRecipient oRecip = new cSimpleMAPIRecipient("bob");
        Assert.False(oMapi.ResolveName(null, oRecip, 0));
        // An ambiguous name fails with 21 and leaves the recipient unchanged.
        Assert.Equal((21u, "bob", ""), (oMapi.nError, oRecip.cName, oRecip.cAddress));
        Assert.False(oMapi.ResolveName(null, new cSimpleMAPIRecipient("Zed"), 0));
        // A name that matches no entry fails with 14.
        Assert.Equal(14u, oMapi.nError);
    }

    [Fact]
    public void AddressReturnsEveryRecipientResolved()
    {
        cSimpleMAPI oMapi = this.LogOn();
        __Array aRecips = new __Array();
        XSharp.RT.Functions.AAdd(aRecips, new __Usual(new cSimpleMAPIRecipient("ann")));
        XSharp.RT.Functions.AAdd(aRecips, new __Usual(new cSimpleMAPIRecipient("Bobby", "", 2u)));
        // Address resolves every entry in place; the count stays at 2 and each class is kept.
        Assert.True(oMapi.Address(null, "To", 1, aRecips));
        Assert.Equal(2u, XSharp.RT.Functions.ALen(aRecips));
        Assert.Equal(("Ann Baker", "ann@example.org", 1u), (Recipient(aRecips, 0).cName, Recipient(aRecips, 0).cAddress, Recipient(aRecips, 0).nClass));
        Assert.Equal(("Bobby Dunn", "bobby@example.org", 2u), (Recipient(aRecips, 1).cName, Recipient(aRecips, 1).cAddress, Recipient(aRecips, 1).nClass));
    }

    [Fact]
    public void DetailsOfARecipientInTheAddressBook()
    {
        cSimpleMAPI oMapi = this.LogOn();
        // An address alone, with an empty name, is enough to find the entry.
        Assert.True(oMapi.Details(null, new cSimpleMAPIRecipient("", "bob@example.org"), 0));
        Assert.False(oMapi.Details(null, new cSimpleMAPIRecipient("Zed", "zed@example.org"), 0));
        Assert.Equal(14u, oMapi.nError);
    }

    /// <summary>Sends a message through Functions.MAPISendMail, as a calling program builds it.</summary>
    private uint Send(cSimpleMAPI oMapi, __Array aRecips, __Array aFiles)
    {
        // default zeroes every field, so unused pointers and counts stay null and 0.
        _winMapiMessage sMsg = default;
        // Native copies that must be released with MemFree after the send.
        sMsg.lpszSubject = XSharp.RT.Functions.StringAlloc("Sent");
        sMsg.lpszNoteText = XSharp.RT.Functions.StringAlloc("Two files.");
        sMsg.nRecipCount = XSharp.RT.Functions.ALen(aRecips);
        // Builds a native array from the managed recipients; the same count is passed to
        // FreeMAPIRecipDesc afterwards.
        sMsg.lpRecips = (_winMapiRecipDesc*)Classmate_SMApi.Functions.Obj2MAPIRecipDesc(aRecips);
        sMsg.nFileCount = XSharp.RT.Functions.ALen(aFiles);
        sMsg.lpFiles = (_winMapiFileDesc*)Classmate_SMApi.Functions.Obj2MAPIFileDesc(aFiles);
        // Returns the MAPI error code, where 0 means sent.
        uint nError = Classmate_SMApi.Functions.MAPISendMail(oMapi.hSession, 0, &sMsg, 0, 0);
        // The native arrays are freed whatever the send returned.
        Classmate_SMApi.Functions.FreeMAPIRecipDesc(sMsg.lpRecips, sMsg.nRecipCount);
        Classmate_SMApi.Functions.FreeMAPIFileDesc(sMsg.lpFiles, sMsg.nFileCount);
        XSharp.RT.Functions.MemFree((IntPtr)sMsg.lpszSubject);
        XSharp.RT.Functions.MemFree((IntPtr)sMsg.lpszNoteText);
        return nError;
    }

    [Fact]
    public void SentMessageReadsBackWhole()
    {
        cSimpleMAPI oMapi = this.LogOn();
        string cFile1 = Path.Combine(this.cRoot, "a.txt"), cFile2 = Path.Combine(this.cRoot, "b.txt");
        // The attachment files must exist before they are sent.
        File.WriteAllText(cFile1, "a");
        File.WriteAllText(cFile2, "b");
        __Array aRecips = new __Array(), aFiles = new __Array();
        XSharp.RT.Functions.AAdd(aRecips, new __Usual(new cSimpleMAPIRecipient("Ann Baker", "ann@example.org")));
        // Class 3 must survive the round trip.
        XSharp.RT.Functions.AAdd(aRecips, new __Usual(new cSimpleMAPIRecipient("Bob Carter", "bob@example.org", 3u)));
        XSharp.RT.Functions.AAdd(aFiles, new __Usual(new cSimpleMAPIFileAttachment(cFile1)));
        XSharp.RT.Functions.AAdd(aFiles, new __Usual(new cSimpleMAPIFileAttachment(cFile2)));
        Assert.Equal(0u, this.Send(oMapi, aRecips, aFiles));

        // The sent message is stored after 0003, so FindNext seeded with 0003 finds it.
        cSimpleMAPIMsg oMsg = oMapi.ReadMail(null, oMapi.FindNext(null, "", "0003", 0), MAPI_PEEK);
        // The stored message comes back with flags 1, like the unread messages.
        Assert.Equal(("Sent", "Two files.", 1u), (oMsg.cSubject, oMsg.cText, oMsg.nFlags));
        Assert.Equal(("Ann Baker", "ann@example.org", 1u), (Recipient(oMsg.aRecips, 0).cName, Recipient(oMsg.aRecips, 0).cAddress, Recipient(oMsg.aRecips, 0).nClass));
        Assert.Equal(("Bob Carter", "bob@example.org", 3u), (Recipient(oMsg.aRecips, 1).cName, Recipient(oMsg.aRecips, 1).cAddress, Recipient(oMsg.aRecips, 1).nClass));
        Assert.Equal(cFile1, ((cSimpleMAPIFileAttachment)__Usual.ToObject(oMsg.aFiles[0])).cFile);
        Assert.Equal(cFile2, ((cSimpleMAPIFileAttachment)__Usual.ToObject(oMsg.aFiles[1])).cFile);
    }

    [Fact]
    public void SendWithoutRecipientsFails()
    {
        cSimpleMAPI oMapi = this.LogOn();
        // A message with no recipients is refused with 25.
        Assert.Equal(25u, this.Send(oMapi, new __Array(), new __Array()));
    }
}
