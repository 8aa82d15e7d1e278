using System.Text;using System.Text.Json;namespace NorraRo.RustDesk.Setup;
public enum InstalledBinaryKind{Current,UpgradeSource}
/// <summary>
/// The machine side of InstallWorkflow. PrepareUpgrade returns the device ID of a client that is
/// already installed, or null on a fresh machine; RunClient returns the client's trimmed output.
/// </summary>
public interface IInstallHost{Task Preflight(SetupConfig config);Task<string?> PrepareUpgrade();Task EnsureInstalled();Task EnsureService();Task<string> RunClient(params string[] args);Task SaveBackup(Dictionary<string,string> options);Task RestartService();Task SaveReport(InstallResult result);Task RollbackUpgrade();}
/// <summary>
/// The server data of setup.json, embedded at package build: ID server and relay server as host
/// with an optional port, and the Base64 of the server's 32-byte public key.
/// </summary>
public sealed record SetupConfig(string IdServer,string RelayServer,string Key){
 public static SetupConfig Parse(string json)=>JsonSerializer.Deserialize<SetupConfig>(json,new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??throw new InvalidDataException("Konfiguration ist leer.");
 public void Validate(){Endpoint(IdServer,21116);Endpoint(RelayServer,21117);byte[] key;try{key=Convert.FromBase64String(Key??"");}catch(FormatException){key=[];}if(key.Length!=32)throw new InvalidDataException("Der Serverschlüssel ist kein gültiger 32-Byte-Schlüssel.");}
 /// <summary>
 /// Splits "host[:port]" and uses the default port when none is given. A server that is not a
 /// valid host name or address, or a port outside 1 to 65535, throws.
 /// </summary>
 internal static (string Host,int Port) Endpoint(string? server,int defaultPort){var parts=(server??"").Split(':');var port=defaultPort;if(parts.Length>2||Uri.CheckHostName(parts[0])==UriHostNameType.Unknown||parts.Length==2&&(!int.TryParse(parts[1],out port)||port<1||port>65535))throw new InvalidDataException("Ungültige Serveradresse: "+server);return (parts[0],port);}
 public IReadOnlyDictionary<string,string> Options()=>new Dictionary<string,string>{["custom-rendezvous-server"]=IdServer,["relay-server"]=RelayServer,["key"]=Key};
 /// <summary>
 /// The client's server-config string for --config: the JSON of host, relay and key as UTF-8,
 /// Base64-encoded, characters reversed. That is the format the client reads.
 /// </summary>
 public string ExportString()=>new(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{host=IdServer,relay=RelayServer,key=Key}))).Reverse().ToArray());
}
/// <summary>
/// What --check prints: the package's versions, the installer's SHA-256 and the options it configures.
/// </summary>
public sealed record Inspection(string SetupVersion,string RustDeskVersion,string InstallerSha256,IReadOnlyDictionary<string,string> Options);
public static class SetupInspection{
 internal static string Sha256(Stream stream){using var sha=System.Security.Cryptography.SHA256.Create();return Convert.ToHexStringLower(sha.ComputeHash(stream));}
 public static void VerifyRollbackPayload(Stream rollback)=>InstalledBinaryPolicy.ValidateInstaller(InstallWorkflow.UpgradeSourceVersion,Sha256(rollback),InstallWorkflow.UpgradeSourceVersion);
 public static Inspection Inspect(SetupConfig config,Stream installer,string setupVersion){config.Validate();var sha=Sha256(installer);InstalledBinaryPolicy.ValidateInstaller(InstallWorkflow.Version,sha,InstallWorkflow.Version);return new(setupVersion,InstallWorkflow.Version,sha,config.Options());}
}
