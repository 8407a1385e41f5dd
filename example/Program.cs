// Lists the messages of a mailbox through cSimpleMAPI and, given a name, resolves it.
using System;
using Classmate;

// Passed to ReadMail so that listing the mailbox does not mark its messages as read.
const uint MAPI_PEEK = 0x80;

if (args.Length < 1)
{
    Console.WriteLine("usage: example <mailbox folder> [name]");
    return 2;
}

cSimpleMAPI oMapi = new cSimpleMAPI();
if (oMapi.nError != 0)
{
    Console.WriteLine("MAPI not available: " + oMapi.nError + " " + oMapi.ErrorText);
    return 1;
}
if (!oMapi.Logon(null, args[0], "", 0))
{
    Console.WriteLine("Logon failed: " + oMapi.ErrorText);
    return 1;
}

// Each message, from the first on
string cID = oMapi.FindNext(null, "", "", 0);
// FindNext gives "" after the last message, which ends the loop.
while (cID != "")
{
    cSimpleMAPIMsg oMsg = oMapi.ReadMail(null, cID, MAPI_PEEK);
    // A message ReadMail cannot read gives null and is skipped.
    if (oMsg != null)
    {
        Console.WriteLine(cID + "  " + oMsg.cDateReceived + "  " + oMsg.oOriginator.cName + "  " + oMsg.cSubject);
    }
    cID = oMapi.FindNext(null, "", cID, 0);
}

if (args.Length > 1)
{
    cSimpleMAPIRecipient oRecip = new cSimpleMAPIRecipient(args[1]);
    if (oMapi.ResolveName(null, oRecip, 0))
    {
        Console.WriteLine(args[1] + ": " + oRecip.cName + " <" + oRecip.cAddress + ">");
    }
    else
    {
        Console.WriteLine(args[1] + ": " + oMapi.ErrorText);
    }
}

oMapi.Logoff();
return 0;
