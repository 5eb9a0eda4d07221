/*
 * Stand-in for the CT-API of a card terminal (CTORG32.dll / CTORG64.dll, a device that can't be
 * had here), built as libCTORG64.so and libCTORG32.so. One terminal on the port CTAPI_PORT
 * (default 1). The cards are the files in the folder CTAPI_CARDS, in name order; each CT_init
 * lays them in again and each REQUEST ICC takes the next. A ".kvk" file holds the KVK data, a
 * ".egk" file the files of an eGK, each as its short file id (0x81 EF.PD, 0x82 EF.VD, 0x8C
 * EF.StatusVD), a 2-byte big-endian length and the data.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CARD_NONE 0
#define CARD_KVK 1
#define CARD_EGK 2
#define MAX_CARD 8192

static int opened = 0;
static struct dirent **cards = NULL;
static int card_count = 0;
static int next_card = 0;
static int card_type = CARD_NONE;
static unsigned char card[MAX_CARD];
static int card_size = 0;

static int port(void)
{
    const char *text = getenv("CTAPI_PORT");
    return text ? atoi(text) : 1;
}

static int is_card(const struct dirent *entry)
{
    return entry->d_name[0] != '.' && (strstr(entry->d_name, ".kvk") || strstr(entry->d_name, ".egk"));
}

static int load_card(const char *name)
{
    char path[4096];
    const char *folder = getenv("CTAPI_CARDS");
    FILE *file;
    snprintf(path, sizeof path, "%s/%s", folder ? folder : ".", name);
    file = fopen(path, "rb");
    if (!file)
        return CARD_NONE;
    card_size = (int)fread(card, 1, MAX_CARD, file);
    fclose(file);
    return strstr(name, ".kvk") ? CARD_KVK : CARD_EGK;
}

static signed char answer(const unsigned char *data, int size, unsigned char sw1, unsigned char sw2, int *lenr, unsigned char *response)
{
    if (size + 2 > *lenr)
        return -11; /* ERR_MEMORY */
    if (size > 0)
        memcpy(response, data, size);
    response[size] = sw1;
    response[size + 1] = sw2;
    *lenr = size + 2;
    return 0;
}

signed char CT_init(int ctn, int pn)
{
    const char *folder = getenv("CTAPI_CARDS");
    if (ctn != port())
        return -1; /* ERR_INVALID */
    /* each opening lays the cards of the folder in again */
    for (; card_count > 0; card_count--)
        free(cards[card_count - 1]);
    free(cards);
    cards = NULL;
    card_count = scandir(folder ? folder : ".", &cards, is_card, alphasort);
    if (card_count < 0)
        card_count = 0;
    next_card = 0;
    opened = 1;
    return 0;
}

signed char CT_close(int ctn)
{
    if (ctn != port() || !opened)
        return -1;
    opened = 0;
    return 0;
}

signed char CT_data(int ctn, int *dad, int *sad, int lenc, unsigned char *command, int *lenr, unsigned char *response)
{
    static const unsigned char aid_kvk[] = { 0xD2, 0x76, 0x00, 0x00, 0x01, 0x01 };
    static const unsigned char aid_egk[] = { 0xD2, 0x76, 0x00, 0x00, 0x01, 0x02 };
    unsigned char cla, ins, p1;
    int i;

    if (ctn != port() || !opened || lenc < 4)
        return -1;
    cla = command[0];
    ins = command[1];
    p1 = command[2];

    if (cla == 0x20 && ins == 0x11) /* RESET CT */
        return answer(NULL, 0, 0x90, 0x00, lenr, response);
    if (cla == 0x20 && ins == 0x12) /* REQUEST ICC */
    {
        card_type = next_card < card_count ? load_card(cards[next_card++]->d_name) : CARD_NONE;
        if (card_type == CARD_KVK)
            return answer(NULL, 0, 0x90, 0x00, lenr, response);
        if (card_type == CARD_EGK)
            return answer(NULL, 0, 0x90, 0x01, lenr, response);
        return answer(NULL, 0, 0x62, 0x00, lenr, response);
    }
    if (cla == 0x20 && ins == 0x15) /* EJECT ICC */
    {
        card_type = CARD_NONE;
        return answer(NULL, 0, 0x90, 0x00, lenr, response);
    }
    if (card_type == CARD_NONE)
        return answer(NULL, 0, 0x64, 0x00, lenr, response);
    if (ins == 0xA4) /* SELECT by AID */
    {
        const unsigned char *aid = card_type == CARD_KVK ? aid_kvk : aid_egk;
        if (lenc >= 11 && memcmp(command + 5, aid, 6) == 0)
            return answer(NULL, 0, 0x90, 0x00, lenr, response);
        return answer(NULL, 0, 0x6A, 0x82, lenr, response);
    }
    if (ins == 0xB0) /* READ BINARY */
    {
        if (card_type == CARD_KVK && p1 == 0x00)
            return answer(card, card_size, 0x90, 0x00, lenr, response);
        for (i = 0; card_type == CARD_EGK && i + 3 <= card_size;)
        {
            int size = (card[i + 1] << 8) | card[i + 2];
            if (card[i] == p1 && i + 3 + size <= card_size)
                return answer(card + i + 3, size, 0x90, 0x00, lenr, response);
            i += 3 + size;
        }
        return answer(NULL, 0, 0x6A, 0x82, lenr, response);
    }
    if (ins == 0x0E) /* ERASE BINARY, as the reader sends it to end a card */
        return answer(NULL, 0, 0x90, 0x00, lenr, response);
    return answer(NULL, 0, 0x6D, 0x00, lenr, response);
}
