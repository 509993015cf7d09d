// Host example: does Burn's part in starting the BA (GalreMex) with the engine stand-in, and no more.
// BurnHost.exe [/uninstall | /repair | /layout] [/passive | /quiet] [arguments for the BA ...]
// The bundle's own variables come from the <appSettings> of BurnHost.exe.config.
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BurnHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            LaunchAction action = LaunchAction.Install;
            Display display = Display.Full;
            List<string> applicationArgs = new List<string>();
            foreach (string arg in args)
            {
                switch (arg.ToLowerInvariant())
                {
                    case "/uninstall": action = LaunchAction.Uninstall; break;
                    case "/repair": action = LaunchAction.Repair; break;
                    case "/layout": action = LaunchAction.Layout; break;
                    case "/passive": display = Display.Passive; break;
                    case "/quiet": display = Display.None; break;
                    default: applicationArgs.Add(arg.Contains(" ") ? "\"" + arg + "\"" : arg); break;
                }
            }

            // Command's fields are private: Burn fills them natively.
            object command = new Command();
            SetField(command, "action", action);
            SetField(command, "display", display);
            SetField(command, "wzCommandLine", String.Join(" ", applicationArgs));
            Command startCommand = (Command)command;

            BurnEngine engine = new BurnEngine(Assembly.GetEntryAssembly().Location);

            // The bundle's own variables, from <appSettings>: a whole number is numeric, as Burn infers a <Variable>'s type.
            foreach (string name in ConfigurationManager.AppSettings)
            {
                string value = ConfigurationManager.AppSettings[name];
                if (Int64.TryParse(value, out long number))
                {
                    engine.SetVariableNumeric(name, number);
                }
                else
                {
                    IntPtr text = Marshal.StringToHGlobalUni(value);
                    engine.SetVariableString(name, text);
                    Marshal.FreeHGlobal(text);
                }
            }
            IBootstrapperApplication application = new BootstrapperApplicationFactory().Create(engine, ref startCommand);
            engine.Application = application;

            application.OnStartup();
            int exitCode = engine.Run();
            application.OnShutdown();
            return exitCode;
        }

        static void SetField(object command, string name, object value) =>
            typeof(Command).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, value);
    }
}
