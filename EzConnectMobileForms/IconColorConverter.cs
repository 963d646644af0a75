/*
 * One-way binding converter that turns a stored connection state number into an icon colour.
 */
using System.Globalization;
using Xamarin.Forms;

namespace EzConnectMobileForms
{
    public class IconColorConverter : IValueConverter       
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value must be a boxed int, and null or any other type throws here.
            int    integerValue = (int) value;

            // Colours follow StoredConnectionState: Authorized is green, Favorite is blue, and any other value,
            // including 0, is red.
            return (integerValue == StoredConnectionState.Authorized) ? Color.FromHex("95C940") :
                   (integerValue == StoredConnectionState.Favorite) ? Color.FromHex("007AFF") : Color.FromHex("FF4040");
        }

        /// <summary>
        /// Any binding that writes back to the source ends in this exception.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException("IconColorConverter is one-way");
        }
    }
}
