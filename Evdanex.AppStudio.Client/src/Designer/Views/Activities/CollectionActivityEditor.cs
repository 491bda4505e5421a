/*
 * Edits a collection activity whose Action picks one of two layouts. Actions in
 * Collection.NamedListActions work on a named list chosen from "//Data/" and the "//Data/<name>"
 * lists that data item list view hints declare across all views of the designed application. Other
 * actions bind Name to a variable, may pick a Path property of a single data item, and may Create
 * a List or Dictionary. GetPathInfo finds those lists, and GetValidNames, GetResultInfo and
 * OnValidate all read from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    class CollectionActivityEditor : ActivityEditor<Collection>
    {
        protected override string OnCreateHeaderText()
        {
            string name = GetPropertyHeaderText("Name", null, null, "…");  
            string action = GetPropertyHeaderText("Action", null, null, "…");
            string create = GetPropertyHeaderText("Create", null, null, "…");
            string add = GetPropertyHeaderText("Add", null, null, "…");
            string addRange = GetPropertyHeaderText("AddRange", null, null, "…");
            string path = GetPropertyHeaderText("Path", null, null, "…");

            var sb = new StringBuilder();

            // Each part is added only when its header text is not null, and parts join with ", "
            // in the order Create, Add, AddRange, Action; for example only Create set to List
            // gives just the create phrase holding the translated List name.
            if (create != null)
            {
                sb.Append(MobileHost.Translator["Activity.Type.Collection.Create{create}", TranslateCollectionType(create)]);
            }

            if (add != null)
            {
                if (sb.Length > 0) sb.Append(", ");
                // With a Path the phrase also names the path; otherwise it names just the
                // collection and the added value.
                sb.Append(path!=null 
                    ? MobileHost.Translator["Activity.Type.Collection.Add{name,path,add}", TranslateVariable(name), path, add] 
                    : MobileHost.Translator["Activity.Type.Collection.Add{name,add}", TranslateVariable(name), add]);

            }

            if (addRange != null)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(path != null
                    ? MobileHost.Translator["Activity.Type.Collection.AddRange{name,path,add}", TranslateVariable(name), path, addRange]
                    : MobileHost.Translator["Activity.Type.Collection.AddRange{name,add}", TranslateVariable(name), addRange]);
            }

            if (action != null)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(MobileHost.Translator["Activity.Type.Collection{name,action}", TranslateVariable(name), action]);
            }

            // When no part is present the base header is used.
            if (sb.Length > 0)
            {
                return sb.ToString();
            }

            return base.OnCreateHeaderText();
        }

        /// <summary>
        /// Only List and Dictionary have translations under "Collection."; any other value is shown
        /// as stored.
        /// </summary>
        private string TranslateCollectionType(string name)
        {
            if (name == "List" || name == "Dictionary")
            {
                return MobileHost.Translator["Collection."+name];
            }

            return name;
        }

        public override ActivityVariableInfo GetResultInfo()
        {
            string name = Activity.GetSimpleProperty("Name")?.SerializedValue;

            // Ações que criam uma coleção de dados
            string action = Activity.GetSimpleProperty("Action")?.SerializedValue;

            // Action is checked before Create, so a GetFilter or CreateDataItem action decides the
            // result even when Create is set.
            if (action == "GetFilter" || action == "CreateDataItem")
            {
                // The object comes from the first view list whose "//Data/" name equals Name; if
                // none matches or its path has no final object, the result is marked unknown but
                // still tells whether it is a filter.
                string oriName = GetPathInfo().FirstOrDefault(i => i.Name == name)?.FinalObjectName;
                bool isFilter = action == "GetFilter";

                if (oriName == null)
                {
                    return new ActivityVariableInfo() { IsUnknown = true, IsFilterDataItem = isFilter };
                }

                return new ActivityVariableInfo() { ObjectName = oriName, IsFilterDataItem = isFilter };
            }
            
            // Criar lista vazia
            string create = Activity.GetSimpleProperty("Create")?.SerializedValue;

            // A new List yields a collection of Object; Dictionary and every other value go to the
            // base result.
            if (create == "List")
            {
                return new ActivityVariableInfo() { IsCollection = true, SystemType = "Object"};
            }

            return base.GetResultInfo();
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            // InvalidateEditorOnChange is set because Action decides which layout of editors
            // follows.
            AppendSimplePropertyEditor(p, new ActivityEditorSettings("Action", null, MobileObjectType.Text)
            {
                ValidValues = Collection.Actions,
                InvalidateEditorOnChange = true
            });

            string action = Activity.Action;
            if (action != null && Collection.NamedListActions.Contains(action))
            {
                // The choices for Name are "//Data/" plus every list name declared by a view.
                var dataLists = GetValidNames();  

                // Seleciona qual coleção será utilizada nesta atividade
                AppendSimplePropertyEditor(p, new ActivityEditorSettings("Name", null, MobileObjectType.Text)
                {
                    ValidValues = dataLists.ToArray()
                });

                // Ações com parâmetros
                if (action == "Select" || action == "Deselect")
                {
                    // Only Select and Deselect take a Value; the other named list actions need
                    // just the list name.
                    AppendSimplePropertyEditorVariable(p, "Value");
                }
            }
            else
            {
                AppendSimplePropertyTextEditor(p, "Name", ActivityEditor.AdvancedEditorType.Variable, true);

                // Localizar o campo que será usada como base na DataCollection
                ActivityVariableInfo vi =  GetActivityPropertyVariableInfo("Name");

                // Path is offered only for a single data item, not a collection; if its object
                // cannot be found the Path editor is still added, but with no fixed choices.
                if (vi != null && vi.IsDataItem && !vi.IsCollection)
                {
                    // Seleciona campo para a coleção
                    string[] validValues = null;
                    MobileObject o = ViewDesigner.DesignedApplication.GetObject(vi.ObjectName,false);

                    if (o!=null)
                    {
                        var properties = new List<string>();
                        foreach (MobileObjectProperty prop in o.Properties)
                        {
                            properties.Add(prop.Name);
                        }
                        properties.Sort();
                        
                        validValues = properties.ToArray();
                    }

                    AppendSimplePropertyEditor(p, new ActivityEditorSettings("Path", null, MobileObjectType.Text)
                    {
                        ValidValues = validValues
                    });
                }

                // Create stores the raw List or Dictionary value while TranslateValue shows its
                // translated name.
                AppendSimplePropertyEditor(p, new ActivityEditorSettings("Create", null, MobileObjectType.Text)
                {
                    ValidValues = new[] { "List", "Dictionary" },
                    TranslateValue = TranslateCollectionType
                });
            }
        }

        /// <summary>
        /// Every other entry is "//Data/" followed by a nonempty name, so "//Data/" still sorts
        /// first; a name found more than once is added once.
        /// </summary>
        private List<string> GetValidNames()
        {
            // A primeira coleção sempre é a dados
            var result = new List<string>() {"//Data/"};

            // Inclui as demais coleções
            foreach (PathInfo pathInfo in GetPathInfo())
            {
                if(!result.Contains(pathInfo.Name)) result.Add(pathInfo.Name);
            }

            result.Sort();
            
            return result;
        }

        /// <summary>
        /// One list declared by a view: its "//Data/" name and the name of the object its
        /// navigation path ends at, which may be null.
        /// </summary>
        private class PathInfo
        {
            public string Name { get; set; }
            public string FinalObjectName { get; set; }
        }

        /// <summary>
        /// A lazy iterator that walks the whole application on each enumeration and can yield the
        /// same Name more than once when several views declare the same list.
        /// </summary>
        private IEnumerable<PathInfo> GetPathInfo()
        {
            // Adiciona todos os DataView que estão em lista
            foreach (MobileObject obj in ViewDesigner.DesignedApplication.Objects)
            {
                foreach (MobileObjectView view in obj.Views)
                {
                    foreach (var vi in view.GetAllViewItems().OfType<ViewItemNavigationPath>())
                    {
                        // Items without such a hint, or with an empty hint name, declare no list.
                        var vh = vi.GetViewHint<DataItemListViewHint>(false);
                        if (vh != null && !string.IsNullOrEmpty(vh.Name))
                        {
                            string viewCollectionName = "//Data/" + vh.Name;
                            // FinalObjectName is null when the object has no navigation path with
                            // this name or the path has no final object.
                            var np=obj.GetNavigationPath(vi.PathName);

                            yield return new PathInfo()
                            {
                                Name = viewCollectionName,
                                FinalObjectName = np?.GetFinalObjectInfo()?.Name
                            };
                        }
                    }
                }
            }
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            switch (ab.Name)
            {
                case "Name":
                {
                    // For named list actions an unset Name passes and a set one must be among
                    // GetValidNames; otherwise Name is validated as a variable.
                    if (Activity.Action != null && Collection.NamedListActions.Contains(Activity.Action))
                    {
                        // Variáveis nomeadas
                        var prop = Activity.GetSimpleProperty(ab.Name);

                        if (prop == null)
                        {
                            return true;
                        }

                        return GetValidNames().Contains(prop.SerializedValue);
                    }

                    return ValidateActivityPropertyVariable(ab.Name);
                }
                case "Path":
                {
                    // Path is checked only when Action is unset; with any Action the case breaks
                    // to the base rules.
                    if (Activity.Action == null)
                    {
                        return ValidateActivityProperty("Name", "Path", (sourceVariable) =>
                        {
                            string[] validValues = null;

                            // The callback returns the sorted property names of the Name
                            // variable's object when it is a single data item, and null otherwise
                            // or when that object is missing.
                            if (sourceVariable != null && sourceVariable.IsDataItem && !sourceVariable.IsCollection)
                            {
                                MobileObject o = ViewDesigner.DesignedApplication.GetObject(sourceVariable.ObjectName,false);

                                if (o==null)
                                {
                                    return null;
                                }

                                var properties = new List<string>(o.Properties.Select(objProperty => objProperty.Name));
                                properties.Sort();
                                validValues = properties.ToArray();
                            }
                            return validValues;
                        });
                    }
                    break;
                }
            }

            return base.OnValidate(ab);
        }
    }
}
