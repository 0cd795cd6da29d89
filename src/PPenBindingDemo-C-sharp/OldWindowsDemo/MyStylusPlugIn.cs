/*
 * Passes WPF stylus down, move and up input to subscribers through three events, and calls the
 * base handler first each time. A move is dropped when its timestamp is older than the last move
 * that was passed on, so the event order stays monotonic.
 */
using System;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input.StylusPlugIns;

namespace PPPenControl
{
    class MyStylusPlugIn : StylusPlugIn
    {
        public event EventHandler<RawStylusInput> StylusDown;
        public event EventHandler<RawStylusInput> StylusUp;
        public event EventHandler<RawStylusInput> StylusMove;

        protected override void OnStylusDown(RawStylusInput rawStylusInput)
        {
            base.OnStylusDown(rawStylusInput);
            StylusDown?.Invoke(this, rawStylusInput);
        }

        int lastTimeStamp = 0;
        protected override void OnStylusMove(RawStylusInput rawStylusInput)
        {
            base.OnStylusMove(rawStylusInput);

            // Only a strictly smaller timestamp is skipped. A move with the same timestamp as the
            // last one is still raised.
            if (lastTimeStamp > rawStylusInput.Timestamp) return;
            lastTimeStamp = rawStylusInput.Timestamp;
            StylusMove?.Invoke(this, rawStylusInput);
        }

        protected override void OnStylusUp(RawStylusInput rawStylusInput)
        {
            base.OnStylusUp(rawStylusInput);
            StylusUp?.Invoke(this, rawStylusInput);
        }

    }
}
