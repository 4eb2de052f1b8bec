using System;
using System.IO;
using System.Threading;

using Universal.Common;

#pragma warning disable 1591

namespace Universal.Configuration
{
	/// <summary>
	/// Service for simple automatic reloading of an XML file. 
	/// It holds a configuration (of a based type) and automatically refreshes it 
	/// (using the ReadConfiguration abstract method) when the file changes.
	/// </summary>
	/// <typeparam name="TConfig">Configuration type.</typeparam>
	/// <remarks>
	/// TConfig is a type which contains all required configuration. 
	/// The ReadConfiguration method must be implemented to load it from the configFile.
	/// </remarks>
	public abstract class ConfigService<TConfig> : DisposableBase
	{
		/// <summary>
		/// Serializes reads of the file. CurrentConfiguration is read without it.
		/// </summary>
		private readonly object _mutex = new object();
		private readonly string _configFile;
		private readonly FileSystemWatcher _fsw;
		private TConfig _currentConfiguration;

		/// <summary>
		/// Fires when the configuration changes and is successfully re-read.
		/// </summary>
		public event EventHandler ConfigurationChanged;

		/// <summary>
		/// Fires when reading the configuration fails with an exception.
		/// </summary>
		public event Action<string> ReadingFailed;

		/// <summary>
		/// Returns the current configuration (may be null if there is a problem with reading, otherwise it is TConfig).
		/// </summary>
		public TConfig CurrentConfiguration
		{
			get { return _currentConfiguration; }
		}

		/// <summary>
		/// Constructs a configuration service. It reads its designated configuration file and starts
		/// a file watcher on the file in question if requested.
		/// </summary>
		/// <param name="configFile">Configuration file to watch.</param>
		/// <param name="autoReload">Whether the configuration file should be automatically reloaded if it changes or not</param>
		protected ConfigService(string configFile, bool autoReload)
		{
			if (configFile == null) throw new ArgumentNullException("configFile");

			_configFile = configFile;
			if (autoReload)
			{
				var dir = Path.GetDirectoryName(configFile);
				var file = Path.GetFileName(configFile);

				// Watches only this file name inside its directory. Only Changed is handled, so a
				// rename or delete alone triggers no read.
				_fsw = new FileSystemWatcher(dir, file);
				_fsw.Changed += _fsw_Changed;
				_fsw.EnableRaisingEvents = true;
			}

			// The first read runs on the thread pool, so CurrentConfiguration stays default until
			// it finishes. An unreadable file never makes the constructor throw; it is reported
			// through ReadingFailed.
			ThreadPool.QueueUserWorkItem(state => TryReadConfiguration());
		}

		protected override void DisposeManaged()
		{
			// _fsw is null when autoReload was false.
			if (_fsw != null)
				_fsw.Dispose();

			base.DisposeManaged();
		}

		/// <summary>
		/// A method which reads the given file and returns the configuration.
		/// </summary>
		/// <param name="configFile">File in question.</param>
		/// <returns>Configuration read.</returns>
		protected abstract TConfig ReadConfiguration(string configFile);

		protected virtual void OnReadingFailed(string obj)
		{
			// A copy of the delegate, so an unsubscribe between the check and the call cannot
			// leave it null.
			var temp = ReadingFailed;

			if (temp != null)
				temp(obj);
		}

		private void OnConfigurationChanged()
		{
			var temp = ConfigurationChanged;

			if (temp != null)
				temp(this, EventArgs.Empty);
		}

		void _fsw_Changed(object sender, FileSystemEventArgs e)
		{
			// One save can raise Changed several times; each event queues its own read, and _mutex
			// runs them one after another.
			ThreadPool.QueueUserWorkItem(state => TryReadConfiguration());
		}

		private void TryReadConfiguration()
		{
			try
			{
				lock (_mutex)
				{
					// one read at a time, so an older read cannot overwrite a newer one
					_currentConfiguration = ReadConfiguration(_configFile);
				}

				// Raised outside the lock, so a slow handler does not hold up the next read.
				OnConfigurationChanged();
			}
			catch (Exception ex)
			{
				// On failure the previous configuration stays in place; handlers get only the
				// exception text.
				OnReadingFailed(ex.ToString());
			}
		}
	}
}
