using System.Windows;
using System.Windows.Controls;

namespace HipEye2
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // InitializeComponent loads the XAML layout; named elements are null before it runs.
            InitializeComponent();
        }
    }
}
