namespace Illumination
{
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Interaction logic for Window1.xaml
	/// </summary>
	public partial class Window1 : System.Windows.Window
	{
		/// <summary>
		/// A bare results window; SetDataGrid fills its grid.
		/// </summary>
		public Window1()
		{
			this.InitializeComponent();
		}
	}
}
