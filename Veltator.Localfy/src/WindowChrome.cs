/*
 * Native window set-up that only Windows offers: a dark title bar from the Desktop Window Manager
 * and per-monitor DPI awareness for the process. Each call tries the newest API first and falls
 * back to older ones. Where the library or entry point does not exist (older Windows, Mono) the
 * call quietly does nothing, so start-up goes on with the default title bar and DPI handling.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Veltator.Localfy
{
    internal static class WindowChrome
    {
        /// <summary>
        /// DWMWA_USE_IMMERSIVE_DARK_MODE from Windows 10 20H1 on; builds 17763 to 18362 used the
        /// undocumented value 19 for the same attribute.
        /// </summary>
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmUseImmersiveDarkModeBefore20H1 = 19;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Asks DWM for a dark title bar. A form without a handle yet gets it when the handle is
        /// created, so calling this from a constructor does not create the window early.
        /// </summary>
        public static void UseDarkTitleBar(Form form)
        {
            if (form == null) return;
            if (form.IsHandleCreated) Apply(form.Handle);
            else form.HandleCreated += delegate { Apply(form.Handle); };
        }

        private static void Apply(IntPtr handle)
        {
            try
            {
                int enabled = 1;
                // A non-zero HRESULT means this Windows build does not know attribute 20.
                if (DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref enabled, sizeof(int)) != 0)
                    DwmSetWindowAttribute(handle, DwmUseImmersiveDarkModeBefore20H1, ref enabled, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }

    internal static class DpiSupport
    {
        /// <summary>
        /// DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 (Windows 10 1703 and later).
        /// </summary>
        private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);
        /// <summary>
        /// PROCESS_PER_MONITOR_DPI_AWARE for shcore's SetProcessDpiAwareness (Windows 8.1).
        /// </summary>
        private const int ProcessPerMonitorDpiAware = 2;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Makes the process per-monitor DPI aware before any window exists, stepping down to
        /// per-monitor (8.1) and then system awareness (Vista) on older systems. It never throws:
        /// Main calls it outside any try.
        /// </summary>
        public static void Enable()
        {
            try
            {
                if (SetProcessDpiAwarenessContext(PerMonitorAwareV2)) return;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            try
            {
                // S_OK, or E_ACCESSDENIED when a manifest already set the awareness.
                int result = SetProcessDpiAwareness(ProcessPerMonitorDpiAware);
                if (result == 0 || result == unchecked((int)0x80070005)) return;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            try { SetProcessDPIAware(); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}
