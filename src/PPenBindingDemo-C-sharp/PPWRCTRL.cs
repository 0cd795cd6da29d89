/*
 * Wraps one native handwriting canvas from PPWRCTRL.dll. The constructor creates the canvas and
 * keeps the service id it returns, and each public method passes that id, with its arguments, to
 * the matching native export. Pointer input arrives as down, move and up calls, while other
 * methods set the pen, undo, redo, clear, show, move, save or destroy the canvas. The recognition
 * callback delegate is kept in a field, so the garbage collector cannot reclaim a delegate the
 * native code may still call.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PPPenControl
{
    public class PPWRCTRL
    {
        /// <summary>
        /// Field order and types must match the native struct, because it is passed by reference to
        /// WRC_SetPen. lpBmpPath is marshaled as a pointer to a UTF-16 string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct PEN_STYLE
        {
            public int iPenWidth;
            public int irgbDiff;                                        //can be NULL
            public int iPenCStyle;
            public uint clrSingleColor;                                 //CStyle = 0 single color
            public int iPenCIndex;
            /// <summary>
            /// In a struct, bool marshals as a 4-byte Win32 BOOL by default.
            /// </summary>
            public bool bEnableGDIPlus;
            public byte bAlpha;                                         //opacity 0-255
            public int SmoothMode;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpBmpPath;  //if CStyle = 2 use

            public PEN_STYLE(
                int PenWidth,
                int rgbDiff,
                int PenCStyle,
                uint clrSingleColor,
                int PenCIndex,
                bool bEnableGDIPlus,
                byte Alpha,
                int SmoothMode,
                string bmpPath)
            {
                iPenWidth = PenWidth;
                this.clrSingleColor = clrSingleColor;
                this.bEnableGDIPlus = bEnableGDIPlus;
                iPenCIndex = PenCIndex;
                iPenCStyle = PenCStyle;
                irgbDiff = rgbDiff;
                bAlpha = Alpha;
                this.SmoothMode = SmoothMode;
                lpBmpPath = bmpPath;
            }

        }

        /// <summary>
        /// Has no layout attribute, but C# structs default to sequential layout. It is read from
        /// native code by reference and sent back by value.
        /// </summary>
        internal struct COLOR_RUN_STATUS
        {
            public MYRGB rgb;
            public MYRGB rgbbase;
            public int irgbIdx;
            public MYRGB rgbDiff;
            public MYRGB rOKDiff;
        }

        internal struct MYRGB
        {
            public double iRed;
            public double iGreen;
            public double iBlue;
        }

        /// <summary>
        /// nLen gives the number of points the native side reports in pptList.
        /// </summary>
        public delegate void NotifyDoRecogCallBack(uint dwAct, POINT[] pptList, int nLen, uint dwUserData);

        /// <summary>
        /// Same values as the Win32 ShowWindow commands; Show passes them on unchanged.
        /// </summary>
        public const int SW_SHOWNOACTIVATE = 4;
        public const int SW_HIDE = 0;

        //Write Mode
        public const int WRC_WRITE_MODE_NORMAL = 1;
        public const int WRC_WRITE_MODE_INFINITY = 2;
        //Background Type
        public const int WRC_BG_BY_BITMAP = 1;
        public const int WRC_BG_BY_COLOR = 2;
        public const int WRC_BG_BY_TRANSPARENT = 3;
        public const int WRC_BG_BY_LAYERED_TRANSPARENT = 4;
        
        /// <summary>
        /// The DLL is located and loaded on the first call to any of these imports, not when the
        /// class is constructed.
        /// </summary>
        const string PPWRCTRL_Path = "PPWRCTRL.dll";

        /// <summary>
        /// Returns the service id that every later call needs. The constructor treats 0, (uint)-1
        /// and (uint)-2 as failures.
        /// </summary>
        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_Create")]
        private static extern uint WRC_Create(uint dwStyle, int nLeft, int nTop, int nWidth, int nHeight, IntPtr hParentWnd, uint nID, uint dwWriteMode, uint dwBgType, [MarshalAs(UnmanagedType.LPWStr)]String cwszBmpBG, uint clrBG, uint dwTimeOut, NotifyDoRecogCallBack NDRCallBack, uint dwUserData, IntPtr hInstRes);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_Show")]
        private static extern void WRC_Show(uint dwServiceID, int nCmdShow);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_Move")]
        private static extern void WRC_Move(uint dwServiceID, IntPtr hWndInsertAfter, int iLeft, int iTop, int iWidth, int iHeight, uint nFlags, bool bRepaint);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_Destroy")]
        private static extern bool WRC_Destroy(uint dwServiceID);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_LButtonDown")]
        private static extern void WRC_LButtonDown(uint dwServiceID, uint nFlags, int x, int y, int nPressure);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_MouseMove")]
        private static extern void WRC_MouseMove(uint dwServiceID, uint nFlags, int x, int y, int nPressure);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_LButtonUp")]
        private static extern void WRC_LButtonUp(uint dwServiceID, uint nFlags, int x, int y, int nPressure);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_SetPen")]
        private static extern bool WRC_SetPen(uint dwServiceID, PPPenType penType, ref PEN_STYLE penStyle);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_ClearCanvas")]
        private static extern void WRC_ClearCanvas(uint dwServiceID);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_UndoStroke")]
        private static extern void WRC_UndoStroke(uint dwServiceID);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_RedoStroke")]
        private static extern void WRC_RedoStroke(uint dwServiceID);

        /// <summary>
        /// The point array is marshaled as an input only, and ptOffset is passed by value.
        /// </summary>
        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_PaintWord")]
        private static extern void WRC_PaintWord(uint dwServiceID, POINT[] ptArray, POINT ptOffset);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_GetColorRunStatus")]
        private static extern bool WRC_GetColorRunStatus(uint dwServiceID, ref COLOR_RUN_STATUS ColorRunStatus);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_SetColorRunStatus")]
        private static extern bool WRC_SetColorRunStatus(uint dwServiceID, COLOR_RUN_STATUS ColorRunStatus);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_GetIsCanUndo")]
        private static extern bool WRC_GetIsCanUndo(uint dwServiceID);

        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_GetIsCanRedo")]
        private static extern bool WRC_GetIsCanRedo(uint dwServiceID);

        /// <summary>
        /// Takes a raw pointer, so SaveInkToImage has to allocate and free the string itself.
        /// </summary>
        [DllImport(PPWRCTRL_Path, EntryPoint = "WRC_SaveInkToImg")]
        private static extern void WRC_SaveInkToImg(uint dwServiceID, IntPtr FileSavePath);

        /// <summary>
        /// Marshaled as its int value, 1 to 10.
        /// </summary>
        public enum PPPenType
            : int
        {
            NORMAL = 1,
            MARKER = 2,
            WRITING_BRUSH_BY_SPEED = 3,
            CHALK = 4,
            CACTUS_PEN = 5,
            X_PEN = 6,
            IRON_BRUSH = 7,
            PATTERN_BRUSH = 8,
            WRITING_BRUSH_BY_PRESSURE = 9,
            BEZIER_PEN = 10,
        }

        /// <summary>
        /// Set once in the constructor and reused by every native call.
        /// </summary>
        private readonly uint serviceID = 0;
        private readonly NotifyDoRecogCallBack notifyDoRecog;

        public PPWRCTRL(uint dwStyle, int nLeft, int nTop, int nWidth, int nHeight, IntPtr hParentWnd, uint nID, uint dwWriteMode, uint dwBgType, [MarshalAs(UnmanagedType.LPWStr)]String cwszBmpBG, uint clrBG, uint dwTimeOut, NotifyDoRecogCallBack NDRCallBack, uint dwUserData, IntPtr hInstRes)
        {
            // A null callback is replaced with a no-op, so the native side always gets a callable
            // function pointer.
            notifyDoRecog = NDRCallBack ?? IgnoreDoRecog;
            serviceID = WRC_Create(dwStyle, nLeft, nTop, nWidth, nHeight, hParentWnd, nID, dwWriteMode, dwBgType, cwszBmpBG, clrBG, dwTimeOut, notifyDoRecog, dwUserData, hInstRes);

            // For example, a return of 0xFFFFFFFF equals unchecked((uint)-1) and throws
            // PPWRCTRL_Create_Failed, and 0xFFFFFFFE throws PPen_Init_Failed. Any other value is
            // accepted as the id.
            switch (serviceID)
            {
                case 0:
                    throw new PenException(ErrID.PPWRCTRL_Init_Failed);
                case unchecked((uint)-1):
                    throw new PenException(ErrID.PPWRCTRL_Create_Failed);
                case unchecked((uint)-2):
                    throw new PenException(ErrID.PPen_Init_Failed);
            }
        }

        public void Destroy()
        {
            // The bool result of the native call is discarded.
            WRC_Destroy(serviceID);
        }
        public void UndoStroke()
        {
            WRC_UndoStroke(serviceID);
        }
        public void RedoStroke()
        {
            WRC_RedoStroke(serviceID);
        }
        public bool IsCanUndoStroke()
        {
            return WRC_GetIsCanUndo(serviceID);
        }
        public bool IsCanRedoStroke()
        {
            return WRC_GetIsCanRedo(serviceID);
        }
        public void SaveInkToImage(string FileSavePath)
        {
            // Allocates a null-terminated UTF-16 copy in unmanaged memory.
            IntPtr path = Marshal.StringToHGlobalUni(FileSavePath);
            WRC_SaveInkToImg(serviceID, path);
            // Freed as soon as the native call returns, so the pointer is valid only during that
            // call.
            Marshal.FreeHGlobal(path);
        }
        public void ClearCanvas()
        {
            WRC_ClearCanvas(serviceID);
        }
        public void Show(int nCmdShow)
        {
            WRC_Show(serviceID, nCmdShow);
        }
        public void Move(IntPtr hWndInsertAfter, int iLeft, int iTop, int iWidth, int iHeight, uint nFlags, bool bRepaint)
        {
            WRC_Move(serviceID, hWndInsertAfter, iLeft, iTop, iWidth, iHeight, nFlags, bRepaint);
        }

        /// <summary>
        /// On .NET Framework this attribute lets the catch below see corrupted-state exceptions
        /// such as access violations raised in native code.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        internal void SetPen(PPPenType penType, PEN_STYLE ps)
        {
            try
            {
                // The speed-based brush is swapped for the pressure-based one, so type 3 is never
                // sent from here.
                if (penType == PPPenType.WRITING_BRUSH_BY_SPEED) penType = PPPenType.WRITING_BRUSH_BY_PRESSURE;
                // The success flag is discarded. ps is a local copy, so changes the native code
                // makes through the reference do not reach the caller.
                WRC_SetPen(serviceID, penType, ref ps);
            }
            catch (Exception e)
            {
                // Errors are only written to the console and then swallowed, so the caller never
                // sees a failed pen change.
                Console.WriteLine(e);
            }
        }
        public void LButtonDown(uint nFlags, int x, int y, int pressure)
        {
            // Without the corrupted-state attribute, this catch handles only ordinary managed
            // exceptions.
            try
            {
                WRC_LButtonDown(serviceID, nFlags, x, y, pressure);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        public void MouseMove(uint nFlags, int x, int y, int pressure)
        {
            // There is no try/catch here, so an exception from the native call reaches the caller.
            WRC_MouseMove(serviceID, nFlags, x, y, pressure);
        }
        public void LButtonUp(uint nFlags, int x, int y, int pressure)
        {
            WRC_LButtonUp(serviceID, nFlags, x, y, pressure);
        }
        /// <summary>
        /// Default callback used when none is given; it ignores every notification.
        /// </summary>
        private static void IgnoreDoRecog(uint dwAct, POINT[] pptList, int nLen, uint dwUserData)
        {
        }
    }
}
