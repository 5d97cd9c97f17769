using System.ComponentModel;
using System.Windows;
using Telerik.Windows.Persistence.Services;

namespace Paprika.Misc
{
    /// <summary>
    /// Lets the persistence framework write and read GridLength values, such as column widths.
    /// </summary>
    public class GridLengthTypeConverterProvider : ITypeConverterProvider
    {
        public TypeConverter ProvideConverter()
        {
            return new GridLengthConverter();
        }
    }
}
