using System;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// A selector view together with the function that reads the model chosen in it.
    /// </summary>
    public class ViewAndModel<T>
    {
        public View View { get; set; }
        public Func<T> GetModelFunc { get; set; }

        public T GetModel() => GetModelFunc != null ? GetModelFunc() : default(T);
    }
}
