/* Stand-in for kernel32's GetPrivateProfileStringA, which Linux lacks, built into libkernel32.so
   for Form1's [DllImport("kernel32")]: reads an ini file as Windows does. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *Trim(char *vText)
{
	char *tEnd;

	while (isspace((unsigned char)*vText))
		vText++;
	tEnd = vText + strlen(vText);
	while (tEnd > vText && isspace((unsigned char)tEnd[-1]))
		*--tEnd = '\0';
	return vText;
}

/* Copies at most vSize - 1 characters of the value, or of the default when the file, section or
   key is missing, and returns how many it copied. Section and key match in any letter case. */
long GetPrivateProfileStringA(const char *vSection, const char *vKey, const char *vDefault,
	char *vReturned, int vSize, const char *vFileName)
{
	char tPath[4096], tLine[4096], *tText, *tMark;
	const char *tValue = vDefault ? vDefault : "";
	int tInSection = 0;
	long tCount = 0;
	FILE *tFile;

	/* The caller builds the path as on Windows, with backslashes. */
	snprintf(tPath, sizeof(tPath), "%s", vFileName);
	for (tText = tPath; *tText; tText++)
		if (*tText == '\\')
			*tText = '/';
	tFile = fopen(tPath, "r");
	while (tFile && fgets(tLine, sizeof(tLine), tFile))
	{
		tText = Trim(tLine);
		if (*tText == '[' && (tMark = strchr(tText, ']')) != NULL)
		{
			*tMark = '\0';
			tInSection = strcasecmp(Trim(tText + 1), vSection) == 0;
		}
		else if (tInSection && (tMark = strchr(tText, '=')) != NULL)
		{
			*tMark = '\0';
			if (strcasecmp(Trim(tText), vKey) == 0)
			{
				tValue = Trim(tMark + 1);
				break;
			}
		}
	}
	while (tCount < vSize - 1 && tValue[tCount] != '\0')
	{
		vReturned[tCount] = tValue[tCount];
		tCount++;
	}
	if (vSize > 0)
		vReturned[tCount] = '\0';
	if (tFile)
		fclose(tFile);
	return tCount;
}
