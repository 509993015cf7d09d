// Stand-in for the Burn engine, WiX v3's bundle engine, which runs only on Windows and cannot be had here.
// It holds the bundle's variables with Burn's calling conventions and drives the BA through detect, plan
// and apply on an engine message loop, as Burn does; it installs no packages.
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace BurnHost
{
    public sealed class BurnEngine : IBootstrapperEngine
    {
        const int E_NOTFOUND = unchecked((int)0x80070490);
        const int E_MOREDATA = unchecked((int)0x800700EA);

        readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        readonly Dictionary<string, long> numerics = new Dictionary<string, long>();
        readonly Dictionary<string, long> versions = new Dictionary<string, long>();
        readonly BlockingCollection<Action> messages = new BlockingCollection<Action>();
        bool quit;

        public BurnEngine(string bundlePath)
        {
            strings["WixBundleOriginalSource"] = bundlePath;
            strings["LocalAppDataFolder"] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\";
            strings["ProgramFilesFolder"] = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\";
            strings["ProgramFiles64Folder"] = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\";
        }

        public IBootstrapperApplication Application { get; set; }

        /// <summary>What the BA asked the engine to do, in order: "Detect", "Plan Install", "Apply", "Quit 0".</summary>
        public List<string> Requests { get; } = new List<string>();

        public int ExitCode { get; private set; }

        /// <summary>Runs the engine's message loop until the BA quits, and returns its exit code.</summary>
        public int Run()
        {
            while (!quit)
            {
                messages.Take()();
            }
            return ExitCode;
        }

        void Post(string request, Action message)
        {
            lock (Requests) { Requests.Add(request); }
            messages.Add(message);
        }

        /// <summary>
        /// Only OnDetectBegin and OnDetectComplete are raised here. Burn also sends package and
        /// related-bundle detection callbacks between them.
        /// </summary>
        public void Detect(IntPtr hwndParent) => Post("Detect", () =>
        {
            Application.OnDetectBegin(false, 0);
            Application.OnDetectComplete(0);
        });

        public void Plan(LaunchAction action) => Post("Plan " + action, () =>
        {
            Application.OnPlanBegin(0);
            Application.OnPlanComplete(0);
        });

        /// <summary>
        /// Here apply raises begin, then execute progress at 0, 25, 50, 75 and 100, then complete.
        /// Burn also sends cache and per-package events in between.
        /// </summary>
        public void Apply(IntPtr hwndParent) => Post("Apply", () =>
        {
            Application.OnApplyBegin();
            for (int percentage = 0; percentage <= 100; percentage += 25)
            {
                Application.OnExecuteProgress(String.Empty, percentage, percentage);
            }
            Application.OnApplyComplete(0, ApplyRestart.None);
        });

        public void Quit(int exitCode) => Post("Quit " + exitCode, () =>
        {
            ExitCode = exitCode;
            quit = true;
        });

        public void Log(LogLevel level, string message) => Console.WriteLine("[{0}] {1}", level, message);

        public int GetVariableString(string name, IntPtr value, ref int cch)
        {
            if (!strings.TryGetValue(name, out string text)) { return E_NOTFOUND; }
            if (cch <= text.Length)
            {
                cch = text.Length + 1;
                return E_MOREDATA;
            }
            Marshal.Copy((text + "\0").ToCharArray(), 0, value, text.Length + 1);
            cch = text.Length;
            return 0;
        }

        public void SetVariableString(string name, IntPtr value)
        {
            if (value == IntPtr.Zero) { strings.Remove(name); }
            else { strings[name] = Marshal.PtrToStringUni(value); }
        }

        public int GetVariableNumeric(string name, out long value) => numerics.TryGetValue(name, out value) ? 0 : E_NOTFOUND;

        public void SetVariableNumeric(string name, long value) => numerics[name] = value;

        public int GetVariableVersion(string name, out long value) => versions.TryGetValue(name, out value) ? 0 : E_NOTFOUND;

        public void SetVariableVersion(string name, long value) => versions[name] = value;

        // Replaces [Name] with the string or numeric variable of that name, as Burn formats a string.
        public int FormatString(string format, StringBuilder formatted, ref int cch)
        {
            string text = Regex.Replace(format, @"\[(\w+)\]", match =>
                strings.TryGetValue(match.Groups[1].Value, out string value) ? value
                : numerics.TryGetValue(match.Groups[1].Value, out long number) ? number.ToString() : String.Empty);
            if (cch <= text.Length)
            {
                cch = text.Length;
                return E_MOREDATA;
            }
            formatted.Clear().Append(text);
            cch = text.Length;
            return 0;
        }

        public void GetPackageCount(out int count) => count = 0;

        /// <summary>
        /// Here the output is left untouched and success is reported. Burn writes the input with
        /// its bracket characters escaped.
        /// </summary>
        public int EscapeString(string input, StringBuilder output, ref int cch) => 0;

        /// <summary>
        /// Here every condition is false, whereas Burn evaluates the expression against its
        /// variables.
        /// </summary>
        public void EvaluateCondition(string condition, out bool value) => value = false;

        public void SendEmbeddedError(int errorCode, string message, int uiHint, out int result) => result = 0;

        public void SendEmbeddedProgress(int progressPercentage, int overallPercentage, out int result) => result = 0;

        public void SetUpdate(string localSource, string downloadSource, long size, UpdateHashType hashType, byte[] hash, int hashSize) { }

        public void SetLocalSource(string packageOrContainerId, string payloadId, string path) { }

        public void SetDownloadSource(string packageOrContainerId, string payloadId, string url, string user, string password) { }

        public void CloseSplashScreen() { }

        /// <summary>
        /// Here success is reported without starting the elevated engine process that Burn
        /// launches.
        /// </summary>
        public int Elevate(IntPtr hwndParent) => 0;

        public void LaunchApprovedExe(IntPtr hwndParent, string approvedExeForElevationId, string arguments, int waitForInputIdleTimeout) { }
    }
}
