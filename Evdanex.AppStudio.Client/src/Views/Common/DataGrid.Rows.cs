using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Client.Views.Common
{
    public partial class DataGrid
    {
        /// <summary>
        /// The object a row is edited as: the row's own object (a list can show records of
        /// several objects), or the object the grid was built for when the row has none.
        /// </summary>
        public MobileObject GetMobileObject(MobileObject rowObject) => rowObject ?? _mob;
    }
}
