/*
 * Stands in for the reader vendor's native SDK (RUANative.dll) that melmelor.dll calls through
 * P/Invoke, together with the USB reader behind it. Mono maps RUANative.dll to this library with
 * the dllmap in melmelor.dll.config.
 *
 * The reader holds the test card described by the file named in RUANATIVE_CARD, one key=value a
 * line:
 *   serial=<reader serial number>      version=<reader version text, e.g. "RP750x 4.2.3">
 *   track1=<track 1 text>  track2=<track 2 text>  track3=<track 3 text>
 *   aid=<hex AID of the card's chip application; without it the card has no chip>
 * No file, or a file without tracks, is a reader with no card: card reads time out.
 *
 * Every answer is computed from the call's input, the card and what was configured before; each
 * reply is a map of RUAParameter names to values, as the real SDK returns them.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*progress_cb)(int message, const char *extra);
typedef void (*response_cb)(char **map, int size);
typedef void (*void_cb)(void);
typedef void (*error_cb)(const char *message);
typedef void (*download_progress_cb)(int current, int total);
typedef void (*download_error_cb)(int error);

#define MAX_PAIRS 24
#define FIELD 512

struct card {
    char serial[FIELD], version[FIELD], track1[FIELD], track2[FIELD], track3[FIELD], aid[FIELD];
};

static struct card card;
static int device_type, connected, public_keys, aids, contactless_aids, contactless_enabled;
static int dol_sizes[5];

/* A reply under construction: alternating keys and values. */
struct reply {
    char *items[MAX_PAIRS * 2];
    int size;
};

static void put(struct reply *r, const char *key, const char *value)
{
    if (r->size + 2 > MAX_PAIRS * 2)
        return;
    r->items[r->size++] = strdup(key);
    r->items[r->size++] = strdup(value);
}

static void send_reply(struct reply *r, response_cb cb)
{
    int i;
    if (cb)
        cb(r->items, r->size);
    for (i = 0; i < r->size; i++)
        free(r->items[i]);
    r->size = 0;
}

static void load_card(void)
{
    const char *path = getenv("RUANATIVE_CARD");
    char line[FIELD * 2];
    FILE *f;

    memset(&card, 0, sizeof card);
    strcpy(card.serial, "RUA00000000");
    strcpy(card.version, "RUANative-stand-in 1.0");
    if (!path || !(f = fopen(path, "r")))
        return;
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '='), *value, *end;
        char *dest = NULL;
        if (!eq)
            continue;
        *eq = 0;
        value = eq + 1;
        end = value + strcspn(value, "\r\n");
        *end = 0;
        if (!strcmp(line, "serial")) dest = card.serial;
        else if (!strcmp(line, "version")) dest = card.version;
        else if (!strcmp(line, "track1")) dest = card.track1;
        else if (!strcmp(line, "track2")) dest = card.track2;
        else if (!strcmp(line, "track3")) dest = card.track3;
        else if (!strcmp(line, "aid")) dest = card.aid;
        if (dest)
            snprintf(dest, FIELD, "%s", value);
    }
    fclose(f);
}

/* Track data goes out as hex of each character less the track's base (32 for track 1, 48 else). */
static void put_track(struct reply *r, const char *data_key, const char *status_key, const char *track, int base)
{
    char hex[FIELD * 2 + 1];
    size_t i, n = strlen(track);
    if (n == 0)
        return;
    for (i = 0; i < n; i++)
        sprintf(hex + 2 * i, "%02X", (unsigned char)(track[i] - base));
    put(r, status_key, "0000");
    put(r, data_key, hex);
}

/* The PAN and expiry of track 2 as EMV tags 5A and 5F24, with the AID (4F) and track 2 (57). */
static void put_chip_tlv(struct reply *r, const char *key, int with_track)
{
    char tlv[FIELD * 3] = "", pan[FIELD] = "";
    const char *sep = strchr(card.track2, '=');
    size_t aid_len = strlen(card.aid) / 2;
    int n = 0;

    n += sprintf(tlv + n, "4F%02X%s", (unsigned)aid_len, card.aid);
    if (sep) {
        size_t pan_len = (size_t)(sep - card.track2);
        memcpy(pan, card.track2, pan_len);
        if (pan_len % 2)
            pan[pan_len++] = 'F';
        pan[pan_len] = 0;
        n += sprintf(tlv + n, "5A%02X%s", (unsigned)(pan_len / 2), pan);
        if (strlen(sep) >= 5)
            n += sprintf(tlv + n, "5F2403%.4s%s", sep + 1, "31");
        if (with_track) {
            char t2[FIELD];
            size_t i, j = 0, len = strlen(card.track2);
            for (i = 0; i < len; i++)
                t2[j++] = card.track2[i] == '=' ? 'D' : card.track2[i];
            if (j % 2)
                t2[j++] = 'F';
            t2[j] = 0;
            n += sprintf(tlv + n, "57%02X%s", (unsigned)(j / 2), t2);
        }
    }
    put(r, key, tlv);
}

static const char *lookup(char **kv, int size, const char *key)
{
    int i;
    for (i = 0; i + 1 < size; i += 2)
        if (kv[i] && !strcmp(kv[i], key))
            return kv[i + 1];
    return NULL;
}

static void config_reply(const char *command, response_cb cb)
{
    struct reply r = {0};
    put(&r, "ResponseCode", connected ? "Success" : "Error");
    put(&r, "Command", command);
    if (!connected)
        put(&r, "ErrorCode", "CardReaderNotConnected");
    send_reply(&r, cb);
}

/* ---- device manager ---- */

int nativeGetDeviceManager(int type)
{
    device_type = type;
    load_card();
    return 1;
}

void nativeEnableLogging(int enable) { (void)enable; }

int nativeRegisterProgressHandler(progress_cb cb) { (void)cb; return 0; }

void nativeActivateDevice(const char *name, const char *address, int comm, void_cb on_connected, error_cb on_error)
{
    /* The reader answers on USB (2) only, at a non-empty address. */
    if (comm != 2 || !address || !*address) {
        if (on_error)
            on_error("No reader at this address");
        return;
    }
    (void)name;
    load_card();
    connected = 1;
    if (on_connected)
        on_connected();
}

void nativeDisconnectDeviceWithError(const char *name, const char *address, int comm, void_cb on_disconnected, error_cb on_error)
{
    (void)name; (void)address; (void)comm; (void)on_error;
    connected = 0;
    if (on_disconnected)
        on_disconnected();
}

int nativeIsReady(void) { return connected ? 0 : 1; }

/* ---- configuration ---- */

int nativeGetDeviceCapabilities(progress_cb p, response_cb cb)
{
    struct reply r = {0};
    (void)p;
    if (!connected) {
        config_reply("GetDeviceCapabilities", cb);
        return 0;
    }
    put(&r, "ResponseCode", "Success");
    put(&r, "Command", "GetDeviceCapabilities");
    put(&r, "ApplicationSerialNumber", card.serial);
    send_reply(&r, cb);
    return 0;
}

void nativeReadVersion(progress_cb p, response_cb cb)
{
    struct reply r = {0};
    char json[FIELD * 2];
    (void)p;
    if (!connected) {
        config_reply("ReadVersion", cb);
        return;
    }
    snprintf(json, sizeof json,
             "{\"hardware_type\":\"%.64s\",\"user_file_version\":[{\"version\":\"%.64s\",\"verflag\":\"1\"}],"
             "\"product_serial_number\":\"%.64s\"}",
             card.version, strchr(card.version, ' ') ? strchr(card.version, ' ') + 1 : card.version, card.serial);
    put(&r, "ResponseCode", "Success");
    put(&r, "Command", "ReadVersion");
    put(&r, "ReaderVersion", card.version);
    put(&r, "ReaderVersionInfo", json);
    send_reply(&r, cb);
}

void nativeClearPublicKeys(progress_cb p, response_cb cb) { (void)p; public_keys = 0; config_reply("ClearPublicKeys", cb); }
void nativeClearAIDSList(progress_cb p, response_cb cb) { (void)p; aids = contactless_aids = 0; config_reply("ClearAIDSList", cb); }
void nativeDisableContactless(progress_cb p, response_cb cb) { (void)p; contactless_enabled = 0; config_reply("DisableContactless", cb); }
void nativeEnableContactless(progress_cb p, response_cb cb) { (void)p; contactless_enabled = 1; config_reply("EnableContactless", cb); }
void nativeSubmitPublicKey(const char *json, progress_cb p, response_cb cb) { (void)p; if (json) public_keys++; config_reply("SubmitPublicKey", cb); }
void nativeSubmitAIDList(char **list, int n, progress_cb p, response_cb cb) { (void)p; (void)list; aids = n; config_reply("SubmitAIDList", cb); }
void nativeSubmitContactlessAIDList(char **list, int n, progress_cb p, response_cb cb) { (void)p; (void)list; contactless_aids = n; config_reply("SubmitContactlessAIDList", cb); }

static void set_dol(int index, const char *command, int n, response_cb cb)
{
    struct reply r = {0};
    dol_sizes[index] = n;
    put(&r, "ResponseCode", connected && n > 0 ? "Success" : "Error");
    put(&r, "Command", command);
    if (!connected || n <= 0)
        put(&r, "ErrorCode", connected ? "DOLNotConfigured" : "CardReaderNotConnected");
    send_reply(&r, cb);
}

void nativeSetAmountDOL(int *list, int n, progress_cb p, response_cb cb) { (void)list; (void)p; set_dol(0, "ConfigureAmountDOLData", n, cb); }
void nativeSetOnlineDOL(int *list, int n, progress_cb p, response_cb cb) { (void)list; (void)p; set_dol(1, "ConfigureOnlineDOLData", n, cb); }
void nativeSetResponseDOL(int *list, int n, progress_cb p, response_cb cb) { (void)list; (void)p; set_dol(2, "ConfigureResponseDOLData", n, cb); }
void nativeSetContactlessOnlineDOL(int *list, int n, progress_cb p, response_cb cb) { (void)list; (void)p; set_dol(3, "ConfigureContactlessOnlineDOLData", n, cb); }
void nativeSetContactlessResponseDOL(int *list, int n, progress_cb p, response_cb cb) { (void)list; (void)p; set_dol(4, "ConfigureContactlessResponseDOLData", n, cb); }

/* The expected DOLs only tell the SDK how to parse later replies; nothing goes to the reader. */
void nativeSetExpectedAmountDOL(int *list, int n) { (void)list; (void)n; }
void nativeSetExpectedOnlineDOL(int *list, int n) { (void)list; (void)n; }
void nativeSetExpectedResponseDOL(int *list, int n) { (void)list; (void)n; }
void nativeSetExpectedContactlessOnlineDOL(int *list, int n) { (void)list; (void)n; }
void nativeSetExpectedContactlessResponseDOL(int *list, int n) { (void)list; (void)n; }

void nativeConfigureContactlessTransactionsOptions(int cvm, int amex, int crypto17, int online_crypto, int online,
                                                   int mag_stripe, int mag_chip, int qvsdc, int msd, int dpas_emv,
                                                   int dpas_msr, int outcome_display_time, progress_cb p, response_cb cb)
{
    (void)cvm; (void)amex; (void)crypto17; (void)online_crypto; (void)online; (void)mag_stripe; (void)mag_chip;
    (void)qvsdc; (void)msd; (void)dpas_emv; (void)dpas_msr; (void)outcome_display_time; (void)p;
    config_reply("ConfigureContactlessTransaction", cb);
}

void nativeConfigureBeep(unsigned char swipe_beep, unsigned char remove_beep, unsigned char start_beep, progress_cb p, response_cb cb)
{
    (void)swipe_beep; (void)remove_beep; (void)start_beep; (void)p;
    config_reply("ConfigureUserInterfaceOptions", cb);
}

void nativeGenerateBeep(progress_cb p, response_cb cb) { (void)p; config_reply("GenerateBeep", cb); }
void nativeResetDevice(progress_cb p, response_cb cb) { (void)p; config_reply("ResetDevice", cb); }
void nativeSendRawCommand(const char *command, progress_cb p, response_cb cb)
{
    struct reply r = {0};
    (void)p;
    put(&r, "ResponseCode", connected && command && *command ? "Success" : "Error");
    put(&r, "Command", "SendRawCommand");
    put(&r, "RawResponse", command ? command : "");
    send_reply(&r, cb);
}

/* ---- transactions ---- */

static void transaction_error(const char *command, const char *error, response_cb cb)
{
    struct reply r = {0};
    put(&r, "ResponseCode", "Error");
    put(&r, "Command", command);
    put(&r, "ErrorCode", error);
    send_reply(&r, cb);
}

void nativeSendCommand(char **kv, int size, progress_cb p, response_cb cb)
{
    const char *tag = lookup(kv, size, "ROAMDATA_TAG");
    const char *command = lookup(kv, size, "Command");
    struct reply r = {0};
    (void)p;

    if (!connected) {
        transaction_error(tag ? tag : "", "READER_NOT_CONNECTED", cb);
        return;
    }
    if (tag && !strcmp(tag, "EMVStartTransaction")) {
        const char *operation = lookup(kv, size, "P2Field");
        int swipe_only = operation && !strcmp(operation, "03");
        if (!*card.track2 && !(*card.aid && !swipe_only)) {
            transaction_error("START_TRANSACTION", "USER_TIMEOUT", cb);
            return;
        }
        put(&r, "ResponseCode", "Success");
        put(&r, "Command", "START_TRANSACTION");
        if (*card.aid && !swipe_only) {
            put(&r, "ResponseType", "STEP1_CHIP_PENDING");
            put_chip_tlv(&r, "TLV_OPERATION_RESPONSE", 0);
        } else {
            put(&r, "ResponseType", "SWIPE_PENDING");
            put_track(&r, "Track1Data", "Track1Status", card.track1, 32);
            put_track(&r, "Track2Data", "Track2Status", card.track2, 48);
            put_track(&r, "Track3Data", "Track3Status", card.track3, 48);
        }
        send_reply(&r, cb);
    } else if (tag && !strcmp(tag, "EMVTransactionData")) {
        /* The card asks to go online (ARQC). */
        put(&r, "ResponseCode", "Success");
        put(&r, "Command", "CONTINUE_TRANSACTION");
        put(&r, "ResponseType", "PENDING");
        put_chip_tlv(&r, "TLV_OPERATION_RESPONSE", 1);
        send_reply(&r, cb);
    } else if (tag && !strcmp(tag, "EMVCompleteTransaction")) {
        /* The card approves (TC, 9F27 40) only when the host answered "00" (hex 3030). */
        const char *host = lookup(kv, size, "AuthorizationResponseCode");
        int approved = host && !strcmp(host, "3030");
        char chip[64];
        snprintf(chip, sizeof chip, "9F2701%s8A02%.4s", approved ? "40" : "00", host && strlen(host) == 4 ? host : "3035");
        put(&r, "ResponseCode", "Success");
        put(&r, "Command", "COMPLETE_TRANSACTION");
        put(&r, "CHIP_DATA", chip);
        put(&r, "TerminalDecisionafterGenerateAC", approved ? "01" : "00");
        send_reply(&r, cb);
    } else if ((tag && !strcmp(tag, "EMVTransactionStop")) || (command && strstr(command, "TransactionStop"))
               || (command && !strcmp(command, "EmvStopTransaction"))) {
        put(&r, "ResponseCode", "Success");
        put(&r, "Command", "FINALIZE_TRANSACTION");
        send_reply(&r, cb);
    } else if (command && !strcmp(command, "EMVFinalApplicationSelection")) {
        put(&r, "ResponseCode", "Success");
        put(&r, "Command", "START_TRANSACTION");
        put(&r, "ResponseType", "STEP1_CHIP_PENDING");
        put_chip_tlv(&r, "TLV_OPERATION_RESPONSE", 0);
        send_reply(&r, cb);
    } else {
        transaction_error(tag ? tag : (command ? command : ""), "InvalidParameters", cb);
    }
}

void nativeCancelLastCommand(void) { }

void nativeWaitForCardRemoval(int ms, progress_cb p, response_cb cb)
{
    struct reply r = {0};
    (void)ms; (void)p;
    put(&r, "ResponseCode", "Success");
    put(&r, "Command", "READER_CANCEL_TRANSACTION");
    send_reply(&r, cb);
}

/* ---- firmware ---- */

static long file_size(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    long n;
    if (!f)
        return -1;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fclose(f);
    return n;
}

unsigned char nativeCheckValidUNSFile(const char *path)
{
    const char *dot = path ? strrchr(path, '.') : NULL;
    return file_size(path) > 0 && dot && (!strcmp(dot, ".uns") || !strcmp(dot, ".UNS"));
}

char *nativeGetUnsFileVersionInfo(const char *path)
{
    static char json[FIELD * 2];
    const char *name = path ? strrchr(path, '/') : NULL;
    snprintf(json, sizeof json, "[{\"file_type\":\"user\",\"version\":\"%.200s\"}]", name ? name + 1 : (path ? path : ""));
    return json;
}

void nativeEnableFirmwareUpdateMode(progress_cb p, response_cb cb) { (void)p; config_reply("EnableFirmwareUpdateMode", cb); }

void nativeUpdateFirmware(const char *path, download_progress_cb on_progress, download_error_cb on_error, void_cb on_complete,
                          int smart, const char *reader_info, int repackage_only)
{
    long total = file_size(path), done;
    (void)smart; (void)reader_info; (void)repackage_only;
    if (total <= 0 || !connected) {
        if (on_error)
            on_error(total <= 0 ? 3 : 5);
        return;
    }
    for (done = 0; done < total; done += 4096)
        if (on_progress)
            on_progress((int)done, (int)total);
    if (on_progress)
        on_progress((int)total, (int)total);
    if (on_complete)
        on_complete();
}

void nativeCancelFirmwareUpdate(void) { }
