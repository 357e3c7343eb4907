using System;
using System.IO;
using PlazSharp.Services;
using System.Windows.Forms;

namespace YargisServer
{
	/// <summary>
	/// Utility functions for managing the Windows service for the
	/// Yargis server.
	/// </summary>
	public static class ServiceUtils
	{
		/// <summary>
		/// The default name to use for the service itself.
		/// </summary>
		public static readonly string DEFAULT_SERVICE_NAME = "YargisServer";

		/// <summary>
		/// Installs this game server as a system service.
		/// </summary>
		/// <param name="failBehavior">The action to take if the service exits with a failure error code.</param>
		/// <param name="serviceName">The service name to use for the process. If null, the default service name is used.</param>
		/// <param name="extraArguments">Command line arguments to pass to the service process. If null, none are passed.</param>
		/// <returns>True if the install succeeded.</returns>
		public static bool Install(FailEvent failBehavior = FailEvent.Restart, string serviceName = null, string extraArguments = null)
		{
			// The path is built from the running executable's folder, so any program in that
			// folder registers YargisServer.exe rather than itself.
			string processPath = Path.Combine(new FileInfo(Application.ExecutablePath).DirectoryName, "YargisServer.exe");
			// The executable path is quoted so spaces in the folder survive. Trim drops the
			// trailing space left when extraArguments is null or empty.
			string arguments = string.Format("\"{0}\" {1}", processPath, extraArguments ?? string.Empty).Trim();
			// The same name serves as both service name and display name.
			return ServiceInstaller.InstallService(arguments, serviceName ?? DEFAULT_SERVICE_NAME, serviceName ?? DEFAULT_SERVICE_NAME, "Yargis Online Multiplayer Server", failBehavior);
		}

		/// <summary>
		/// Removes the Yargis server service from the system.
		/// </summary>
		/// <returns>True if the service was removed.</returns>
		public static bool Uninstall(string serviceName = null)
		{
			// The name must match the one used at install time. Null falls back to the default, as
			// Install does.
			return ServiceInstaller.UninstallService(serviceName ?? DEFAULT_SERVICE_NAME);
		}

		/// <summary>
		/// Checks if a Yargis service is registered with the system.
		/// </summary>
		/// <returns>True if the service is registered.</returns>
		public static bool IsInstalled(string serviceName = null)
		{
			return ServiceInstaller.IsServiceInstalled(serviceName ?? DEFAULT_SERVICE_NAME);
		}
	}
}
