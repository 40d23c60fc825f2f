/* Stand-in for ArgoxAS8150_Dll.dll, the Argox AS8150 barcode scanner's library: no device here.
   The barcodes scanned are the lines of the text file named by ARGOX_BARCODES (default
   argox_barcodes.txt in the working directory), one barcode a line; lines appended later are
   scanned later. The caller's buffer is 1024 bytes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Lines handed out since Initialize; -1 when not initialized. */
static int handed_out = -1;

short Initialize(short ComPortNumber)
{
    if (ComPortNumber < 1) return 1;
    handed_out = 0;
    return 0;
}

short Deinitialize(void)
{
    handed_out = -1;
    return 0;
}

/* Copies the next line not yet handed out; 1 when none is waiting, 2 before Initialize. */
short GetBarcode(short nPort, char *OutbarCode)
{
    const char *path = getenv("ARGOX_BARCODES");
    char line[1024];
    int line_number = 0;
    FILE *f;
    OutbarCode[0] = 0;
    if (handed_out < 0) return 2;
    if (!(f = fopen(path && *path ? path : "argox_barcodes.txt", "r"))) return 1;
    while (fgets(line, sizeof line, f))
    {
        if (line_number++ < handed_out) continue;
        line[strcspn(line, "\r\n")] = 0;
        strcpy(OutbarCode, line);
        handed_out++;
        fclose(f);
        return 0;
    }
    fclose(f);
    return 1;
}
