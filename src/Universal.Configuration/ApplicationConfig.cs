using System;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;

#pragma warning disable 1591

namespace Universal.Configuration
{
	/// <summary>
	/// Service for application location determining etc.
	/// </summary>
	public static class ApplicationConfig
	{
		/// <summary>
		/// Configuration location override key
		/// </summary>
		const string ConfigLocationKey = "ConfigLocation";

		/// <summary>
		/// Log location override key
		/// </summary>
		const string LogLocationKey = "LogLocation";

		/// <summary>
		/// Name of the folder where configurations for all applications are stored.
		/// </summary>
		const string ConfigFolder = "Config";

		/// <summary>
		/// Name of the folder where logs of all applications are stored.
		/// </summary>
		const string LogFolder = "Logs";

		/// <summary>
		/// Name of the module folder holding the common configuration.
		/// </summary>
		const string CommonConfig = "Common";

		/// <summary>
		/// Returns the location where config files for the given module of the given application are stored. 
		/// If the specified folder does not exist, it will be created.
		/// </summary>
		/// <param name="applicationName">Name of the application (will be included in path)</param>
		/// <param name="module">Name of the module (will be included in path)</param>
		/// <returns>Complete path</returns>
		public static string GetModuleConfigLocation(string applicationName, string module)
		{
			// Passes false, so this overload never creates the folder.
			return GetModuleConfigLocation(applicationName, module, false);
		}

		/// <summary>
		/// Returns the location where config files for the given module of the given application are stored. 
		/// If the specified folder does not exist, it will be created.
		/// </summary>
		/// <param name="applicationName">Name of the application (will be included in path)</param>
		/// <param name="module">Name of the module (will be included in path)</param>
		/// <param name="ensureExistence">Determines whether the configuration folder should be created if it does not exist.</param>
		/// <returns>Complete path</returns>
		public static string GetModuleConfigLocation(string applicationName, string module, bool ensureExistence)
		{
			string path = Path.Combine(GetConfigLocation(applicationName), module);

			if (ensureExistence && !Directory.Exists(path))
			{
				Console.WriteLine(path);
				Directory.CreateDirectory(path);
			}

			return (path);
		}

		/// <summary>
		/// Returns file name for the standard module configuration file.
		/// </summary>
		/// <param name="applicationName">Name of the application</param>
		/// <param name="module">Name of the module</param>
		/// <returns>Full name of the configuration file</returns>
		public static string GetModuleConfigFileName(string applicationName, string module)
		{
			// Passes true so the folder exists before StoreModuleConfiguration opens the file.
			// Loading therefore also creates the folder as a side effect.
			string moduleLocation = GetModuleConfigLocation(applicationName, module, true);
			// For example, module "Net" gives <configLocation>\Net\Net.xml.
			string configFileName = module + ".xml";
			return Path.Combine(moduleLocation, configFileName);
		}

		/// <summary>
		/// Returns the location where the common config files are stored. 
		/// </summary>
		/// <param name="applicationName">Name of the application (will be included in path)</param>
		/// <returns>Complete path</returns>
		public static string GetCommonConfigLocation(string applicationName)
		{
			// Common settings are stored like a module named "Common", and that folder is always
			// created.
			return GetModuleConfigLocation(applicationName, CommonConfig, true);
		}

		/// <summary>
		/// Returns the location where the config folder for the given application is stored. 
		/// </summary>
		/// <param name="applicationName">Name of the application (will be included in path). If null, &lt;configLocation&gt; will be returned directly.</param>
		/// <returns>Complete path</returns>
		public static string GetConfigLocation(string applicationName)
		{
			string location = null;

			foreach (string key in ConfigurationManager.AppSettings.AllKeys)
			{
				// The key match ignores case and the first match wins. The override is returned as
				// is: applicationName is not appended, and an empty value still counts as set.
				if (key.ToUpperInvariant() == ConfigLocationKey.ToUpperInvariant())
				{
					location = ConfigurationManager.AppSettings[key];
					break;
				}
			}

			if (location == null)
			{
				string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				// Used only when no override key exists. Path.Combine throws ArgumentNullException
				// if applicationName is null here.
				location = Path.Combine(applicationData, applicationName, ConfigFolder);
			}

			return location;
		}

		/// <summary>
		/// Returns the location where the log folder for the given application is stored. 
		/// </summary>
		/// <param name="applicationName">Name of the application (will be included in path). If null, &lt;LogLocation&gt; will be returned directly.</param>
		/// <returns>Complete path</returns>
		public static string GetLogLocation(string applicationName)
		{
			string location = null;

			foreach (string key in ConfigurationManager.AppSettings.AllKeys)
			{
				if (key.ToUpperInvariant() == LogLocationKey.ToUpperInvariant())
				{
					location = ConfigurationManager.AppSettings[key];
					break;
				}
			}

			if (location == null)
			{
				string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				// Same lookup as GetConfigLocation, but keyed by LogLocation and ending in the
				// Logs folder. The folder is not created here.
				location = Path.Combine(applicationData, applicationName, LogFolder);
			}

			return location;
		}

		/// <summary>
		/// Method for standard module configuration saving. The configuration will be stored in 
		/// &lt;configLocation&gt;\&lt;module&gt;\&lt;module&gt;.xml.
		/// </summary>
		/// <typeparam name="T">Type of the configuration</typeparam>
		/// <param name="applicationName">Name of the application</param>
		/// <param name="module">Name of the module</param>
		/// <param name="configuration">Configuration object</param>
		public static void StoreModuleConfiguration<T>(string applicationName, string module, T configuration)
			where T : class
		{
			string location = GetModuleConfigFileName(applicationName, module);

			StoreModuleConfiguration<T>(location, configuration);
		}

		/// <summary>
		/// A method for storing module configuration in a given file.
		/// </summary>
		/// <typeparam name="T">Type of the configuration</typeparam>
		/// <param name="fileName">Name of the file where the configuration should be saved</param>
		/// <param name="configuration">Configuration object</param>
		public static void StoreModuleConfiguration<T>(string fileName, T configuration)
			where T : class
		{
			if (configuration == null) throw new ArgumentNullException("configuration");

			// FileMode.Create truncates an existing file before serializing, so a failure during
			// Serialize leaves a partial file behind. A later load then returns null or throws,
			// depending on the file's size.
			using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
			{
				// The runtime type is used so members of a derived configuration type are written
				// too.
				XmlSerializer serializer = new XmlSerializer(configuration.GetType());
				serializer.Serialize(stream, configuration);
			}
		}

		/// <summary>
		/// A method for loading the standard module configuration. Returns null, if the configuration does not exist.
		/// </summary>
		/// <typeparam name="T">Type of the configuration.</typeparam>
		/// <param name="applicationName">Name of the application.</param>
		/// <param name="module">Name of the module.</param>
		/// <returns>Configuration object. Or null, if the configuration file does not exist or is empty.</returns>
		public static T LoadModuleConfiguration<T>(string applicationName, string module)
			where T : class
		{
			// 70 bytes is the default threshold below which an unreadable file is treated as
			// missing.
			return LoadModuleConfiguration<T>(applicationName, module, 70);
		}

		/// <summary>
		/// A method for loading the standard module configuration. Returns null, if the configuration does not exist.
		/// </summary>
		/// <typeparam name="T">Type of the configuration.</typeparam>
		/// <param name="applicationName">Name of the application.</param>
		/// <param name="module">Name of the module.</param>
		/// <param name="minimalValidFileSize">Minimal size of valid file (the method will return null for files which are invalid and smaller than the specified size)</param>
		/// <returns>Configuration object. Or null, if the configuration file does not exist or is empty.</returns>
		public static T LoadModuleConfiguration<T>(string applicationName, string module, int minimalValidFileSize)
			where T : class
		{
			// This check runs before building the path, so an empty module never resolves to the
			// bare config folder.
			if (String.IsNullOrEmpty(module)) throw new ArgumentNullException("module");

			string fileName = GetModuleConfigFileName(applicationName, module);

			return LoadModuleConfiguration<T>(fileName, minimalValidFileSize);
		}

		/// <summary>
		/// A method for loading module configuration. Returns null, if the configuration does not exist.
		/// </summary>
		/// <typeparam name="T">Type of the configuration.</typeparam>
		/// <param name="fileName">Name of the file where the configuration should be stored.</param>
		/// <returns>Configuration object. Or null, if the configuration file does not exist or is empty.</returns>
		public static T LoadModuleConfiguration<T>(string fileName)
			where T : class
		{
			return LoadModuleConfiguration<T>(fileName, 70);
		}

		/// <summary>
		/// A method for loading module configuration. Returns null, if the configuration does not exist.
		/// </summary>
		/// <typeparam name="T">Type of the configuration.</typeparam>
		/// <param name="fileName">Name of the file where the configuration should be stored.</param>
		/// <param name="minimalValidFileSize">Minimal size of valid file (the method will return null for files which are invalid and smaller than the specified size)</param>
		/// <returns>Configuration object. Or null, if the configuration file does not exist or is empty.</returns>
		public static T LoadModuleConfiguration<T>(string fileName, int minimalValidFileSize)
			where T : class
		{
			// Whitespace-only names are rejected too, not just null and empty.
			if (String.IsNullOrWhiteSpace(fileName)) throw new ArgumentNullException("fileName");

			// A missing file is a normal case and yields null without an exception.
			if (!File.Exists(fileName))
			{
				return (null);
			}

			try
			{
				using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
				{
					// This deserializes as T. It does not use the runtime type the store side
					// used, so the file's root must match T.
					XmlSerializer serializer = new XmlSerializer(typeof(T));
					return (T)serializer.Deserialize(stream);
				}
			}
			catch (InvalidOperationException)
			{
				// deserialization error -> check the file size
				FileInfo info = new FileInfo(fileName);
				// A file that fails to deserialize counts as absent only while it is shorter than
				// minimalValidFileSize; an empty or truncated file then yields null, and a larger
				// file rethrows so real content errors still surface. With the default 70, a
				// 0-byte file returns null and a 500-byte malformed one throws.
				if (info.Length < minimalValidFileSize)
				{
					// return default settings if the file is too small
					return (null);
				}
				else
				{
					// throw the original exception else
					throw;
				}
			}
		}
	}
}
