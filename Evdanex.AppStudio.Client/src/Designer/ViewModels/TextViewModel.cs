using Evdanex.AppStudio.Runtime;
using System;

namespace Evdanex.AppStudio.Client.Designer.ViewModels
{
    /// <summary>
    /// A text value that editors bind to, read from and written to its data context through the
    /// two functions (e.g. an entry of a dictionary or a serialized value).
    /// </summary>
    public class TextViewModel : ViewModelBase
    {
        public Func<string> GetDataContextValue { get; set; }
        public Action<string> SetDataContextValue { get; set; }

        string _value;

        public string Value
        {
            get => GetDataContextValue != null ? GetDataContextValue() : _value;
            set
            {
                if (Value == value)
                    return;
                if (SetDataContextValue != null)
                    SetDataContextValue(value);
                else
                    _value = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Reads and writes the value as the string property <paramref name="propertyName"/> of <paramref name="dataContext"/>.</summary>
        public void SetBinding(object dataContext, string propertyName)
        {
            var pi = dataContext.GetType().GetProperty(propertyName);
            GetDataContextValue = () => (string)pi.GetValue(dataContext);
            SetDataContextValue = v => pi.SetValue(dataContext, v);
        }
    }
}
