/*
 * Defines the common base for converters that move designer objects between the designed
 * application and editable DataItems. Each subclass supplies a key-to-item conversion and commit
 * and delete steps. Begin and cancel default to doing nothing. The owner sets Service and Factory
 * before use, since subclasses read the designed application and convert through them.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    internal abstract class ConvBase
    {
        public DesignerService Service { get; set; }
        public ConvFactory Factory { get; set; }
        #region "Manage DataItem"

        public abstract Task<DataItem> ToDataItemAsync(DataItem diKey);

        internal virtual Task InternalBeginEditAsync(DataItem di)
        {
            return Task.CompletedTask;
        }

        internal virtual Task InternalCancelEditAsync(DataItem di)
        {
            return Task.CompletedTask;
        }

        public abstract Task InternalEndEditAsync(DataItem di);

        public abstract Task InternalDeleteAsync(DataItem di);

        /// <summary>
        /// Finds the model object behind a DataItem. It uses the existing DataContext if set.
        /// Otherwise, while editing, it converts the original, unedited data back through
        /// ToDataItemAsync. When not editing, it converts the key itself. It returns null if any
        /// conversion yields null.
        /// </summary>
        protected async Task<object> GetDataContextAsync(DataItem diKey)
        {
            var dc = diKey.DataContext;
            if (dc == null)
            {
                if (diKey.IsEditing)
                {
                    var di = await diKey.GetOriginalDataAsDataItemAsync().ConfigureAwait(false);
                    if (di != null)
                    {
                        di = await this.ToDataItemAsync(di).ConfigureAwait(false);
                    }
                    if (di != null)
                    {
                        dc = di.DataContext;
                    }
                }
                else
                {
                    var di = await ToDataItemAsync(diKey).ConfigureAwait(false);
                    if (di != null)
                    {
                        dc = di.DataContext;
                    }
                }
            }
            return dc;
        }

        #endregion
    }
}
