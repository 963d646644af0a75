/*
 * Backs another XAML-declared resource dictionary, also compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EzConnectMobileForms.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LightTheme : ResourceDictionary
    {
        public LightTheme()
        {
            // Loads the entries from the paired markup.
            InitializeComponent();
        }
    }
}
