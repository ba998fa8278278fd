/*
 * Sets the process-wide Windows Forms defaults in one call: visual styles, GDI-based text
 * rendering instead of GDI+, and per-monitor DPI awareness.
 */
namespace DisplayOS
{
    internal static class AppStartup
    {
        #region Methods

        /// <summary>
        /// Call before creating any window, or SetCompatibleTextRenderingDefault throws
        /// InvalidOperationException.
        /// </summary>
        public static void Initialize()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // PerMonitorV2 lets windows rescale when they move between monitors with different DPI
            // settings.
            System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
        }

        #endregion
    }
}
