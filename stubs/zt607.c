/* Stand-in for zt607.dll, the zt607 magnetic card reader/writer's library: no device here.
   The card in the reader is the text file named by ZT607_CARD (default zt607_card.txt in the
   working directory); its lines 1 to 3 are tracks 1 to 3. Buffers are the caller's, 1024 bytes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SIZE 1024

static const char *card_file(void)
{
    const char *path = getenv("ZT607_CARD");
    return path && *path ? path : "zt607_card.txt";
}

static int port_open(short port, char *err)
{
    if (port >= 1) return 1;
    snprintf(err, SIZE, "Cannot open port %d", port);
    return 0;
}

/* Reads the card's three tracks; returns 0 when there is no card. */
static int load_card(char tracks[3][SIZE])
{
    FILE *f = fopen(card_file(), "r");
    memset(tracks, 0, 3 * SIZE);
    if (!f) return 0;
    for (int i = 0; i < 3 && fgets(tracks[i], SIZE, f); i++) tracks[i][strcspn(tracks[i], "\r\n")] = 0;
    fclose(f);
    return 1;
}

static short read_tracks(short port, char *track1, char *track2, char *track3, char *err)
{
    char tracks[3][SIZE];
    char *out[3] = { track1, track2, track3 };
    if (!port_open(port, err)) return 1;
    if (!load_card(tracks)) { strcpy(err, "No card"); return 2; }
    for (int i = 0; i < 3; i++) if (out[i]) strcpy(out[i], tracks[i]);
    return 0;
}

/* Replaces the tracks given and keeps the others. */
static short write_tracks(short port, const char *track1, const char *track2, const char *track3, char *err)
{
    char tracks[3][SIZE];
    const char *in[3] = { track1, track2, track3 };
    FILE *f;
    if (!port_open(port, err)) return 1;
    load_card(tracks);
    for (int i = 0; i < 3; i++) if (in[i]) snprintf(tracks[i], SIZE, "%s", in[i]);
    if (!(f = fopen(card_file(), "w"))) { snprintf(err, SIZE, "Cannot write %s", card_file()); return 3; }
    fprintf(f, "%s\n%s\n%s\n", tracks[0], tracks[1], tracks[2]);
    fclose(f);
    return 0;
}

/* The device's settings are accepted and change nothing here. */
static short set_value(short port, char *err)
{
    return port_open(port, err) ? 0 : 1;
}

short gMagCard_ReadData2(short nPort, char *Data, char *pchErrMsg) { return read_tracks(nPort, NULL, Data, NULL, pchErrMsg); }
short gMagCard_WriteData2(short nPort, const char *Data, char *pchErrMsg) { return write_tracks(nPort, NULL, Data, NULL, pchErrMsg); }
short gMagCard_ReadData3(short nPort, char *Data, char *pchErrMsg) { return read_tracks(nPort, NULL, NULL, Data, pchErrMsg); }
short gMagCard_WriteData3(short nPort, const char *Data, char *pchErrMsg) { return write_tracks(nPort, NULL, NULL, Data, pchErrMsg); }
short gMagCard_ReadData23(short nPort, char *pchRTrack2, char *pchRTrack3, char *pchErrMsg) { return read_tracks(nPort, NULL, pchRTrack2, pchRTrack3, pchErrMsg); }
short gMagCard_WriteData23(short nPort, const char *pchRTrack2, const char *pchRTrack3, char *pchErrMsg) { return write_tracks(nPort, NULL, pchRTrack2, pchRTrack3, pchErrMsg); }
short gMagCard_ReadData123(short nPort, char *pchRTrack1, char *pchRTrack2, char *pchRTrack3, char *pchErrMsg) { return read_tracks(nPort, pchRTrack1, pchRTrack2, pchRTrack3, pchErrMsg); }
short gMagCard_WriteData123(short nPort, const char *pchRTrack1, const char *pchRTrack2, const char *pchRTrack3, char *pchErrMsg) { return write_tracks(nPort, pchRTrack1, pchRTrack2, pchRTrack3, pchErrMsg); }
short gMagCard_WriteData12(short nPort, const char *pchRTrack1, const char *pchRTrack2, char *pchErrMsg) { return write_tracks(nPort, pchRTrack1, pchRTrack2, NULL, pchErrMsg); }
short gMagCard_Reset(short nPort, char *pchErrMsg) { return set_value(nPort, pchErrMsg); }
short gMagCard_SetBaudRate(short nPort, long long nBaudRate, char *pchErrMsg) { return set_value(nPort, pchErrMsg); }
short gMagCard_SetDensity(short nPort, char chDensity, char *pchErrMsg) { return set_value(nPort, pchErrMsg); }
short gMagCard_SetVerifyMode(short nPort, char chVerifyMode, char *pchErrMsg) { return set_value(nPort, pchErrMsg); }
short gMagCard_SetCharSet(short nPort, long long nCharSet, char *pchErrMsg) { return set_value(nPort, pchErrMsg); }

short gMagCard_ReadVersion(short nPort, char *Version, char *pchErrMsg)
{
    if (!port_open(nPort, pchErrMsg)) return 1;
    strcpy(Version, "zt607 stand-in 1.0 (no device)");
    return 0;
}
