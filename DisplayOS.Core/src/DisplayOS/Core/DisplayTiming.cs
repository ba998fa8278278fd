/*
 * Immutable video timing that holds the active, front-porch, sync and back-porch counts for each
 * axis plus the pixel clock. Totals, blanking, clock in MHz and refresh rate are derived from
 * these fields. A parameterless constructor marked for System.Text.Json builds an all-zero
 * instance, and Unpack copies all twelve fields out.
 */
using System.Text.Json.Serialization;

namespace DisplayOS.Core
{
    public sealed record DisplayTiming(int HActive, int HFrontPorch, int HSync, int HBackPorch, int VActive, int VFrontPorch, int VSync, int VBackPorch, long PixelClockHz, bool HSyncPositive, bool VSyncPositive, string Formula)
    {
        public int HTotal => HActive + HFrontPorch + HSync + HBackPorch;
        public int VTotal => VActive + VFrontPorch + VSync + VBackPorch;
        public int HBlank => HTotal - HActive;
        public int VBlank => VTotal - VActive;
        public double PixelClockMHz => PixelClockHz / 1e6;
        /// <summary>
        /// Worked example: 1920+88+44+148 gives HTotal 2200, and 1080+4+5+36 gives VTotal 1125;
        /// 148500000 / 2475000 = 60 Hz. The cast to double keeps the product from overflowing int.
        /// On the all-zero instance the result is NaN.
        /// </summary>
        public double RefreshHz => PixelClockHz / ((double)HTotal * VTotal);

        [JsonConstructor]
        public DisplayTiming() : this(0, 0, 0, 0, 0, 0, 0, 0, 0L, false, false, "")
        {
        }

        public override string ToString()
        {
            return $"{HActive} × {VActive} a {RefreshHz:0.###} Hz ({PixelClockMHz:0.##} MHz, {Formula})";
        }

        public void Unpack(out int hActive, out int hFrontPorch, out int hSync, out int hBackPorch, out int vActive, out int vFrontPorch, out int vSync, out int vBackPorch, out long pixelClockHz, out bool hSyncPositive, out bool vSyncPositive, out string formula)
        {
            hActive = HActive;
            hFrontPorch = HFrontPorch;
            hSync = HSync;
            hBackPorch = HBackPorch;
            vActive = VActive;
            vFrontPorch = VFrontPorch;
            vSync = VSync;
            vBackPorch = VBackPorch;
            pixelClockHz = PixelClockHz;
            hSyncPositive = HSyncPositive;
            vSyncPositive = VSyncPositive;
            formula = Formula;
        }
    }
}
