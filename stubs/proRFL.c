/* Stand-in for the ProUSB encoder's proRFL.dll (see README): only the functions ProUSB calls.
   The encoder is the folder named by PRORFL_ENCODER, plugged in when it exists. A card lies on it when
   the folder holds a file "card": its first line is the card's T5557 id, its second the data last written;
   a read-only file is a write-protected card. Like the USB device, it opens once: initializeUSB fails until
   CloseUSB. */
#include <stdio.h>
#include <string.h>
#include <stdlib.h>
#include <sys/stat.h>

static char path[4096];
static char id[64], data[256];
static int opened;

/* Reads the card on the encoder into id and data; not 0 when there is none. */
static int load_card(void)
{
    snprintf(path, sizeof path, "%s/card", getenv("PRORFL_ENCODER") ? getenv("PRORFL_ENCODER") : "");
    FILE *f = fopen(path, "r");
    if (!f)
        return 1;
    id[0] = data[0] = 0;
    fscanf(f, "%63s %255s", id, data);
    fclose(f);
    return 0;
}

int initializeUSB(unsigned char usbType)
{
    struct stat st;
    const char *encoder = getenv("PRORFL_ENCODER");
    if (opened || !(encoder && stat(encoder, &st) == 0 && S_ISDIR(st.st_mode)))
        return 1;
    opened = 1;
    return 0;
}

void CloseUSB(unsigned char usbType)
{
    opened = 0;
}

int Buzzer(unsigned char usbType, unsigned char t)
{
    fprintf(stderr, "proRFL: beep (%d)\n", t);
    return 0;
}

int ReadCard(unsigned char usbType, char *buffData)
{
    if (load_card())
        return 1;
    strcpy(buffData, data[0] ? data : "5010000000000000000000000000000000"); /* a blank card */
    return 0;
}

int ReadCardID_T5557(unsigned char usbType, char *buffData)
{
    if (load_card())
        return 1;
    strcpy(buffData, id);
    return 0;
}

int GuestCard(unsigned char usbType, int dlsCoID, unsigned char CardNo, unsigned char dai, unsigned char LLock,
              unsigned char pdoors, const char *BDate, const char *EDate, const char *LockNo, char *cardHexStr)
{
    struct stat st;
    if (load_card())
        return 1;
    sprintf(cardHexStr, "551%02X%02X%02X%02X%.10s%.10s%.8s", CardNo, dai, LLock, pdoors, BDate, EDate, LockNo);
    FILE *f = stat(path, &st) == 0 && (st.st_mode & S_IWUSR) ? fopen(path, "w") : NULL;
    if (!f)
        return 2;
    fprintf(f, "%s\n%s\n", id, cardHexStr);
    fclose(f);
    return 0;
}
