using System;
using System.Runtime.InteropServices;

namespace PPPenControl
{
    static class PPWTPRES
    {
        /// <summary>
        /// Floor for every value GetCurrentPressure returns, including the value returned after a
        /// failure.
        /// </summary>
        const int MIN_PRESSURE = 10;
        const string strDllPath = @"PPWTPRES.dll";


        /// <summary>
        /// Start to capture pressure from screen device.
        /// </summary>
        /// <param name="dwRunType">Run mode.</param>
        /// <returns>True,  Succeed, False, failed.</returns>
        [DllImport(strDllPath, EntryPoint = "IPWT")]
        public extern static bool Init(int dwRunType);

        /// <summary>
        /// Stop capturing pressure from screen device.
        /// </summary>
        [DllImport(strDllPath, EntryPoint = "UIPWT")]
        public extern static void UnInit();

        /// <summary>
        /// Get coordinates and pressure value.
        /// </summary>
        /// <param name="X">To save X coordinate value.</param>
        /// <param name="Y">To save Y coordinate value.</param>
        /// <param name="Pressure">To save pressure value.</param>
        /// <returns>True, Succeed, False, failed.</returns>
        [DllImport(strDllPath, EntryPoint = "GCPI")]
        public extern static bool GetInfo(ref IntPtr X, ref IntPtr Y, ref IntPtr Pressure);

        /// <summary>
        /// get pressure at the moment
        /// </summary>
        public static int GetCurrentPressure()
        {
            // A missing DLL or entry point throws here and is swallowed, so callers always get at
            // least MIN_PRESSURE.
            try
            {
                IntPtr px = IntPtr.Zero;
                IntPtr py = IntPtr.Zero;
                IntPtr ppres = IntPtr.Zero;
                // The success flag is not checked; if ppres stays zero, the clamp below turns it
                // into MIN_PRESSURE.
                GetInfo(ref px, ref py, ref ppres);
                // ToInt32 throws OverflowException on 64-bit when the value exceeds int range; the
                // catch then returns MIN_PRESSURE.
                int pressure = ppres.ToInt32();

                if (pressure < MIN_PRESSURE) pressure = MIN_PRESSURE;
                return pressure;
            }
            catch (Exception)
            {
            }

            return MIN_PRESSURE;
        }

    }
}
