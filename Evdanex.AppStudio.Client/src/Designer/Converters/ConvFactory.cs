/*
 * Turns model objects of a designed application into runtime data items that the designer's own
 * forms can display, and hands out one converter per designer object name. Each model-backed
 * conversion goes through GetObjectDataSourceDataItemAsync, which maps the object's class name to
 * a designer object and reuses the data item cached for that exact object, or creates, registers
 * and caches a new one. The typed overload then fills in the fields. Actions and styles have no
 * model object behind them and are cached under composed string keys instead. Dispose reads both
 * caches, detaches cached model items and asks the service to unregister the items with a non-zero
 * Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM = Evdanex.AppStudio.Model;
using AR = Evdanex.AppStudio.Runtime;
using System.Reflection;
using Evdanex.AppStudio.Client.Designer.ViewModels;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    /// <summary>
    /// Keeps the data items it creates registered with the service until Dispose runs.
    /// </summary>
    class ConvFactory : IDisposable
    {
        /// <summary>
        /// Passed to every converter built in Register&lt;T&gt;, and used for the runtime
        /// application, host, translators and the designed application.
        /// </summary>
        readonly DesignerService _service;

        /// <summary>
        /// One converter per designer object name such as "MADS:Object"; filled once in the
        /// constructor and read by GetConverter.
        /// </summary>
        readonly Dictionary<string, ConvBase> _cache = new Dictionary<string, ConvBase>();
        /// <summary>
        /// Maps a model class name, as returned by Type.Name, to its designer object name; for
        /// example "MobileObject" maps to "MADS:Object". Actions and styles have no entry here, so
        /// objects of those kinds cannot go through GetObjectDataSourceDataItemAsync.
        /// </summary>
        readonly Dictionary<string, string> _mapa = new Dictionary<string, string>();

        /// <summary>
        /// Data items keyed by the model object they show, so converting the same object again
        /// updates one item instead of creating another. Access is guarded by locking the
        /// dictionary itself.
        /// </summary>
        readonly Dictionary<object, AR.DataItem> _cacheDataItem = new Dictionary<object, AR.DataItem>();
        /// <summary>
        /// Action and style items keyed by the strings built in ConvertScriptToDataItemAsync and
        /// ConvertStyleToDataItemAsync; guarded by locking the dictionary.
        /// </summary>
        Dictionary<string, AR.DataItem> _itemsToUnregister = new Dictionary<string, AR.DataItem>();

        public ConvFactory(DesignerService service)
        {
            _service = service;

            // The second argument must equal the model class name exactly, because the lookup uses
            // obj.GetType().Name, which has no namespace.
            Register<ConvApplication>("MADS:Application", "MobileApplication");
            Register<ConvObject>("MADS:Object", "MobileObject");
            Register<ConvObjectProperty>("MADS:ObjectProperty", "MobileObjectProperty");
            Register<ConvObjectView>("MADS:ObjectView", "MobileObjectView");
            Register<ConvUser>("MADS:User", "MobileUser");
            Register<ConvPermission>("MADS:Permission", "MobilePermission");
            Register<ConvRole>("MADS:Role", "MobileUserRole");
            Register<ConvMissingRelatedObject>("MADS:MissingRelatedObject", "MissingRelatedObject");
            Register<ConvImage>("MADS:Image", "MobileImage");
            Register<ConvDataSource>("MADS:DataSource", "DataSource");
            Register<ConvNavigationPath>("MADS:NavigationPath", "NavigationPath");
            Register<ConvDiscoveredNavigationPath>("MADS:DiscoveredNavigationPath", "DiscoveredNavigationPath");
            Register<ConvObjectListView>("MADS:ObjectListView", "MobileObjectListView");
            // A null model name registers the converter but adds nothing to _mapa. Items of this
            // kind are built by ConvertScriptToDataItemAsync and ConvertStyleToDataItemAsync
            // instead.
            Register<ConvAction>("MADS:Action", null);
            Register<ConvStyle>("MADS:Style", null);
            Register<ConvNotificationConfiguration>("MADS:NotificationConfiguration", "NotificationConfiguration");
            Register<ConvRoleInGroup>("MADS:UserRoleInGroup", "MobileUserRoleInGroup");
            Register<ConvEmailServerConfiguration>("MADS:EmailServerConfiguration", "EmailServerConfiguration");
            Register<ConvEmailServiceConfiguration>("MADS:EmailServiceConfiguration", "EmailServiceConfiguration");
            Register<ConvPaymentServiceConfiguration>("MADS:PaymentServiceConfiguration", "PaymentServiceConfiguration");
            Register<ConvDocumentServiceConfiguration>("MADS:DocumentServiceConfiguration", "DocumentServiceConfiguration");
        }

        /// <summary>
        /// Creates the single converter instance for objectName and wires it to the service and
        /// this factory. Registering the same name twice keeps only the last converter.
        /// </summary>
        void Register<T>(string objectName, string modelName) where T : ConvBase, new()
        {
            _cache[objectName] = new T
            {
                Service = _service,
                Factory = this
            };

            if (modelName != null)
            {
                _mapa[modelName] = objectName;
            }
        }

        /// <summary>
        /// An unknown name throws NotImplementedException carrying that name; it never returns
        /// null.
        /// </summary>
        public ConvBase GetConverter(string objectName)
        {
            ConvBase result;
            if (!_cache.TryGetValue(objectName, out result))
                throw new NotImplementedException(objectName);
            return result;
        }

        /// <summary>
        /// Adopts a data item built elsewhere, so later conversions of its DataContext reuse it.
        /// Items with no DataContext, or already persistent, are ignored, and the first item stored
        /// for a given context wins. Only a newly stored item is marked persistent and filled.
        /// </summary>
        public void Register(AR.DataItem item)
        {
            object dc = item.DataContext;
            if (dc == null || item.IsPersistent)
                return;
            lock (_cacheDataItem)
            {
                if (_cacheDataItem.ContainsKey(dc))
                    return;
                _cacheDataItem[dc] = item;
            }

            // Because the item is already persistent, GetObjectDataSourceDataItemAsync returns it
            // later without registering it again.
            item.IsPersistent = true;
            item.IsFilled = true;
        }

        /// <summary>
        /// Shared first step of every model conversion. The short class name picks the designer
        /// object; for example a MobileUser resolves to "MADS:User". On a cache miss, a new item is
        /// created, bound, marked persistent and filled, registered with the service and cached
        /// under obj. On a hit, an item that is no longer persistent is revived. Classes with no
        /// mapping throw NotImplementedException.
        /// </summary>
        async Task<AR.DataItem> GetObjectDataSourceDataItemAsync(object obj)
        {
            string typeName = obj.GetType().Name;
            string tbModelo;
            if (_mapa.TryGetValue(typeName, out tbModelo))
            {
                AR.DataItem di;
                // The lock covers only the dictionary read and is released before the awaits
                // below, because a lock cannot span an await.
                lock (_cacheDataItem)
                    _cacheDataItem.TryGetValue(obj, out di);
                if (di == null)
                {
                    di = await _service.Application.GetObject(tbModelo, false).CreateDataItemAsync(false, _service.MobileHost).ConfigureAwait(false);
                    // A DataSource is wrapped in a DataSourceViewModel before it becomes the
                    // DataContext, while the cache key stays the original object.
                    object dc = obj is AM.DataSource ds ? new DataSourceViewModel { DataSource = ds } : obj;
                    di.DataContext = dc;
                    di.IsPersistent = true;
                    di.IsFilled = true;
                    await _service.RegisterExtraItemAsync(di).ConfigureAwait(false);
                    lock (_cacheDataItem)
                        _cacheDataItem[obj] = di;
                }
                else
                {
                    // A cached item that lost its persistent flag is undeleted, marked persistent
                    // and filled again, then registered again, so the same item can be shown
                    // again.
                    if (!di.IsPersistent)
                    {
                        di.IsDeleted = false;
                        di.IsPersistent = true;
                        di.IsFilled = true;
                        await _service.RegisterExtraItemAsync(di).ConfigureAwait(false);
                    }
                }
                return di;
            }
            throw new NotImplementedException(typeName);
        }

        /// <summary>
        /// objeto seialziable de la aplicaión raíz
        /// </summary>

        public async Task<AR.DataItem> ConvertToDataItemAsync(AM.MobileApplication item)
        {
            // Description is set only when a description id exists, translated through the host
            // translator. BuildWarnings is set only when there is at least one warning, and the
            // warnings are joined with newlines.
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("Id", item.Id).ConfigureAwait(false);
            await di.SetValueAsync("tidDescription", item.tidDescription).ConfigureAwait(false);
            if (item.tidDescription != null)
                await di.SetValueAsync("Description", _service.MobileHost.Translator[item.tidDescription]).ConfigureAwait(false);
            if (item.BuildWarnings.Count > 0)
                await di.SetValueAsync("BuildWarnings", string.Join("\n", item.BuildWarnings)).ConfigureAwait(false);

            // A missing version counts as 1.0. A version of 2.3 stores MajorVersion 2 and
            // MinorVersion 3; build and revision parts are not kept.
            System.Version ver = item.Version ?? new System.Version(1, 0);
            await di.SetValueAsync("MajorVersion", ver.Major).ConfigureAwait(false);
            await di.SetValueAsync("MinorVersion", ver.Minor).ConfigureAwait(false);

            await di.SetValueAsync("Copyright", item.Copyright).ConfigureAwait(false);
            await di.SetValueAsync("SupportEmail", item.SupportEmail).ConfigureAwait(false);
            await di.SetValueAsync("PrivacyPolicyUrl", item.PrivacyPolicyUrl).ConfigureAwait(false);
            await di.SetValueAsync("TokenSecret", item.TokenSecret).ConfigureAwait(false);
            await di.SetValueAsync("Language", item.Localization.DefaultMobileUserLocalization.Language).ConfigureAwait(false);
            // Languages are stored as one semicolon-joined string; for example "en" and "es" give
            // "en;es".
            await di.SetValueAsync("AvailableLanguages", string.Join(";", item.Localization.AvailableLanguages)).ConfigureAwait(false);

            return di;
        }

        /// <summary>
        /// objeto serializable objeto principal de la aplicación
        /// </summary>

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.MobileObject item)
        {
            // A null object yields a null item rather than an exception, unlike the other
            // overloads.
            if (item == null)
                return null;
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("ApplicationId", _service.DesignedApplication.Id).ConfigureAwait(false);
            await di.SetValueAsync("ObjectId", item.ObjectId).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("Type", item.Type).ConfigureAwait(false);
            await di.SetValueAsync("tidDisplayName", item.tidDisplayName).ConfigureAwait(false);
            // DisplayName and DisplayCollectionName hold the translated text next to their ids,
            // resolved by DesignedTranslate.
            await di.SetValueAsync("DisplayName", DesignedTranslate(item.tidDisplayName)).ConfigureAwait(false);
            await di.SetValueAsync("tidDisplayCollectionName", item.tidDisplayCollectionName).ConfigureAwait(false);
            await di.SetValueAsync("DisplayCollectionName", DesignedTranslate(item.tidDisplayCollectionName)).ConfigureAwait(false);
            await di.SetValueAsync("IsSystem", item.IsSystem).ConfigureAwait(false);
            await di.SetValueAsync("IsVirtual", item.IsVirtual).ConfigureAwait(false);

            // Each conversion validates the object against the whole designed application. Only
            // the first error message is kept in "System.Error", and that field becomes null when
            // there is no error, which clears an earlier message.
            var validation = new AM.MobileApplicationValidation(_service.MobileHost) { Application = _service.DesignedApplication };
            item.Validate(validation);

            string err1 = validation.Items.Where(v => v.IsError).Select(v => v.Message).FirstOrDefault();

            await di.SetValueAsync("System.Error", err1).ConfigureAwait(false);
            return di;
        }

        /// <summary>
        /// Translates with the designed application's own localization tables, but in the language
        /// the designer translator currently uses, so names follow the designer's interface
        /// language.
        /// </summary>
        private string DesignedTranslate(string tid)
        {
            return _service.DesignedApplication.Localization.Translate(tid, _service.Translator.Language, null);
        }

        /// <summary>
        /// The item's DataContext is the DataSourceViewModel wrapper built in
        /// GetObjectDataSourceDataItemAsync, not the DataSource itself.
        /// </summary>
        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.DataSource item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("ApplicationId", _service.DesignedApplication.Id).ConfigureAwait(false);
            await di.SetValueAsync("Id", item.Id).ConfigureAwait(false);
            // WorkerAddress is stored after passing through DataSource.GetRemoteWorkerId, not as
            // the raw address.
            await di.SetValueAsync("WorkerAddress", AM.DataSource.GetRemoteWorkerId(item.WorkerAddress)).ConfigureAwait(false);
            await di.SetValueAsync("AdapterId", item.AdapterId).ConfigureAwait(false);

            await di.SetValueAsync("MetadataTimestamp", item.MetadataTimestamp).ConfigureAwait(false);
            await di.SetValueAsync("IsPublic", item.IsPublic).ConfigureAwait(false);

            return di;
        }

        /// <summary>
        /// When isTemplate is true, the stored Name is the fixed "System.UserTemplate" while the
        /// other fields still come from the user. The MobileUserRoleInGroup overload uses the same
        /// name for template users.
        /// </summary>
        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.MobileUser item, bool isTemplate)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("ApplicationId", _service.DesignedApplication.Id).ConfigureAwait(false);
            await di.SetValueAsync("Name", isTemplate ? "System.UserTemplate" : item.Name).ConfigureAwait(false);
            await di.SetValueAsync("FullName", item.FullName).ConfigureAwait(false);
            await di.SetValueAsync("Email", item.Email).ConfigureAwait(false);
            await di.SetValueAsync("ExternalName", item.ExternalName).ConfigureAwait(false);
            return di;
        }

        /// <summary>
        /// IsSystem comes from the owning object, not from the view, and ObjectName comes from
        /// obj.Name.
        /// </summary>
        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.MobileObjectView item, AM.MobileObject obj)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("ObjectName", obj.Name).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("SubName", item.SubName).ConfigureAwait(false);
            await di.SetValueAsync("ViewType", item.ViewType.ToString()).ConfigureAwait(false);
            await di.SetValueAsync("IsSystem", obj.IsSystem).ConfigureAwait(false);
            return di;
        }

        /// <summary>
        /// The owning object's name and the filter flag come from the caller; Type is stored as the
        /// enum value's name.
        /// </summary>
        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.MobileObjectProperty item, string MobileObjectName, bool isFilter = false)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("ObjectName", MobileObjectName).ConfigureAwait(false);
            await di.SetValueAsync("PropertyId", item.PropertyId).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("Type", item.Type.ToString()).ConfigureAwait(false);
            await di.SetValueAsync("IsPrimaryKey", item.IsPrimaryKey).ConfigureAwait(false);
            await di.SetValueAsync("IsFilter", isFilter).ConfigureAwait(false);
            await di.SetValueAsync("IsVirtual", item.IsVirtual).ConfigureAwait(false);
            await di.SetValueAsync("IsPersistent", item.IsPersistent).ConfigureAwait(false);
            await di.SetValueAsync("ExternalType", item.ExternalType).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.MobilePermission item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("ObjectName", item.ObjectName).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("SpecialName", item.SpecialName).ConfigureAwait(false);
            await di.SetValueAsync("IsEnabledAction", item.IsEnabledAction).ConfigureAwait(false);
            // Special permissions show their SpecialName as DisplayName. Every other permission
            // reads the translator key made of "Permission." plus its Name.
            if (item.Name == AM.MobilePermissionName.Special)
                await di.SetValueAsync("DisplayName", item.SpecialName).ConfigureAwait(false);
            else
                await di.SetValueAsync("DisplayName", _service.Translator["Permission." + item.Name]).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.MobileUserRole item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("ApplicationId", _service.DesignedApplication.Id).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("tidDescription", item.tidDescription).ConfigureAwait(false);
            await di.SetValueAsync("IsEverythingPermitted", item.IsEverythingPermitted).ConfigureAwait(false);
            await di.SetValueAsync("IsMultiTenantEnabled", item.IsMultiTenantEnabled).ConfigureAwait(false);
            await di.SetValueAsync("IsFromDataSource", item.IsFromDataSource).ConfigureAwait(false);

            // Permissions whose object name starts with "System." are left out. Each other
            // permission goes through the cached path, so one permission object always yields the
            // same item, and that item is added as a reference on the role's "Permissions"
            // property.
            AR.DataItemProperty propPerm = di.GetProperty("Permissions", false);
            foreach (AM.MobilePermission p in item.Permissions)
            {
                if (!p.ObjectName.StartsWith("System."))
                {
                    AR.DataItem pdi = await ConvertToDataItemAsync(p).ConfigureAwait(false);
                    await propPerm.AddReferenceToDataItemAsync(pdi, true, null).ConfigureAwait(false);
                }
            }
            return di;
        }

        /// <summary>
        /// ParentName is stored exactly as the caller passes it.
        /// </summary>
        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.MobileImage item, string parent)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("ApplicationId", _service.DesignedApplication.Id).ConfigureAwait(false);
            await di.SetValueAsync("ParentName", parent).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("TailoringRule", item.TailoringRule).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(MissingRelatedObject item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            // Relations are joined with a comma and a space; for example, relations A and B become
            // "A, B".
            await di.SetValueAsync("Relations", string.Join(", ", item.Relations)).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.NavigationPath item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("tidDisplayName", item.tidDisplayName).ConfigureAwait(false);
            await di.SetValueAsync("DisplayName", DesignedTranslate(item.tidDisplayName)).ConfigureAwait(false);
            // SourceObjectName is the left object of the relation's join. DestinationObjectName is
            // null when GetFinalObjectInfo returns null.
            await di.SetValueAsync("SourceObjectName", item.Relation.Join.LeftObjectName).ConfigureAwait(false);
            await di.SetValueAsync("DestinationObjectName", item.GetFinalObjectInfo()?.Name).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(DiscoveredNavigationPath item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("RelationName", item.RelationName).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.MobileObjectListView item, string itemPath)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            // itemPath is stored as ObjectName exactly as passed.
            await di.SetValueAsync("ObjectName", itemPath).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("tidDisplayName", item.tidDisplayName).ConfigureAwait(false);
            await di.SetValueAsync("DisplayName", DesignedTranslate(item.tidDisplayName)).ConfigureAwait(false);
            return di;
        }

        /// <summary>
        /// Builds or reuses an action item for a script name, cached under a key made from all
        /// arguments. The descriptive fields are written only when the item is created, while
        /// DisplayName and ToolTip are recomputed on every call.
        /// </summary>
        internal async Task<AR.DataItem> ConvertScriptToDataItemAsync(string name, string mobileObjectName = null, string propertyName = null, bool isInteractive = false, bool isFilterProperty = false, bool isMenu = false, bool isPath = false)
        {
            // Each text part is percent-escaped and prefixed with a literal "$". Name "Save" on
            // object "Order" with default flags gives
            // "Script:$Save/$Order/$/$False/$False/$False/$False", so any flag that differs yields
            // a separate item.
            string key = $"Script:${Uri.EscapeDataString(name)}/${Uri.EscapeDataString(mobileObjectName ?? "")}/${Uri.EscapeDataString(propertyName ?? "")}/${isInteractive}/${isFilterProperty}/${isMenu}/${isPath}";
            AR.DataItem di;
            lock (_itemsToUnregister)
                _itemsToUnregister.TryGetValue(key, out di);
            if (di == null)
            {
                di = await _service.Application.GetObject("MADS:Action", false).CreateDataItemAsync(false, _service.MobileHost).ConfigureAwait(false);
                // Action items are bound to the designed application rather than to a model
                // object.
                di.DataContext = _service.DesignedApplication;
                di.IsPersistent = true;
                di.IsFilled = true;
                await _service.RegisterExtraItemAsync(di).ConfigureAwait(false);
                lock (_itemsToUnregister)
                    _itemsToUnregister[key] = di;
                
                // These values are written only for a new item; a cache hit keeps whatever was set
                // when the item was created.
                await di.SetValueAsync("IsModified", false).ConfigureAwait(false);
                await di.SetValueAsync("Name", name).ConfigureAwait(false);
                await di.SetValueAsync("ObjectName", mobileObjectName).ConfigureAwait(false);
                await di.SetValueAsync("PropertyName", propertyName).ConfigureAwait(false);
                await di.SetValueAsync("IsInteractive", isInteractive).ConfigureAwait(false);
                await di.SetValueAsync("IsFilterProperty", isFilterProperty).ConfigureAwait(false);
                await di.SetValueAsync("IsMenu", isMenu).ConfigureAwait(false);
                await di.SetValueAsync("IsPath", isPath).ConfigureAwait(false);
            }

            // Both texts fall back to the raw name when none of the branches below applies.
            string displayName = name, toolTip = name;
            if (isPath)
            {
                // For paths, the name is resolved to a template item of the designed application,
                // and the kind of that item picks the texts.
                var item = _service.DesignedApplication.GetTemplateItem(name, int.MaxValue);
                if (item is AM.MobileParameter parameter)
                    displayName = toolTip = parameter.Name;
                else if (item is AM.ViewItem || item is AM.MobileObjectProperty.TypeMetadata || item is AM.MobileObjectView)
                {
                    // View items, property type metadata and object views use the key
                    // "Property.ViewItem." plus propertyName. The five tap and focus actions take
                    // their tool tip from the same key prefixed with "?"; the others reuse the
                    // display name.
                    string tid = "Property.ViewItem." + propertyName;
                    displayName = _service.Translator[tid];
                    if (propertyName == nameof(AM.ViewItem.TapAction) || propertyName == nameof(AM.ViewItem.RightTapAction) || propertyName == nameof(AM.ViewItem.HeaderTapAction)
                      || propertyName == nameof(AM.ViewItem.FocusAction) || propertyName == nameof(AM.ViewItem.LostFocusAction))
                    {
                        toolTip = _service.Translator["?" + tid];
                    }
                    else
                        toolTip = displayName;
                }
                else if (item is AM.NotificationConfiguration nc && !string.IsNullOrEmpty(nc.Name)) // Es una accion generada internamente
                {
                    // A notification configuration with a non-empty name shows that name in both
                    // texts.
                    displayName = nc.Name;
                    toolTip = displayName;
                }
            }
            else if (name.StartsWith("System.") && !isMenu)
            {
                // The prefix is "InteractiveScript." only when mobileObjectName is set,
                // propertyName is null and isInteractive is true; every other case uses "Script.".
                // For example, "System.Save" on object "Order" with isInteractive true reads the
                // key "InteractiveScript.System.Save" and its tool tip from
                // "?InteractiveScript.System.Save".
                string ns = "Script.";
                if (mobileObjectName == null)
                    ns = "Script.";
                else if (propertyName != null)
                    ns = "Script.";
                else if (isInteractive)
                    ns = "InteractiveScript.";
                else
                    ns = "Script.";
                displayName = _service.Translator[ns + name];
                toolTip = _service.Translator["?" + ns + name];
            }

            await di.SetValueAsync("DisplayName", displayName).ConfigureAwait(false);
            await di.SetValueAsync("ToolTip", toolTip).ConfigureAwait(false);
            return di;
        }

        /// <summary>
        /// Style items are cached under "Style:$" plus the escaped name. A cache hit returns at
        /// once, and Name is written only when the item is created.
        /// </summary>
        internal async Task<AR.DataItem> ConvertStyleToDataItemAsync(string name)
        {
            string key = "Style:$" + Uri.EscapeDataString(name);
            AR.DataItem di;
            lock (_itemsToUnregister)
                _itemsToUnregister.TryGetValue(key, out di);
            if (di != null)
                return di;

            di = await _service.Application.GetObject("MADS:Style", false).CreateDataItemAsync(false, _service.MobileHost).ConfigureAwait(false);
            di.DataContext = _service.DesignedApplication;
            di.IsPersistent = true;
            di.IsFilled = true;
            await _service.RegisterExtraItemAsync(di).ConfigureAwait(false);
            lock (_itemsToUnregister)
                _itemsToUnregister[key] = di;

            await di.SetValueAsync("Name", name).ConfigureAwait(false);

            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.NotificationConfiguration item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            // Id is the configuration's position in NotificationConfigurations, so it changes when
            // earlier entries are removed or reordered.
            await di.SetValueAsync("Id", _service.DesignedApplication.NotificationConfigurations.IndexOf(item)).ConfigureAwait(false);
            await di.SetValueAsync("Name", item.Name).ConfigureAwait(false);
            await di.SetValueAsync("ObjectName", item.Query.ObjectName).ConfigureAwait(false);
            // TriggerType and ToastType are stored as translated text, looked up with keys built
            // from the enum names, not as raw values.
            await di.SetValueAsync("TriggerType", _service.Translator[$"NotificationConfiguration.TriggerType.{item.TriggerType}"]).ConfigureAwait(false);
            await di.SetValueAsync("ToastType", _service.Translator[$"NotificationConfiguration.ToastType.{item.ToastType}"]).ConfigureAwait(false);
            // Interval is read as seconds; 90 becomes a TimeSpan of 1 minute 30 seconds.
            await di.SetValueAsync("Interval", TimeSpan.FromSeconds(item.Interval)).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.EmailServerConfiguration item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("Id", item.Id).ConfigureAwait(false);
            // A configuration with no Query stores a null ObjectName.
            await di.SetValueAsync("ObjectName", item.Query?.ObjectName).ConfigureAwait(false);
            await di.SetValueAsync("Type", item.Type.ToString()).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.EmailServiceConfiguration item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            // As with notifications, Id is the configuration's position in
            // EmailServiceConfigurations, and Interval is read as seconds.
            await di.SetValueAsync("Id", _service.DesignedApplication.EmailServiceConfigurations.IndexOf(item)).ConfigureAwait(false);
            await di.SetValueAsync("EmailServerId", item.EmailServerId).ConfigureAwait(false);
            await di.SetValueAsync("MessageObjectName", item.MessageObjectName).ConfigureAwait(false);
            await di.SetValueAsync("Interval", TimeSpan.FromSeconds(item.Interval)).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.PaymentServiceConfiguration item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("Id", item.Id).ConfigureAwait(false);
            // The gateway object name is null when there is no Query; the payment object name
            // comes from the nested Payment query.
            await di.SetValueAsync("GatewayObjectName", item.Query?.ObjectName).ConfigureAwait(false);
            await di.SetValueAsync("PaymentObjectName", item.Payment.Query?.ObjectName).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.DocumentServiceConfiguration item)
        {
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("Id", item.Id).ConfigureAwait(false);
            await di.SetValueAsync("GatewayObjectName", item.Query?.ObjectName).ConfigureAwait(false);
            // Same pattern as payments: the gateway name comes from Query, and the document object
            // name comes from the nested Document query.
            await di.SetValueAsync("DocumentObjectName", item.Document.Query?.ObjectName).ConfigureAwait(false);
            return di;
        }

        internal async Task<AR.DataItem> ConvertToDataItemAsync(AM.MobileUserRoleInGroup item, AM.MobileUser user)
        {
            // Template users appear under the fixed name "System.UserTemplate", matching the
            // MobileUser overload when isTemplate is set.
            string userName = user.Name;
            if (user.IsTemplate) userName = "System.UserTemplate";
            AR.DataItem di = await GetObjectDataSourceDataItemAsync(item).ConfigureAwait(false);
            await di.SetValueAsync("UserName", userName).ConfigureAwait(false);
            await di.SetValueAsync("RoleName", item.RoleName).ConfigureAwait(false);
            return di;
        }

        /// <summary>
        /// Collects the Id of every cached action, style and model item, skipping 0, and detaches
        /// the model items from their DataContext. It then asks the service to unregister each Id
        /// in turn. Any exception ends the loop and is swallowed, so the remaining Ids are not
        /// unregistered.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                var ids = _itemsToUnregister.Values.Select(di => di.Id).Where(id => id != 0).ToList();
                lock (_cacheDataItem)
                {
                    foreach (var item in _cacheDataItem.Values)
                    {
                        if (item != null)
                        {
                            int id = item.Id;
                            if (id != 0) ids.Add(id);
                            // Clearing DataContext drops each item's reference to the model object
                            // it showed.
                            item.DataContext = null;
                        }
                    }
                }
                foreach (var id in ids)
                    await _service.UnregisterExtraItemAsync(id).ConfigureAwait(false);
            }
            catch { }
        }
    }
}
