/*
 * Starts the tray-icon client. It forces the Danish culture and makes sure the Windows service
 * named ZalvinorTransferClientService is running, starting or resuming it if needed. It then
 * creates the internal communication client and connects it on a background task. All status
 * sources feed one aggregated status manager, and its StatusChanged events pick the tray icon in
 * OnStatusChanged; a temporary startup manager holds the aggregate at Working until OnStartup
 * finishes. InvokeConfigurationWindow takes a service-side configuration lock, authenticates if
 * needed and opens the configuration window. Startup aborts with a message if the service can't be
 * brought up, and an upgrade-required event from the client closes the app.
 */
using System;
using System.Configuration;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using mideVex.Zalvinor.Transfer.ClientGUI.Util;
using mideVex.Zalvinor.Transfer.ClientGUI.View;
using mideVex.Zalvinor.Transfer.ClientGUI.ViewModel;
using mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager;
using mideVex.Zalvinor.Transfer.ClientShared.Data;
using System.Windows.Resources;
using Microsoft.Win32;
using Hardcodet.Wpf.TaskbarNotification.Interop;
using System.ServiceProcess;

namespace mideVex.Zalvinor.Transfer.ClientGUI
{
    public partial class App : Application
    {
        /// <summary>
        /// Aggregate of the startup manager and the communication client's manager; its
        /// StatusChanged drives the tray icon. It is created in OnStartup, so it is null before
        /// then.
        /// </summary>
        private ZalvinorAggregatedStatusManager statusManager;

        public App()
        {
            // Set on the thread constructing the App, which runs the UI, so formatting and the
            // CurrentUICulture that LoadLocalization passes to ReplaceLocalization are "da", which
            // selects the Localization.da.xaml dictionaries.
            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("da");
            
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }

        /// <summary>
        /// Looked up from application resources under the key NotifyIcon before the service check,
        /// so it already exists on the early-shutdown path and OnExit can dispose it
        /// unconditionally.
        /// </summary>
        internal TaskbarIcon Tray { get; private set; }

        internal ZalvinorAggregatedStatusManager StatusManager
        {
            get
            {
                return statusManager;
            }
        }

		/// <summary>
		/// Stays null when startup aborts because the service isn't running; OnExit checks for
		/// that.
		/// </summary>
		internal InternalCommunicationClient InternalCommunicationClient { get; private set; }

        /// <summary>
        /// Queries the proxy on every read; the result is not cached.
        /// </summary>
        internal bool Authenticated
        {
            get
            {
                var proxy = InternalCommunicationClient.Proxy;
                var authenticated = proxy.IsAuthenticated();
                return authenticated;
            }
        }

		protected override void OnStartup(StartupEventArgs e)
        {
			// Seconds to wait for each service state change. A missing, empty or non-numeric
			// setting falls back to 15, so "30" gives 30 s and "abc" gives 15 s.
			string serviceManagerTimeout = ConfigurationManager.AppSettings.Get("ServiceManagerTimeout");
			int secondTimeout;
			if (string.IsNullOrEmpty(serviceManagerTimeout))
			{
				secondTimeout = 15; // Default Timeout: 15 seconds
			}
			else if (!int.TryParse(serviceManagerTimeout, out secondTimeout))
			{
				secondTimeout = 15; // Default Timeout: 15 seconds
			}

			statusManager = new ZalvinorAggregatedStatusManager("GUI Central Status Manager");
			// Subscribed before any manager is added, so every aggregate change reaches
			// OnStatusChanged, which ignores changes until Tray is set.
			statusManager.StatusChanged += OnStatusChanged;

			// Keeps the aggregate at Working, so the tray shows the working icon, for the rest of
			// startup; it is set to OK and removed at the end.
			SimpleStatusManager<ZalvinorStatus> startupStatusManager = new SimpleStatusManager<ZalvinorStatus>("GUI startup status manager", ZalvinorStatus.Working);
			statusManager.AddStatusManager(startupStatusManager);

            base.OnStartup(e);

            LoadLocalization();
			
			Tray = (TaskbarIcon)FindResource("NotifyIcon");
			
			bool running = false;
			try
			{
				// Reading Status throws InvalidOperationException when the service isn't installed
				// or can't be queried; the outer catch leaves running false in that case.
				using (ServiceController serviceController = new ServiceController("ZalvinorTransferClientService"))
				{
					switch (serviceController.Status)
					{
						// Waits for the pause to settle before resuming; a timeout is swallowed
						// and left to the final wait below.
						case ServiceControllerStatus.PausePending:
							try
							{
								serviceController.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromSeconds(secondTimeout));
								serviceController.Continue();
							}
							catch (System.ServiceProcess.TimeoutException) { }
							break;

						case ServiceControllerStatus.Paused:
							serviceController.Continue();
							break;

						case ServiceControllerStatus.Running:
							running = true;
							break;

						// Waits for the stop to finish before starting again; a timeout is
						// swallowed and left to the final wait below.
						case ServiceControllerStatus.StopPending:
							try
							{
								serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(secondTimeout));
								serviceController.Start();
							}
							catch (System.ServiceProcess.TimeoutException) { }
							break;

						case ServiceControllerStatus.Stopped:
							serviceController.Start();
							break;
					}

					// Take 2: Just to make sure we actually made it...
					try
					{
						// Every branch is confirmed here, including StartPending and
						// ContinuePending, which the switch ignores. running is true only if
						// Running is reached within the timeout. A StopPending service can hold up
						// startup on the UI thread for up to twice secondTimeout (30 s by
						// default).
						serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(secondTimeout));
						running = true;
					}
					catch (System.ServiceProcess.TimeoutException) { }
				}
			}
			catch (InvalidOperationException) { }

			// The tray icon exists but the communication client is still null on this path; OnExit
			// handles both.
			if (!running)
			{
				string error = this.Resources["Tray_Error_WindowsServiceNotStarting_Title"] as string;
				string message = this.Resources["Tray_Error_WindowsServiceNotStarting_Message"] as string;
				MessageBox.Show(message, error, MessageBoxButton.OK, MessageBoxImage.Error);
				Current.Shutdown();
				return;
			}
            
			InternalCommunicationClient = new InternalCommunicationClient();

			InternalCommunicationClient.UpgradeRequired += InternalCommunicationClient_UpgradeRequired;
			// The client's own status joins the aggregate, so its connection and configuration
			// states show on the tray.
			statusManager.AddStatusManager(InternalCommunicationClient.StatusManager);

            Tray.DataContext = new TrayIconViewModel();

			// Runs off the UI thread and isn't awaited, so OnStartup finishes and marks startup OK
			// before the connection exists. If the service reports no authentication and isn't
			// already configuring, the configuration window is requested.
			// InvokeConfigurationWindow posts itself to the dispatcher, so the window is still
			// created on the UI thread. Any exception from the proxy is swallowed.
			Task.Run(() =>
			{
				InternalCommunicationClient.Connect();
				InternalCommunicationClient.KeepAliveTimeOut = new TimeSpan(0, 0, 5);
				if (InternalCommunicationClient.IsConnected)
				{
					try
					{
						var proxy = InternalCommunicationClient.Proxy;
						bool authenticated = proxy.IsAuthenticated();
						if (!authenticated && InternalCommunicationClient.StatusManager.Status != ZalvinorStatus.Configuring)
						{
							this.InvokeConfigurationWindow();
						}
					}
					catch (Exception)
					{
					}
				}
			});

			// Removing the startup manager leaves the aggregate to the communication client. The
			// explicit call sets the icon to the current aggregate without relying on
			// RemoveStatusManager raising StatusChanged.
			startupStatusManager.Status = ZalvinorStatus.OK;
			statusManager.RemoveStatusManager(startupStatusManager);
			this.OnStatusChanged(statusManager);
		}

		/// <summary>
		/// Posted at Send priority, ahead of other queued dispatcher work, so it runs on the UI
		/// thread whichever thread raised the event. It closes the open window, shows the
		/// resource-based upgrade message and shuts down.
		/// </summary>
		private void InternalCommunicationClient_UpgradeRequired(System.Version version)
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
			{
				// Close... any window
				if (Current.MainWindow != null)
					Current.MainWindow.Close();

				string error = this.Resources["Tray_Error_UpgradeRequired_Title"] as string;
				string message = this.Resources["Tray_Error_UpgradeRequired_Message"] as string;
				MessageBox.Show(message, error, MessageBoxButton.OK, MessageBoxImage.Error);
				Current.Shutdown();
			}));
		}

        /// <summary>
        /// Must run before anything reads the localized tray and button strings, such as the
        /// startup error messages below.
        /// </summary>
        private void LoadLocalization()
        {
            ReplaceLocalization(Resources, "Localization/GenericButton", CultureInfo.CurrentUICulture);
            ReplaceLocalization(Resources, "Localization/TrayIcon", CultureInfo.CurrentUICulture);
        }

        protected override void OnExit(ExitEventArgs e)
        {
			Tray.Dispose();

			if (InternalCommunicationClient != null)
				InternalCommunicationClient.Dispose();

            base.OnExit(e);
        }

		/// <summary>
		/// The parameter is the manager that raised the event, or the aggregate itself when called
		/// from OnStartup. The lock on Tray serializes concurrent calls. Attention and any unknown
		/// value both show the error icon. An unknown value also queues a Yes/No prompt at
		/// Background priority, and Yes shuts the app down.
		/// </summary>
		private void OnStatusChanged(IStatusManager<ZalvinorStatus> statusManager)
		{
			if (Tray != null)
			{
				lock (Tray)
				{
					switch (statusManager.Status)
					{
						case ZalvinorStatus.OK:
							Tray.Icon = Icons.IconResource.ok;
							break;

						case ZalvinorStatus.Attention:
							Tray.Icon = Icons.IconResource.error;
							break;

						case ZalvinorStatus.Working:
							Tray.Icon = Icons.IconResource.working;
							break;

						case ZalvinorStatus.Configuring:
							Tray.Icon = Icons.IconResource.configuration;
							break;

						default:
							Tray.Icon = Icons.IconResource.error;
							string statusMessage = string.Format("Unable to set status {0} received from the host service. Please restart the service and this application, and contact support if you keep receiving this message. Would you like to stop this application?", statusManager.Status);
							Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
							{
								var mbresult = MessageBox.Show(statusMessage, "Error", MessageBoxButton.YesNo);

								if (mbresult == MessageBoxResult.Yes)
								{
									Application.Current.Shutdown();
								}
							}));
							break;
					}
				}
			}
		}

		/// <summary>
		/// Callable from any thread because the work is posted to the dispatcher. If a
		/// configuration window is already the main window, it is only activated. Otherwise nothing
		/// happens when the aggregate is Configuring or the client is disconnected. Next the method
		/// tries the service's configuration lock for this client id, and shows a message if the
		/// lock is taken. An unauthenticated user first gets a modal AuthenticationWindow; only a
		/// true dialog result counts as success. The lock is released when the configuration window
		/// closes, or immediately if authentication fails.
		/// </summary>
		public void InvokeConfigurationWindow()
		{
			Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
			{
				// Make sure that we will only display ONE configuration window at a time...
				if (Current.MainWindow == null || !(Current.MainWindow is ConfigurationWindow))
				{
					// Check if the service is in configuration mode
					App app = Current as App;
					if (app.StatusManager.Status != ZalvinorStatus.Configuring)
					{
						var proxy = this.InternalCommunicationClient.Proxy;
						if (this.InternalCommunicationClient.IsConnected)
						{
							var clientId = app.InternalCommunicationClient.ClientId;
							if (app.InternalCommunicationClient.Proxy.AcquireConfigurationLock(clientId.Value))
							{
								bool authenticated = proxy.IsAuthenticated();
								if (!authenticated)
								{
									AuthenticationWindow authenticationWindow = new AuthenticationWindow();
									AuthenticationViewModel authenticationViewModel = new AuthenticationViewModel(InternalCommunicationClient);
									authenticationWindow.DataContext = authenticationViewModel;
									Current.MainWindow = authenticationWindow;
									bool? dialogResult = Current.MainWindow.ShowDialog();
									if (dialogResult == true)
									{
										authenticated = true;
									}
								}

								if (authenticated)
								{
									ConfigurationWindow configurationWindow = new ConfigurationWindow();
									ConfigurationViewModel configurationViewModel = new ConfigurationViewModel(InternalCommunicationClient);
									configurationWindow.DataContext = configurationViewModel;
									Current.MainWindow = configurationWindow;
									// The window is modeless and Show returns at once, so the lock
									// release is tied to Closed.
									configurationWindow.Closed += (sender, args) =>
									{
										app.InternalCommunicationClient.Proxy.ReleaseConfigurationLock(clientId.Value);
									};
									Current.MainWindow.Show();
								}
								else
								{
									app.InternalCommunicationClient.Proxy.ReleaseConfigurationLock(clientId.Value);
								}
							}
							else
							{
								MessageBox.Show("Configuration is currently locked");
							}
						}
					}
				}
				else
					Current.MainWindow.Activate();
			}));
		}

		/// <summary>
		/// Swaps the localized dictionary merged into dictionary. The previous culture-specific one
		/// is removed; that is a source starting with basePath + "Localization." other than the
		/// neutral .xaml, and if several match only the last is removed. The replacement is chosen
		/// by the first two letters of the culture name. For example, "da-DK" with basePath
		/// "Localization/TrayIcon" adds "Localization/TrayIconLocalization.da.xaml", while "de-DE"
		/// falls back to the neutral "Localization/TrayIconLocalization.xaml".
		/// </summary>
		internal static void ReplaceLocalization(ResourceDictionary dictionary, string basePath, CultureInfo cultureInfo)
		{
			// Remove exsiting resource dictionary
			ResourceDictionary existingResourceDictionary = null;
			foreach (ResourceDictionary resourceDictionary in dictionary.MergedDictionaries)
			{
				if (resourceDictionary.Source.OriginalString.StartsWith(basePath + "Localization.") && !resourceDictionary.Source.OriginalString.Equals(basePath + "Localization.xaml"))
				{
					existingResourceDictionary = resourceDictionary; 
				}
			}
			if (existingResourceDictionary != null)
				dictionary.MergedDictionaries.Remove(existingResourceDictionary);


			// Add new resource dictionary
			string twoLetterISOLanguageName = "";
			if (cultureInfo.Name != null)
			{
				// CurrentUICulture != CurrentCulture if your locale has multiple languages spoken in different countries
				twoLetterISOLanguageName = cultureInfo.Name.Substring(0, 2);
			}
			switch (twoLetterISOLanguageName)
			{
				case "da":
				case "en":
					string resourceDictionaryLocation = basePath + "Localization." + twoLetterISOLanguageName + ".xaml";
					ResourceDictionary localizedResourceDictionary = new ResourceDictionary();
					localizedResourceDictionary.Source = new System.Uri(resourceDictionaryLocation, System.UriKind.Relative);
					dictionary.MergedDictionaries.Add(localizedResourceDictionary);
					break;

				default:
					string neutralResourceDictionaryLocation = basePath + "Localization.xaml";
					ResourceDictionary neutralResourceDictionary = new ResourceDictionary();
					neutralResourceDictionary.Source = new System.Uri(neutralResourceDictionaryLocation, System.UriKind.Relative);
					dictionary.MergedDictionaries.Add(neutralResourceDictionary);
					break;
			}
		}
	}
}
