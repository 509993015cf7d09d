/*
 * These tests create the bootstrapper application through the real factory against the BurnEngine
 * class and call its callbacks directly. Because engine.Run() is never started, anything the
 * application posts is only recorded in engine.Requests and never executed. Each assertion
 * therefore sees just the requests made by the callback under test. Private parts (Command's
 * fields, proxyCredentials, CreateHttpClient and the override steps) are reached by reflection.
 */
using BurnHost;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Quabenor;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace GalreMex.Tests
{
    public class InstallerBootstrapperTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with an empty
        /// Requests list and only the engine's folder variables.
        /// </summary>
        readonly BurnEngine engine = new BurnEngine("QuabenorInstaller.exe");

        // Creates the BA the way Burn does: the factory reads BootstrapperCore.config (testhost.dll.config) to find GalreMex.
        IBootstrapperApplication Create(LaunchAction action, RelationType relation = RelationType.None)
        {
            // Command is a struct with private fields. Boxing it lets SetValue change the boxed
            // copy, which is then unboxed into startCommand. Calling SetValue on an unboxed
            // variable would only change a temporary copy.
            object command = new Command();
            foreach ((string name, object value) in new (string, object)[] { ("action", action), ("display", Display.Full), ("relation", relation) })
            {
                typeof(Command).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, value);
            }
            Command startCommand = (Command)command;
            IBootstrapperApplication application = new BootstrapperApplicationFactory().Create(engine, ref startCommand);
            // The engine's Application is set so that its queued messages would reach this
            // application. These tests never run the loop.
            engine.Application = application;
            return application;
        }

        /// <summary>
        /// Only the error code and message vary between calls. The error type, package id, hints
        /// and data are fixed.
        /// </summary>
        static void OnError(IBootstrapperApplication application, int errorCode, string message) =>
            application.OnError(ErrorType.Elevate, "Package", errorCode, message, 0, 0, new string[0], 0);

        [Theory]
        [InlineData(LaunchAction.Install, RelationType.None, false, "Installing Quabenor...")]
        [InlineData(LaunchAction.Install, RelationType.Upgrade, false, "Updating Quabenor...")]
        [InlineData(LaunchAction.Repair, RelationType.None, false, "Repairing Quabenor...")]
        [InlineData(LaunchAction.Uninstall, RelationType.None, false, "Removing Quabenor...")]
        [InlineData(LaunchAction.Install, RelationType.None, true, "Installing Quabenor for Outlook...")]
        public void DetectCompleteTitlesAndPlansTheAction(LaunchAction action, RelationType relation, bool outlook, string title)
        {
            IBootstrapperApplication application = Create(action, relation);
            InstallerBootstrapper bootstrapper = (InstallerBootstrapper)application;
            // Written through the application's engine wrapper, the flag lands in the engine's
            // numeric table before detection completes and the title is chosen.
            if (outlook) { bootstrapper.Engine.NumericVariables["QuabenorOutlookInstaller"] = 1; }

            application.OnDetectComplete(0);

            Assert.Equal(title, bootstrapper.Title);
            Assert.Equal(title, bootstrapper.ProgressText);
            // Completing detection posts exactly one plan request for the command's action, for
            // example "Plan Install" for Install.
            Assert.Equal(new[] { "Plan " + action }, engine.Requests);
        }

        [Fact]
        public void DetectCompleteFailsAnUnsupportedActionWithoutPlanning()
        {
            IBootstrapperApplication application = Create(LaunchAction.Layout);
            InstallerBootstrapper bootstrapper = (InstallerBootstrapper)application;

            application.OnDetectComplete(0);

            // Layout is rejected: the application shows this message, switches the button to Close
            // and reports completion without posting a plan.
            Assert.Equal("Failed: Unsupported command line argument.", bootstrapper.ProgressText);
            Assert.Equal("Close", bootstrapper.ButtonLabel);
            Assert.True(bootstrapper.HasCompleted);
            Assert.Empty(engine.Requests);
        }

        [Fact]
        public void PlanCompleteApplies()
        {
            Create(LaunchAction.Install).OnPlanComplete(0);

            Assert.Equal(new[] { "Apply" }, engine.Requests);
        }

        [Fact]
        public void ExecuteProgressRisesAndStopsAtTheMaximum()
        {
            IBootstrapperApplication application = Create(LaunchAction.Install);
            InstallerBootstrapper bootstrapper = (InstallerBootstrapper)application;

            // Progress only rises and is clamped. 40 gives 40, a later 20 leaves it at 40, and 150
            // is capped at 100.
            application.OnExecuteProgress("Package", 40, 40);
            Assert.Equal(40, bootstrapper.ProgressPercentage);

            application.OnExecuteProgress("Package", 20, 20);
            Assert.Equal(40, bootstrapper.ProgressPercentage);

            application.OnExecuteProgress("Package", 150, 150);
            Assert.Equal(100, bootstrapper.ProgressPercentage);
        }

        [Theory]
        [InlineData(258)]
        [InlineData(unchecked((int)0x80070652))]
        public void FailedApplyShowsTheExecutionMutexMessageOverLongerOnes(int errorCode)
        {
            IBootstrapperApplication application = Create(LaunchAction.Install);
            InstallerBootstrapper bootstrapper = (InstallerBootstrapper)application;

            OnError(application, errorCode, "Busy.");
            OnError(application, 1603, new string('x', 500));
            application.OnApplyComplete(unchecked((int)0x80070643), ApplyRestart.None);

            Assert.StartsWith("Failed: Quabenor failed to install because an installation for another application is in progress", bootstrapper.ProgressText);
            Assert.Equal("Close", bootstrapper.ButtonLabel);
        }

        [Fact]
        public void FailedApplyShowsTheLongestErrorMessage()
        {
            IBootstrapperApplication application = Create(LaunchAction.Install);
            InstallerBootstrapper bootstrapper = (InstallerBootstrapper)application;

            OnError(application, 1603, "Short.");
            // Among ordinary errors the longest message wins regardless of order: 20 characters
            // beat 6 and 12.
            OnError(application, 1603, "The longest message.");
            OnError(application, 1603, "Shorter one.");
            application.OnApplyComplete(unchecked((int)0x80070643), ApplyRestart.None);

            Assert.Equal("Failed: The longest message.", bootstrapper.ProgressText);
        }

        [Fact]
        public void ResolveSourceDownloadsOnlyAMissingPayload()
        {
            IBootstrapperApplication application = Create(LaunchAction.Install);
            // GetTempFileName creates an empty file, so the payload first exists locally and must
            // not be downloaded. After the file is deleted, Download is expected.
            string localSource = Path.GetTempFileName();
            try
            {
                Assert.NotEqual(Result.Download, application.OnResolveSource("Package", "Payload", localSource, "https://downloads.example/payload.msi"));
                File.Delete(localSource);
                Assert.Equal(Result.Download, application.OnResolveSource("Package", "Payload", localSource, "https://downloads.example/payload.msi"));
            }
            finally
            {
                // File.Delete does nothing when the file is already gone, so this second delete is
                // harmless.
                File.Delete(localSource);
            }
        }

        [Fact]
        public async Task WebRequestsPassTheEnteredCredentialsToTheProxy()
        {
            InstallerBootstrapper bootstrapper = (InstallerBootstrapper)Create(LaunchAction.Install);
            // Setting proxyCredentials directly skips the credentials dialog, which would need a
            // window.
            typeof(InstallerBootstrapper).GetField("proxyCredentials", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(bootstrapper, new NetworkCredential("user", "secret"));
            // Basic authentication sends the Base64 of "user:secret" in ASCII. The listener
            // compares whole header lines with this exact string.
            string authorization = "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret"));
            // Port 0 lets the operating system pick a free port, which is read back from
            // LocalEndpoint when the proxy address is built.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // The proxy asks for credentials until a request carries them.
            _ = Task.Run(() =>
            {
                while (true)
                {
                    using (TcpClient connection = proxy.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(connection.GetStream()))
                    {
                        bool authorized = false;
                        // This reads header lines up to the blank line that ends the request head.
                        // Any line equal to the expected header authorizes the request.
                        for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) { authorized |= line == authorization; }
                        // Each connection gets one response and is then closed. A request without
                        // credentials gets a 407 with a Basic challenge, and the client must retry
                        // with them on a new connection.
                        byte[] response = Encoding.ASCII.GetBytes(authorized
                            ? "HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"
                            : "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"Quabenor\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        connection.GetStream().Write(response, 0, response.Length);
                    }
                }
            });
            // DefaultProxy is process-wide, so its earlier value is kept and restored in finally.
            // Meanwhile a client that uses the default proxy sends its requests to the listener.
            IWebProxy previousProxy = HttpClient.DefaultProxy;
            HttpClient.DefaultProxy = new WebProxy("http://localhost:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
            try
            {
                using (HttpClient client = (HttpClient)typeof(InstallerBootstrapper).GetMethod("CreateHttpClient", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bootstrapper, null))
                {
                    // The request goes to the local proxy, and "ok" comes back only if the client
                    // sent the credentials after the 407.
                    Assert.Equal("ok", await client.GetStringAsync("http://downloads.example/"));
                }
            }
            finally
            {
                HttpClient.DefaultProxy = previousProxy;
                proxy.Stop();
            }
        }

        [Fact]
        public void FailedInstallRollsBackTheOverridesToThoseFromBeforeTheCommandLine()
        {
            InstallerBootstrapper bootstrapper = (InstallerBootstrapper)Create(LaunchAction.Install);
            string dataHome = Directory.CreateTempSubdirectory().FullName;
            // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME. Setting that
            // variable below points the application's overrides path at this temporary folder.
            string overridesPath = Path.Combine(dataHome, @"QuabenorBox\InstallOverrides.xml");
            DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
            string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            try
            {
                using (XmlWriter writer = XmlWriter.Create(overridesPath))
                {
                    // The saved overrides, from before the command line, record D:\Old.
                    serializer.WriteObject(writer, new Dictionary<string, object> { ["QuabenorInstallFolder"] = @"D:\Old" });
                }
                // This is the command line's value, which the rollback must not keep.
                bootstrapper.Engine.StringVariables["QuabenorInstallFolder"] = @"D:\New";

                // As Run() does when the install fails.
                foreach (string step in new[] { "RestoreOverriddenVariables", "ManageOverriddenVariables", "RollbackOverriddenVariables" })
                {
                    // The steps run in the order restore, manage, then roll back. Afterwards the
                    // file must again hold D:\Old and not D:\New.
                    typeof(InstallerBootstrapper).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bootstrapper, null);
                }

                using (XmlReader reader = XmlReader.Create(overridesPath))
                {
                    Assert.Equal(@"D:\Old", ((Dictionary<string, object>)serializer.ReadObject(reader))["QuabenorInstallFolder"]);
                }
            }
            finally
            {
                // The variable is restored before the folder is deleted, so later tests are not
                // pointed at a missing directory.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
                Directory.Delete(dataHome, true);
            }
        }

        [Fact]
        public void CleanToolIsEmbeddedAsAGzippedExecutable()
        {
            // A missing resource gives a null stream, which makes the GZipStream constructor throw
            // and fails the test.
            using (Stream resource = typeof(InstallerBootstrapper).Assembly.GetManifestResourceStream("Quabenor.QuabenorClean.gz"))
            using (GZipStream decompress = new GZipStream(resource, CompressionMode.Decompress))
            using (MemoryStream tool = new MemoryStream())
            {
                decompress.CopyTo(tool);
                // Loading the decompressed bytes as an assembly shows that the resource holds a
                // whole .NET assembly, not just gzip data.
                Assert.Equal("QuabenorClean", Assembly.Load(tool.ToArray()).GetName().Name);
            }
        }
    }
}
