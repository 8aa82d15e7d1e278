using System.Windows.Forms;namespace NorraRo.RustDesk.Setup;
/// <summary>
/// The window start: one button runs InstallWorkflow off the UI thread and the status line shows its
/// progress, then the device ID or the error. Closed before the install ran, ResultCode is 1223 like
/// a cancelled elevation; while the workflow runs the window stays open so its rollback can finish.
/// </summary>
public sealed class SetupForm:Form{
 private readonly Label status=new(){Dock=DockStyle.Fill,Padding=new(12)};private readonly Button button=new(){Text="Installieren",Dock=DockStyle.Bottom,Height=36};private bool running,finished;
 public int ResultCode{get;private set;}=1223;
 public SetupForm(SetupConfig config,IInstallHost host){Text="NorraRo · RustDesk einrichten";ClientSize=new(480,200);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
  Controls.Add(status);Controls.Add(new Label{Text=$"Dieses Setup installiert RustDesk {InstallWorkflow.Version} und verbindet es mit dem NorraRo-Server {config.IdServer}.",Dock=DockStyle.Top,Height=60,Padding=new(12)});Controls.Add(button);
  IProgress<string> progress=new Progress<string>(text=>status.Text=text);FormClosing+=(_,e)=>e.Cancel=running;
  button.Click+=async(_,_)=>{if(finished){Close();return;}running=true;button.Enabled=false;
   try{var result=await Task.Run(()=>new InstallWorkflow(host,progress.Report).Run(config));status.Text="RustDesk ist eingerichtet. Geräte-ID: "+result.DeviceId;ResultCode=0;}catch(Exception ex){status.Text=ex.Message;ResultCode=1;}
   running=false;finished=true;button.Text="Schließen";button.Enabled=true;};}
}
