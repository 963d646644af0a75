/*
 * Compiled XAML resource dictionary holding the dark theme's styles, loaded by
 * InitializeComponent.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EzConnectMobileForms.Styles
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class DarkTheme : ResourceDictionary
    {
		public DarkTheme()
		{
			InitializeComponent ();
		}
	}
}
