/*
 * One-way binding converter that shows a device name and puts a placeholder in its place when the
 * name is missing.
 */
using System.Globalization;
using Xamarin.Forms;

namespace EzConnectMobileForms
{
    public class EmptyStringConverter : IValueConverter       
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a string throws an InvalidCastException here, while null passes
            // through as a null string.
            string name = (string) value;
            // Null, empty or whitespace-only names, such as "  ", show as the placeholder.
            return (string.IsNullOrWhiteSpace(name)) ?  "<un-named device>" : name;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException("EmptyStringConverter is one-way");
        }
    }
}
