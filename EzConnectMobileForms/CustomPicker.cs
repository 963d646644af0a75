/*
 * Picker with an extra bindable string property, TextAlignment, so it can be set from XAML or
 * bindings, defaulting to an empty string.
 */
using Xamarin.Forms;

namespace EzConnectMobileForms
{
    public class CustomPicker : Picker
    {
        public static readonly BindableProperty TextAlignmentProperty = BindableProperty.Create("Name", typeof(string), typeof(CustomPicker), "");

        /// <summary>
        /// TextAlignment
        /// </summary>
        public string TextAlignment
        {
            get => (string)GetValue(TextAlignmentProperty);
            set => SetValue(TextAlignmentProperty, value);
        }
    }
}
