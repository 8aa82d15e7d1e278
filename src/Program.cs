/*
 * Installs and configures RustDesk from a setup executable that carries its configuration and
 * packages as embedded resources, running either silently or through a form. Main validates
 * arguments, loads the embedded setup.json, optionally only inspects the packages, ensures
 * elevation and a single running instance, then hands a WindowsHost to InstallWorkflow.
 * InstallWorkflow drives the host through a fixed sequence and, on failure, restores previous
 * settings and rolls back the upgrade. Pinned versions, hashes and a signer thumbprint gate which
 * binaries are accepted, NativeService wraps the Windows service control API for the service named
 * RustDesk, and ProcessRunner runs child processes under a timeout.
 */
using System.Diagnostics;using System.Security.Principal;using System.Text;using System.Text.Json;using System.Windows.Forms;namespace NorraRo.RustDesk.Setup;
/// <summary>
/// Run sets SchemaVersion to 1 and Registration to "not-verified" in every result; a success
/// carries the device ID and a null Error, and a failure carries a null ID and the accumulated
/// message.
/// </summary>
public sealed record InstallResult(int SchemaVersion,string Status,string RustDeskVersion,string? DeviceId,bool ConfigurationVerified,string Registration,DateTimeOffset Timestamp,string? Error);
public static class InstalledBinaryPolicy{
 public const string CurrentLauncherSha256="7f6d1e09e5a9924f567962aa57a6b126b409bed4775d98074c727420438768dc";
 public const string UpgradeLauncherSha256="3ccd9d5e1f14d1013d12e79c8426a07cc057510fe6d6676309771f03db2bfbdd";
 /// <summary>
 /// Maps expectedVersion to its pinned package hash and throws for any other version, then requires
 /// the reported version to equal expectedVersion and the hash to match ignoring case; e.g. version
 /// "1.4.9" checked against expectedVersion "1.5.0" fails even with the correct 1.4.9 hash.
 /// </summary>
 public static void ValidateInstaller(string version,string sha256,string expectedVersion){
  var expected=expectedVersion switch{"1.5.0"=>"8555777215510d83d2d61c9dc984e4fcc838bd7e79f9d18a42585431f5e8bb47","1.4.9"=>"eaedeb0088e687bf46f7c46a9c6ea5493ce51f3134dfd6acbedb47b5b9136274",_=>throw new InvalidDataException("Unbekannte Installationspaketversion.")};
  if(version!=expectedVersion||!sha256.Equals(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Das vollständige RustDesk-Installationspaket ist nicht freigegeben.");
 }
 /// <summary>
 /// The signature flag and signer thumbprint are checked before version or hash, so an unapproved
 /// signer is rejected whatever the file contents; the binary is then Current or UpgradeSource only
 /// for the exact pinned version and hash pair, and any other combination throws.
 /// </summary>
 public static InstalledBinaryKind Validate(string version,string sha256,bool signatureValid,string publisherThumbprint){
  if(!signatureValid||!string.Equals(publisherThumbprint,"4230334F8A7DD84E50D0273EF379E8B4A82F5DA5",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("RustDesk-Signatur oder Herausgeber ist nicht freigegeben.");
  return version=="1.5.0"&&string.Equals(sha256,CurrentLauncherSha256,StringComparison.OrdinalIgnoreCase)?InstalledBinaryKind.Current:version=="1.4.9"&&string.Equals(sha256,UpgradeLauncherSha256,StringComparison.OrdinalIgnoreCase)?InstalledBinaryKind.UpgradeSource:throw new InvalidOperationException("Nur die geprüften Originaldateien von RustDesk 1.4.9 und 1.5.0 sind freigegeben.");
 }
}
public sealed class InstallWorkflow{
 /// <summary>
 /// These repeat the literals pinned in InstalledBinaryPolicy, so both places must change together.
 /// </summary>
 public const string Version="1.5.0";public const string PayloadSha256="8555777215510d83d2d61c9dc984e4fcc838bd7e79f9d18a42585431f5e8bb47";
 public const string UpgradeSourceVersion="1.4.9";
 public const string UpgradeSourceSha256="eaedeb0088e687bf46f7c46a9c6ea5493ce51f3134dfd6acbedb47b5b9136274";
 public const string PublisherThumbprint="4230334F8A7DD84E50D0273EF379E8B4A82F5DA5";
 /// <summary>
 /// progress receives a status line before each phase; in quiet mode Main passes host.Log.
 /// </summary>
 private IInstallHost host;private Action<string> progress;
 public InstallWorkflow(IInstallHost host,Action<string> progress){this.host=host;this.progress=progress;}
 /// <summary>
 /// upgradePrepared is set only after PrepareUpgrade returns, so a failed preflight never triggers
 /// a rollback; a non-null previousId is compared with the final device ID.
 /// </summary>
 public async Task<InstallResult> Run(SetupConfig config){Dictionary<string,string>? previous=null;bool configurationStarted=false,upgradePrepared=false;try{config.Validate();progress("Voraussetzungen und Server-Erreichbarkeit prüfen …");await host.Preflight(config);var previousId=await host.PrepareUpgrade();upgradePrepared=true;progress("RustDesk installieren …");await host.EnsureInstalled();progress("Windows-Dienst einrichten …");await host.EnsureService();
  // Current values of every option the config will set are read and saved before
  // configurationStarted is set, so a failure while reading or saving skips settings restoration.
  previous=new();foreach(var key in config.Options().Keys)previous[key]=await host.RunClient("--option",key);await host.SaveBackup(previous);configurationStarted=true;
  // Verifying right after import catches options the client did not take; the second Verify after
  // the restart confirms they survived it.
  progress("NorraRo-Server konfigurieren …");await host.RunClient("--config",config.ExportString());await Verify(config.Options());
  progress("Dienst neu starten und Konfiguration überprüfen …");await host.RestartService();await Verify(config.Options());
  // Accepts 6 to 64 ASCII letters, digits, hyphens or underscores; e.g. "123456789" passes, while
  // "" or "123 456" throws.
  var id=await host.RunClient("--get-id");if(id.Length<6||id.Length>64||!id.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_'))throw new InvalidOperationException("RustDesk hat keine gültige Geräte-ID zurückgegeben.");
  // A changed ID counts as failure, so the catch block below restores settings and rolls back.
  if(previousId!=null&&id!=previousId)throw new InvalidOperationException("Die Geräte-ID hat sich beim Upgrade geändert; keine erfolgreiche Einrichtung.");
  var result=new InstallResult(1,"configured",Version,id,true,"not-verified",DateTimeOffset.UtcNow,null);await host.SaveReport(result);return result;
 }catch(Exception ex){var message=ex.Message;
 // Each saved value is written back, then the service is restarted and the values are verified; a
 // failure here is appended to the message rather than replacing the original error.
 if(configurationStarted&&previous!=null)try{progress("Vorherige Servereinstellungen wiederherstellen …");foreach(var option in previous)await host.RunClient("--option",option.Key,option.Value);await host.RestartService();await Verify(previous);message+=" Die vorherigen Servereinstellungen wurden wiederhergestellt.";}catch(Exception restoreError){message+=" Wiederherstellung fehlgeschlagen: "+restoreError.Message;}
 // Rollback runs even when the settings restore failed.
 if(upgradePrepared)try{await host.RollbackUpgrade();}catch(Exception rollbackError){message+=" Wiederherstellung der Originalversion fehlgeschlagen: "+rollbackError.Message;}
 // A failed report write is also appended, and the original exception becomes the inner exception
 // of the rethrow.
 try{await host.SaveReport(new InstallResult(1,"failed",Version,null,false,"not-verified",DateTimeOffset.UtcNow,message));}catch(Exception reportError){message+=" Bericht konnte nicht gespeichert werden: "+reportError.Message;}
 throw new InvalidOperationException(message,ex);} }
 /// <summary>
 /// Options are checked one after another with exact, case-sensitive comparison. Each gets up to
 /// five reads, with a 400 ms wait after every mismatch including the last, so a value that never
 /// matches costs about 2 seconds plus five client calls before the method throws naming that key.
 /// </summary>
 private async Task Verify(IReadOnlyDictionary<string,string> expected){foreach(var option in expected){var ok=false;for(var attempt=0;attempt<5;attempt++){if(await host.RunClient("--option",option.Key)==option.Value){ok=true;break;}await Task.Delay(400);}if(!ok)throw new InvalidOperationException("RustDesk bestätigt die Einstellung nicht: "+option.Key);}}
}
internal static class NativeService{
 /// <summary>
 /// SetLastError lets callers read the Win32 error after a false or invalid return, and Unicode
 /// marshaling matches the string parameters.
 /// </summary>
 [System.Runtime.InteropServices.DllImport("advapi32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]private static extern Handle OpenSCManager(string? machine,string? database,uint access);
 [System.Runtime.InteropServices.DllImport("advapi32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]private static extern Handle OpenService(Handle manager,string name,uint access);
 [System.Runtime.InteropServices.DllImport("advapi32.dll",SetLastError=true)]private static extern bool CloseServiceHandle(nint handle);
 [System.Runtime.InteropServices.DllImport("advapi32.dll",SetLastError=true)]private static extern bool QueryServiceStatus(Handle service,out Status status);
 [System.Runtime.InteropServices.DllImport("advapi32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]private static extern bool StartService(Handle service,int argc,nint argv);
 [System.Runtime.InteropServices.DllImport("advapi32.dll",SetLastError=true)]private static extern bool ControlService(Handle service,uint control,out Status status);
 [System.Runtime.InteropServices.DllImport("advapi32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]private static extern bool ChangeServiceConfig(Handle service,uint type,uint start,uint error,string? path,string? group,nint tag,string? dependencies,string? account,string? password,string? displayName);
 /// <summary>
 /// Releases through CloseServiceHandle; zero or -1 marks a failed open.
 /// </summary>
 private sealed class Handle:Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid{public Handle():base(true){}protected override bool ReleaseHandle()=>CloseServiceHandle(handle);}
 /// <summary>
 /// Field order mirrors the Win32 SERVICE_STATUS structure so the API fills it directly; State
 /// holds the raw current-state code.
 /// </summary>
 private struct Status{public uint Type;public uint State;public uint Controls;public uint Exit;public uint SpecificExit;public uint Checkpoint;public uint WaitHint;}
 /// <summary>
 /// The manager is opened for connect only and disposed on return, while the caller owns the
 /// service handle; the last error is read before the invalid handle is disposed so that release
 /// cannot overwrite it.
 /// </summary>
 private static Handle Open(uint access){using var manager=OpenSCManager(null,null,0x0001);if(manager.IsInvalid)throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());var service=OpenService(manager,"RustDesk",access);if(service.IsInvalid){var error=System.Runtime.InteropServices.Marshal.GetLastWin32Error();service.Dispose();throw new System.ComponentModel.Win32Exception(error);}return service;}
 /// <summary>
 /// 1060 (service does not exist) becomes false; any other failure, such as access denied,
 /// propagates.
 /// </summary>
 public static bool Exists(){try{using var service=Open(0x0004);return true;}catch(System.ComponentModel.Win32Exception ex) when(ex.NativeErrorCode==1060){return false;}}
 public static uint State(){using var service=Open(0x0004);if(!QueryServiceStatus(service,out var status))throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());return status.State;}
 /// <summary>
 /// Changes only the start type to automatic; uint.MaxValue and null arguments leave the other
 /// settings unchanged.
 /// </summary>
 public static void Automatic(){using var service=Open(0x0002);if(!ChangeServiceConfig(service,uint.MaxValue,2,uint.MaxValue,null,null,0,null,null,null,null))throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());}
 /// <summary>
 /// 1056 (already running) counts as success, so repeated calls are harmless.
 /// </summary>
 public static void Start(){using var service=Open(0x0010);if(!StartService(service,0,0)&&System.Runtime.InteropServices.Marshal.GetLastWin32Error()!=1056)throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());}
 /// <summary>
 /// Sends the stop control without waiting for the stopped state; 1062 (not running) is ignored.
 /// </summary>
 public static void Stop(){using var service=Open(0x0020);if(!ControlService(service,0x00000001,out _)&&System.Runtime.InteropServices.Marshal.GetLastWin32Error()!=1062)throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());}
}
public static class ProcessRunner{
 /// <summary>
 /// Redirected streams require shell execution to be off. Both reads start before the wait, so a
 /// child that fills its output pipe cannot stall, and a stream that is not redirected yields "".
 /// </summary>
 public static async Task<string> Execute(ProcessStartInfo info,TimeSpan timeout){if(info.UseShellExecute)throw new ArgumentException("Shell-Ausführung ist nicht zulässig.",nameof(info));using var p=Process.Start(info)??throw new IOException("Ein Installationsprozess konnte nicht gestartet werden.");using var cts=new CancellationTokenSource(timeout);var stdout=info.RedirectStandardOutput?p.StandardOutput.ReadToEndAsync(cts.Token):Task.FromResult("");var stderr=info.RedirectStandardError?p.StandardError.ReadToEndAsync(cts.Token):Task.FromResult("");
  // On timeout the process tree is killed and given five seconds to exit. If the kill or that wait
  // fails, the TimeoutException says the process may still be running; otherwise a plain one is
  // thrown. In both cases the reads get one more second and their errors are ignored.
  try{await p.WaitForExitAsync(cts.Token);await Task.WhenAll(stdout,stderr).WaitAsync(cts.Token);}catch(OperationCanceledException){try{if(!p.HasExited){p.Kill(entireProcessTree:true);using var cleanup=new CancellationTokenSource(TimeSpan.FromSeconds(5));await p.WaitForExitAsync(cleanup.Token);}}catch(Exception ex) when(ex is InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException){throw new TimeoutException($"Zeitüberschreitung bei {Path.GetFileName(info.FileName)}. Der Prozess konnte nicht sicher beendet werden; Installationszustand prüfen.",ex);}finally{try{await Task.WhenAll(stdout,stderr).WaitAsync(TimeSpan.FromSeconds(1));}catch(Exception ex) when(ex is OperationCanceledException or IOException or TimeoutException){}}throw new TimeoutException($"Zeitüberschreitung bei {Path.GetFileName(info.FileName)}. Installationszustand vor erneutem Versuch prüfen.");}
  // Any nonzero exit code fails regardless of output; success returns trimmed stdout, e.g.
  // "123456789\r\n" becomes "123456789".
  if(p.ExitCode!=0)throw new IOException($"{Path.GetFileName(info.FileName)} meldet Fehlercode {p.ExitCode}.");return (await stdout).Trim();
 }
}
/// <summary>
/// Exit codes: 0 success, 1 failure, 2 bad arguments or packaging, 5 quiet run without admin
/// rights, 1618 another setup running, 1223 elevation declined. Any argument other than --quiet or
/// --check is rejected first.
/// </summary>
internal static class Program{[STAThread]static int Main(string[] args){bool quiet=args.Contains("--quiet");if(args.Any(a=>a is not("--quiet"or"--check")))return 2;SetupConfig config;
 try{using var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("setup.json")??throw new InvalidDataException("Konfiguration fehlt.");using var reader=new System.IO.StreamReader(stream);config=SetupConfig.Parse(reader.ReadToEnd());}
 catch(Exception ex){if(!quiet&&!args.Contains("--check"))MessageBox.Show("Dieses Setup ist noch nicht für NorraRo freigegeben.\n\n"+ex.Message+"\n\nDie Serverdaten müssen beim Erstellen des Pakets hinterlegt werden.","NorraRo · Konfiguration fehlt",MessageBoxButtons.OK,MessageBoxIcon.Information);return 2;}
 // --check needs no admin rights, prints the package inspection as JSON, verifies the rollback
 // package and reports any failure only as code 2; the setup version uses three parts of the
 // assembly version.
 if(args.Contains("--check")){try{using var installer=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("rustdesk.exe")??throw new InvalidDataException("RustDesk-Paket fehlt.");using var rollback=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("rustdesk-rollback.exe")??throw new InvalidDataException("RustDesk-Rücknahmepaket fehlt.");SetupInspection.VerifyRollbackPayload(rollback);var setupVersion=System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)??throw new InvalidDataException("Setup-Version fehlt.");Console.WriteLine(JsonSerializer.Serialize(SetupInspection.Inspect(config,installer,setupVersion)));return 0;}catch{return 2;}}
 // The elevated relaunch passes no arguments, so the elevated copy always runs interactively, and
 // its exit code is returned.
 if(!WindowsHost.IsAdmin()){if(quiet)return 5;try{var info=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=true,Verb="runas"};using var process=Process.Start(info);process?.WaitForExit();return process?.ExitCode??1;}catch(System.ComponentModel.Win32Exception ex){return ex.NativeErrorCode==1223?1223:1;}}
  // A machine-wide mutex allows one setup at a time; an abandoned mutex still grants ownership to
  // this wait, so it counts as acquired.
  using var mutex=new System.Threading.Mutex(false,@"Global\NorraRo-RustDesk-Setup");bool locked;try{locked=mutex.WaitOne(0);}catch(System.Threading.AbandonedMutexException){locked=true;}if(!locked)return 1618;
  try{var host=new WindowsHost();
  // Quiet mode runs the workflow synchronously, logging progress and the final failure message.
  if(quiet)try{new InstallWorkflow(host,host.Log).Run(config).GetAwaiter().GetResult();return 0;}catch(Exception ex){host.Log(ex.Message);return 1;}
  // The form receives the same host, and its ResultCode becomes the exit code.
  ApplicationConfiguration.Initialize();using var form=new SetupForm(config,host);Application.Run(form);return form.ResultCode;
 }catch(Exception ex){if(!quiet)MessageBox.Show(ex.Message,"NorraRo · Setup fehlgeschlagen",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}finally{mutex.ReleaseMutex();}
 }
}
