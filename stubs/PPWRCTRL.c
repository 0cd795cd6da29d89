/*
 * Stand-in for the pen vendor's PPWRCTRL.dll, the native writing control,
 * which can't be had. The control is a renderer and is not rebuilt: this
 * stand-in draws nothing. Per control it counts the finished strokes
 * (LButtonDown ... LButtonUp) and the undone ones, so that undo, redo and
 * clear answer from what was drawn. When a stroke ends, it hands the stroke's
 * points to the caller's recognition callback (dwAct 0) at once: it keeps no
 * timer for dwTimeOut. Only the functions that the C# binding's
 * methods call are exported, with its DllImport signatures (BOOL is 4 bytes).
 */
#include <stdint.h>
#include <stdlib.h>

#ifdef _WIN32
#define API __declspec(dllexport) __stdcall
#define CALLBACK __stdcall
#else
#define API __attribute__((visibility("default")))
#define CALLBACK
#endif

typedef int BOOL;

struct point
{
    int x;
    int y;
};

typedef void (CALLBACK *notify)(uint32_t dwAct, const struct point *pptList, int nLen, uint32_t dwUserData);

struct control
{
    uint32_t id;
    int penDown;
    int strokes;
    int undone;
    notify callback;
    uint32_t userData;
    struct point *points;
    int count;
    struct control *next;
};

static struct control *controls;
static uint32_t lastId;

static struct control *find(uint32_t id)
{
    struct control *c = controls;
    while (c != NULL && c->id != id)
    {
        c = c->next;
    }
    return c;
}

static void addPoint(struct control *c, int x, int y)
{
    c->points = realloc(c->points, (c->count + 1) * sizeof *c->points);
    c->points[c->count].x = x;
    c->points[c->count].y = y;
    c->count++;
}

API uint32_t WRC_Create(uint32_t dwStyle, int nLeft, int nTop, int nWidth, int nHeight, void *hParentWnd,
                        uint32_t nID, uint32_t dwWriteMode, uint32_t dwBgType, const void *cwszBmpBG, uint32_t clrBG,
                        uint32_t dwTimeOut, void *NDRCallBack, uint32_t dwUserData, void *hInstRes)
{
    struct control *c;
    if (nWidth <= 0 || nHeight <= 0)
    {
        return 0;
    }
    c = calloc(1, sizeof *c);
    c->id = ++lastId;
    c->callback = (notify)NDRCallBack;
    c->userData = dwUserData;
    c->next = controls;
    controls = c;
    return c->id;
}

API BOOL WRC_Destroy(uint32_t dwServiceID)
{
    return 1;
}

API void WRC_Show(uint32_t dwServiceID, int nCmdShow)
{
}

API void WRC_Move(uint32_t dwServiceID, void *hWndInsertAfter, int iLeft, int iTop, int iWidth, int iHeight,
                  uint32_t nFlags, BOOL bRepaint)
{
}

API BOOL WRC_SetPen(uint32_t dwServiceID, int penType, const void *penStyle)
{
    return 1;
}

API void WRC_LButtonDown(uint32_t dwServiceID, uint32_t nFlags, int x, int y, int nPressure)
{
    struct control *c = find(dwServiceID);
    if (c != NULL)
    {
        c->penDown = 1;
        c->count = 0;
        addPoint(c, x, y);
    }
}

API void WRC_MouseMove(uint32_t dwServiceID, uint32_t nFlags, int x, int y, int nPressure)
{
    struct control *c = find(dwServiceID);
    if (c != NULL && c->penDown)
    {
        addPoint(c, x, y);
    }
}

API void WRC_LButtonUp(uint32_t dwServiceID, uint32_t nFlags, int x, int y, int nPressure)
{
    struct control *c = find(dwServiceID);
    if (c != NULL && c->penDown)
    {
        c->penDown = 0;
        c->strokes++;
        c->undone = 0;
        addPoint(c, x, y);
        if (c->callback != NULL)
        {
            c->callback(0, c->points, c->count, c->userData);
        }
    }
}

API void WRC_ClearCanvas(uint32_t dwServiceID)
{
    struct control *c = find(dwServiceID);
    if (c != NULL)
    {
        c->strokes = 0;
        c->undone = 0;
    }
}

API void WRC_UndoStroke(uint32_t dwServiceID)
{
    struct control *c = find(dwServiceID);
    if (c != NULL && c->strokes > 0)
    {
        c->strokes--;
        c->undone++;
    }
}

API void WRC_RedoStroke(uint32_t dwServiceID)
{
    struct control *c = find(dwServiceID);
    if (c != NULL && c->undone > 0)
    {
        c->undone--;
        c->strokes++;
    }
}

API BOOL WRC_GetIsCanUndo(uint32_t dwServiceID)
{
    struct control *c = find(dwServiceID);
    return c != NULL && c->strokes > 0;
}

API BOOL WRC_GetIsCanRedo(uint32_t dwServiceID)
{
    struct control *c = find(dwServiceID);
    return c != NULL && c->undone > 0;
}

API void WRC_SaveInkToImg(uint32_t dwServiceID, const void *FileSavePath)
{
}
