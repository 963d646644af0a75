/*
 * Backs a resource dictionary declared in XAML, which is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EzConnectMobileForms.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GeneralTheme : ResourceDictionary
    {
        public GeneralTheme()
        {
            // Fills this dictionary from its XAML markup.
            InitializeComponent();
        }
    }
}
