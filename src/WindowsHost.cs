using System.Diagnostics;using System.Security.Cryptography.X509Certificates;using System.Security.Principal;using System.Text.Json;namespace NorraRo.RustDesk.Setup;
/// <summary>
/// The machine side of InstallWorkflow on Windows. Log, options backup and report live in the
/// company's data folder; the client is only ever run after InstalledBinaryPolicy accepted it.
/// </summary>
public sealed class WindowsHost:IInstallHost{
 private static readonly string DataFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"NorraRo","RustDesk");
 private static readonly string ClientPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"RustDesk","rustdesk.exe");
 private InstalledBinaryKind? found;
 public static bool IsAdmin(){using var identity=WindowsIdentity.GetCurrent();return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);}
 public void Log(string message){Directory.CreateDirectory(DataFolder);File.AppendAllText(Path.Combine(DataFolder,"setup.log"),$"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");}
 /// <summary>
 /// Each server must accept a TCP connection within 5 seconds: the ID server on 21116 and the
 /// relay on 21117 unless setup.json names another port.
 /// </summary>
 public async Task Preflight(SetupConfig config){if(!Environment.Is64BitOperatingSystem)throw new PlatformNotSupportedException("RustDesk 1.5.0 benötigt ein 64-Bit-Windows.");
  foreach(var (server,port) in new[]{(config.IdServer,21116),(config.RelayServer,21117)}){var endpoint=SetupConfig.Endpoint(server,port);using var client=new System.Net.Sockets.TcpClient();try{await client.ConnectAsync(endpoint.Host,endpoint.Port).WaitAsync(TimeSpan.FromSeconds(5));}catch(Exception ex) when(ex is System.Net.Sockets.SocketException or TimeoutException){throw new IOException($"Der NorraRo-Server {server} ist nicht erreichbar.",ex);}}}
 public async Task<string?> PrepareUpgrade(){if(!File.Exists(ClientPath))return null;found=Installed();return await RunClient("--get-id");}
 public async Task EnsureInstalled(){if(found==InstalledBinaryKind.Current)return;await Install("rustdesk.exe",InstallWorkflow.Version);if(Installed()!=InstalledBinaryKind.Current)throw new InvalidOperationException("RustDesk 1.5.0 wurde nicht installiert.");}
 public async Task EnsureService(){if(!NativeService.Exists())await RunClient("--install-service");NativeService.Automatic();NativeService.Start();await WaitForService(4);}
 public Task<string> RunClient(params string[] args)=>ProcessRunner.Execute(new ProcessStartInfo(ClientPath,string.Join(" ",args.Select(a=>"\""+a+"\""))){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true},TimeSpan.FromSeconds(60));
 public async Task RestartService(){NativeService.Stop();await WaitForService(1);NativeService.Start();await WaitForService(4);}
 public Task SaveBackup(Dictionary<string,string> options)=>Save("options-backup.json",options);
 public Task SaveReport(InstallResult result)=>Save("setup-report.json",result);
 /// <summary>
 /// Only an upgrade from the pinned 1.4.9 goes back to it. After a fresh install or over a current
 /// client there is no earlier version to restore.
 /// </summary>
 public async Task RollbackUpgrade(){if(found!=InstalledBinaryKind.UpgradeSource)return;await Install("rustdesk-rollback.exe",InstallWorkflow.UpgradeSourceVersion);if(Installed()!=InstalledBinaryKind.UpgradeSource)throw new InvalidOperationException("RustDesk 1.4.9 wurde nicht wiederhergestellt.");}
 private static Task Save<T>(string name,T value){Directory.CreateDirectory(DataFolder);File.WriteAllText(Path.Combine(DataFolder,name),JsonSerializer.Serialize(value));return Task.CompletedTask;}
 /// <summary>
 /// State 1 is stopped and 4 is running. The service gets 30 seconds to get there.
 /// </summary>
 private static async Task WaitForService(uint state){for(var attempt=0;attempt<60;attempt++){if(NativeService.State()==state)return;await Task.Delay(500);}throw new TimeoutException("Der RustDesk-Dienst reagiert nicht; Dienststatus prüfen.");}
 /// <summary>
 /// An unsigned file has no certificate and counts as an invalid signature.
 /// </summary>
 private static InstalledBinaryKind Installed(){var info=FileVersionInfo.GetVersionInfo(ClientPath);string sha;using(var file=File.OpenRead(ClientPath))sha=SetupInspection.Sha256(file);bool valid;string thumbprint;
  try{using var certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(ClientPath));using var chain=new X509Chain();valid=chain.Build(certificate);thumbprint=certificate.Thumbprint;}catch(System.Security.Cryptography.CryptographicException){valid=false;thumbprint="";}
  return InstalledBinaryPolicy.Validate($"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}",sha,valid,thumbprint);}
 /// <summary>
 /// The embedded installer is written to a temporary file and that file's hash is checked before it
 /// runs, so only the pinned release is ever started. The file is removed either way.
 /// </summary>
 private static async Task Install(string resource,string version){var temp=Path.Combine(Path.GetTempPath(),Guid.NewGuid()+".exe");try{
  using(var payload=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)??throw new InvalidDataException("RustDesk-Paket fehlt: "+resource))using(var file=File.Create(temp))await payload.CopyToAsync(file);
  using(var file=File.OpenRead(temp))InstalledBinaryPolicy.ValidateInstaller(version,SetupInspection.Sha256(file),version);
  await ProcessRunner.Execute(new ProcessStartInfo(temp,"--silent-install"){UseShellExecute=false,CreateNoWindow=true},TimeSpan.FromMinutes(5));}finally{File.Delete(temp);}}
}
