/*
 * Holds the installer's shared state, the properties its window binds to, small helpers, and the
 * JSON data contracts used on the web download path. Setting Title, ProgressText or
 * ProgressPercentage raises PropertyChanged for the bound window. In an instance started with
 * /Delegated, the same setters also write the value to the registry, so that a watching instance
 * can mirror it. ProgressPercentage also drives the taskbar progress once a window handle exists.
 * Most members here read Burn engine variables on every access instead of caching them.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Quabenor
{
    public sealed partial class InstallerBootstrapper
    {
        #region Fields

        // Synchronize UI with dispatcher
        Dispatcher dispatcher;
        /// <summary>
        /// The window is created only for Passive and Full display, so it stays null in other
        /// modes. Close checks it before closing.
        /// </summary>
        InstallerWindow window;
        /// <summary>
        /// Stays zero until CreateWindow obtains the native handle. The progress setter skips
        /// taskbar calls while it is zero, and Burn receives it as the parent window.
        /// </summary>
        IntPtr windowHandle;
        /// <summary>
        /// Set only by the proxy prompt. While non-null, every HttpClient built afterwards uses it
        /// as default proxy credentials. A dismissed prompt resets it to null.
        /// </summary>
        NetworkCredential proxyCredentials;

        /// <summary>
        /// One token shared by the URL fetch and the download. Cancel triggers it, and Fail reads
        /// it to show "Cancelled." instead of an error.
        /// </summary>
        readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Install variables whose values differ from their defaults, keyed by variable name. They
        /// are loaded from the overrides XML file, adjusted per variable, then written back.
        /// </summary>
        Dictionary<string, object> variableOverrides = new Dictionary<string, object>();
        /// <summary>
        /// Files staged for a delegated update. They are deleted on engine shutdown, and errors
        /// during deletion are ignored.
        /// </summary>
        List<string> cleanupFilePaths = new List<string>();

        string title;
        string progressText;
        double progressPercentage;
        /// <summary>
        /// API host. A web installer whose file name ends in a four-letter environment suffix
        /// replaces it with that suffix followed by Domain.
        /// </summary>
        string host = Domain;
        /// <summary>
        /// Fail changes this label to "Close".
        /// </summary>
        string buttonLabel = "Cancel";
        string errorText;
        /// <summary>
        /// Set by Close. The detect and plan completion handlers return early once it is true, so
        /// nothing new is planned or applied after closing.
        /// </summary>
        bool isClosing;
        /// <summary>
        /// HRESULT-style result passed to Engine.Quit: zero or positive means success, negative
        /// means failure.
        /// </summary>
        int exitCode;
        /// <summary>
        /// Set by /Clean. It asks CleanQuabenor to run the clean tool interactively.
        /// </summary>
        bool interactiveClean;
        /// <summary>
        /// Set by /Delegated. This process publishes its progress and exit code to the registry for
        /// an observing process.
        /// </summary>
        bool delegatedInstance;
        /// <summary>
        /// Set when the service accepted a delegated update. This process then only mirrors
        /// registry values instead of running Burn itself.
        /// </summary>
        bool observingInstance;
        /// <summary>
        /// Empty unless the web installer's file name carries an environment suffix. It selects the
        /// fallback download URL.
        /// </summary>
        string environment = String.Empty;

        /// <summary>
        /// Files in the install folder that must open exclusively before WaitForQuabenorToSettle
        /// stops waiting early.
        /// </summary>
        static readonly string[] FinickyCefComponents = { "icudtl.dat", "cef.pak", "cef_extensions.pak" };

        #endregion Fields

        #region Properties

        public string Title
        {
            get { return title; }
            set
            {
                // Equal values return early, so neither the change event nor the registry write
                // repeats.
                if (title == value) { return; }
                title = value;
                OnPropertyChanged();
                PostDelegatedValue("Title", this.title);
            }
        }

        public string ProgressText
        {
            get { return progressText; }
            set
            {
                // Same early return as Title: an unchanged text is neither re-announced nor
                // re-posted.
                if (progressText == value) { return; }
                progressText = value;
                OnPropertyChanged();
                PostDelegatedValue("ProgressText", this.progressText);
            }
        }

        public double ProgressPercentage
        {
            get { return progressPercentage; }
            set
            {
                // The value is clamped to 100 and never drops below the current value. For
                // example, with 40 shown, 30 keeps 40 and 150 becomes 100.
                progressPercentage = Math.Max(this.progressPercentage, Math.Min(MaxProgressPercentage, value));
                OnPropertyChanged();
                // Posted as text; WatchDelegatedUpdate parses it back with double.TryParse.
                PostDelegatedValue("ProgressPercentage", this.progressPercentage.ToString());

                if (windowHandle != IntPtr.Zero)
                {
                    // At or below 5 percent the taskbar shows indeterminate progress. Above that
                    // it shows the value out of 100.
                    InstallerTaskbar.SetState(windowHandle, (this.progressPercentage <= IndeterminateProgressThreshold) ? InstallerTaskbar.States.Indeterminate : InstallerTaskbar.States.Normal);
                    if (this.progressPercentage > IndeterminateProgressThreshold) { InstallerTaskbar.SetValue(windowHandle, this.progressPercentage, MaxProgressPercentage); }
                }
            }
        }

        public string ButtonLabel
        {
            get { return buttonLabel; }
            set
            {
                // Unlike Title, the label is not posted to the registry, so an observing instance
                // keeps its own label.
                if (buttonLabel != value)
                {
                    buttonLabel = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Set by MarkCompleted, which both Close and Fail call.
        /// </summary>
        public bool HasCompleted { get; private set; }
        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        static string PaddedVersion
        {
            get
            {
                // Takes the version from the assembly description. For example, "Quabenor 1.2.3
                // main abc123" yields "1.2.3"; any other shape yields an empty string.
                Regex versionRegex = new Regex("^Quabenor (?<version>\\d+\\.\\d+\\.\\d+) (?<branch>\\w+) (?<commit>\\w+)$", RegexOptions.CultureInvariant);
                System.Reflection.Assembly executing = System.Reflection.Assembly.GetExecutingAssembly();
                string description = executing.GetCustomAttribute<System.Reflection.AssemblyDescriptionAttribute>().Description;
                Match versionMatch = versionRegex.Match(description);
                return (versionMatch.Success && versionMatch.Groups["version"].Success) ? versionMatch.Groups["version"].Value : String.Empty;
            }
        }

        /// <summary>
        /// The first command-line argument is the executable path, so C:\Temp\Quabenor_ab12.exe
        /// gives Quabenor_ab12.
        /// </summary>
        static string ProcessBaseName => Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs().FirstOrDefault());

        /// <summary>
        /// Per-machine installs keep the overrides file under the common application data folder;
        /// per-user installs keep it under the user's local application data folder.
        /// </summary>
        string InstallOverridesFilePath => Path.Combine(Environment.GetFolderPath(IsPerMachineInstaller ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), @"QuabenorBox\InstallOverrides.xml");

        /// <summary>
        /// Returns null when the engine has no such variable. The setter creates or replaces the
        /// variable.
        /// </summary>
        string DownloadToken { get => Engine.StringVariables.Contains(QuabenorDownloadToken) ? Engine.StringVariables[QuabenorDownloadToken] : null; set => Engine.StringVariables[QuabenorDownloadToken] = value; }

        string AppTitle => IsOutlookInstaller ? "Quabenor for Outlook" : "Quabenor";

        /// <summary>
        /// Lists all installed services and compares the service name exactly. This runs on every
        /// access.
        /// </summary>
        bool IsQuabenorEnvoyInstalled => ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == QuabenorEnvoyServiceKey) != null;

        /// <summary>
        /// Only the variable's presence matters, not its value; the same holds for
        /// IsOutlookInstaller.
        /// </summary>
        internal bool IsWebInstaller => Engine.NumericVariables.Contains("QuabenorWebInstaller");
        internal bool IsOutlookInstaller => Engine.NumericVariables.Contains("QuabenorOutlookInstaller");
        /// <summary>
        /// Per-machine only when the scope variable exists and equals "perMachine" exactly, case
        /// included.
        /// </summary>
        internal bool IsPerMachineInstaller => Engine.StringVariables.Contains(QuabenorInstallScope) && Engine.StringVariables[QuabenorInstallScope] == PerMachine;
        /// <summary>
        /// The process start time, used by UploadLogs to skip log files created before this run.
        /// </summary>
        internal DateTime StartTimeUtc => System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();

        public void Dispose()
        {
            // Disposes only the cancellation source; the window and the HTTP clients are handled
            // elsewhere.
            cancellationSource.Dispose();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal void Cancel() => cancellationSource.Cancel();

        #region Private Properties
        /// <summary>
        /// Reads the device token from the current user's property store. It is null when the key
        /// or value is missing or is not a string.
        /// </summary>
        static string DeviceToken => Microsoft.Win32.Registry.GetValue(PropertyStoreKeyPath, "deviceToken", null) as string;
        #endregion

        /// <summary>
        /// Logs "GalreMex." followed by the caller's name. Callers that pass a message get that
        /// message in place of the name.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters")]
        void LogMethod([CallerMemberName] string name = null) => Engine.Log(LogLevel.Standard, $"GalreMex.{name}");

        void OnPropertyChanged([CallerMemberName]string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Picks the first interface that is up and not loopback, preferring Ethernet. It returns
        /// null when none matches or when the query throws NetworkInformationException.
        /// </summary>
        PhysicalAddress GetMacAddress()
        {
            LogMethod();
            try
            {
                PhysicalAddress address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderByDescending(networkInterface => networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    .Select(networkInterface => networkInterface.GetPhysicalAddress())
                    .FirstOrDefault();
                Engine.Log(LogLevel.Standard, String.Format("Found MAC Address: {0}", address));
                return address;
            }
            catch (NetworkInformationException exception)
            {
                Engine.Log(LogLevel.Error, String.Format("Unable to determine MAC Address: {0}", exception));
                return null;
            }
        }

        /// <summary>
        /// CloseQuabenorProcesses either sends /Exit once or kills every matching process.
        /// </summary>
        enum CloseMethod
        {
            AttemptGracefulExit,
            KillIt,
        }

        /// <summary>
        /// Reply of the launch-URL endpoint. JSON keys installerPaths and launchUrl map here, and
        /// the Windows installer URL sits under installerPaths.win.
        /// </summary>
        [DataContract]
        public struct LaunchResponse
        {
            [DataMember(Name = "installerPaths")]
            public LaunchInstallers Installers;

            [DataMember(Name = "launchUrl")]
            public Uri LaunchUrl;

            public override string ToString()
            {
                return String.Format("Installers: {{{0}}}, LaunchUrl: {{{1}}}", Installers, LaunchUrl);
            }
        }

        /// <summary>
        /// Reply of the log upload URL request. UploadLogs uses only SignedRequest, as the PUT
        /// target for the zip.
        /// </summary>
        [DataContract]
        public struct UploadLogUrl
        {
            [DataMember(Name = "signed_request")]
            public Uri SignedRequest;

            [DataMember(Name = "message")]
            public string Message;

            [DataMember(Name = "code")]
            public HttpStatusCode Code;
        }

        [DataContract]
        public struct ServerLogResponse
        {
            [DataMember(Name = "code")]
            public HttpStatusCode Code;
        }

        /// <summary>
        /// Nested installer URLs inside LaunchResponse; only the "win" entry is mapped.
        /// </summary>
        [DataContract]
        public struct LaunchInstallers
        {
            [DataMember(Name = "win")]
            public Uri Windows;

            public override string ToString()
            {
                return String.Format("Windows: {0}", Windows);
            }
        }

        /// <summary>
        /// Download and launch URLs for the web path. LaunchUrl is null when the fallback download
        /// URL is used.
        /// </summary>
        class WebLauncherContext
        {
            public WebLauncherContext(Uri download, Uri launch)
            {
                this.DownloadUrl = download;
                this.LaunchUrl = launch;
            }

            public Uri DownloadUrl { get; private set; }

            public Uri LaunchUrl { get; private set; }
        }

        /// <summary>
        /// Logs request headers, forwards the request to the inner HttpClientHandler, then logs
        /// response headers. Content headers are not included in either log.
        /// </summary>
        class LoggingHandler : DelegatingHandler
        {
            private Engine engine;

            public LoggingHandler(HttpClientHandler handler, Engine engine) : base(handler)
            {
                this.engine = engine;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                StringBuilder headers = new StringBuilder();
                foreach (var header in request.Headers)
                {
                    string values = string.Join(",", header.Value);
                    headers.AppendLine($"{header.Key}: {values}");
                }
                engine.Log(LogLevel.Standard, ("Request Headers: " + headers.ToString()).Trim());
                headers.Clear();

                // Headers are collected before and after this await, reusing one builder that is
                // cleared between the two logs.
                HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

                foreach (var header in response.Headers)
                {
                    string values = string.Join(",", header.Value);
                    headers.AppendLine($"{header.Key}: {values}");
                }
                engine.Log(LogLevel.Standard, ("Response Headers: " + headers.ToString()).Trim());

                return response;
            }
        }
    }
}
