using System.Windows;
using mideVex.Zalvinor.Transfer.ClientGUI.ViewModel;

namespace mideVex.Zalvinor.Transfer.ClientGUI.View
{
    public partial class ConfigurationWindow : Window
    {
        /// <summary>
        /// Save closes the window once the service has accepted the configuration; closing it
        /// releases the configuration lock (App.InvokeConfigurationWindow).
        /// </summary>
        public ConfigurationWindow()
        {
            InitializeComponent();
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            if (((ConfigurationViewModel)DataContext).Save())
            {
                Close();
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
