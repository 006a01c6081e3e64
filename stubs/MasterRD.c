/* Stand-in for the card reader and its maker's MasterRD.dll, which these machines lack: a reader
   with at most one Mifare 1K card in its field. The card is the 1024-byte file named by the
   environment variable MASTERRD_CARD (16 sectors of 4 blocks of 16 bytes; block 0 starts with
   the 4-byte serial number; the last block of each sector, its trailer, starts with key A).
   Every function returns 0 for success and non-zero for failure. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static unsigned char card[1024];
static int port_open, present, selected, authenticated = -1;

short rf_init_com(short port, int baud)
{
	port_open = port >= 1 && baud > 0;
	return !port_open;
}

/* Reads the card afresh; a new request drops the last selection and authentication. */
short rf_request(short icdev, unsigned char model, unsigned short *TagType)
{
	const char *name = getenv("MASTERRD_CARD");
	FILE *f = port_open && name ? fopen(name, "rb") : NULL;
	present = f && fread(card, 1, sizeof card, f) == sizeof card;
	selected = 0;
	authenticated = -1;
	if (f)
		fclose(f);
	if (present)
		*TagType = 0x0004;
	return !present;
}

short rf_anticoll(short icdev, unsigned char bcnt, unsigned char *snr, unsigned char *len)
{
	if (!present)
		return 1;
	memcpy(snr, card, 4);
	*len = 4;
	return 0;
}

short rf_select(short icdev, unsigned char *snr, unsigned char srclen, unsigned char *size)
{
	selected = present && memcmp(snr, card, 4) == 0;
	return !selected;
}

/* Key A (model 0x60) that matches the trailer of the block's sector authenticates that sector. */
short rf_M1_authentication2(short icdev, unsigned char model, unsigned char block, unsigned char *key)
{
	int trailer = (block / 4 * 4 + 3) * 16;
	authenticated = selected && model == 0x60 && block < 64 && memcmp(key, card + trailer, 6) == 0 ? block / 4 : -1;
	return authenticated < 0;
}

short rf_M1_write(short icdev, unsigned char block, unsigned char *buff)
{
	FILE *f;
	if (block == 0 || block > 63 || block / 4 != authenticated || !(f = fopen(getenv("MASTERRD_CARD"), "r+b")))
		return 1;
	memcpy(card + block * 16, buff, 16);
	fseek(f, block * 16, SEEK_SET);
	fwrite(buff, 1, 16, f);
	return fclose(f) != 0;
}
