/*
 * Code-behind that only loads its XAML, plus a converter binding radio buttons to one enum
 * property.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Pegasus.Client.Modules.Protein
{
    public partial class ColorimetricsCompleteStandardsView : UserControl
    {
        public ColorimetricsCompleteStandardsView()
        {
            InitializeComponent();
        }
    }

    /// <summary>Checks a radio button when the bound enum value is the one named by the converter parameter.</summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && parameter != null && value.ToString() == parameter.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a check writes back, parsing the parameter as a case-sensitive member name of
            // the target enum. Unchecking returns Binding.DoNothing, so the button being cleared
            // leaves the value to the one being checked.
            if (value is bool isChecked && isChecked && parameter != null)
            {
                return Enum.Parse(targetType, parameter.ToString());
            }

            return Binding.DoNothing;
        }
    }
}
