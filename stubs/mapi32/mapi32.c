/* Stand-in for MAPI32.DLL, the Simple MAPI mail system: a plain mail system on files.
 * The profile name is the path of a mailbox folder; each message is a file <ID>.msg in it, made of
 * header lines (Subject:, From:, To:, Cc:, Bcc:, Type:, Date:, Flags:, Attach:), an empty line and
 * the note text; the address book is the file "addressbook", one "Name <address>" a line.
 * There are no windows: ulUIParam is not used. */
#define _GNU_SOURCE
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t ULONG;

#define SUCCESS_SUCCESS 0
#define MAPI_E_FAILURE 2
#define MAPI_E_LOGIN_FAILURE 3
#define MAPI_E_TOO_MANY_SESSIONS 8
#define MAPI_E_ATTACHMENT_NOT_FOUND 11
#define MAPI_E_UNKNOWN_RECIPIENT 14
#define MAPI_E_NO_MESSAGES 16
#define MAPI_E_INVALID_MESSAGE 17
#define MAPI_E_INVALID_SESSION 19
#define MAPI_E_AMBIGUOUS_RECIPIENT 21
#define MAPI_E_INVALID_RECIPS 25

#define MAPI_ORIG 0
#define MAPI_TO 1
#define MAPI_CC 2
#define MAPI_BCC 3
#define MAPI_UNREAD 1
#define MAPI_UNREAD_ONLY 0x20
#define MAPI_PEEK 0x80

typedef struct {
    ULONG ulReserved, ulRecipClass;
    char *lpszName, *lpszAddress;
    ULONG ulEIDSize;
    void *lpEntryID;
} MapiRecipDesc;

typedef struct {
    ULONG ulReserved, flFlags;
    int32_t nPosition;
    char *lpszPathName, *lpszFileName;
    void *lpFileType;
} MapiFileDesc;

typedef struct {
    ULONG ulReserved;
    char *lpszSubject, *lpszNoteText, *lpszMessageType, *lpszDateReceived, *lpszConversationID;
    ULONG flFlags;
    MapiRecipDesc *lpOriginator;
    ULONG nRecipCount;
    MapiRecipDesc *lpRecips;
    ULONG nFileCount;
    MapiFileDesc *lpFiles;
} MapiMessage;

/* The mailbox folder of each session; a session handle is its index plus one. */
static char *sessions[64];

static const char *folder(ULONG lhSession)
{
    return lhSession >= 1 && lhSession <= 64 ? sessions[lhSession - 1] : NULL;
}

static const char *str(const char *s)
{
    return s ? s : "";
}

/* Splits "Name <address>" in place; without the angle brackets it is all name. */
static void split(char *s, char **name, char **address)
{
    char *lt = strchr(s, '<'), *end;
    *name = s;
    *address = NULL;
    if (!lt)
        return;
    *address = lt + 1;
    if ((end = strchr(lt, '>')))
        *end = 0;
    for (end = lt; end > s && end[-1] == ' '; end--)
        ;
    *end = 0;
}

/* Loads a message file into one block, as MAPIReadMail hands it out: the message, its originator,
 * recipients and attachments, then the file's text, cut up in place. */
static MapiMessage *load(const char *dir, const char *id)
{
    char path[4096], *line, *next, *value;
    size_t size, lines = 1, front;
    MapiMessage *m;
    MapiRecipDesc *r;
    FILE *f;
    int c;

    snprintf(path, sizeof path, "%s/%s.msg", dir, id);
    if (!(f = fopen(path, "rb")))
        return NULL;
    while ((c = fgetc(f)) != EOF)
        lines += c == '\n';
    size = ftell(f);
    rewind(f);
    front = sizeof(MapiMessage) + (lines + 1) * sizeof(MapiRecipDesc) + lines * sizeof(MapiFileDesc);
    m = calloc(1, front + size + 1);
    if (!m || fread((char *)m + front, 1, size, f) != size) {
        free(m);
        fclose(f);
        return NULL;
    }
    fclose(f);
    r = m->lpOriginator = (MapiRecipDesc *)(m + 1);
    m->lpRecips = r + 1;
    m->lpFiles = (MapiFileDesc *)(r + lines + 1);
    for (line = (char *)m + front; line; line = next) {
        if ((next = strchr(line, '\n')))
            *next++ = 0;
        line[strcspn(line, "\r")] = 0;
        if (!*line) {
            m->lpszNoteText = next ? next : line;
            break;
        }
        if (!(value = strstr(line, ": ")))
            continue;
        *value = 0;
        value += 2;
        if (!strcmp(line, "Subject"))
            m->lpszSubject = value;
        else if (!strcmp(line, "Type"))
            m->lpszMessageType = value;
        else if (!strcmp(line, "Date"))
            m->lpszDateReceived = value;
        else if (!strcmp(line, "Flags"))
            m->flFlags = strtoul(value, NULL, 10);
        else if (!strcmp(line, "From"))
            split(value, &r->lpszName, &r->lpszAddress);
        else if (!strcmp(line, "Attach")) {
            MapiFileDesc *a = &m->lpFiles[m->nFileCount++];
            a->lpszPathName = value;
            a->lpszFileName = strrchr(value, '/') ? strrchr(value, '/') + 1 : value;
            a->nPosition = -1;
        } else {
            ULONG class = !strcmp(line, "To") ? MAPI_TO : !strcmp(line, "Cc") ? MAPI_CC : !strcmp(line, "Bcc") ? MAPI_BCC : MAPI_ORIG;
            if (class != MAPI_ORIG) {
                MapiRecipDesc *to = &m->lpRecips[m->nRecipCount++];
                to->ulRecipClass = class;
                split(value, &to->lpszName, &to->lpszAddress);
            }
        }
    }
    return m;
}

/* Writes a message file: the header lines, an empty line and the note text. */
static ULONG save(const char *dir, const char *id, const MapiMessage *m)
{
    static const char *keys[] = { "From", "To", "Cc", "Bcc" };
    const MapiRecipDesc *r = m->lpOriginator;
    char path[4096];
    ULONG i;
    FILE *f;

    snprintf(path, sizeof path, "%s/%s.msg", dir, id);
    if (!(f = fopen(path, "wb")))
        return MAPI_E_FAILURE;
    if (m->lpszSubject)
        fprintf(f, "Subject: %s\n", m->lpszSubject);
    if (r && (r->lpszName || r->lpszAddress))
        fprintf(f, "From: %s <%s>\n", str(r->lpszName), str(r->lpszAddress));
    for (i = 0; i < m->nRecipCount; i++) {
        r = &m->lpRecips[i];
        fprintf(f, "%s: %s <%s>\n", keys[r->ulRecipClass == MAPI_CC || r->ulRecipClass == MAPI_BCC ? r->ulRecipClass : MAPI_TO],
                str(r->lpszName), str(r->lpszAddress));
    }
    if (m->lpszMessageType)
        fprintf(f, "Type: %s\n", m->lpszMessageType);
    if (m->lpszDateReceived)
        fprintf(f, "Date: %s\n", m->lpszDateReceived);
    fprintf(f, "Flags: %u\n", m->flFlags);
    for (i = 0; i < m->nFileCount; i++)
        fprintf(f, "Attach: %s\n", m->lpFiles[i].lpszPathName);
    fprintf(f, "\n%s", str(m->lpszNoteText));
    return fclose(f) ? MAPI_E_FAILURE : SUCCESS_SUCCESS;
}

/* Packs n recipients and their strings into one malloc'd block, which MAPIFreeBuffer frees. */
static MapiRecipDesc *pack(const MapiRecipDesc *in, ULONG n)
{
    size_t size = n * sizeof(MapiRecipDesc) + 1;
    MapiRecipDesc *out;
    char *p;
    ULONG i;

    for (i = 0; i < n; i++)
        size += strlen(str(in[i].lpszName)) + strlen(str(in[i].lpszAddress)) + 2;
    if (!(out = calloc(1, size)))
        return NULL;
    for (p = (char *)(out + n), i = 0; i < n; i++) {
        out[i].ulRecipClass = in[i].ulRecipClass;
        p = stpcpy(out[i].lpszName = p, str(in[i].lpszName)) + 1;
        p = stpcpy(out[i].lpszAddress = p, str(in[i].lpszAddress)) + 1;
    }
    return out;
}

/* Finds a recipient in the session's address book: a name that is the same but for case, or the
 * same address, else the one name that contains the text. */
static MapiRecipDesc *lookup(const char *dir, const char *name, const char *address, ULONG *rc)
{
    char path[4096], *line = NULL;
    size_t cap = 0;
    MapiRecipDesc entry = { 0, MAPI_TO, NULL, NULL, 0, NULL }, *exact = NULL, *partial = NULL;
    int partials = 0;
    FILE *f;

    snprintf(path, sizeof path, "%s/addressbook", dir);
    if ((f = fopen(path, "r"))) {
        while (!exact && getline(&line, &cap, f) > 0) {
            line[strcspn(line, "\r\n")] = 0;
            split(line, &entry.lpszName, &entry.lpszAddress);
            if (!*line)
                continue;
            if ((name && !strcasecmp(entry.lpszName, name)) || (address && entry.lpszAddress && !strcasecmp(entry.lpszAddress, address)))
                exact = pack(&entry, 1);
            else if (name && *name && strcasestr(entry.lpszName, name) && !partials++)
                partial = pack(&entry, 1);
        }
        free(line);
        fclose(f);
    }
    if (!exact && partials == 1)
        exact = partial;
    else
        free(partial);
    *rc = exact ? SUCCESS_SUCCESS : partials ? MAPI_E_AMBIGUOUS_RECIPIENT : MAPI_E_UNKNOWN_RECIPIENT;
    return exact;
}

ULONG MAPILogon(ULONG ulUIParam, const char *lpszProfileName, const char *lpszPassword, ULONG flFlags, ULONG ulReserved,
                ULONG *lplhSession)
{
    DIR *d = lpszProfileName && *lpszProfileName ? opendir(lpszProfileName) : NULL;
    ULONG i;

    *lplhSession = 0;
    if (!d)
        return MAPI_E_LOGIN_FAILURE;
    closedir(d);
    for (i = 0; i < 64; i++) {
        if (!sessions[i]) {
            sessions[i] = strdup(lpszProfileName);
            *lplhSession = i + 1;
            return SUCCESS_SUCCESS;
        }
    }
    return MAPI_E_TOO_MANY_SESSIONS;
}

ULONG MAPILogoff(ULONG lhSession, ULONG ulUIParam, ULONG flFlags, ULONG ulReserved)
{
    if (!folder(lhSession))
        return MAPI_E_INVALID_SESSION;
    free(sessions[lhSession - 1]);
    sessions[lhSession - 1] = NULL;
    return SUCCESS_SUCCESS;
}

ULONG MAPIFindNext(ULONG lhSession, ULONG ulUIParam, const char *lpszMessageType, const char *lpszSeedMessageID, ULONG flFlags,
                   ULONG ulReserved, char *lpszMessageID)
{
    const char *dir = folder(lhSession);
    char best[512] = "", id[512];
    struct dirent *e;
    MapiMessage *m;
    DIR *d;

    if (!dir)
        return MAPI_E_INVALID_SESSION;
    if (!(d = opendir(dir)))
        return MAPI_E_FAILURE;
    while ((e = readdir(d))) {
        size_t n = strlen(e->d_name);
        if (n < 5 || n - 4 >= sizeof id || strcmp(e->d_name + n - 4, ".msg"))
            continue;
        snprintf(id, sizeof id, "%.*s", (int)(n - 4), e->d_name);
        if (strcmp(id, str(lpszSeedMessageID)) <= 0 || (*best && strcmp(id, best) >= 0) || !(m = load(dir, id)))
            continue;
        if ((!lpszMessageType || !*lpszMessageType || !strcmp(str(m->lpszMessageType), lpszMessageType)) &&
            (!(flFlags & MAPI_UNREAD_ONLY) || (m->flFlags & MAPI_UNREAD)))
            strcpy(best, id);
        free(m);
    }
    closedir(d);
    if (!*best)
        return MAPI_E_NO_MESSAGES;
    strcpy(lpszMessageID, best);
    return SUCCESS_SUCCESS;
}

ULONG MAPIReadMail(ULONG lhSession, ULONG ulUIParam, const char *lpszMessageID, ULONG flFlags, ULONG ulReserved,
                   MapiMessage **lppMessage)
{
    const char *dir = folder(lhSession);
    MapiMessage *m;

    *lppMessage = NULL;
    if (!dir)
        return MAPI_E_INVALID_SESSION;
    if (!lpszMessageID || !(m = load(dir, lpszMessageID)))
        return MAPI_E_INVALID_MESSAGE;
    if (!(flFlags & MAPI_PEEK) && (m->flFlags & MAPI_UNREAD)) {
        m->flFlags &= ~MAPI_UNREAD;
        save(dir, lpszMessageID, m);
    }
    *lppMessage = m;
    return SUCCESS_SUCCESS;
}

ULONG MAPIDeleteMail(ULONG lhSession, ULONG ulUIParam, const char *lpszMessageID, ULONG flFlags, ULONG ulReserved)
{
    const char *dir = folder(lhSession);
    char path[4096];

    if (!dir)
        return MAPI_E_INVALID_SESSION;
    snprintf(path, sizeof path, "%s/%s.msg", dir, str(lpszMessageID));
    return unlink(path) ? MAPI_E_INVALID_MESSAGE : SUCCESS_SUCCESS;
}

ULONG MAPISendMail(ULONG lhSession, ULONG ulUIParam, const MapiMessage *lpMessage, ULONG flFlags, ULONG ulReserved)
{
    const char *dir = folder(lhSession);
    char path[4096], id[64], date[32];
    time_t now = time(NULL);
    MapiMessage m = *lpMessage;
    ULONG i;

    if (!dir)
        return MAPI_E_INVALID_SESSION;
    if (!m.nRecipCount)
        return MAPI_E_INVALID_RECIPS;
    for (i = 0; i < m.nFileCount; i++)
        if (!m.lpFiles[i].lpszPathName || access(m.lpFiles[i].lpszPathName, F_OK))
            return MAPI_E_ATTACHMENT_NOT_FOUND;
    strftime(date, sizeof date, "%Y/%m/%d %H:%M", localtime(&now));
    m.lpszDateReceived = date;
    m.flFlags = MAPI_UNREAD;
    for (i = 0;; i++) {
        snprintf(id, sizeof id, "%lld%04u", (long long)now, i);
        snprintf(path, sizeof path, "%s/%s.msg", dir, id);
        if (access(path, F_OK))
            return save(dir, id, &m);
    }
}

ULONG MAPIResolveName(ULONG lhSession, ULONG ulUIParam, const char *lpszName, ULONG flFlags, ULONG ulReserved,
                      MapiRecipDesc **lppRecip)
{
    const char *dir = folder(lhSession);
    ULONG rc;

    *lppRecip = NULL;
    if (!dir)
        return MAPI_E_INVALID_SESSION;
    *lppRecip = lookup(dir, str(lpszName), NULL, &rc);
    return rc;
}

/* The address dialog, accepted as filled in: the given recipients, each one whose name resolves
 * with the address book's name and address. */
ULONG MAPIAddress(ULONG lhSession, ULONG ulUIParam, const char *lpszCaption, ULONG nEditFields, const char *lpszLabels,
                  ULONG nRecips, const MapiRecipDesc *lpRecips, ULONG flFlags, ULONG ulReserved, ULONG *lpnNewRecips,
                  MapiRecipDesc **lppNewRecips)
{
    const char *dir = folder(lhSession);
    MapiRecipDesc *found[nRecips + 1], given[nRecips + 1];
    ULONG i, rc;

    *lpnNewRecips = 0;
    *lppNewRecips = NULL;
    if (!dir)
        return MAPI_E_INVALID_SESSION;
    memcpy(given, lpRecips, nRecips * sizeof *given);
    for (i = 0; i < nRecips; i++) {
        if ((found[i] = lpRecips[i].lpszName ? lookup(dir, lpRecips[i].lpszName, NULL, &rc) : NULL)) {
            given[i].lpszName = found[i]->lpszName;
            given[i].lpszAddress = found[i]->lpszAddress;
        }
    }
    *lppNewRecips = pack(given, nRecips);
    *lpnNewRecips = nRecips;
    for (i = 0; i < nRecips; i++)
        free(found[i]);
    return SUCCESS_SUCCESS;
}

/* The details dialog: writes the recipient's class, name and address to standard output. */
ULONG MAPIDetails(ULONG lhSession, ULONG ulUIParam, const MapiRecipDesc *lpRecip, ULONG flFlags, ULONG ulReserved)
{
    const char *dir = folder(lhSession);
    MapiRecipDesc *found;
    ULONG rc;

    if (!dir)
        return MAPI_E_INVALID_SESSION;
    if (!(found = lookup(dir, lpRecip->lpszName, lpRecip->lpszAddress, &rc)))
        return MAPI_E_UNKNOWN_RECIPIENT;
    printf("Class: %u\nName: %s\nAddress: %s\n", lpRecip->ulRecipClass, found->lpszName, found->lpszAddress);
    fflush(stdout);
    free(found);
    return SUCCESS_SUCCESS;
}

ULONG MAPIFreeBuffer(void *pv)
{
    free(pv);
    return SUCCESS_SUCCESS;
}
