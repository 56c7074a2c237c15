/*
 * Code-behind for a window that only loads its XAML layout and adds no behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Resources;

namespace mideVex.Zalvinor.Transfer.ClientGUI
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }	
    }
}
