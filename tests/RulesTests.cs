/*
 * Unit tests for the rules: server and key validation, the client's config format, the pinned
 * installer and binary pairs, and process execution. A final test starts the built program the way
 * a deployment tool would.
 */
using System.Diagnostics;using System.Text;using System.Text.Json;using NorraRo.RustDesk.Setup;using Xunit;
// Mono 6.8's JIT can crash (SIGSEGV in its metadata reader) when test classes start in parallel.
[assembly:CollectionBehavior(DisableTestParallelization=true)]
public class RulesTests{
 /// <summary>
 /// Shared by the tests in both files. The ID server has no port, so 21116 applies, and the key
 /// decodes to 32 bytes, so Validate accepts it.
 /// </summary>
 internal static readonly SetupConfig Config=new("id.norraro.example","relay.norraro.example:21117",Convert.ToBase64String(new byte[32]));
 [Fact]public void SetupConfigRefusesBadServersAndKeysAndExportsTheClientFormat(){
  // A plain IP address with a port and a bare host name are both valid.
  Config.Validate();new SetupConfig("10.0.0.1:21116","relay",Config.Key).Validate();
  // The space makes Uri.CheckHostName return Unknown.
  Assert.Throws<InvalidDataException>(()=>(Config with{IdServer="bad host"}).Validate());
  Assert.Throws<InvalidDataException>(()=>(Config with{RelayServer="relay:70000"}).Validate());
  Assert.Throws<InvalidDataException>(()=>(Config with{Key=Convert.ToBase64String(new byte[31])}).Validate());
  // A FormatException becomes an empty key, which fails the 32-byte check.
  Assert.Throws<InvalidDataException>(()=>(Config with{Key="kein Base64"}).Validate());
  // Undoes ExportString in reverse order: reverses the characters, decodes the Base64, then parses
  // the JSON.
  var json=JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(new string(Config.ExportString().Reverse().ToArray())))).RootElement;
  Assert.Equal((Config.IdServer,Config.RelayServer,Config.Key),(json.GetProperty("host").GetString(),json.GetProperty("relay").GetString(),json.GetProperty("key").GetString()));
  // Case-insensitive parsing maps IDSERVER and key onto the record. Record equality then compares
  // the values.
  Assert.Equal(Config,SetupConfig.Parse("{\"IDSERVER\":\"id.norraro.example\",\"relayServer\":\"relay.norraro.example:21117\",\"key\":\""+Config.Key+"\"}"));}
 [Fact]public void InstallerPolicyAcceptsOnlyThePinnedPairs(){
  // An uppercase hash is accepted, so the hash comparison ignores case.
  InstalledBinaryPolicy.ValidateInstaller("1.5.0",InstallWorkflow.PayloadSha256.ToUpperInvariant(),"1.5.0");InstalledBinaryPolicy.ValidateInstaller("1.4.9",InstallWorkflow.UpgradeSourceSha256,"1.4.9");
  Assert.Throws<InvalidDataException>(()=>InstalledBinaryPolicy.ValidateInstaller("1.5.0",InstallWorkflow.UpgradeSourceSha256,"1.5.0"));
  // The check fails when the two versions given differ, even though the payload hash is real.
  Assert.Throws<InvalidDataException>(()=>InstalledBinaryPolicy.ValidateInstaller("1.4.9",InstallWorkflow.PayloadSha256,"1.5.0"));
  Assert.Throws<InvalidDataException>(()=>InstalledBinaryPolicy.ValidateInstaller("1.5.1",InstallWorkflow.PayloadSha256,"1.5.1"));}
 /// <summary>
 /// The lowercased thumbprint must still match, so the thumbprint comparison ignores case.
 /// </summary>
 [Fact]public void InstalledBinaryPolicyChecksSignatureThenThePinnedFiles(){var publisher=InstallWorkflow.PublisherThumbprint.ToLowerInvariant();
  Assert.Throws<InvalidOperationException>(()=>InstalledBinaryPolicy.Validate("1.5.0",InstalledBinaryPolicy.CurrentLauncherSha256,false,publisher));
  Assert.Throws<InvalidOperationException>(()=>InstalledBinaryPolicy.Validate("1.5.0",InstalledBinaryPolicy.CurrentLauncherSha256,true,"00"));
  Assert.Equal(InstalledBinaryKind.Current,InstalledBinaryPolicy.Validate("1.5.0",InstalledBinaryPolicy.CurrentLauncherSha256,true,publisher));
  Assert.Equal(InstalledBinaryKind.UpgradeSource,InstalledBinaryPolicy.Validate("1.4.9",InstalledBinaryPolicy.UpgradeLauncherSha256,true,publisher));
  // A real launcher hash with the wrong version is refused, so version and hash must belong
  // together.
  Assert.Throws<InvalidOperationException>(()=>InstalledBinaryPolicy.Validate("1.4.9",InstalledBinaryPolicy.CurrentLauncherSha256,true,publisher));}
 [Fact]public void InspectionRefusesAnythingButTheReleasedInstallers(){
  // The config is valid, so the throw comes from the installer hash check in Inspect.
  Assert.Throws<InvalidDataException>(()=>SetupInspection.Inspect(Config,new MemoryStream(Encoding.UTF8.GetBytes("MZ kein Installer")),"1.5.0"));
  Assert.Throws<InvalidDataException>(()=>SetupInspection.VerifyRollbackPayload(new MemoryStream(Encoding.UTF8.GetBytes("MZ kein Installer"))));}
 /// <summary>
 /// The script is wrapped in double quotes, so the scripts here use only single quotes.
 /// </summary>
 static ProcessStartInfo Shell(string script)=>new("/bin/sh"){Arguments="-c \""+script+"\"",UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
 [Fact]public async Task ProcessRunnerTrimsOutputFailsOnExitCodesAndEndsHungProcesses(){
  // The result equals "1.5.0", so output is trimmed and stderr is not part of it.
  Assert.Equal("1.5.0",await ProcessRunner.Execute(Shell("echo '  1.5.0  '; echo warn >&2"),TimeSpan.FromSeconds(20)));
  Assert.Contains("Fehlercode 3",(await Assert.ThrowsAsync<IOException>(()=>ProcessRunner.Execute(Shell("exit 3"),TimeSpan.FromSeconds(20)))).Message);
  await Assert.ThrowsAsync<ArgumentException>(()=>ProcessRunner.Execute(new ProcessStartInfo("/bin/true"){UseShellExecute=true},TimeSpan.FromSeconds(20)));
  // exec keeps the shell's PID for sleep, so the PID file names the very process that must be
  // ended on timeout.
  var pidFile=Path.GetTempFileName();await Assert.ThrowsAsync<TimeoutException>(()=>ProcessRunner.Execute(Shell($"echo $$ > {pidFile}; exec sleep 60"),TimeSpan.FromSeconds(2)));
  Assert.False(Directory.Exists("/proc/"+File.ReadAllText(pidFile).Trim()));File.Delete(pidFile);}
 /// <summary>The built program as a deployment tool starts it; the test build embeds no package.</summary>
 static (int Code,string Output) Start(string argument){var exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Setup.exe");var mono=Type.GetType("Mono.Runtime")!=null;
  // Under the Mono runtime the program runs through mono, with its path quoted as the first
  // argument.
  using var p=Process.Start(new ProcessStartInfo(mono?"mono":exe,(mono?"\""+exe+"\" ":"")+argument){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true})!;var output=p.StandardOutput.ReadToEnd()+p.StandardError.ReadToEnd();p.WaitForExit();return (p.ExitCode,output);}
 /// <summary>
 /// Both calls must exit with code 2 and print nothing.
 /// </summary>
 [Fact]public void ProgramRefusesUnknownArgumentsAndAnIncompleteCheck(){Assert.Equal((2,""),Start("--install"));Assert.Equal((2,""),Start("--check"));}
}
