/*
 * Hosts the endpoint recording agent as a Windows service and defines the data types that describe
 * a recording policy. Main builds a generic host and registers SRAgentService as a hosted service.
 * The host calls StartAsync, which logs build details, sets the graphics capture mode from the
 * display adapters listed in the registry, creates two named pipe servers bound to process-wide
 * communicators, and starts a loopback socket server. StopAsync takes these down again, guarding
 * each step so that one failure does not skip the rest. The communicators, the store holder and
 * the socket server are static, so they are shared across the process.
 */
using SessionRecording.NamedPipe.Server;
using SessionRecording.Utils;
using Obrotro.Diagnostics.Tracing;
using System.ServiceProcess;
using SessionRecordingAgent.Models;
using System.Net;
using Microsoft.Extensions.Hosting;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Text.Json;
using Newtonsoft.Json;
using System.Threading.Channels;

namespace SessionRecording
{
    /// <summary>
    /// Fixed header values: a version of 1.8 stored as two separate bytes, two attribute bytes, a
    /// start marker and a one-byte capability list.
    /// </summary>
    internal class LogFileConstants
    {
        /// <summary>
        /// Version Number
        /// </summary>
        public const byte FileMajorVersion = 1;

        public const byte FileMinorVersion = 8;

        /// <summary>
        /// Attribute flags, should be 0
        /// </summary>
        public const byte AttributeFlag1 = 0;

        public const byte AttributeFlag2 = 0;


        /// <summary>
        /// A public static array, so any code holding it can change its contents for every later
        /// reader.
        /// </summary>
        public static byte[] FileStartMarker = { 67, 84, 88, 73, 67, 76 };

        /// <summary>
        /// A one-element array whose only byte starts out as zero.
        /// </summary>
        public static byte[] EmptyCapabilityList = new byte[1];
    }



    /// <summary>
    /// Policy returned for an endpoint. It mixes public fields with auto-properties, so a
    /// serializer that handles only one of these kinds will see only part of the data.
    /// </summary>
    [Serializable]
    public class EndPointRecordPolicyResult
    {
        public bool ShouldRecord;
        public string? RecordReason;
        public bool NotifyUser;
        public string? NotificationMessage;
        public string? NotificationTitle;
        public string? TargetAppList;
        public bool EntireScreen;
        public string? TransferProtocol;
        public string? UserAAName;
        public string? GroupNames;
        /// <summary>
        /// Together with RolloverTimeInHours, this sets the file-size and elapsed-time limits, in
        /// the units their names give.
        /// </summary>
        public int RolloverFileSizeInMB;
        public int RolloverTimeInHours;
        /// <summary>
        /// Thumbprint of server certificate
        /// </summary>
        public string? ServerCertThumbprint { get; set; }


        /// <summary>
        /// Session recording config: FQDN of storefront served as Obrotro Gateway
        /// </summary>
        public string? GatewayUrl { get; set; }

        /// <summary>
        /// Session recording config: Base URL from StoreFront  
        /// </summary>
        public string? ServerBaseURL { get; set; }
    }

    /// <summary>
    /// Pairs a ReturnCode with the policy it relates to. retPolicy is nullable, so callers must
    /// check it before use.
    /// </summary>
    public class RequestRecordPolicyResult
    {
        public ReturnCode returnCode;
        public EndPointRecordPolicyResult? retPolicy;
    }


    public class Program : ServiceBase
    {
    /// <summary>
    /// When the process is not running under the service control manager, UseWindowsService has no
    /// effect and the host runs as an ordinary console process.
    /// </summary>
    static async Task Main(string[] args)
        {
            // Create the host builder
            var host = Host.CreateDefaultBuilder(args)
                .UseWindowsService() // Use Windows Service lifetime
                .ConfigureServices((hostContext, services) =>
                {
                    // Because of this registration, the host constructs SRAgentService and calls
                    // its StartAsync and StopAsync.
                    services.AddHostedService<SRAgentService>();
                })
                .Build();
            
            try
            {
                await host.RunAsync();
            }
            finally
            {
                // Ensure host is properly disposed
                host?.Dispose();
            }
        }
    }
    

    /// <summary>
    /// The host drives this service through StartAsync and StopAsync. Its shared objects are
    /// static, so other code can reach them through the class without holding an instance.
    /// </summary>
    public class SRAgentService: IHostedService
    {
        public SRAgentService()
        {
        }

        /// <summary>
        /// These three static properties are created when the class is first used and are shared by
        /// every instance.
        /// </summary>
        public static CWACommunicator CWA_Communicator { get; set; } = new();
        public static CEPCommunicator CEP_Communicator { get; set; } = new();
        public static StoreMaintainer StoreHolder { get; set; } = new();

        /// <summary>
        /// The port is read from RegistryConfiguration once, when the static fields are
        /// initialized. That happens before StartAsync runs, so the Initialization step cannot
        /// affect this port.
        /// </summary>
        public static ConcurrentSocketServer LocalSocketServer = new ConcurrentSocketServer(IPAddress.Parse("127.0.0.1"), RegistryConfiguration.EpAgent.SRGraphicsPort);
        
        private PipeServer? _cwaPipeServer;
        private PipeServer? _cepPipeServer;


        public Task StartAsync(CancellationToken cancellationToken)
        {

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Start Obrotro Endpoint Recording Service");
            AOTSupport.TraceInformation("Start Obrotro Endpoint Recording Service");

            // Log build type and version info from file if available
            LogBuildInfo();
            
            // The capture mode is set before either pipe server or the socket server is created,
            // so everything started afterwards sees the final value.
            Initialization();
            // Each PipeServer is created with a name from GlobalDefine and handed to its
            // communicator. The two pipe servers are kept in fields so StopAsync can stop them.
            _cwaPipeServer = new PipeServer(GlobalDefine.SR2CWANamedPipeName);
            CWA_Communicator.BindServer(_cwaPipeServer);

            _cepPipeServer = new PipeServer(GlobalDefine.SR2CEPNamedPipeName);
            CEP_Communicator.BindServer(_cepPipeServer);

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("CWA pipeServer name is " + _cwaPipeServer.ServerId);

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("CEP pipeServer name is " + _cepPipeServer.ServerId);

            //start the local graphics socket server
            LocalSocketServer.Start();
            
            // All startup work runs synchronously before this return. The host therefore gets a
            // completed task and does not wait for anything further.
            return Task.CompletedTask;
        }


        public Task StopAsync(CancellationToken cancellationToken)
        {

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Stopping Obrotro Endpoint Recording Service");
            AOTSupport.TraceInformation("Stopping Obrotro Endpoint Recording Service");

            // Each teardown step has its own try/catch, so an exception in one step is traced and
            // the later steps still run.
            try { LocalSocketServer?.Stop(); } catch (Exception ex) { TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Failed to stop local socket server: {ex}"); }
            try { StoreHolder.Dispose(); } catch (Exception ex) { TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Failed to dispose StoreHolder: {ex}"); }
            // The null-conditional calls cover the case where StartAsync did not get far enough to
            // create the pipe servers.
            try { _cwaPipeServer?.Stop(); } catch (Exception ex) { TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Failed to stop CWA pipe server: {ex}"); }
            try { _cepPipeServer?.Stop(); } catch (Exception ex) { TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Failed to stop CEP pipe server: {ex}"); }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads build info from version.info file if it exists
        /// File format: {BuildBranch}.{BuildNumber}.{Yyyyddmmhhmmss}
        /// </summary>
        private static void LogBuildInfo()
        {
            try
            {
                // Get the directory where the executable is located
                var exeDirectory = AppContext.BaseDirectory;
                // The file is looked for next to the executable, in AppContext.BaseDirectory, not
                // in the current working directory.
                var versionInfoFile = System.IO.Path.Combine(exeDirectory, "version.info");
                
                if (System.IO.File.Exists(versionInfoFile))
                {
                    var versionInfo = System.IO.File.ReadAllText(versionInfoFile).Trim();
                    
                    // Parse version info file: {BuildBranch}.{BuildNumber}.{Yyyyddmmhhmmss}
                    var lastDotIndex = versionInfo.LastIndexOf('.');
                    // The lastDotIndex > 0 guard keeps LastIndexOf from being called with a start
                    // index of -1. For "a.b", lastDotIndex is 1 and the second search finds
                    // nothing, so the result is -1.
                    var secondLastDotIndex = lastDotIndex > 0 ? versionInfo.LastIndexOf('.', lastDotIndex - 1) : -1;
                    
                    // This branch needs two dots and a non-empty text before the first of them.
                    // The branch name may itself contain dots: for "rel.2.57.T", the branch is
                    // "rel.2", the build number is "57" and the timestamp is "T".
                    if (secondLastDotIndex > 0)
                    {
                        // New format: {BuildBranch}.{BuildNumber}.{Yyyyddmmhhmmss}
                        var buildBranch = versionInfo.Substring(0, secondLastDotIndex);
                        // The build number is the text strictly between the last two dots.
                        var buildNumber = versionInfo.Substring(secondLastDotIndex + 1, lastDotIndex - secondLastDotIndex - 1);
                        // The timestamp is parsed with the pattern yyyyMMddHHmmss and the current
                        // culture, since the provider is null. If parsing fails, the raw text is
                        // logged unchanged.
                        var buildTimestamp = versionInfo.Substring(lastDotIndex + 1);
                        
                        // Format timestamp for readability (optional)
                        var formattedTimestamp = DateTime.TryParseExact(buildTimestamp, "yyyyMMddHHmmss", null, 
                            System.Globalization.DateTimeStyles.None, out var dt) 
                            ? dt.ToString("yyyy-MM-dd HH:mm:ss") 
                            : buildTimestamp;
                        
                        // CI build if branch is not "local"
                        if (string.Equals(buildBranch, "local", StringComparison.OrdinalIgnoreCase))
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Build type: Local build, Build date (UTC): {formattedTimestamp}");
                            AOTSupport.TraceInformation($"Build type: Local build, Build date (UTC): {formattedTimestamp}");
                        }
                        else
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Build Info: Branch: {buildBranch}, Build number: {buildNumber}, Build date (UTC): {formattedTimestamp}");
                            AOTSupport.TraceInformation($"Build Info: Branch: {buildBranch}, Build number: {buildNumber}, Build date (UTC): {formattedTimestamp}");
                        }
                    }
                    else
                    {
                        // Fallback for old format or malformed version.info
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Build type: Local build, Version info: {versionInfo}");
                        AOTSupport.TraceInformation($"Build type: Local build, Version info: {versionInfo}");
                    }
                }
                else
                {
                    // No version.info file - assume local build
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Build type: Local build");
                    AOTSupport.TraceInformation("Build type: Local build");
                }
            }
            catch (Exception ex)
            {
                // If anything goes wrong, just log it and continue
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning($"Failed to read build info: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs once, from StartAsync, before any server is created.
        /// </summary>
        private void Initialization()                    
        {


            // DetectDisplayAdapters returns (false, false) when the registry key is missing. After
            // an error it returns only the flags found so far. A missing key, or an error before
            // any adapter is found, therefore also forces capture mode 3.
            var (foundObrotroAdapter, foundGpuAdapter) = DetectDisplayAdapters();
            // When no Obrotro adapter and no other non-Microsoft adapter is found, capture mode is
            // forced to 3 and any configured value is ignored; otherwise the configured value is
            // kept unchanged.
            RegistryConfiguration.EpAgent.SRGraphicsWinCapMode = (!foundObrotroAdapter && !foundGpuAdapter)
                ? 3
                : RegistryConfiguration.EpAgent.SRGraphicsWinCapMode;
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
            $"SRGraphicsWinCapMode={RegistryConfiguration.EpAgent.SRGraphicsWinCapMode} (ObrotroAdapter={foundObrotroAdapter}, GPU={foundGpuAdapter})");
            AOTSupport.TraceInformation(
            $"SRGraphicsWinCapMode={RegistryConfiguration.EpAgent.SRGraphicsWinCapMode} (ObrotroAdapter={foundObrotroAdapter}, GPU={foundGpuAdapter})");
        }

        private static (bool foundObrotro, bool foundGpu) DetectDisplayAdapters()
        {
            // Both flags can end up true, because the loop checks every adapter and never stops
            // early.
            bool foundObrotro = false, foundGpu = false;
            try
            {
                using var classKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // If the class key cannot be opened, both flags are returned as false.
            if (classKey is null)
                return (false, false);

            // Lookaheads require "display" and "adapter" anywhere after the leading "Obrotro", in
            // any order and any case.
            var obrotroRegex = new System.Text.RegularExpressions.Regex("^Obrotro.*(?=.*display)(?=.*adapter).*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            foreach (var subKeyName in classKey.GetSubKeyNames())
            {
                // Only subkeys with numeric names, such as "0000", are treated as adapter entries.
                // Any other subkey name is skipped.
                if (!int.TryParse(subKeyName, out _)) continue;

                using var adapterKey = classKey.OpenSubKey(subKeyName);
                // Each adapter key is disposed at the end of its loop iteration. A missing key or
                // value gives an empty description.
                var desc = adapterKey?.GetValue("DriverDesc")?.ToString() ?? "";
                // Adapters with no DriverDesc, or an empty one, are neither Obrotro nor GPU.
                if (string.IsNullOrEmpty(desc)) continue;

                // The pattern is anchored at the start of the string. "Obrotro Display Adapter"
                // matches, but "Obrotro Display Driver" does not, because it lacks "adapter".
                if (obrotroRegex.IsMatch(desc))
                {
                    foundObrotro = true;
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                        "[Driver Found] Matched Obrotro graphics card component: " + desc);
                }
                else if (!desc.Contains("Microsoft ", StringComparison.OrdinalIgnoreCase))
                {
                    foundGpu = true;
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(
                        "[GPU Found] Matched graphics card component: " + desc);
                }
            }
            }
            catch (Exception ex)
            {
                // Errors are only traced. Flags already set before the failure are still returned.
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError(
                    "DetectDisplayAdapters failed: " + ex.Message);
            }

            return (foundObrotro, foundGpu);
        }

    }
}
