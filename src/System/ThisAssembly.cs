/*
 * Suppresses missing-XML-documentation warning 1591 up to the matching restore, while a sealed
 * class exposes build details as compile-time string constants.
 */
#pragma warning disable 1591

namespace System
{
	using System.Reflection;

	internal sealed class ThisAssembly
	{
		/// <summary>
		/// This is the text "False", not a bool, so callers must compare or parse it as a string.
		/// </summary>
		internal const string AllowPartiallyTrustedCallers = "False";

		internal const string AssemblyCompany = "Quabenor";

		internal const string AssemblyConfiguration = "Release";

		internal const string AssemblyCopyright = "Copyright © 2021 Quabenor. All rights reserved.";

		internal const string AssemblyDescription = "Quabenor 121.04.19518 rc210416 5c0bc59ef75";

		internal const string AssemblyVersion = "121.04.19518";

		internal const string AssemblyFileVersion = "121.04.19518";

		internal const string AssemblyInformationalVersion = "121.04.19518";

		internal const string AssemblyProduct = "Quabenor";

		internal const string AssemblyTitle = "GalreMex";

		/// <summary>
		/// The private constructor stops instantiation, so the class only holds constants.
		/// </summary>
		private ThisAssembly()
		{
		}
	}
}
#pragma warning restore 1591
