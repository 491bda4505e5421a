using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System.Collections.Generic;
using System.Linq;
using static Evdanex.AppStudio.Client.Views.Common.DataGrid;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// One row of a permissions grid: the permissions one list (a role's permissions or refusals)
    /// grants on one object. The columns are the object's available permissions, addressed by
    /// their index; checking one adds the matching permission to the list, unchecking removes it.
    /// </summary>
    public class MobileObjectPermissionsViewModel
    {
        static readonly MobilePermissionName[] Crud = { MobilePermissionName.Read, MobilePermissionName.Create, MobilePermissionName.Update, MobilePermissionName.Delete };

        readonly CommonDesigner _designer;
        readonly MobileObject _obj;
        readonly List<MobilePermission> _permissions;

        public MobileObjectPermissionsViewModel(CommonDesigner designer, MobileObject obj, string name, List<MobilePermission> permissions)
        {
            _designer = designer;
            _obj = obj;
            Name = name;
            _permissions = permissions;
        }

        /// <summary>The row header (the role or the object).</summary>
        public string Name { get; }

        /// <summary>Index of the object's available permission (named for the object, as a menu item's, or for none), or -1 when the object does not offer it.</summary>
        public int GetPermissionIdx(MobilePermissionName name, string specialName = null)
            => _obj.AvailablePermissions.FindIndex(p => p.IsMatch(name, specialName) || p.IsMatch(name, specialName, _obj.Name));

        /// <summary>Names of the object's special permissions.</summary>
        public IEnumerable<string> GetSpecialPermissions()
            => _obj.AvailablePermissions.Where(p => p.Name == MobilePermissionName.Special).Select(p => p.SpecialName);

        MobilePermission Find(MobilePermission available)
            => _permissions.FirstOrDefault(p => p.IsMatch(available.Name, available.SpecialName, _obj.Name));

        public bool this[int idx]
        {
            get => Find(_obj.AvailablePermissions[idx]) != null;
            set
            {
                var available = _obj.AvailablePermissions[idx];
                var mp = Find(available);
                if (value == (mp != null))
                    return;
                if (value)
                    _permissions.Add(new MobilePermission { ObjectName = _obj.Name, Name = available.Name, SpecialName = available.SpecialName });
                else
                    _permissions.Remove(mp);
                _designer.SaveChanges();
            }
        }

        static Column CrudColumn(MobileHost mh, MobilePermissionName name)
            => new Column { ColumnName = "Is" + name, Header = mh.Translator["Permission." + name] };

        /// <summary>Columns of the grid of one object's permissions per role: read, create, update and delete (when shown) and the special permissions.</summary>
        public static List<Column> BuildColumns(MobileObject obj, MobileHost mh, bool showCRUD)
        {
            var columns = showCRUD ? Crud.Select(n => CrudColumn(mh, n)).ToList() : new List<Column>();
            if (obj.AvailablePermissions.Any(p => p.Name == MobilePermissionName.Special))
                columns.Add(new Column { ColumnName = "Special", Header = mh.Translator["Permission.Special"] });
            return columns;
        }

        /// <summary>Columns of the grid of one permission list per object.</summary>
        public static List<Column> BuildObjectColumns(MobileHost mh)
        {
            var columns = Crud.Select(n => CrudColumn(mh, n)).ToList();
            columns.Add(new Column { ColumnName = "Special", Header = mh.Translator["Permission.Special"] });
            return columns;
        }
    }
}
