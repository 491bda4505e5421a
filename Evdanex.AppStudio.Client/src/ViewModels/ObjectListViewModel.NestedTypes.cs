/*
 * Declares nested types of the object list view model: a ribbon state holder that has auto struct
 * layout, and two asynchronous callback signatures. One callback receives the DataItem being
 * created, and the other receives a name-to-value dictionary of calculation parameters.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using NLog;

namespace Evdanex.AppStudio.Client.ViewModels
{
    using Evdanex.AppStudio.Runtime;
    using Evdanex.AppStudio.Extensions;
    using Evdanex.AppStudio.Model;
    using Evdanex.AppStudio.Client.Converters;
    using Evdanex.AppStudio.Client.Layouts;
    using Evdanex.AppStudio.Client.Views;
    using Evdanex.AppStudio.Client.Extensions;
    using Evdanex.AppStudio.Client.Builders;
    using Evdanex.AppStudio.Client.Pages.Common;
    using Xamarin.Forms;
    using System.Reactive.Concurrency;

    public partial class ObjectListViewModel : ViewModelBase, IDisposable, IObjectListViewModel
    {
        #region embedded
        #endregion
    }

    public partial class ObjectListViewModel
    {
        #region embedded
        /// <summary>
        /// Auto layout lets the runtime order the fields, so this struct is not meant for interop
        /// or a fixed memory layout.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] 
        private struct RibbonState 
        { 
            public MobileObjectView movRibbon; 
        }

        /// <summary>
        /// Callers can await the returned Task before the item creation goes on.
        /// </summary>
        public delegate Task OnDataItemCreatingAsyncDelegate(DataItem di);
        /// <summary>
        /// Keys are parameter names, and the values are untyped objects.
        /// </summary>
        public delegate Task OnDataItemCreatingCalcParametersAsyncDelegate(Dictionary<string, object> parameters);
        #endregion
    }
}
