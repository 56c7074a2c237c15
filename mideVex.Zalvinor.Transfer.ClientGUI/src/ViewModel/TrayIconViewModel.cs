/*
 * Exposes the tray icon's actions as commands that each run one call: open the configuration
 * window through the App, show a new log window, ask the service for an immediate upload or
 * download, or shut the application down.
 */
using System.Windows;
using System.Windows.Input;
using mideVex.Zalvinor.Transfer.ClientGUI.View;

namespace mideVex.Zalvinor.Transfer.ClientGUI.ViewModel
{
	/// <summary>
	/// DataContext of the tray icon: double click and the context menu run these commands.
	/// </summary>
	public class TrayIconViewModel
	{
		public TrayIconViewModel()
		{
			ShowConfigurationCommand = new DelegateCommand(() => CurrentApp.InvokeConfigurationWindow());
			ShowLogCommand = new DelegateCommand(() => new LogWindow().Show());
			// The client is fetched from the App when the command runs rather than at
			// construction, so the current connection's ClientId is used. The service's bool
			// answer is dropped.
			UploadNowCommand = new DelegateCommand(() => Client.Proxy.UploadNow(Client.ClientId.Value));
			DownloadNowCommand = new DelegateCommand(() => Client.Proxy.DownloadNow(Client.ClientId.Value));
			ExitCommand = new DelegateCommand(() => Application.Current.Shutdown());
		}

		public ICommand ShowConfigurationCommand { get; private set; }

		public ICommand ShowLogCommand { get; private set; }

		public ICommand UploadNowCommand { get; private set; }

		public ICommand DownloadNowCommand { get; private set; }

		public ICommand ExitCommand { get; private set; }

		private static App CurrentApp
		{
			get { return (App)Application.Current; }
		}

		private static InternalCommunicationClient Client
		{
			get { return CurrentApp.InternalCommunicationClient; }
		}
	}
}
