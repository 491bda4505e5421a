/*
 * Turns a data item into report material: a table of its related child records, a lookup of its
 * named view sections, and amounts spelled as words. The DataItem passed to the constructor is the
 * shared source for the instance methods. GetTableAsync follows one of its navigation paths to the
 * target object, builds the columns from that object's grid-row view and, when asked, loads the
 * children and fills one row per child. GetWords is static and needs no instance.
 */
using Evdanex.AppStudio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime
{
    public partial class ReportFactory
    {
        private DataItem di;

        public ReportFactory(DataItem di)
        {
            this.di = di;
        }

        /// <summary>
        /// When fetchAllData is false, only the columns are filled and no child data is read.
        /// </summary>
        public async Task<Table> GetTableAsync(ViewItemNavigationPath vinp, bool fetchAllData = true)
        {
            Table table = new Table(di.MobileHost.Translator) { ViewItemNavigationPath = vinp };

            string viewName = MobileObjectView.GetViewNameFromGridStyle(vinp.ActualStyleName);
            NavigationPath np = di.MobileObject.GetNavigationPath(vinp.PathName);
            // A missing path, a path without a relation, or an unknown target object returns a
            // table with no columns and no rows rather than failing.
            if (np?.Relation == null) return table;
            MobileObject moc = di.MobileHost.Application.GetObject(np.GetFinalObjectInfo()?.Name, false);
            if (moc == null) return table;

            table.ImportColumns(moc, viewName);
            if (fetchAllData)
            {
                // Parameters are parsed from the navigation path before the children are fetched,
                // and the fetch uses them.
                Dictionary<string, string> parameters = await MobileParametersSettings.ParseParametersAsync(di, vinp, null, null).ConfigureAwait(false);
                var children = await di.MobileHost.Data.GetChildrenAsync(di, np, parameters).ConfigureAwait(false);
                foreach (DataItem child in children)
                {
                    TableRow row = new TableRow(); table.Rows.Add(row);
                    foreach (TableColumn col in table.Columns)
                    {
                        bool isVisible = true;
                        string val = await child.GetDisplayValueAsync(col.ViewItemData).ConfigureAwait(false);
                        // prop is null when the child lacks the property. In that case the style
                        // is not compiled, and the cell stays visible with its display value.
                        DataItemProperty prop = child.GetProperty(col.ViewItemData.PropertyName, false);
                        if (prop != null)
                        {
                            MobileStyle cs = await col.ViewItemData.Style.CompileAsync(prop, child, di.MobileHost).ConfigureAwait(false);
                            // A style compiled as not visible blanks the value but still adds the
                            // cell. Every row therefore holds one cell per column, aligned with
                            // table.Columns by index.
                            if (cs.IsVisible == false)
                            {
                                isVisible = false;
                                val = "";
                            }
                        }
                        TableCell cell = new TableCell() { DisplayValue = val, DataItemProperty = child.GetProperty(col.ViewItemData.PropertyName, false), IsVisible = isVisible };
                        row.Cells.Add(cell);
                    }
                }
            }
            return table;
        }

        public async Task<Dictionary<string, ViewSection>> GetNamedSectionsAsync()
        {
            // The View layout is preferred and Edit is the fallback; if neither exists, an
            // exception is thrown.
            MobileObjectView moc = await di.GetViewAsync(MobileObjectViewType.View).ConfigureAwait(false);
            if (moc == null) moc = await di.GetViewAsync(MobileObjectViewType.Edit).ConfigureAwait(false);
            if (moc == null)
                throw MobileException.CreateError("GetNamedSections: View not found");
            // Sections without a name are left out. Two sections with the same name make
            // ToDictionary throw an ArgumentException.
            return moc.GetAllViewSections().Where(s => !string.IsNullOrEmpty(s.Name)).ToDictionary(s => s.Name);
        }

        /// <summary>
        /// Spells out value in the given language. Any unit type other than General (a plain
        /// number) or Currency returns an empty string. Currency words are never requested here,
        /// so the currency id is written as given.
        /// </summary>
        public static string GetWords(decimal value, UnitType uType, string uName, string language, bool fractionInText = false)
        {
            // Unknown language codes are spelled in English, because TextGenerator.Create falls
            // back to it.
            if (uType == UnitType.General)
                return TextGenerator.Create(language).NumberToText(value);
            else if (uType == UnitType.Currency)
                return TextGenerator.Create(language).CurrencyToText(value, uName, fractionInText, false);
            return "";
        }
    }
}
