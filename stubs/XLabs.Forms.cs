// Stand-in for XLabs.Forms (not served by NuGet): the one control App uses, a TabbedPage whose
// tabs can be swiped.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class ExtendedTabbedPage : TabbedPage
    {
        public bool SwipeEnabled { get; set; }
    }
}
