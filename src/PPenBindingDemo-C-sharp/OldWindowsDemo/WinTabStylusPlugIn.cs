/*
 * Puts a pressure value from the native pressure library onto mouse and touch input, and leaves
 * real pen input alone. When UseWinTabPressure is set and the input carries no stylus or tablet
 * device id, each point in a down, move or up packet gets a pressure factor of the current native
 * reading divided by 255. The changed points are written back into the input and also appended to
 * WinTabPoints. Before any of this, moves whose timestamp is older than the last accepted one are
 * discarded.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;

namespace PPPenControl
{
    /// <summary>
    /// read plugin layer style point
    /// if pen, do nothing
    /// if not pen, read wintab info
    /// </summary>
    class WinTabStylusPlugIn : StylusPlugIn
    {

        public bool UseWinTabPressure { get; set; }
        public StylusPointCollection WinTabPoints { get; set; }

        protected override void OnStylusDown(RawStylusInput rawStylusInput)
        {
            base.OnStylusDown(rawStylusInput);

            if (UseWinTabPressure && !IsStylus(rawStylusInput))
            {
                // The collection is created on first use with the description of the first packet.
                // Every collection added later must be compatible with that description.
                if (WinTabPoints is null)
                    WinTabPoints = new StylusPointCollection(rawStylusInput.GetStylusPoints().Description);

                var spCol = rawStylusInput.GetStylusPoints();
                var pt = spCol[0];
                // GetCurrentPressure never returns less than 10. So the lowest factor is 10/255,
                // about 0.04, and a reading of 128 gives about 0.5.
                pt.PressureFactor = PPWTPRES.GetCurrentPressure() / 255.0f;
                // StylusPoint is a struct, so the changed copy must be stored back into the
                // collection.
                spCol[0] = pt;
                // Without SetStylusPoints the new pressure would stay in the local copy and never
                // reach the input stream.
                rawStylusInput.SetStylusPoints(spCol);
                WinTabPoints.Add(spCol);
            }

        }

        int lastTimeStamp = 0;
        protected override void OnStylusMove(RawStylusInput rawStylusInput)
        {
            base.OnStylusMove(rawStylusInput);

            if (lastTimeStamp > rawStylusInput.Timestamp) return;

            lastTimeStamp = rawStylusInput.Timestamp;

            if (UseWinTabPressure && !IsStylus(rawStylusInput))
            {
                if (WinTabPoints is null)
                    WinTabPoints = new StylusPointCollection(rawStylusInput.GetStylusPoints().Description);

                var spCol = rawStylusInput.GetStylusPoints();
                // Each point in the packet takes its own fresh pressure reading.
                for (int i = 0; i < spCol.Count; i++)
                {
                    var pt = spCol[i];
                    pt.PressureFactor = PPWTPRES.GetCurrentPressure() / 255.0f;
                    spCol[i] = pt;
                }
                rawStylusInput.SetStylusPoints(spCol);
                WinTabPoints.Add(spCol);
            }

        }

        protected override void OnStylusUp(RawStylusInput rawStylusInput)
        {
            base.OnStylusUp(rawStylusInput);

            if (UseWinTabPressure && !IsStylus(rawStylusInput))
            {
                var spCol = rawStylusInput.GetStylusPoints();
                var pt = spCol[0];
                pt.PressureFactor = PPWTPRES.GetCurrentPressure() / 255.0f;
                spCol[0] = pt;
                rawStylusInput.SetStylusPoints(spCol);
                // The null check covers an up that arrives when no down or move has created the
                // collection yet.
                WinTabPoints?.Add(spCol);
            }
        }

        // pen: device id > 0
        // mouse/touchpen/touch: 0
        static bool IsStylus(RawStylusInput rawStylusInput)
        {
            return rawStylusInput.StylusDeviceId > 0 || rawStylusInput.TabletDeviceId > 0;
        }

    }

}
