using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Quabenor;
using System.Reflection;

[assembly: AssemblyTitle(System.ThisAssembly.AssemblyTitle)]
[assembly: AssemblyDescription(System.ThisAssembly.AssemblyDescription)]
[assembly: AssemblyConfiguration(System.ThisAssembly.AssemblyConfiguration)]
[assembly: AssemblyCompany(System.ThisAssembly.AssemblyCompany)]
[assembly: AssemblyProduct(System.ThisAssembly.AssemblyProduct)]
[assembly: AssemblyCopyright(System.ThisAssembly.AssemblyCopyright)]
[assembly: AssemblyVersion(System.ThisAssembly.AssemblyVersion)]
[assembly: AssemblyFileVersion(System.ThisAssembly.AssemblyFileVersion)]
[assembly: AssemblyInformationalVersion(System.ThisAssembly.AssemblyInformationalVersion)]

// Burn's BootstrapperApplicationFactory finds the BA by this attribute.
[assembly: BootstrapperApplication(typeof(InstallerBootstrapper))]
