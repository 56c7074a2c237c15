using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using mideVex.Zalvinor.Transfer.ClientGUI.View;
using mideVex.Zalvinor.Transfer.ClientShared;
using mideVex.Zalvinor.Transfer.ClientShared.Data.ConfigurationV2;

namespace mideVex.Zalvinor.Transfer.ClientGUI.ViewModel
{
	/// <summary>
	/// Edits the service's configuration while the caller holds the configuration lock.
	/// PropertyChanged is woven in by Fody.
	/// </summary>
	public class ConfigurationViewModel : INotifyPropertyChanged
	{
		private readonly InternalCommunicationClient client;
		private readonly ConfigurationModel configuration;

		public ConfigurationViewModel(InternalCommunicationClient client)
		{
			this.client = client;
			configuration = client.Proxy.GetConfiguration(client.ClientId.Value);
			Connectors = new ObservableCollection<ConnectorConfigurationModel>(configuration.ConnectorConfiguration);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public bool Activated
		{
			get { return configuration.Activated; }
			set { configuration.Activated = value; }
		}

		public SchedulingMode SchedulingMode
		{
			get { return configuration.UseCron ? SchedulingMode.Cron : SchedulingMode.Periodic; }
			set { configuration.UseCron = value == SchedulingMode.Cron; }
		}

		public uint Interval
		{
			get { return configuration.Interval; }
			set { configuration.Interval = value; }
		}

		public string CronExpression
		{
			get { return configuration.CronExpression; }
			set { configuration.CronExpression = value; }
		}

		public bool EnableTransactionLogging
		{
			get { return configuration.EnableTransactionLogging; }
			set { configuration.EnableTransactionLogging = value; }
		}

		public ConvertToUnc ConvertToUnc { get; set; }

		public ObservableCollection<ConnectorConfigurationModel> Connectors { get; private set; }

		public string ErrorMessage { get; set; }

		/// <summary>
		/// Turns the folders into the form the service is to use, has the service check that it can
		/// write to each of them, and saves. Returns false, with ErrorMessage set, on the first
		/// refusal.
		/// </summary>
		public bool Save()
		{
			foreach (var connector in Connectors)
			{
				connector.Path = ToServicePath(connector.Path);
				connector.ArchivePath = ToServicePath(connector.ArchivePath);
				if (!VerifyFolder(connector.Path) || (connector.UseArchive && !VerifyFolder(connector.ArchivePath)))
				{
					return false;
				}
			}

			configuration.ConnectorConfiguration = Connectors.ToList();
			if (!client.Proxy.SetConfiguration(client.ClientId.Value, configuration))
			{
				ErrorMessage = "The service refused the configuration.";
				return false;
			}

			return true;
		}

		private bool VerifyFolder(string path)
		{
			var validation = client.Proxy.VerifyDirectoryWriteAccess(client.ClientId.Value, path);
			ErrorMessage = validation.IsValid ? null : validation.Message;
			return validation.IsValid;
		}

		/// <summary>
		/// The service runs under another account that does not see this user's mapped drives.
		/// RemoteOnly turns a path on a mapped network drive into its UNC path, Always any path
		/// for which a UNC path is found; Never keeps every path as chosen.
		/// </summary>
		private string ToServicePath(string path)
		{
			if (string.IsNullOrEmpty(path) || ConvertToUnc == ConvertToUnc.Never || UncUtil.IsUNCPath(path))
			{
				return path;
			}

			if (ConvertToUnc == ConvertToUnc.RemoteOnly && (!Path.IsPathRooted(path) || new DriveInfo(Path.GetPathRoot(path)).DriveType != DriveType.Network))
			{
				return path;
			}

			var uncPath = UncUtil.GetUNCPath(path);
			return string.IsNullOrEmpty(uncPath) ? path : uncPath;
		}
	}
}
