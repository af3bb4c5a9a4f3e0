/*
 * Stand-in for the capture card's native driver ADGraber.dll, which is not available here.
 * It exports only the calls that RennoRex makes and answers them as a card with light on its
 * input would: every answer goes through the registered callback on the calling thread.
 * The light comes from the environment variable ADGRABER_GRATINGS, a comma-separated list of
 * column:row pairs (e.g. 1000:100,3000:125); each adds a two-dimensional Gaussian bump at that
 * column and row. Unset, the frames are dark.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*DataFun)(unsigned long long add, int nlength);

#define HEADER_BYTES 256
#define DARK_SAMPLE 8192
#define BUMP_HEIGHT 8000.0
#define BUMP_SIGMA_COL 3.0
#define BUMP_SIGMA_ROW 12.0
#define VERSION_POS 30

static const char m_szVersion[] = "ADGraber-stub01";

static DataFun m_fun = NULL;
static int m_bInit = 0;
static int m_nWidth = 0;
static int m_nHeight = 0;
static int m_nRecvByte = 0;
static int m_nDelay = 0;
static int m_nSpenEN = 0;
static int m_nChNum = 0;
static int m_nPluseWidth = 0;
static int m_nFbgNum = 0;
static int m_nFbgAddre[20000];
static unsigned char m_byOptical[1024];

void Adgraber_Init(void) { m_bInit = 1; }
void Adgraber_Release(void) { m_bInit = 0; }
void Adgraber_SetDelegateFun(DataFun fun) { m_fun = fun; }
int Adgraber_Connect(void) { return m_bInit ? 1 : 0; }
void Adgraber_ListenConnect(void) { }
void Adgraber_SetImageSize(int nwidth, int nheight) { m_nWidth = nwidth; m_nHeight = nheight; }
void Adgraber_SetDelay(int ndelay) { m_nDelay = ndelay; }
void Adgraber_SetSpen_EN(int enabled) { m_nSpenEN = enabled; }
void Adgraber_SetCHNum(int nChnum) { m_nChNum = nChnum; }
void Adgraber_Setplusewidth(int nplusewidth) { m_nPluseWidth = nplusewidth; }
void Adgraber_SetfbgNum(int nfbgnum) { m_nFbgNum = nfbgnum; }
void Adgraber_SetRecvByte(int nRecvByte) { m_nRecvByte = nRecvByte; }
void Adgraber_Stop(void) { }

void Adgraber_SetfbgAddre(int nPeakPos, int nIndex)
{
    if (nIndex >= 0 && nIndex < 20000)
    {
        m_nFbgAddre[nIndex] = nPeakPos;
    }
}

void Adgraber_SetOpticalData(int value, int npos)
{
    if (npos >= 0 && npos < (int)sizeof(m_byOptical))
    {
        m_byOptical[npos] = (unsigned char)value;
    }
}

static unsigned char *NewReply(void)
{
    return (unsigned char *)calloc(m_nRecvByte > 0 ? m_nRecvByte : 1, 1);
}

static void Answer(unsigned char *pData)
{
    if (m_fun != NULL && m_nRecvByte > 0)
    {
        m_fun((unsigned long long)(size_t)pData, m_nRecvByte);
    }
    free(pData);
}

/* The reply to a parameter frame carries the card's version text. */
void Adgraber_SendOpticalData(void)
{
    unsigned char *pData = NewReply();
    if (m_nRecvByte >= VERSION_POS + (int)strlen(m_szVersion))
    {
        memcpy(pData + VERSION_POS, m_szVersion, strlen(m_szVersion));
    }
    Answer(pData);
}

/* One frame: header, then the image row by row, two bytes a 14-bit sample (high 6 bits first). */
static void GrabFrame(void)
{
    unsigned char *pData = NewReply();
    int nPixels = (m_nRecvByte - HEADER_BYTES) / 2;
    double *pLight = (double *)calloc(nPixels > 0 ? nPixels : 1, sizeof(double));
    const char *strGratings = getenv("ADGRABER_GRATINGS");
    int nCol, nRow, nUsed;
    /* The header echoes what the card was told for this frame. */
    int nHeader[] = { m_nChNum, m_nDelay, m_nPluseWidth, m_nSpenEN, m_nFbgNum };
    memcpy(pData, nHeader, sizeof(nHeader));
    while (strGratings != NULL && sscanf(strGratings, " %d : %d%n", &nCol, &nRow, &nUsed) == 2)
    {
        for (int i = 0; i < m_nHeight; i++)
        {
            double dblRow = exp(-(i - nRow) * (i - nRow) / (2 * BUMP_SIGMA_ROW * BUMP_SIGMA_ROW));
            for (int j = nCol - 20; j <= nCol + 20; j++)
            {
                if (j >= 0 && j < m_nWidth && i * m_nWidth + j < nPixels)
                {
                    pLight[i * m_nWidth + j] += BUMP_HEIGHT * dblRow * exp(-(j - nCol) * (j - nCol) / (2 * BUMP_SIGMA_COL * BUMP_SIGMA_COL));
                }
            }
        }
        strGratings = strchr(strGratings + nUsed, ',');
        strGratings = strGratings != NULL ? strGratings + 1 : NULL;
    }
    for (int k = 0; k < nPixels; k++)
    {
        int nSample = DARK_SAMPLE + (int)lround(pLight[k]);
        if (nSample > 16383)
        {
            nSample = 16383;
        }
        pData[HEADER_BYTES + 2 * k] = (unsigned char)(nSample >> 8);
        pData[HEADER_BYTES + 2 * k + 1] = (unsigned char)(nSample & 0xFF);
    }
    free(pLight);
    Answer(pData);
}

int Adgraber_CheckAD(void)
{
    GrabFrame();
    return 0;
}

void Adgraber_GrabImage(void)
{
    GrabFrame();
}
