/*
 * Creates ObjectListViewModel instances for pages and stores their state in two places. One is the
 * page's own Data dictionary under "ViewModel". The other, for top-level lists, is the
 * application-wide RuntimeVariables keyed "ObjectListViewModel:" plus the list's SourceContext.
 * Loading tries page state first, then the shared state, and builds a fresh list from the query
 * string only when neither is restored. A shared entry holding the string "Invalid" is a marker:
 * saving leaves it in place, and the next load deletes it and rebuilds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Client.Builders
{
    internal class ViewModelBuilder
    {
        #region Members

        /// <summary>
        /// Key in PageState.Data for saved list state, and the marker value that voids shared
        /// state.
        /// </summary>
        internal const string StateViewModel = @"ViewModel";
        internal const string StateViewModelInvalid = @"Invalid";

        #endregion

        #region ObjectListViewModel

        #region SaveObjectListViewModelStateAsync

        public static async Task SaveObjectListViewModelStateAsync(PageState page, ObjectListViewModel vm)
        {
            if (vm != null)
            {
                var state = await vm.GetStateAsync().ConfigureAwait(false);
                // A page without a Data dictionary keeps no local copy, but shared state can still
                // be written.
                if (page.Data != null)
                {
                    page.Data[StateViewModel] = state;
                }

                // Only lists with no Parent and a SourceContext share state across pages.
                if (vm.Parent == null && vm.SourceContext != null)
                {
                    // The outer lock makes the marker check and the write one step. The helpers
                    // lock the same object again, which Monitor allows on the same thread.
                    lock (page.Service.RuntimeVariables)
                    {
                        // An Invalid marker must stay until the next load consumes it.
                        if (GetListGlobalState(page.Service, vm.SourceContext) as string != StateViewModelInvalid)
                        {
                            SetListGlobalState(page.Service, vm.SourceContext, state);
                        }
                    }
                }
            }
        }

        private static object GetListGlobalState(ApplicationService s, string SourceContext)
        {
            lock (s.RuntimeVariables)
            {
                // Returns null when no entry exists.
                s.RuntimeVariables.TryGetValue($"ObjectListViewModel:{SourceContext}", out object state);
                return state;
            }
        }

        private static void SetListGlobalState(ApplicationService s, string SourceContext, object state)
        {
            lock (s.RuntimeVariables)
            {
                // Passing null deletes the entry instead of storing null.
                if (state == null)
                {
                    s.RuntimeVariables.Remove($"ObjectListViewModel:{SourceContext}");
                }
                else
                {
                    s.RuntimeVariables[$"ObjectListViewModel:{SourceContext}"] = state;
                }
            }
        }

        #endregion

        #region GetObjectListViewModelAsync

        public static Task<ObjectListViewModel> GetObjectListViewModelAsync(PageState page)
        {
            // All building runs on a background thread through SmartDispatcher.
            return SmartDispatcher.RunBackgroundAsync<ObjectListViewModel>(async () =>
            {
                var mh = page.Service.MobileHost;
                var name = page.QueryString["Name"];
                var viewName = page.QueryString["ViewName"];
                var newParameters = page.QueryString.GetDictionary("Parameters");

                var vm = new ObjectListViewModel(mh);
                vm.FreezeLoadData();
                var lvlState = false;

                // Page-local state takes priority over both the shared state and the query-string
                // defaults.
                if (page.Data != null && page.Data.ContainsKey(StateViewModel))
                {
                    await vm.SetStateAsync(page.Data[StateViewModel] as ObjectListViewModel.SerializedStateData).ConfigureAwait(false);
                    lvlState = true;
                }
                else
                {
                    // Lists not restored from page state start with Reload and Add hidden.
                    vm.IsReloadVisible = false;
                    vm.IsAddVisible = false;

                    if (name != null && page.QueryString.GetItemId("Parent") == 0)
                    {
                        // The key combines object name and parameters, so the same object opened
                        // with different Parameters gets separate shared state.
                        // SaveObjectListViewModelStateAsync writes under the same string.
                        vm.SourceContext = QueryString.Create()
                            .SetValue("ObjectName", name)
                            .SetDictionary("Params", newParameters)
                            .ToString();

                        var state = GetListGlobalState(page.Service, vm.SourceContext);
                        if (state != null)
                        {
                            var lvlStateData = state as ObjectListViewModel.SerializedStateData;
                            // The marker is consumed here: the entry is removed and lvlState stays
                            // false, so the list is rebuilt below.
                            if (state as string == StateViewModelInvalid)
                            {
                                SetListGlobalState(page.Service, vm.SourceContext, null);
                            }
                            else
                            {
                                await vm.SetStateAsync(lvlStateData).ConfigureAwait(false);
                                lvlState = true;

                                // A requested view overrides the restored one; an unknown name
                                // keeps the restored selection.
                                if (viewName != null)
                                {
                                    var view = vm.SelectedObject.Views.FirstOrDefault(v => v.View.Name == viewName);
                                    if (view != null)
                                    {
                                        vm.SelectedObject.SelectedView = view;
                                    }
                                }

                                // The current query parameters replace those saved with the state.
                                vm.SelectedObject.Parameters = newParameters;
                            }
                        }
                    }
                }

                // Fresh build, reached when no state was restored or the marker was just cleared.
                if (!lvlState)
                {
                    vm.IsFilterExpanded = true;
                    vm.IsSearchVisible = true;

                    var parentId = page.QueryString.GetItemId("Parent");

                    // Parent id 0 means a top-level list of the named object; otherwise name is a
                    // navigation path on the parent item.
                    if (parentId == 0)
                    {
                        await vm.AddAsync(name, newParameters).ConfigureAwait(false);

                        // The header comes from the object's collection name only when the object
                        // selector is hidden.
                        if (!vm.IsObjectSelectorVisible)
                        {
                            vm.tidHeader = mh.Application.GetObject(name).tidDisplayCollectionName;
                        }

                        if (viewName != null)
                        {
                            var view = vm.SelectedObject.Views.FirstOrDefault(v => v.View.Name == viewName);
                            if (view != null)
                            {
                                vm.SelectedObject.SelectedView = view;
                            }
                        }
                    }
                    else
                    {
                        var parentO = await mh.Data.GetDataItemAsync(parentId).ConfigureAwait(false);
                        if (parentO == null)
                        {
                            // A missing parent item fails the whole build.
                            throw MobileException.CreateDataItemNotFound(parentId, "GetObjectListViewModelAsync");
                        }

                        // For child lists, SourceContext also records the parent object name and
                        // the navigation path name.
                        vm.SourceContext = QueryString.Create()
                            .SetValue("ObjectName", parentO.ObjectName)
                            .SetValue("NavigationPathName", name)
                            .SetDictionary("Params", newParameters)
                            .ToString();

                        // First throws if the parent object has no navigation path with this name.
                        var navigationPath = parentO.MobileObject.NavigationPaths.First(n => n.Name == name);

                        await vm.AddAsync(navigationPath, parentO, newParameters).ConfigureAwait(false);
                        vm.tidHeader = navigationPath.tidDisplayName;
                    }
                }

                return vm;
            });
        }

        #endregion

        #endregion
    }
}
