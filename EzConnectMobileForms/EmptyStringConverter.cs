using System.Globalization;
using Xamarin.Forms;

namespace EzConnectMobileForms
{
    public class EmptyStringConverter : IValueConverter       
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string value throws here instead of being converted.
            string str1 = (string) value;
            // Null, empty or whitespace-only names all display as the placeholder.
            return (string.IsNullOrWhiteSpace(str1)) ?  "<un-named device>" : (string) str1;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException("EmptyStringConverter is one-way");
        }
    }
}
