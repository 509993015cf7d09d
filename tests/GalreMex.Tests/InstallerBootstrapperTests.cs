using BurnHost;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Quabenor;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace GalreMex.Tests
{
    public class InstallerBootstrapperTests
    {
        readonly BurnEngine engine = new BurnEngine("QuabenorInstaller.exe");

        // Creates the BA the way Burn does: the factory reads BootstrapperCore.config (testhost.dll.config) to find GalreMex.
        IBootstrapperApplication Create(LaunchAction action, RelationType relation = RelationType.None)
        {
            object command = new Command();
            foreach ((string name, object value) in new (string, object)[] { ("action", action), ("display", Display.Full), ("relation", relation) })
            {
                typeof(Command).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, value);
            }
            Command startCommand = (Command)command;
            IBootstrapperApplication application = new BootstrapperApplicationFactory().Create(engine, ref startCommand);
            engine.Application = application;
            return application;
        }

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
            if (outlook) { bootstrapper.Engine.NumericVariables["QuabenorOutlookInstaller"] = 1; }

            application.OnDetectComplete(0);

            Assert.Equal(title, bootstrapper.Title);
            Assert.Equal(title, bootstrapper.ProgressText);
            Assert.Equal(new[] { "Plan " + action }, engine.Requests);
        }

        [Fact]
        public void DetectCompleteFailsAnUnsupportedActionWithoutPlanning()
        {
            IBootstrapperApplication application = Create(LaunchAction.Layout);
            InstallerBootstrapper bootstrapper = (InstallerBootstrapper)application;

            application.OnDetectComplete(0);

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
            OnError(application, 1603, "The longest message.");
            OnError(application, 1603, "Shorter one.");
            application.OnApplyComplete(unchecked((int)0x80070643), ApplyRestart.None);

            Assert.Equal("Failed: The longest message.", bootstrapper.ProgressText);
        }

        [Fact]
        public void ResolveSourceDownloadsOnlyAMissingPayload()
        {
            IBootstrapperApplication application = Create(LaunchAction.Install);
            string localSource = Path.GetTempFileName();
            try
            {
                Assert.NotEqual(Result.Download, application.OnResolveSource("Package", "Payload", localSource, "https://downloads.example/payload.msi"));
                File.Delete(localSource);
                Assert.Equal(Result.Download, application.OnResolveSource("Package", "Payload", localSource, "https://downloads.example/payload.msi"));
            }
            finally
            {
                File.Delete(localSource);
            }
        }

        [Fact]
        public void CleanToolIsEmbeddedAsAGzippedExecutable()
        {
            using (Stream resource = typeof(InstallerBootstrapper).Assembly.GetManifestResourceStream("Quabenor.QuabenorClean.gz"))
            using (GZipStream decompress = new GZipStream(resource, CompressionMode.Decompress))
            using (MemoryStream tool = new MemoryStream())
            {
                decompress.CopyTo(tool);
                Assert.Equal("QuabenorClean", Assembly.Load(tool.ToArray()).GetName().Name);
            }
        }
    }
}
