/*
 * Holds the error codes, exception type and point struct used by the native handwriting control
 * wrapper. PenException puts the code's name in its message, for example "PPWRCTRL error:
 * PPWRCTRL_Create_Failed".
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PPPenControl
{
    public enum ErrID
    {
        SCSign_Init_Failed,
        RelatedPhrase_Init_Failed,
        PPRecognizer_Init_Failed,
        RecogKernel_DLL_Load_Failed,
        PPWRCTRL_Init_Failed,
        PPWRCTRL_Create_Failed,
        PPen_Init_Failed,
        PPSendWordMG_Init_Failed,
        PPSendWordMG_Uninit_Failed
    }

    public class PenException : Exception
    {
        public PenException(ErrID errID)
            : base("PPWRCTRL error: " + errID)
        {
        }
    }

    /// <summary>
    /// The sequential layout of two ints lets POINT arrays be passed to and from native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }
}
