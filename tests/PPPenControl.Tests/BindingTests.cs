/*
 * Exercises PPWRCTRL and PPWTPRES directly: a laser stroke stays undoable until the canvas is
 * cleared, a finished stroke reaches the recognition callback, a zero width makes construction
 * throw, and pressure initialisation is checked.
 */
using System;
using Xunit;

namespace PPPenControl.Tests
{
    // Through the binding on the stand-ins in stubs/: WPF can't run here.
    public class BindingTests
    {
        /// <summary>
        /// Only width and height vary; a width of 0 is how RefusedControlThrowsPenException forces
        /// construction to fail.
        /// </summary>
        private static PPWRCTRL CreateLazer(int width, int height)
        {
            // as InkWindow_OnLoaded creates the laser control
            return new PPWRCTRL(0, 0, 0, width, height, IntPtr.Zero, 101, 2, 4, string.Empty, 0xFFFFFF, 1000, null, 0, IntPtr.Zero);
        }

        [Fact]
        public void LaserStrokeIsDrawnAndCleared()
        {
            var lazer = CreateLazer(1920, 1080);
            lazer.Show(4);
            lazer.SetPen(PPWRCTRL.PPPenType.NORMAL, new PPWRCTRL.PEN_STYLE(3, 0, 0, 0x0000FF, 0, false, 50, 1, string.Empty));
            lazer.LButtonDown(0, 10, 10, 10);
            lazer.MouseMove(0, 10, 10, 10);
            lazer.MouseMove(0, 20, 30, 10);
            lazer.LButtonUp(0, 20, 30, 10);
            // The completed press, move, move, release sequence must leave a stroke that can be
            // undone.
            Assert.True(lazer.IsCanUndoStroke());

            lazer.ClearCanvas();
            Assert.False(lazer.IsCanUndoStroke());
            lazer.Destroy();
        }

        [Fact]
        public void FinishedStrokeReachesCallersCallback()
        {
            POINT[] points = null;
            int len = 0;
            uint userData = 0;
            PPWRCTRL.NotifyDoRecogCallBack notify = (act, pptList, nLen, dwUserData) =>
            {
                points = pptList;
                len = nLen;
                userData = dwUserData;
            };
            var control = new PPWRCTRL(0, 0, 0, 1920, 1080, IntPtr.Zero, 101, 1, 4, string.Empty, 0xFFFFFF, 1000, notify, 7, IntPtr.Zero);
            control.LButtonDown(0, 10, 10, 10);
            control.MouseMove(0, 20, 30, 10);
            control.LButtonUp(0, 20, 30, 10);
            // Three points, one each from LButtonDown, MouseMove and LButtonUp; 7 is the user data
            // given to the constructor, and the first point is the press at x 10.
            Assert.Equal(3, len);
            Assert.Equal(7u, userData);
            Assert.Equal(10, points[0].x);
            control.Destroy();
        }

        [Fact]
        public void RefusedControlThrowsPenException()
        {
            var e = Assert.Throws<PenException>(() => CreateLazer(0, 1080));
            // Only the ErrID member's name is checked in the message, not its full text.
            Assert.Contains(nameof(ErrID.PPWRCTRL_Init_Failed), e.Message);
        }

        [Fact]
        public void PressureIsRaisedToMinimum()
        {
            Assert.True(PPWTPRES.Init(1));
            // After Init(1), the reported current pressure must be 10.
            Assert.Equal(10, PPWTPRES.GetCurrentPressure());
            PPWTPRES.UnInit();
        }
    }
}
