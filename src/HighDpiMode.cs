// Compile shim: net48 has no Application.SetHighDpiMode or HighDpiMode. On .NET Framework the DPI
// mode comes from the application manifest, so this call only lets ApplicationConfiguration compile.
namespace System.Windows.Forms;
public enum HighDpiMode{PerMonitorV2}
public static class HighDpiModeShim{extension(Application){public static bool SetHighDpiMode(HighDpiMode mode)=>false;}}
