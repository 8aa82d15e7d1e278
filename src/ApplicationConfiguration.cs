/*
 * Applies Windows Forms startup settings (visual styles, GDI+ text rendering default, per-monitor
 * high-DPI) before any form is shown.
 */
using System.Windows.Forms;
internal static class ApplicationConfiguration { public static void Initialize(){ Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); } }
