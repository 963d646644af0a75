/*
 * Plain property bag pairing a height ratio and label text with a content view, a label and two
 * box views; it holds no logic.
 */
using Xamarin.Forms;

namespace EzConnectMobileForms
{
    public class GuageTagsLines
    {
        public double HeightRatio { get; set; }
        public string LabelText { get; set; }
        public ContentView _ContentView { get; set; }
        public Label _Label { get; set; }
        public BoxView _line { get; set; }
        public BoxView _lineDiag { get; set; }

    }
}
