using System;
using System.ComponentModel;

namespace mideVex.Zalvinor.Transfer.ClientGUI.ViewModel
{
	/// <summary>
	/// Login against the backend through the service. PropertyChanged is woven in by Fody.
	/// </summary>
	public class AuthenticationViewModel : INotifyPropertyChanged
	{
		private readonly InternalCommunicationClient client;

		public AuthenticationViewModel(InternalCommunicationClient client)
		{
			this.client = client;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public string AgreementId { get; set; }

		public string UserName { get; set; }

		public string ErrorMessage { get; set; }

		/// <summary>
		/// Empty fields are refused before the call; the password copy is cleared afterwards.
		/// </summary>
		public bool Authenticate(char[] password)
		{
			if (string.IsNullOrEmpty(AgreementId) || string.IsNullOrEmpty(UserName) || password.Length == 0)
			{
				ErrorMessage = "Agreement id, user name and password are required.";
				return false;
			}

			try
			{
				if (client.Proxy.Authenticate(client.ClientId.Value, AgreementId, UserName, password))
				{
					return true;
				}

				ErrorMessage = "Login failed. Check agreement id, user name and password.";
				return false;
			}
			finally
			{
				Array.Clear(password, 0, password.Length);
			}
		}
	}
}
