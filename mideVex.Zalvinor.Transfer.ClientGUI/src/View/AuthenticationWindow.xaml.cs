using System.Windows;
using mideVex.Zalvinor.Transfer.ClientGUI.ViewModel;

namespace mideVex.Zalvinor.Transfer.ClientGUI.View
{
    public partial class AuthenticationWindow : Window
    {
        /// <summary>
        /// Shown as a dialog: OK closes it with true once the login succeeds, Cancel (IsCancel)
        /// closes it with false.
        /// </summary>
        public AuthenticationWindow()
        {
            InitializeComponent();
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (AuthenticationViewModel)DataContext;
            if (viewModel.Authenticate(PasswordBox.Password.ToCharArray()))
            {
                DialogResult = true;
            }
        }
    }
}
