/*
 * Holds settable auto-configuration options, filling in the configuration folder and the
 * web-process flag when an instance is constructed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace syntax.ObjectFx.ObjectActivator {
	public sealed class AutoConfigureTypesConfiguration {
		#region Properties

		public Boolean? DoAutoConfigure { get; set; }

		public AutoConfigurationMode AutoConfigurationMode { get; set; }

		public List<String> AssemblyList { get; set; }

		public List<String> TypeFilterList { get; set; }

		public Dictionary<String, Dictionary<String, String>> ObjectActivatorConfiguration { get; set; }

		/// <summary>
		/// Defaults to the current application domain's base directory, read once per instance.
		/// </summary>
		public String ConfigurationDirectory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// Lowercases the current process name and checks it for either substring, so a new
		/// instance is never null here.
		/// </summary>
		public Boolean? IsWebContext { get; set; } =
			Process.GetCurrentProcess().ProcessName.ToLower().Contains("w3wp") ||
			Process.GetCurrentProcess().ProcessName.ToLower().Contains("aspnet");

		#endregion
	}
}
