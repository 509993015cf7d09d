/*
 * Drives a WiX Burn bootstrapper application through an install, update, repair, uninstall or
 * clean run. Run parses arguments into engine variables, restores persisted variable overrides,
 * may hand a per-machine install to a running service, closes running app processes and shows the
 * window. PerformCoreTask then starts one background task and pumps the WPF dispatcher until it is
 * shut down. That task does one of three things: polls registry values written by a delegated
 * instance, fetches URLs and downloads a full installer, or runs Burn's detect, plan and apply
 * sequence, whose handlers update progress and call Close or Fail. exitCode carries the result to
 * Engine.Quit, and engine shutdown removes staged files and uploads the logs.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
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
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml;
using ConfigurationDictionary = System.Collections.Generic.Dictionary<string, object>;

namespace Quabenor
{
    public sealed partial class InstallerBootstrapper : BootstrapperApplication, IDisposable, INotifyPropertyChanged
    {
        #region Internal Constants

        /// <summary>
        /// Names of Burn string variables. ParseCommandLine accepts each of these except
        /// QuabenorInstallScope as a name=value argument, matched case-insensitively.
        /// </summary>
        internal const string QuabenorClean = "QuabenorClean";
        internal const string QuabenorDownloadToken = "QuabenorDownloadToken";
        internal const string QuabenorLaunchUrl = "QuabenorLaunchUrl";
        internal const string QuabenorInstallScope = "QuabenorInstallScope";
        internal const string QuabenorInstallFolder = "QuabenorInstallFolder";
        internal const string QuabenorInstallFolderX86 = "QuabenorInstallFolderX86";
        internal const string QuabenorOutlookIntegration = "QuabenorOutlookIntegration";

        /// <summary>
        /// Service name compared exactly against installed services, and used to open the service
        /// controller for delegation.
        /// </summary>
        internal const string QuabenorEnvoyServiceKey = "Quabenor Envoy";
        internal const string NetworkErrorMessage = "Unable to reach Quabenor. Please check your network connection.";
        internal const string ExecutionMutexErrorMessage = "Quabenor failed to install because an installation for another application is in progress, or because a Windows update is in progress. Please complete the other installation or update, reboot if required, and try again.";
        /// <summary>
        /// ParseCommandLine matches these two arguments as whole strings, ignoring case.
        /// </summary>
        internal const string CleanArgument = "/Clean";
        internal const string DelegatedArgument = "/Delegated";
        /// <summary>
        /// Default API host; FetchUrlsAsync may prefix it with an environment name.
        /// </summary>
        internal const string Domain = "api.conferencing.example";
        internal const string PerMachine = "perMachine";
        private const string InstallationSubPath = @"QuabenorBox\Quabenor";
        private const string DelegateStagingSubPath = @"QuabenorBox\Stage";

        /// <summary>
        /// Key under the 64-bit HKLM view through which a delegated instance publishes Title,
        /// ProgressText, ProgressPercentage and ExitCode.
        /// </summary>
        private const string InstallerKeyPath = @"Software\QuabenorBox\Installer";
        /// <summary>
        /// Full HKCU path, because Registry.GetValue needs the hive in the name.
        /// </summary>
        private const string PropertyStoreKeyPath = @"HKEY_CURRENT_USER\Software\QuabenorBox\PropertyStore";

        /// <summary>
        /// Settle waiting lasts at most TotalSettleTimeInSeconds, in steps of
        /// SettleIntervalInSeconds. With 60 and 10, that is one initial sleep plus up to five
        /// checks.
        /// </summary>
        private const int TotalSettleTimeInSeconds = 60;
        private const int SettleIntervalInSeconds = 10;

        /// <summary>
        /// Custom control code sent to the service to request a delegated update. Windows only
        /// accepts custom service commands from 128 to 255.
        /// </summary>
        private const int UpdateServiceCommandCode = 128;

        /// <summary>
        /// Used by the ProgressPercentage setter for the taskbar state, and as the upper bound for
        /// any percentage.
        /// </summary>
        private const double IndeterminateProgressThreshold = 5.0;
        private const double MaxProgressPercentage = 100.0;

        /// <summary>
        /// Either code makes OnError show ExecutionMutexErrorMessage. The second is compared after
        /// reinterpreting the signed error code as unsigned.
        /// </summary>
        private const int ExecutionMutexError = 258;
        private const uint InstallerAlreadyRunningError = 0x80070652;
        #endregion

        #region Fields
        // Prevent later errors from replacing a meaningful error message.
        bool errorMessageFinal;

        /// <summary>
        /// Path of the bundle as Burn first launched it. It is copied for delegated updates and
        /// started again after an interactive clean.
        /// </summary>
        string installerFilePath;

        /// <summary>
        /// Copy of the overrides as read from disk before this run changed them.
        /// RollbackOverriddenVariables writes it back when the run fails.
        /// </summary>
        ConfigurationDictionary rollbackOverrides;
        /// <summary>
        /// Fallback per-user installer URLs, keyed by environment name and matched
        /// case-insensitively. Any other environment, including the empty default, uses
        /// productionClient.
        /// </summary>
        readonly Dictionary<string, string> tokenlessClients = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "main", "https://downloads-main.example/extensions/quabenor/QuabenorInstallerPerUser.exe" },
            { "intg", "https://downloads-intg.example/extensions/quabenor/QuabenorInstallerPerUser.exe" },
            { "pprd", "https://downloads-pprd.example/extensions/quabenor/QuabenorInstallerPerUser.exe" },
        };
        #endregion

        #region Constructor

        // This is the production fallback URL.
        const string productionClient = "https://releases.example/api/v1/applications/fuzeapp/windows/versions/latest/download/installer";

        /// <summary>
        /// Hooks unhandled exceptions for the whole app domain, so that a crash still records a
        /// failure code, fails the UI and uploads logs.
        /// </summary>
        public InstallerBootstrapper()
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }
        #endregion

        #region BootstrapperApplication Handlers

        /// <summary>
        /// A downgrade relation makes this bundle quit with code 0 and close, so an installed newer
        /// version is left in place.
        /// </summary>
        protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
        {
            LogMethod();
            base.OnDetectRelatedBundle(args);

            if (args.Operation == RelatedOperation.Downgrade)
            {
                Engine.Log(LogLevel.Standard, "Ignoring request to update to a version older than the one already installed.");
                Engine.Quit(0);
                Close();
            }
        }

        /// <summary>
        /// Picks the title and progress text for the requested action, then asks Burn to plan it.
        /// An action other than install, update, repair or uninstall fails with an error text, and
        /// nothing is planned.
        /// </summary>
        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            LogMethod();
            if (isClosing) { return; }
            base.OnDetectComplete(args);

            switch (Command.Action)
            {
                case LaunchAction.Install:
                case LaunchAction.UpdateReplace:
                case LaunchAction.UpdateReplaceEmbedded:
                    // Install-like actions read as "Updating" when the bundle runs in an upgrade
                    // or update relation.
                    if (Command.Relation == RelationType.Upgrade || Command.Relation == RelationType.Update)
                    {
                        Title = ProgressText = "Updating " + AppTitle + "...";
                    }
                    else
                    {
                        Title = ProgressText = "Installing " + AppTitle + "...";
                    }
                    break;
                case LaunchAction.Repair:
                    Title = ProgressText = "Repairing " + AppTitle + "...";
                    break;
                case LaunchAction.Uninstall:
                    Title = ProgressText = "Removing " + AppTitle + "...";
                    break;
                default:
                    errorText = "Unsupported command line argument.";
                    Engine.Log(LogLevel.Error, "Unsupported action: " + Command.Action);
                    Fail();
                    return;
            }

            Engine.Log(LogLevel.Standard, "Relation to existing bundles: " + Command.Relation);
            Engine.Log(LogLevel.Standard, "Planning for action: " + Command.Action);
            // Planning finishes in OnPlanComplete, which starts apply.
            Engine.Plan(Command.Action);
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            LogMethod();
            // A close that was already requested stops the chain here, before apply.
            if (isClosing) { return; }
            base.OnPlanComplete(args);

            // The window handle is the parent for Burn's own UI and stays zero when no window
            // exists.
            Engine.Apply(windowHandle);
        }

        protected override void OnResolveSource(ResolveSourceEventArgs args)
        {
            // Only a payload that has a download source and no local file is switched to download.
            // All other cases keep the engine's default result.
            if (!String.IsNullOrEmpty(args.DownloadSource) && !File.Exists(args.LocalSource))
            {
                // Have Burn download the payload that is missing locally.
                args.Result = Result.Download;
            }
        }

        protected override void OnError(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs args)
        {
            base.OnError(args);

            // Any error data entries are appended after a bar separator, so the log line carries
            // everything the engine reported.
            string logMessage = string.Format(CultureInfo.InvariantCulture, "OnError: {0} ({1}) {2}", args.ErrorType, args.ErrorCode, args.ErrorMessage);

            if (args.Data != null)
            {
                logMessage += string.Format(CultureInfo.InvariantCulture, " | {0}", string.Join(" | ", args.Data));
            }

            Engine.Log(LogLevel.Error, logMessage);

            // Friendly error message for the Execution Mutex Error.
            if (args.ErrorCode == ExecutionMutexError || unchecked((uint)args.ErrorCode) == InstallerAlreadyRunningError)
            {
                errorText = ExecutionMutexErrorMessage;
                errorMessageFinal = true;
            }

            // Use the longest error message that we get.
            if (!String.IsNullOrEmpty(args.ErrorMessage) && !errorMessageFinal)
            {
                if (errorText == null || args.ErrorMessage.Length > errorText.Length)
                {
                    errorText = args.ErrorMessage;
                }
            }
        }

        protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
        {
            base.OnExecuteProgress(args);

            // Passing through the property clamps the value, so engine progress can never make the
            // bar move backwards.
            ProgressPercentage = args.OverallPercentage;
        }

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            LogMethod();
            base.OnApplyComplete(args);

            // Forces 100 percent and records the engine status as the exit code. A non-negative
            // status closes; anything else fails.
            ProgressPercentage = MaxProgressPercentage;
            exitCode = args.Status;

            if (Succeeded(args.Status))
            {
                Close();
            }
            else
            {
                Fail();
            }
        }

        /// <summary>
        /// Runs when Burn shuts the application down. Staged files are deleted first, then logs are
        /// uploaded.
        /// </summary>
        protected override void OnShutdown(ShutdownEventArgs args)
        {
            base.OnShutdown(args);
            CleanupFilePaths();
            UploadLogs();
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Deletes each recorded file that still exists and swallows errors per file. It then
        /// empties the list, so a second call does nothing.
        /// </summary>
        private void CleanupFilePaths()
        {
            foreach (string value in cleanupFilePaths)
            {
                try
                {
                    if (File.Exists(value)) { File.Delete(value); }
                }
                catch (Exception) { }
            }

            cleanupFilePaths.Clear();
        }

        /// <summary>
        /// Queues the action on the UI dispatcher without waiting. Background threads use it to set
        /// bound properties.
        /// </summary>
        void DispatchAction(Action action) => dispatcher.BeginInvoke(action);

        /// <summary>
        /// Writes a named value under the installer key in HKLM, but only in a delegated instance.
        /// Registry failures are ignored, so mirroring is best effort.
        /// </summary>
        void PostDelegatedValue<valueType>(string name, valueType value)
        {
            if (!delegatedInstance) { return; }
            try
            {
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey subKey = localKey?.CreateSubKey(InstallerKeyPath))
                {
                    subKey.SetValue(name, value);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads a named value and casts it to the requested type. A missing value gives null. A
        /// missing key, or a value whose type does not match, raises an exception that is caught
        /// and turned into the type's default.
        /// </summary>
        valueType PullDelegatedValue<valueType>(string name)
        {
            try
            {
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey subKey = localKey?.OpenSubKey(InstallerKeyPath))
                {
                    return (valueType)subKey.GetValue(name);
                }
            }
            catch (Exception) { return default(valueType); }
        }

        /// <summary>
        /// Background loop of an observing instance. Once a second it copies title, progress text
        /// and percentage onto the UI, and it stops after the first exit code it finds.
        /// </summary>
        void WatchDelegatedUpdate()
        {
            while (true)
            {
                string title = PullDelegatedValue<string>("Title");
                if (title != null)
                {
                    DispatchAction(() => Title = title);
                }

                string progressText = PullDelegatedValue<string>("ProgressText");
                if (progressText != null)
                {
                    DispatchAction(() => ProgressText = progressText);
                }

                string percentStr = PullDelegatedValue<string>("ProgressPercentage");
                if (percentStr != null)
                {
                    // Percentages arrive as text because the setter posts
                    // ProgressPercentage.ToString(). Text that does not parse is skipped for this
                    // round.
                    if (double.TryParse(percentStr, out var percent))
                    {
                        DispatchAction(() => ProgressPercentage = percent);
                    }
                }

                int? exitCode = PullDelegatedValue<int?>("ExitCode");
                if (exitCode != null)
                {
                    // The result is handled on the UI thread, so Close or Fail run there. On
                    // failure, the last progress text read becomes the error text.
                    DispatchAction(() =>
                    {
                        this.exitCode = (int)exitCode;
                        if (Succeeded(this.exitCode))
                        {
                            Close();
                        }
                        else
                        {
                            if (progressText != null) { errorText = progressText; }
                            Fail();
                        }
                    });
                    // Leaving the loop ends the task that PerformCoreTask waits on.
                    break;
                }

                Thread.Sleep(TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Creates and shows the window only for Passive and Full display. Other modes leave window
        /// null and windowHandle zero.
        /// </summary>
        void CreateWindow()
        {
            switch (Command.Display)
            {
                case Display.Passive:
                case Display.Full:
                    LogMethod();
                    window = new InstallerWindow() { DataContext = this };
                    window.Show();
                    // EnsureHandle is called through the dispatcher. The handle is used for
                    // taskbar updates and as Burn's parent window.
                    windowHandle = dispatcher.Invoke(() => new WindowInteropHelper(window).EnsureHandle());
                    window.Topmost = false;
                    // Runs the value through the setter now that a handle exists. Since the setter
                    // never lowers progress, this mainly sets the taskbar state.
                    ProgressPercentage = 0;
                    break;
            }
        }

        /// <summary>
        /// Entry point called by Burn, and the order of its steps matters. Arguments must be in
        /// engine variables before the folder check and the override restore. Overrides are
        /// persisted before delegation, and running app processes are closed before the window
        /// opens.
        /// </summary>
        protected override void Run()
        {
            LogMethod();
            Engine.Log(LogLevel.Standard, String.Format("Process started at: {0}", StartTimeUtc));

            // Forces TLS 1.2 for every HTTP call made later in this process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            installerFilePath = Engine.StringVariables["WixBundleOriginalSource"];
            // Captures this thread's dispatcher. DispatchAction, Close and the proxy prompt all
            // post to it, and PerformCoreTask pumps it.
            dispatcher = Dispatcher.CurrentDispatcher;
            ParseCommandLine();

            // A mismatch between the requested install folder and the recorded one stops the run
            // with a failure code before anything changes.
            if (!CheckQuabenorInstallFolder())
            {
                Fail();
                Engine.Quit(exitCode);
                return;
            }

            RestoreOverriddenVariables();
            ManageOverriddenVariables();
            DelegateUpdate();

            // A clean with only a signature runs the tool and then continues the normal flow. Only
            // an interactive clean ends Run here, after starting the installer again.
            if (CleanQuabenor())
            {
                return;
            }

            //
            // Close Quabenor.exe and Quabenor Child Processes
            //
            CloseQuabenor();

            CreateWindow();

            //
            // Prompt them to close Outlook.
            //
            if (!CloseOutlook())
            {
                Engine.Quit(exitCode);
                return;
            }

            //
            // Do the actual core task.
            //
            PerformCoreTask();

            //
            // Revert any variable changes in the event of install failure.
            //
            if (!Succeeded(exitCode))
            {
                RollbackOverriddenVariables();
            }

            //
            // Web and Outlook installers don't launch the app.
            //
            LaunchQuabenor();

            //
            // Clean up the install overrides file. Only do this if envoy is
            // not installed anymore.
            //
            if (!IsQuabenorEnvoyInstalled && IsPerMachineInstaller)
            {
                ClearOverrides();
            }

            Engine.Quit(exitCode);

        }

        /// <summary>
        /// Blocks an install into a folder other than the one an existing service-based install
        /// uses. It returns false in two cases: the engine folder differs from the overrides file's
        /// folder, or an engine folder is given while no overrides file exists.
        /// </summary>
        private bool CheckQuabenorInstallFolder()
        {
            // Web installers and uninstalls skip the check.
            if (IsWebInstaller || Command.Action == LaunchAction.Uninstall)
            {
                return true;
            }

            LogMethod();

            // Without the service there is no recorded folder to compare against.
            if (!IsQuabenorEnvoyInstalled)
            {
                LogMethod("QuabenorEnvoy is not installed, no QuabenorInstallFolder to match");
                return true;
            }

            string engineInstallFolder = null;

            if (Engine.StringVariables.Contains(QuabenorInstallFolder))
            {
                engineInstallFolder = Engine.StringVariables[QuabenorInstallFolder];
            }

            if (File.Exists(InstallOverridesFilePath))
            {
                string overrideInstallFolder = null;

                // A read failure leaves overrideInstallFolder null. A non-empty engine folder then
                // counts as a mismatch.
                try
                {
                    DataContractSerializer serializer = new DataContractSerializer(variableOverrides.GetType());
                    using (XmlReader xmlReader = XmlReader.Create(InstallOverridesFilePath))
                    {
                        if (serializer.ReadObject(xmlReader) is ConfigurationDictionary deserializedOverrides && deserializedOverrides.ContainsKey(QuabenorInstallFolder))
                        {
                            overrideInstallFolder = deserializedOverrides[QuabenorInstallFolder] as string;
                        }
                    }
                }
                catch (Exception exception)
                {
                    Engine.Log(LogLevel.Error, "Failed to get QuabenorInstallFolder value from overrides: \"" + exception.Message + "\"");
                }

                // For example, an empty engine folder always passes and lets the override or the
                // default apply later, while engine C:\A against a recorded C:\B fails.
                if (String.IsNullOrEmpty(engineInstallFolder))
                {
                    if (String.IsNullOrEmpty(overrideInstallFolder))
                    {
                        LogMethod("No engine QuabenorInstallFolder variable, or override value stored, default value will be used");
                    }
                    else
                    {
                        LogMethod("No engine QuabenorInstallFolder variable, override value will be used:" + overrideInstallFolder);
                    }
                }
                else if (Engine.StringVariables[QuabenorInstallFolder] == overrideInstallFolder)
                {
                    LogMethod("engine QuabenorInstallFolder variable matches overrdie value:" + overrideInstallFolder);
                }
                else
                {
                    LogMethod("engine QuabenorInstallFolder:" + engineInstallFolder + " != overide QuabenorInstallFolder:" + overrideInstallFolder);
                    return false;
                }
            }
            else if (!String.IsNullOrEmpty(engineInstallFolder))
            {
                LogMethod("engine QuabenorInstallFolder:" + engineInstallFolder + " is set, Quabenor components are already installed to default folder.");
                return false;
            }

            return true;

        }

        /// <summary>
        /// Starts one background task chosen by mode, then runs the dispatcher loop on this thread
        /// so the window stays responsive. The task is waited on afterwards, so its exceptions are
        /// logged.
        /// </summary>
        void PerformCoreTask()
        {
            LogMethod();

            // Observing takes priority over web, and web over a normal detect. Detect continues
            // through the Burn handlers above. The web task ends once the download has started,
            // because OnFetchUrlsCompletion does not wait for it.
            Task task = observingInstance
                ? Task.Run(() => WatchDelegatedUpdate())
                : IsWebInstaller
                    ? FetchUrlsAsync().ContinueWith(OnFetchUrlsCompletion)
                    : Task.Run(() => Engine.Detect(windowHandle));

            // Run a WPF dispatcher processing loop to keep the UI responsive while waiting for the task to complete.
            Dispatcher.Run();

            try
            {
                task.Wait();
            }
            catch (AggregateException exceptions)
            {
                Engine.Log(LogLevel.Error, "Exception encountered: " + exceptions.Flatten());
            }
        }

        /// <summary>
        /// Follows the HRESULT convention: zero and positive are success. So -1 from Fail, or any
        /// error HRESULT stored as a negative int, counts as failure.
        /// </summary>
        static bool Succeeded(int hresult) => hresult >= 0;

        /// <summary>
        /// Records the exception's HRESULT unless an exit code was already set, logs the type,
        /// message and stack, then fails the UI and uploads logs directly. Non-Exception objects
        /// are only logged.
        /// </summary>
        void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exception = e.ExceptionObject as Exception;

            if (exception == null)
            {
                string message = string.Format("Unhandled exception of type other than System.Exception: {0}", e.ExceptionObject);
                Engine.Log(LogLevel.Error, message);
            }
            else
            {
                if (exitCode == 0)
                {
                    exitCode = exception.HResult;
                }

                string message = "Unhandled " + exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception.StackTrace;
                Engine.Log(LogLevel.Error, message);
            }
            Fail();
            UploadLogs();
        }

        /// <summary>
        /// Each call builds a new client wrapped in LoggingHandler, carrying any proxy credentials
        /// entered so far. The user agent is QuabenorWinLauncher/ followed by PaddedVersion;
        /// TryParseAdd returns false instead of throwing on an unparsable value, and that result is
        /// not checked.
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            HttpClientHandler httpHandler = new HttpClientHandler();

            if (proxyCredentials != null)
            {
                httpHandler.DefaultProxyCredentials = proxyCredentials;
            }

            HttpClient httpClient = new HttpClient(new LoggingHandler(httpHandler, Engine));
            HttpHeaderValueCollection<ProductInfoHeaderValue> userAgent = httpClient.DefaultRequestHeaders.UserAgent;
            userAgent.Clear();
            userAgent.TryParseAdd("QuabenorWinLauncher/" + PaddedVersion);
            return httpClient;
        }

        /// <summary>
        /// Publishes the exit code for an observing instance before flagging completion.
        /// </summary>
        void MarkCompleted()
        {
            PostDelegatedValue<int>("ExitCode", exitCode);
            HasCompleted = true;
        }

        /// <summary>
        /// Marks completion and sets isClosing. It then closes the window on the dispatcher or,
        /// when there is no window, shuts the dispatcher down, which lets Dispatcher.Run in
        /// PerformCoreTask return.
        /// </summary>
        void Close()
        {
            LogMethod();
            MarkCompleted();
            isClosing = true;

            if (window != null)
            {
                dispatcher.BeginInvoke(new Action(window.Close));
            }
            else
            {
                dispatcher.InvokeShutdown();
            }
        }

        void Fail()
        {
            LogMethod();
            // Turns a still-zero code into -1, so that a failure without an engine code is never
            // reported as success.
            if (exitCode == 0) { exitCode = -1; /*show as failure.*/ }
            MarkCompleted();
            ButtonLabel = "Close";
            // A cancellation shows "Cancelled.", no error text shows "Failed.", and otherwise
            // "Failed: " is followed by the text chosen in OnError or by the caller.
            ProgressText = cancellationSource.IsCancellationRequested ? "Cancelled." : String.IsNullOrEmpty(errorText) ? "Failed." : "Failed: " + errorText;
            InstallerTaskbar.SetState(windowHandle, InstallerTaskbar.States.Error);
            // Only Full display keeps the window open to show the error; other modes close at
            // once.
            if (Command.Display != Display.Full) { Close(); } // Only the full UI shows the error, so otherwise just quit.
        }

        /// <summary>
        /// Logs a summary line, zips this run's log files from the temp folder, asks the API for a
        /// signed URL, and PUTs the zip there. A delegated instance skips all of this. Any failure
        /// is logged and does not stop shutdown.
        /// </summary>
        void UploadLogs()
        {          
            // Don't upload logs for the delegated install/update. The observing instance will handle that.
            if (delegatedInstance) { return; }

            string logMessage = String.Format("action={0} download={1} device={2} web={3} outlook={4} machine={5}",
                Command.Action, DownloadToken, DeviceToken, IsWebInstaller, IsOutlookInstaller, IsPerMachineInstaller);

            if (exitCode == 0)
            {
                Engine.Log(LogLevel.Standard, "Installer succeeded: " + logMessage);
            }
            else
            {
                Engine.Log(LogLevel.Error, String.Format("Installer failed with error {0}: {1}", exitCode, logMessage));
            }

            try
            {
                Random random = new Random();
                DateTime now = DateTime.UtcNow;

                // The name is the process base name, then the UTC year in four digits, month and
                // day in two digits each, and a random number padded to ten digits, ending in
                // .wininstaller.zip.
                string uploadFileName = String.Format(CultureInfo.InvariantCulture, "{0}_{1:D4}_{2:D2}_{3:D2}_{4:D10}.wininstaller.zip", ProcessBaseName, now.Year, now.Month, now.Day, random.Next());
                string uploadFilePath = Path.Combine(Path.GetTempPath(), uploadFileName);
                // File.Delete on a missing file does nothing. Any leftover file of the same name
                // is cleared, so the zip can be created new.
                File.Delete(uploadFilePath);

                // Find the log files; those from earlier installation sequences are skipped below.
                IEnumerable<string> quabenorLogFiles = Directory.EnumerateFiles(Path.GetTempPath(), "*Quabenor*.log");
                // No matching logs means nothing is zipped or uploaded.
                if (!quabenorLogFiles.Any()) { return; }

                // Build a zip archive with the log file(s).
                using (ZipArchive archive = ZipFile.Open(uploadFilePath, ZipArchiveMode.Create))
                {
                    foreach (string quabenorLogFilePath in quabenorLogFiles)
                    {
                        string quabenorLogFileName = Path.GetFileName(quabenorLogFilePath);
                        if (string.IsNullOrEmpty(quabenorLogFileName)) { continue; }

                        // Ignore any files created before this installation sequene.
                        try { if (File.GetCreationTimeUtc(quabenorLogFilePath) < StartTimeUtc) { continue; } }
                        catch { continue; }

                        // FileShare.ReadWrite allows reading a log that another handle still has
                        // open for writing.
                        using (FileStream fileStream = File.Open(quabenorLogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            ZipArchiveEntry entry = archive.CreateEntry(quabenorLogFileName);
                            entry.LastWriteTime = File.GetLastWriteTimeUtc(quabenorLogFilePath);

                            // Sanity check the time, which will be included in the zip archive.
                            if (!(entry.LastWriteTime.Year >= 1980 && entry.LastWriteTime.Year <= 2107))
                            {
                                entry.LastWriteTime = new DateTime(1980, 1, 1);
                            }

                            using (Stream entryStream = entry.Open())
                            {
                                fileStream.CopyTo(entryStream);
                            }
                        }
                    }
                }

                // Tokens are escaped only when present. A null or empty token formats as an empty
                // query value.
                string encodedDownloadToken = DownloadToken;
                if (!string.IsNullOrEmpty(encodedDownloadToken)) { encodedDownloadToken = Uri.EscapeDataString(encodedDownloadToken); }

                string encodedDeviceToken = DeviceToken;
                if (!string.IsNullOrEmpty(encodedDeviceToken)) { encodedDeviceToken = Uri.EscapeDataString(encodedDeviceToken); }

                // The GET to the API host returns JSON with the signed URL, and the zip is then
                // PUT to that URL with a second request.
                UriBuilder uri = new UriBuilder(Uri.UriSchemeHttps, host);
                uri.Path = "/v1/log_upload_url";
                uri.Query = String.Format(CultureInfo.InvariantCulture, "file_name={0}&year={1:D4}&month={2:D2}&day={3:D2}&download_token={4}&device_id={5}&content_type=application/zip&client=wininstaller",
                    Uri.EscapeDataString(uploadFileName), now.Year, now.Month, now.Day, encodedDownloadToken, encodedDeviceToken);

                using (HttpClient httpClient = CreateHttpClient())
                using (Stream urlStream = httpClient.GetStreamAsync(uri.Uri).Result)
                using (FileStream uploadFileStream = File.OpenRead(uploadFilePath))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UploadLogUrl));
                    UploadLogUrl url = (UploadLogUrl)serializer.ReadObject(urlStream);
                    using (StreamContent content = new StreamContent(uploadFileStream))
                    using (HttpResponseMessage response = httpClient.PutAsync(url.SignedRequest, content).Result) { }
                }

                File.Delete(uploadFilePath);
            }
            catch (AggregateException exceptions)
            {
                StringBuilder allMessages = new StringBuilder();
                foreach (Exception exception in exceptions.Flatten().InnerExceptions)
                {
                    allMessages.AppendLine(exception.ToString());
                }

                Engine.Log(LogLevel.Error, "Failed to upload logs: " + allMessages.ToString());
            }
            catch (Exception exception)
            {
                Engine.Log(LogLevel.Error, "Failed to upload logs: " + exception.Message);
            }
        }

        /// <summary>
        /// Launches the installed app only after a successful, full-display install or update run
        /// by this process. Outlook, web and delegated runs never launch it.
        /// </summary>
        void LaunchQuabenor()
        {
            if (!IsOutlookInstaller && !IsWebInstaller && Succeeded(exitCode) && !delegatedInstance)
            {
                switch (Command.Display)
                {
                    case Display.Full:
                        if (Command.Action == LaunchAction.Install || Command.Action == LaunchAction.UpdateReplace || Command.Action == LaunchAction.UpdateReplaceEmbedded)
                        {
                            LogMethod(nameof(LaunchQuabenor));

                            Uri launchUrl = null;
                            if (Engine.StringVariables.Contains(QuabenorLaunchUrl))
                            {
                                string urlString = Engine.StringVariables[QuabenorLaunchUrl];
                                // A blank URL is skipped quietly. A non-blank URL that fails to
                                // parse is logged, and launchUrl stays null.
                                if (!string.IsNullOrWhiteSpace(urlString) && !Uri.TryCreate(urlString, UriKind.Absolute, out launchUrl))
                                {
                                    Engine.Log(LogLevel.Error, "Could not parse launch URL: " + urlString);
                                }
                            }

                            // A null launch URL or token formats as an empty string, so the app
                            // always receives two quoted arguments, for example "" "ab12".
                            ExecuteQuabenorWithArguments(String.Format("\"{0}\" \"{1}\"", launchUrl, DownloadToken));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns false only when the user picks Cancel at the prompt. Non-Outlook installers,
        /// Embedded, None and Passive display, and non-install actions pass straight through.
        /// </summary>
        bool CloseOutlook()
        {
            if (!IsOutlookInstaller)
            {
                return true;
            }

            switch (Command.Display)
            {
                case Display.Embedded:
                case Display.None:
                case Display.Passive:
                    return true;
            }

            switch (Command.Action)
            {
                case LaunchAction.Install:
                case LaunchAction.UpdateReplace:
                case LaunchAction.UpdateReplaceEmbedded:
                    break;
                default:
                    return true;
            }

            try
            {
                Process[] processes = Process.GetProcessesByName("Outlook");
                // With no matching process running, there is nothing to prompt about.
                if (processes == null || processes.Length == 0)
                {
                    return true;
                }

                // Cancel is the default button. OK lists the processes again and kills each one,
                // logging failures per process.
                MessageBoxResult promptResult = MessageBox.Show(window, "In order to install Quabenor for Outlook, Outlook must be closed. Click \"OK\" to close Outlook now, or \"Cancel\" to cancel the installation of Quabenor for Outlook.", "Please Close Outlook", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                if (promptResult == MessageBoxResult.Cancel)
                {
                    return false;
                }
                else if (promptResult == MessageBoxResult.OK)
                {
                    processes = Process.GetProcessesByName("Outlook");
                    foreach (Process process in processes ?? Enumerable.Empty<Process>())
                    {
                        try
                        {
                            Engine.Log(LogLevel.Standard, String.Format("Attempting to terminate Outlook process [{0}]", process.Id));
                            process.Kill();
                        }
                        catch (Exception exception)
                        {
                            Engine.Log(LogLevel.Standard, String.Format("Failed to terminate Outlook process [{0}]: {1}", process.Id, exception));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Engine.Log(LogLevel.Error, String.Format("Enumerating Outlook processes failed: {0}", exception));
            }

            return true;
        }

        /// <summary>
        /// Escalates in three steps. It asks the running app to exit, waits, then kills any
        /// remaining processes, waits, and kills again. Each step returns as soon as no process of
        /// that name is found. Web and Outlook installers skip this.
        /// </summary>
        void CloseQuabenor()
        {
            if (IsWebInstaller || IsOutlookInstaller)
            {
                return;
            }

            LogMethod();

            // First and most ideally, try to ask the Quabenor process to exit itself.
            if (!CloseQuabenorProcesses(CloseMethod.AttemptGracefulExit))
            {
                // Quabenor wasn't running, but give its components time to settle.
                Engine.Log(LogLevel.Standard, "Waiting for Quabenor to close itself");
                WaitForQuabenorToSettle();
                return;
            }

            Engine.Log(LogLevel.Standard, "Waiting for Quabenor processes to exit");
            WaitForQuabenorToSettle();
            if (!CloseQuabenorProcesses(CloseMethod.KillIt))
            {
                return;
            }

            Engine.Log(LogLevel.Standard, "Waiting for Quabenor processes to die");
            WaitForQuabenorToSettle();
            if (!CloseQuabenorProcesses(CloseMethod.KillIt))
            {
                return;
            }

            // Logged when processes still existed before the final kill. The run continues anyway.
            Engine.Log(LogLevel.Error, "Failed to close Quabenor processes");
        }

        /// <summary>
        /// With 60 and 10 seconds: sleep 10 s, then up to five checks, each followed by another 10
        /// s sleep. The wait therefore ends after 10 to 60 seconds, early once the listed files
        /// open exclusively and no helper process runs.
        /// </summary>
        void WaitForQuabenorToSettle()
        {
            Thread.Sleep(TimeSpan.FromSeconds(SettleIntervalInSeconds));
            int maximumChecks = TotalSettleTimeInSeconds / SettleIntervalInSeconds - 1;
            for (int counter = 0; counter < maximumChecks; ++counter)
            {
                if (AreFilesWritable(FinickyCefComponents) && !IsCefProcessRunning())
                {
                    return;
                }
                Thread.Sleep(TimeSpan.FromSeconds(SettleIntervalInSeconds));
            }
        }

        /// <summary>
        /// Attempt to gracefully close quabenor might fail because it has been hung.
        /// The following code is to kill quabenor if it's still running, which will help us pass a retry.
        /// </summary>
        /// <returns>True if at least one Quabenor process was found</returns>
        bool CloseQuabenorProcesses(CloseMethod method)
        {
            // Graceful mode sends /Exit through the installed executable once, on the first
            // process found, and returns true. Kill mode kills every process and reports whether
            // any existed. Failures per process, and failures to list processes, are swallowed or
            // logged.
            bool bQuabenorExists = false;

            try
            {
                Process[] processes = Process.GetProcessesByName("Quabenor");

                foreach (var process in processes)
                {
                    try
                    {
                        bQuabenorExists = true;
                        Engine.Log(LogLevel.Standard, String.Format("Found Quabenor Process [{0}]", process.Id));
                        switch (method)
                        {
                            case CloseMethod.AttemptGracefulExit:
                                ExecuteQuabenorWithArguments("/Exit");
                                return true;
                            case CloseMethod.KillIt:
                                Engine.Log(LogLevel.Standard, String.Format("Attempting to Kill Process [{0}]", process.Id));
                                process.Kill();
                                break; // Intentionally avoid return. There could be more than one.
                        }
                    }
                    catch (Exception) { }
                }

            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, String.Format("Query Processes Failed: {0}", ex));
            }

            return bQuabenorExists;
        }

        /// <summary>
        /// True if any QuabenorChromiumHelper process exists. Listing errors are logged and count
        /// as none running.
        /// </summary>
        bool IsCefProcessRunning()
        {
            bool bCefExists = false;

            try
            {
                Process[] processes = Process.GetProcessesByName("QuabenorChromiumHelper");

                foreach (var process in processes)
                {
                    try
                    {
                        bCefExists = true;
                        Engine.Log(LogLevel.Standard, String.Format("Detected CEF Process [{0}]", process.Id));
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, String.Format("Query Processes Failed: {0}", ex));
            }

            return bCefExists;
        }

        /// <summary>
        /// Checks each listed file in the expanded install folder. A missing file counts as
        /// writable, and the first locked file returns false.
        /// </summary>
        bool AreFilesWritable(string[] files)
        {
            // FormatString expands bracketed Burn variables, such as [LocalAppDataFolder], in the
            // stored folder.
            string quabenorInstallFolder = Engine.FormatString(Engine.StringVariables[QuabenorInstallFolder]);

            foreach (string file in files)
            {
                string filePath = Path.Combine(quabenorInstallFolder, file);

                if (File.Exists(filePath) && (!IsFileWritable(filePath)))
                {
                    Engine.Log(LogLevel.Standard, "File not writable [" + filePath + "]");
                    return false;
                }
            }

            return true;
        }

        static bool IsFileWritable(string filePath)
        {
            FileStream fileStream = null;

            try
            {
                // Read-write access with no sharing fails while any other handle to the file is
                // open.
                fileStream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                // Other exceptions are not related to locking, so just ignore them.
            }
            finally
            {
                if (fileStream != null) { fileStream.Close(); }
            }

            return true;
        }

        /// <summary>
        /// Starts Quabenor.exe from the expanded install folder with the given arguments. A missing
        /// folder variable or a missing executable is logged and does nothing.
        /// </summary>
        void ExecuteQuabenorWithArguments(string arguments)
        {
            LogMethod();
            if (!Engine.StringVariables.Contains(QuabenorInstallFolder))
            {
                Engine.Log(LogLevel.Error, "QuabenorInstallFolder was not defined.");
                return;
            }

            string installFolder = Engine.StringVariables[QuabenorInstallFolder];

            string quabenorInstallFolder = Engine.FormatString(installFolder);
            string quabenorExe = Path.Combine(quabenorInstallFolder, "Quabenor.exe");

            if (!File.Exists(quabenorExe))
            {
                Engine.Log(LogLevel.Error, "Quabenor not found at path: " + quabenorExe);
                return;
            }

            Engine.Log(LogLevel.Standard, "Execute: " + quabenorExe + " " + arguments);
            // A null result from Process.Start is logged as a failure; it is not retried.
            if (Process.Start(quabenorExe, arguments) == null)
            {
                Engine.Log(LogLevel.Error, "Failed to execute Quabenor.");
            }
        }

        /// <summary>
        /// Removes QuabenorInstaller*.exe from the current directory and then from the temp folder,
        /// which also clears the name the download is about to write. The first failure stops the
        /// remaining deletions and is only logged.
        /// </summary>
        private void DeleteOldInstallers()
        {
            LogMethod();

            try
            {
                foreach (string filePath in Directory.EnumerateFiles(Environment.CurrentDirectory, "QuabenorInstaller*.exe"))
                {
                    File.Delete(filePath);
                }

                foreach (string filePath in Directory.EnumerateFiles(Path.GetTempPath(), "QuabenorInstaller*.exe"))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception exception)
            {
                Engine.Log(LogLevel.Standard, "Couldn't delete installers: " + exception.Message);
            }
        }

        /// <summary>
        /// Downloads the full installer to the temp folder, showing progress, then starts it with
        /// the launch URL, the token and this process's own arguments. It returns false for an
        /// empty response or a failed start. Cancellation and HTTP errors surface as a cancelled or
        /// faulted task.
        /// </summary>
        async Task<bool> DownloadAndLaunchPayloadAsync(WebLauncherContext context)
        {
            LogMethod();
            Title = ProgressText = "Downloading Quabenor...";
            DeleteOldInstallers();
            Engine.Log(LogLevel.Standard, "Downloading installer: " + context.DownloadUrl);

            CancellationToken cancellation = cancellationSource.Token;
            string savePath = Path.Combine(Path.GetTempPath(), "QuabenorInstaller.exe");

            using (HttpClient client = CreateHttpClient())
            using (cancellation.Register(client.CancelPendingRequests))
            using (HttpResponseMessage response = await client.GetAsync(context.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellation))
            using (Stream stream = await response.Content.ReadAsStreamAsync())
            using (FileStream file = File.Create(savePath))
            {
                // A missing Content-Length is treated as zero and fails here. Zero is never used
                // as the divisor below.
                long contentLength = response.Content.Headers.ContentLength.GetValueOrDefault(0);
                if (contentLength <= 0)
                {
                    Engine.Log(LogLevel.Error, "Payload response was empty.");
                    return false;
                }

                // 4 MiB buffer
                byte[] buffer = new byte[4 * 1024 * 1024];
                long bytesWritten = 0;
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellation)) > 0)
                {
                    await file.WriteAsync(buffer, 0, bytesRead, cancellation);
                    bytesWritten += bytesRead;
                    // For example, 1 MiB written of a 4 MiB payload gives 25. The setter caps the
                    // value at 100.
                    ProgressPercentage = MaxProgressPercentage * bytesWritten / contentLength;
                }
            }

            ProgressPercentage = MaxProgressPercentage;
            Engine.Log(LogLevel.Standard, "Successfully downloaded payload: " + savePath);

            // The arguments use the name=value form that ParseCommandLine accepts, followed by the
            // original arguments. A null launch URL leaves nothing after its '='.
            string arguments = String.Format(CultureInfo.InvariantCulture, "\"{0}={1}\" \"{2}={3}\" {4}",
                QuabenorLaunchUrl, context.LaunchUrl, QuabenorDownloadToken, DownloadToken, String.Join(" ", Command.GetCommandLineArgs()));
            Engine.Log(LogLevel.Standard, "Launching installer: " + savePath + " " + arguments);
            if (Process.Start(savePath, arguments) == null)
            {
                Engine.Log(LogLevel.Error, "Failed to launch installer.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the fetched context when the fetch succeeded. Otherwise it falls back to a
        /// download URL chosen by environment, with no launch URL. Either way it starts the
        /// download.
        /// </summary>
        WebLauncherContext OnFetchUrlsCompletion(Task<WebLauncherContext> task)
        {
            WebLauncherContext context = null;

            if (task.IsCanceled)
            {
                Engine.Log(LogLevel.Standard, "Fetching the URLs was canceled.");
            }
            else if (task.IsFaulted)
            {
                Engine.Log(LogLevel.Standard, "Fetching the URLs failed: " + task.Exception);
            }
            else
            {
                context = task.Result;
            }

            if (context == null)
            {
                // For example, environment "intg" picks its fallback entry, while an empty or
                // unknown environment uses productionClient.
                if (!tokenlessClients.TryGetValue(environment, out string url))
                {
                    url = productionClient;
                }

                Engine.Log(LogLevel.Standard, $"Will download per-user installer from ({url}), but will not pass it a launch URL.");
                context = new WebLauncherContext(new Uri(url), null);
            }

            // The download is started but not awaited here; its continuation ends the run through
            // Close or Fail.
            DownloadAndLaunchPayloadAsync(context).ContinueWith(OnDownloadCompletion);
            return context;
        }

        /// <summary>
        /// Shows the proxy credentials dialog owned by the window and stores the result in
        /// proxyCredentials.
        /// </summary>
        void PromptForProxyCredentials(Uri proxy, string proxyAuthenticateHeader)
        {
            // The realm is taken from the Proxy-Authenticate header, with or without quotes. For
            // example, Basic realm="office" yields office; no realm yields null.
            Regex realmRegex = new Regex(@"\brealm=""?(?<realm>[^""]+)""?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Match realmMatch = realmRegex.Match(proxyAuthenticateHeader);
            string realm = realmMatch.Success ? realmMatch.Groups["realm"].Value : null;

            ProxyCredentialsDialog dialog = new ProxyCredentialsDialog(proxy.AbsoluteUri, realm)
            {
                Owner = window,
            };

            // Any dialog result other than true stores null, which FetchUrlsAsync treats as a
            // cancelled prompt.
            proxyCredentials = dialog.ShowDialog() == true ? new NetworkCredential(dialog.UserName, dialog.Password) : null;
        }

        /// <summary>
        /// Turns the download task's outcome into the end of a web run: fail with a message, or
        /// quit with code 0.
        /// </summary>
        void OnDownloadCompletion(Task<bool> download)
        {
            if (download.IsCanceled)
            {
                errorText = "Canceled.";
                Engine.Log(LogLevel.Error, "Download of the full installer was canceled.");
                Fail();
            }
            else if (download.IsFaulted || !download.Result)
            {
                errorText = NetworkErrorMessage;
                Engine.Log(LogLevel.Error, "Failed to download and launch full installer: " + download.Exception);
                Fail();
            }
            else
            {
                Engine.Quit(0);
                Close();
            }
        }

        /// <summary>
        /// Parses the token, and an optional environment, from the executable name and builds the
        /// launch-URL request. It repeats the request after each proxy credential prompt, then
        /// returns both URLs. A bad name, a cancelled prompt or an incomplete reply returns null.
        /// </summary>
        async Task<WebLauncherContext> FetchUrlsAsync()
        {
            LogMethod();
            string fileName = ProcessBaseName;

            // The base name is of the form "Quabenor_1234..._intg", but we only want the token.
            Match match = Regex.Match(fileName, "^Quabenor_(?<token>[A-Za-z0-9]+)(_(?<environment>[A-Za-z]{4}))?\\s*.*$");
            if (!match.Success)
            {
                Engine.Log(LogLevel.Standard, "Token could not be parsed from file name: " + fileName);
                return null;
            }

            DownloadToken = match.Groups["token"].Value;

            Group environmentGroup = match.Groups["environment"];
            if (environmentGroup.Success)
            {
                environment = environmentGroup.Value.ToLowerInvariant();
                // The lower-cased suffix is placed directly before Domain; no separator is added.
                host = environment + Domain;
            }

            PhysicalAddress macAddress = GetMacAddress();
            // The token is inserted as parsed. The MAC address, when found, is appended in
            // PhysicalAddress.ToString form as hex digits without separators.
            string launchUrl = "https://" + host + "/v1/launch/launch_url?launch_token=" + DownloadToken + (macAddress != null ? String.Format("&mac_address={0}", macAddress) : String.Empty);

            if (!Uri.TryCreate(launchUrl, UriKind.Absolute, out Uri launchUri))
            {
                Engine.Log(LogLevel.Error, "URL was invalid: " + launchUrl);
                return null;
            }

            Title = "Downloading Quabenor...";
            ProgressText = "Check for current version of Quabenor...";
            Engine.Log(LogLevel.Standard, "Fetching URLs from: " + launchUri);

            LaunchResponse response;
            // Retries only on a 407 proxy answer: the user is prompted, and the next client uses
            // the entered credentials. Any other HTTP failure is rethrown and faults the task.
            while (true)
            {
                CancellationToken cancellation = cancellationSource.Token;
                Uri proxy;
                string proxyAuthenticateHeader;
                using (HttpClient client = CreateHttpClient())
                using (cancellation.Register(client.CancelPendingRequests))
                {
                    try
                    {
                        using (Stream stream = await client.GetStreamAsync(launchUri))
                        {
                            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LaunchResponse));
                            response = (LaunchResponse)serializer.ReadObject(stream);
                            break;
                        }
                    }
                    catch (HttpRequestException e)
                    {
                        if (!(e.InnerException is WebException inner) || !(inner.Response is HttpWebResponse webResponse) || webResponse.StatusCode != HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            throw;
                        }

                        proxy = webResponse.ResponseUri;
                        proxyAuthenticateHeader = webResponse.Headers[HttpResponseHeader.ProxyAuthenticate];
                    }
                }

                // Marshal a call to the UI dispatcher.
                await dispatcher.InvokeAsync(() => PromptForProxyCredentials(proxy, proxyAuthenticateHeader));

                if (proxyCredentials == null)
                {
                    Engine.Log(LogLevel.Error, "Proxy credentials dialog was cancelled.");
                    return null;
                }

                Engine.Log(LogLevel.Standard, "Proxy credentials were entered. Trying again.");
            }

            // Both URLs must be present and absolute. Otherwise null is returned, which leads to
            // the fallback download.
            if (response.Installers.Windows == null || !response.Installers.Windows.IsAbsoluteUri)
            {
                Engine.Log(LogLevel.Error, "Failed to parse download URL from response: " + response);
                return null;
            }

            if (response.LaunchUrl == null || !response.LaunchUrl.IsAbsoluteUri)
            {
                Engine.Log(LogLevel.Error, "Failed to parse launch URL from response: " + response);
                return null;
            }

            Engine.Log(LogLevel.Standard, "Successfully found download URL: " + response.Installers.Windows);
            Engine.Log(LogLevel.Standard, "Successfully found launch URL: " + response.LaunchUrl);
            return new WebLauncherContext(response.Installers.Windows, response.LaunchUrl);
        }

        /// <summary>
        /// Records the /Clean and /Delegated flags and copies six known name=value arguments into
        /// engine variables. Unknown arguments are ignored.
        /// </summary>
        void ParseCommandLine()
        {
            LogMethod();

            // Executables whose names start with QuabenorDeploy or OutlookDeploy wait ten seconds
            // before parsing.
            if (ProcessBaseName?.StartsWith("QuabenorDeploy", StringComparison.OrdinalIgnoreCase) == true || ProcessBaseName?.StartsWith("OutlookDeploy", StringComparison.OrdinalIgnoreCase) == true)
            {
                Thread.Sleep(TimeSpan.FromSeconds(10));
            }

            char[] separator = { '=' };
            foreach (string arg in Command.GetCommandLineArgs())
            {
                if (arg.Equals(CleanArgument, StringComparison.InvariantCultureIgnoreCase))
                {
                    interactiveClean = true;
                }
                else if (arg.Equals(DelegatedArgument, StringComparison.InvariantCultureIgnoreCase))
                {
                    delegatedInstance = true;
                }
                else
                {
                    string[] pair = arg.Split(separator, 2);
                    if (pair.Length == 2)
                    {
                        // Leading slashes on the name are dropped, so /Name=value and Name=value
                        // match alike.
                        pair[0] = pair[0].TrimStart('/');

                        if (String.Equals(pair[0], QuabenorInstallFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            Engine.StringVariables[QuabenorInstallFolder] = pair[1];
                        }
                        else if (String.Equals(pair[0], QuabenorInstallFolderX86, StringComparison.OrdinalIgnoreCase))
                        {
                            Engine.StringVariables[QuabenorInstallFolderX86] = pair[1];
                        }
                        else if (String.Equals(pair[0], QuabenorClean, StringComparison.OrdinalIgnoreCase))
                        {
                            Engine.StringVariables[QuabenorClean] = pair[1];
                        }
                        else if (String.Equals(pair[0], QuabenorDownloadToken, StringComparison.OrdinalIgnoreCase))
                        {
                            Engine.StringVariables[QuabenorDownloadToken] = pair[1];
                        }
                        else if (String.Equals(pair[0], QuabenorLaunchUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            Engine.StringVariables[QuabenorLaunchUrl] = pair[1];
                        }
                        else if (String.Equals(pair[0], QuabenorOutlookIntegration, StringComparison.OrdinalIgnoreCase))
                        {
                            Engine.StringVariables[QuabenorOutlookIntegration] = pair[1];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        bool IsRunningAccountElevated()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// For a per-machine install started normally, tries to hand the installer to the running
        /// service. On success, this process becomes an observer instead of running Burn itself.
        /// </summary>
        void DelegateUpdate()
        {
            // Web installers, non-install actions, delegated instances and per-user installs never
            // delegate.
            if (IsWebInstaller || Command.Action != LaunchAction.Install || delegatedInstance || !IsPerMachineInstaller)
            {
                return;
            }

            LogMethod();
            string staging = null;

            try
            {
                using (ServiceController serviceController = new ServiceController(QuabenorEnvoyServiceKey))
                {
                    // Success switches PerformCoreTask from Burn detect to polling the registry.
                    if (SendServiceCommand(serviceController, ref staging))
                    {
                        observingInstance = true;
                        Title = ProgressText = "Preparing Update...";
                    }
                }
            }
            catch (Exception exception)
            {
                Engine.Log(LogLevel.Standard, "Delegating is not possible: " + exception.Message);

                if (!String.IsNullOrEmpty(staging) && File.Exists(staging))
                {
                    try { File.Delete(staging); }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Returns false when the service is not running. Otherwise it stages a copy of the
        /// installer plus a Context file in the common staging folder, queues both for cleanup, and
        /// sends the update command.
        /// </summary>
        bool SendServiceCommand(ServiceController serviceController, ref string delegatedFilePath)
        {
            if (serviceController.Status != ServiceControllerStatus.Running)
            {
                return false; // Quabenor service is not running
            }

            string staging = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DelegateStagingSubPath);
            // A failure to create the folder is only logged, so the copy below may then throw to
            // the caller.
            if (!Directory.Exists(staging))
            {
                Engine.Log(LogLevel.Standard, "Staging Folder Missing: Attempting to create.");
                try
                {
                    Directory.CreateDirectory(staging);
                }
                catch (Exception exception)
                {
                    Engine.Log(LogLevel.Error, String.Format("Failed to create missing staging folder: {0}", exception));
                }
            }

            // The ref value is set before the copy, so the caller can delete a partial copy if a
            // later step throws.
            delegatedFilePath = Path.Combine(staging, Path.GetFileName(installerFilePath));
            Engine.Log(LogLevel.Standard, "Delegating update [" + installerFilePath + "] => [" + delegatedFilePath + "]");
            File.Copy(installerFilePath, delegatedFilePath, true);
            cleanupFilePaths.Add(delegatedFilePath);

            string delegatedFileInfo = Path.Combine(staging, "Context");
            cleanupFilePaths.Add(delegatedFileInfo);

            // Context holds the installer's base name in ASCII and is overwritten each time.
            using (StreamWriter stream = new StreamWriter(File.Open(delegatedFileInfo, FileMode.Create), Encoding.ASCII))
            {
                stream.Write(Path.GetFileNameWithoutExtension(installerFilePath));
            }

            serviceController.ExecuteCommand(UpdateServiceCommandCode);
            return true;
        }

        /// <summary>
        /// Restores the overrides file to what it held before this run, or deletes it when there
        /// was nothing. Web and delegated runs return without touching it.
        /// </summary>
        bool RollbackOverriddenVariables()
        {
            // No need to override arguments on web install, they will be set now.
            // No need to override arguments for delegated installs, they were set on the parent. 
            if (IsWebInstaller || delegatedInstance)
            {
                return true;
            }

            LogMethod();

            if (rollbackOverrides != null && rollbackOverrides.Count > 0)
            {
                DataContractSerializer serializer = new DataContractSerializer(rollbackOverrides.GetType());
                try
                {
                    using (XmlTextWriter writer = new XmlTextWriter(InstallOverridesFilePath, null))
                    {
                        writer.Formatting = Formatting.Indented;
                        serializer.WriteObject(writer, rollbackOverrides);
                        writer.Flush();
                    }
                }
                catch (Exception exception)
                {
                    Engine.Log(LogLevel.Error, "Failed to persist overrides: \"" + exception.Message + "\"");
                }
            }
            else
            {
                ClearOverrides();
            }

            return true;
        }

        /// <summary>
        /// Loads the overrides file into variableOverrides and keeps a copy for rollback. It then
        /// gives each managed engine variable its override or its default.
        /// </summary>
        void RestoreOverriddenVariables()
        {
            if (IsWebInstaller)
            {
                return; //  No need to override arguments on web install, they will be set now.
            }

            LogMethod();

            // Generate the list of overridden variables.
            try
            {
                // A missing file leaves the overrides empty. A read failure is logged and has the
                // same effect.
                if (File.Exists(InstallOverridesFilePath))
                {
                    DataContractSerializer serializer = new DataContractSerializer(variableOverrides.GetType());
                    using (XmlReader xmlReader = XmlReader.Create(InstallOverridesFilePath))
                    {
                        if (serializer.ReadObject(xmlReader) is ConfigurationDictionary deserializedOverrides)
                        {
                            variableOverrides = deserializedOverrides;
                            rollbackOverrides = new ConfigurationDictionary(deserializedOverrides);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Engine.Log(LogLevel.Error, "Failed to restore overrides: \"" + exception.Message + "\"");
            }

            // Restore values on the engine.
            string quabenorInstallFolderDefault = "[LocalAppDataFolder]" + InstallationSubPath;

            if (IsPerMachineInstaller)
            {
                // Per-machine installs default to the 64-bit program files folder on a 64-bit OS,
                // and the X86 folder always defaults to the 32-bit one.
                quabenorInstallFolderDefault = System.Environment.Is64BitOperatingSystem ?
                    "[ProgramFiles64Folder]" + InstallationSubPath : "[ProgramFilesFolder]" + InstallationSubPath;
                string quabenorInstallFolderDefaultX86 = "[ProgramFilesFolder]" + InstallationSubPath;
                RestoreOverriddenVariable(Engine.StringVariables, QuabenorInstallFolderX86, quabenorInstallFolderDefaultX86);
            }

            RestoreOverriddenVariable(Engine.StringVariables, QuabenorInstallFolder, quabenorInstallFolderDefault);
            // Outlook integration defaults to "1".
            RestoreOverriddenVariable(Engine.StringVariables, QuabenorOutlookIntegration, "1");
        }

        /// <summary>
        /// Fills a variable that is missing, or holds only whitespace, from the stored override, or
        /// otherwise from the default. It then records the variable in variableOverrides only when
        /// its value differs from the default. For example, a command-line folder C:\X is stored,
        /// while the default folder is removed from the overrides.
        /// </summary>
        void RestoreOverriddenVariable<variableType>(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine.Variables<variableType> variables, string variableName, variableType defaultValue)
        {
            if (!variables.Contains(variableName) || variables[variableName] is string value && string.IsNullOrWhiteSpace(value))
            {
                object overrideValue = variableOverrides.ContainsKey(variableName) ? variableOverrides[variableName] : null;
                if (overrideValue != null)
                {
                    Engine.Log(LogLevel.Standard,
                        String.Format("RestoreOverriddenVariable: \"{0}\" => \"{1}\"",
                        variableName, overrideValue));
                    // The stored object is cast straight to the variable type; the overrides file
                    // holds the values as read back by the serializer.
                    variables[variableName] = (variableType)overrideValue;
                }
                else
                {
                    variables[variableName] = defaultValue;
                }
            }

            if (variables[variableName].Equals(defaultValue))
            {
                variableOverrides.Remove(variableName);
            }
            else
            {
                variableOverrides[variableName] = variables[variableName];
            }
        }

        /// <summary>
        /// Writes the current overrides to the file, or deletes the file when none differ from the
        /// defaults. Web and delegated runs skip this.
        /// </summary>
        void ManageOverriddenVariables()
        {
            if (delegatedInstance || IsWebInstaller)
            {
                return;
            }

            LogMethod();

            if (variableOverrides.Count > 0)
            {
                DataContractSerializer serializer = new DataContractSerializer(variableOverrides.GetType());
                try
                {
                    using (XmlTextWriter writer = new XmlTextWriter(InstallOverridesFilePath, null))
                    {
                        writer.Formatting = Formatting.Indented;
                        serializer.WriteObject(writer, variableOverrides);
                        writer.Flush();
                    }
                }
                catch (Exception exception)
                {
                    Engine.Log(LogLevel.Error, "Failed to persist overrides: \"" + exception.Message + "\"");
                }
            }
            else
            {
                ClearOverrides();
            }
        }

        /// <summary>
        /// Deletes the overrides file if present. A failure is logged through LogMethod and not
        /// rethrown.
        /// </summary>
        void ClearOverrides()
        {
            LogMethod();
            try
            {
                if (File.Exists(InstallOverridesFilePath))
                {
                    File.Delete(InstallOverridesFilePath);
                }
            }
            catch (Exception exception)
            {
                LogMethod($"Failed to delete {InstallOverridesFilePath}: {exception}");
            }
        }

        /// <summary>
        /// True while either Ctrl key and either Shift key are held as this runs, which triggers an
        /// interactive clean.
        /// </summary>
        bool HasSecretQuabenorCleanKeyboardCombination()
        {
            return
                (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) &&
                (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
        }

        /// <summary>
        /// Runs the embedded clean tool when a clean signature is set or an interactive clean is
        /// requested, and waits for it to exit. It returns true only for an interactive clean,
        /// after starting the installer again.
        /// </summary>
        bool CleanQuabenor()
        {
            if (IsOutlookInstaller)
            {
                return false;
            }

            string cleanSignature = Engine.StringVariables.Contains(QuabenorClean) ? Engine.StringVariables[QuabenorClean] : null;
            // An interactive clean is never run from a delegated instance.
            bool interactive = (interactiveClean || HasSecretQuabenorCleanKeyboardCombination()) && !delegatedInstance;

            if (String.IsNullOrWhiteSpace(cleanSignature) && !interactive)
            {
                return false;
            }

            LogMethod();
            Engine.Log(LogLevel.Standard, "Cleaning Quabenor [Signature: " + (String.IsNullOrEmpty(cleanSignature) ? "None Specified" : "\"" + cleanSignature + "\"") + $", Interactive: {interactive}]");

            int processExitCode = 0;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string cleanPath = Path.Combine(Path.GetTempPath(), "QuabenorClean.exe");
              
                // The tool is stored gzip-compressed as a manifest resource and is decompressed to
                // the temp folder before it runs.
                using (Stream compressed = assembly.GetManifestResourceStream("Quabenor.QuabenorClean.gz"))
                using (FileStream file = File.Create(cleanPath))
                using (System.IO.Compression.GZipStream decompress = new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionMode.Decompress))
                {
                    Engine.Log(LogLevel.Standard, "Extracting tool [" + cleanPath + "]");
                    decompress.CopyTo(file);
                }

                Engine.Log(LogLevel.Standard, "Launching");

                // For example, a non-interactive run with signature abc gets /Quiet
                // /Signature:"abc" with quotes stripped from the signature. An interactive run
                // uses shell execute with the runas verb, so an elevation prompt appears and a
                // window is shown.
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = cleanPath,
                        Arguments = (interactive ? String.Empty : "/Quiet ") + (String.IsNullOrWhiteSpace(cleanSignature) ? String.Empty : "/Signature:\"" + cleanSignature.Replace("\"", String.Empty) + "\" "),
                        UseShellExecute = interactive,
                        Verb = interactive ? "runas" : null,
                        CreateNoWindow = !interactive
                    }
                };

                process.Start();
                process.WaitForExit();
                processExitCode = process.ExitCode;

                if (File.Exists(cleanPath)) { File.Delete(cleanPath); }
            }
            catch (Exception exception)
            {
                Engine.Log(LogLevel.Error, "Failed to launch: " + exception.Message);
            }

            Engine.Log(LogLevel.Standard, $"Exit Code [{processExitCode}]");
            // The restart happens even when the tool failed to run.
            if (interactive) { RestartInstaller(); }
            return interactive;
        }

        /// <summary>
        /// Starts the original bundle again, then quits this one with code 0 and closes.
        /// </summary>
        void RestartInstaller()
        {
            Engine.Log(LogLevel.Standard, "Restarting [" + installerFilePath + "]");
            Process.Start(installerFilePath);
            exitCode = 0;
            Engine.Quit(exitCode);
            Close();
        }

        #endregion
    }
}
