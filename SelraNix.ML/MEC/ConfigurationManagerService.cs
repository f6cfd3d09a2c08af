/*
 * Puts the application configuration's appSettings behind IConfigurationManagerService; the
 * property reads ConfigurationManager.AppSettings on every access.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace MEC
{
	public interface IConfigurationManagerService
	{
		NameValueCollection AppSettings { get; }
	}

	/// <summary>
	/// The program's appSettings.
	/// </summary>
	public class ConfigurationManagerService : IConfigurationManagerService
	{
		public NameValueCollection AppSettings
		{
			get { return ConfigurationManager.AppSettings; }
		}
	}
}
