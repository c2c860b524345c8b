using System.Windows;

namespace HipEye2 {

	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>

	public partial class App : Application
	{ }
}
