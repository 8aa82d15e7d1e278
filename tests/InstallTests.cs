/*
 * Tests that drive InstallWorkflow through a scripted host, which records each step and each
 * client command and models the client's option store. The tests then check the order of calls,
 * the options backup, the report and the progress messages. Other tests press the window's button
 * and wait for its result, or run WindowsHost against loopback listeners.
 */
using System.Net;using System.Net.Sockets;using System.Text.Json;using System.Windows.Forms;using NorraRo.RustDesk.Setup;using Xunit;
/// <summary>A client and service as InstallWorkflow sees them: options are stored, --config applies the server data.</summary>
sealed class ScriptedHost(string? previousId,string id,Exception? preflightError=null):IInstallHost{
 /// <summary>
 /// Options starts with an earlier server set, so both the backup and a later restore show up as
 /// changed values.
 /// </summary>
 public readonly List<string> Calls=[];public readonly Dictionary<string,string> Options=new(){["custom-rendezvous-server"]="alt.example",["relay-server"]="",["key"]="alt"};public InstallResult? Report;SetupConfig? config;
 Task Step(string name){Calls.Add(name);return Task.CompletedTask;}
 /// <summary>
 /// A preflightError is thrown directly by Preflight rather than returned as a faulted task. The
 /// stored config lets RunClient compare the --config argument with ExportString.
 /// </summary>
 public Task Preflight(SetupConfig config){this.config=config;return preflightError==null?Step("Preflight"):throw preflightError;}
 /// <summary>
 /// A null previousId stands for a fresh machine. A value stands for the device ID of an installed
 /// client.
 /// </summary>
 public Task<string?> PrepareUpgrade()=>Task.FromResult(previousId);
 public Task EnsureInstalled()=>Step("EnsureInstalled");public Task EnsureService()=>Step("EnsureService");public Task RestartService()=>Step("RestartService");public Task RollbackUpgrade()=>Step("RollbackUpgrade");
 /// <summary>
 /// Values are joined by commas, so an empty relay shows as "alt.example,,alt".
 /// </summary>
 public Task SaveBackup(Dictionary<string,string> options)=>Step("SaveBackup "+string.Join(",",options.Values));
 public Task SaveReport(InstallResult result){Report=result;return Step("SaveReport");}
 public Task<string> RunClient(params string[] args){Calls.Add(string.Join(" ",args));
  // Options change only when the argument equals the export string, so a wrongly encoded --config
  // leaves them unchanged and fails the option comparison. The config must already be set by
  // Preflight.
  if(args[0]=="--config"&&args[1]==config!.ExportString())foreach(var option in config.Options())Options[option.Key]=option.Value;
  // With three arguments --option writes a value. With two it only reads, and an unknown key
  // throws.
  if(args[0]=="--option"&&args.Length==3)Options[args[1]]=args[2];
  // Returns id for --get-id, the stored value for --option, and "" for anything else.
  return Task.FromResult(args[0]=="--get-id"?id:args[0]=="--option"?Options[args[1]]:"");}
}
public class InstallWorkflowTests{
 [Fact]public async Task AGoodRunConfiguresRestartsAndReportsTheDeviceId(){var host=new ScriptedHost(null,"123456789");var progress=new List<string>();
  var result=await new InstallWorkflow(host,progress.Add).Run(RulesTests.Config);
  // Assert.Same checks that the saved report is the very object Run returned.
  Assert.Equal(("configured","123456789",true),(result.Status,result.DeviceId,result.ConfigurationVerified));Assert.Same(result,host.Report);Assert.Equal(5,progress.Count);
  Assert.Equal(RulesTests.Config.Options(),host.Options);Assert.Contains("SaveBackup alt.example,,alt",host.Calls);
  // IndexOf returns -1 when a call is absent, so config>0 also proves that --config ran and was
  // not the first call.
  var config=host.Calls.IndexOf("--config "+RulesTests.Config.ExportString());Assert.True(config>0&&host.Calls.IndexOf("RestartService")>config&&host.Calls.IndexOf("--get-id")>host.Calls.IndexOf("RestartService"));}
 [Fact]public async Task AChangedDeviceIdOnUpgradeRestoresTheOptionsThenRollsBack(){var host=new ScriptedHost("111111111","222222222");
  var error=await Assert.ThrowsAsync<InvalidOperationException>(()=>new InstallWorkflow(host,_=>{}).Run(RulesTests.Config));
  Assert.Contains("Geräte-ID hat sich",error.Message);Assert.Contains("vorherigen Servereinstellungen wurden wiederhergestellt",error.Message);
  Assert.Equal(new Dictionary<string,string>{["custom-rendezvous-server"]="alt.example",["relay-server"]="",["key"]="alt"},host.Options);
  // The restore of the empty relay value appears as "--option relay-server " with a trailing
  // space. The test expects get-id, then the restore, then the last restart, then the rollback.
  var restore=host.Calls.IndexOf("--option relay-server ");Assert.True(restore>host.Calls.IndexOf("--get-id")&&host.Calls.LastIndexOf("RestartService")>restore&&host.Calls.IndexOf("RollbackUpgrade")>host.Calls.LastIndexOf("RestartService"));
  Assert.Equal(("failed",error.Message),(host.Report!.Status,host.Report.Error));}
 [Fact]public void TheWindowRunsTheWorkflowAndEndsWithTheDeviceIdOrTheError(){
  static (int Code,string Text) Press(IInstallHost host){using var form=new SetupForm(RulesTests.Config,host);form.Show();form.Controls.OfType<Button>().Single().PerformClick();
   // Pumps window messages until ResultCode leaves its starting 1223, or until 20 seconds have
   // passed.
   for(var until=DateTime.Now.AddSeconds(20);form.ResultCode==1223&&DateTime.Now<until;Thread.Sleep(10))Application.DoEvents();return (form.ResultCode,string.Join("\n",form.Controls.OfType<Label>().Select(l=>l.Text)));}
  var (code,text)=Press(new ScriptedHost(null,"123456789"));Assert.Equal(0,code);Assert.Contains("123456789",text);
  (code,text)=Press(new ScriptedHost(null,"123456789",new IOException("Server antwortet nicht.")));Assert.Equal(1,code);Assert.Contains("Server antwortet nicht.",text);}
}
/// <summary>The join that Program makes, with the NorraRo servers as listeners on loopback.</summary>
public class WindowsHostTests{
 /// <summary>
 /// The same file that WindowsHost writes in its data folder.
 /// </summary>
 static readonly string Report=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"NorraRo","RustDesk","setup-report.json");
 /// <summary>
 /// Port 0 lets the system pick a free port, which Port reads back.
 /// </summary>
 static TcpListener Listen(){var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();return listener;}
 static int Port(TcpListener listener)=>((IPEndPoint)listener.LocalEndpoint).Port;
 [Fact]public async Task AClosedServerPortFailsNamingTheServer(){var closed=Listen();var port=Port(closed);closed.Stop();
  // The stopped listener leaves a port that refuses connections. The test expects Preflight's text
  // to arrive inside an InvalidOperationException.
  var error=await Assert.ThrowsAsync<InvalidOperationException>(()=>new InstallWorkflow(new WindowsHost(),_=>{}).Run(RulesTests.Config with{IdServer="127.0.0.1:"+port}));
  Assert.Contains("127.0.0.1:"+port+" ist nicht erreichbar",error.Message);}
 [Fact]public async Task ReachableServersLeadToTheInstallerPackageCheckAndAFailedReport(){var id=Listen();var relay=Listen();var progress=new List<string>();
  try{var error=await Assert.ThrowsAsync<InvalidOperationException>(()=>new InstallWorkflow(new WindowsHost(),progress.Add).Run(RulesTests.Config with{IdServer="127.0.0.1:"+Port(id),RelayServer="127.0.0.1:"+Port(relay)}));
   // The last progress message shows that both servers answered and the run reached the install
   // step.
   Assert.Equal("RustDesk installieren …",progress.Last());Assert.Matches("RustDesk-Paket fehlt|nicht freigegeben",error.Message);
   var report=JsonDocument.Parse(File.ReadAllText(Report)).RootElement;Assert.Equal(("failed",error.Message),(report.GetProperty("Status").GetString(),report.GetProperty("Error").GetString()));}
  finally{id.Stop();relay.Stop();}}
}
