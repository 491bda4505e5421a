using Evdanex.AppStudio;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// Base class for view designers
    /// </summary>
    public partial class ViewDesigner : CommonDesigner
    {
        /// <summary>
        /// Initialize payment of properties tab
        /// </summary>
        /// <param name="tabbedPage">Tabbed page</param>
        /// <param name="stack">Stack</param>
        /// <param name="cfg">Payment service configuration</param>
#if OTHER_VERSION // payment-gateway tab of another version: PaymentConfiguration.GetGatewayNames, AppendGroup, IsExpanded are found nowhere; nothing calls it
        protected virtual void AppendPaymentServiceConfigurationNotification(TabbedPage tabbedPage, StackLayout stack, PaymentServiceConfiguration cfg)
        {
            var spGateway = NewStackLayout();
            var sp = AppendGroup(stack, spGateway, "Payment.Gateway", false, IsExpanded);
            // Clears and refills the gateway stack so only the editors for the currently selected
            // gateway remain.
            void refresh()
            {
                spGateway.Children.Clear();
                AppendPaymentServiceConfigurationGateway(spGateway, cfg);
            }
            // Picking another gateway calls refresh, which swaps the notification and item editors
            // for that gateway.
            AppendPickerEditor(stack, cfg, "Gateway", PaymentConfiguration.GetGatewayNames(), "*", true, o => refresh(), null, true);
            refresh();
            tabbedPage.Children.Add(new ContentPage() { BackgroundColor = BackgroundColor, Title = MobileHost.Translator["Designer.Payment.Gateway"], Content = sp });
        }
#endif

        /// <summary>
        /// Initialize payment notification and payment items of the selected gateway
        /// </summary>
        /// <param name="spGateway">Gateway stack</param>
        /// <param name="cfg">Payment service configuration</param>
#if REPEATED_MEMBER // AppendPaymentServiceConfigurationGateway is built from ViewDesigner.PaymentGateway.cs
        protected virtual void AppendPaymentServiceConfigurationGateway(StackLayout spGateway, PaymentServiceConfiguration cfg)
        {
            bool hasGateway(params PaymentGateway[] items) => items.Contains(cfg.Gateway);
            // A parameter counts as used only when it is not empty; then a red not-used label is
            // added and true is returned.
            bool parameterNotUsed(Layout<View> s, MobileParameter value) => parameterTextNotUsed(s, value.IsEmpty ? null : "*");
            bool parameterTextNotUsed(Layout<View> s, string value)
            {
                // A null text means nothing to flag, so no label is added.
                if (value == null)
                    return false;
                s.Children.Add(new Client.Views.Label() { Text = MobileHost.Translator["!NotUsed"], TextColor = Color.Red });
                return true;
            }
            var gatewayObjectName = PaymentConfiguration.GetGatewayObjectName(cfg.Gateway);
            var p = PaymentConfiguration.GetConfiguration(cfg.Gateway);
            List<string> polaText = null;
            // A property belongs to the gateway when any object it references has the gateway
            // object's name.
            bool isGatewayProperty(MobileObjectProperty prop)
                => prop.ReferenceInfo != null && prop.ReferenceInfo.ReferencedObjects.Any(i => i.ObjectName == gatewayObjectName);

            // The notification and item groups appear only when the designed property references
            // the gateway's own object; any other property leaves the gateway stack empty.
            if (isGatewayProperty(DesignedProperty))
            {
                var objPayment = DesignedApplication.GetObject(gatewayObjectName);
                var objName = gatewayObjectName;
                List<string> polaDate = null;
                List<string> polaBool = null;
                List<string> polaAmount = null;
                //Payment notification
                var spPaymentNotification = NewStackLayout();
                // Rebuilds the notification editors from scratch each time. With a
                // NotificationRelation the target object is the end of that navigation path from
                // the gateway object, otherwise the picked import object or else the gateway object
                // itself; if either cannot be resolved the group stays empty.
                void refreshPaymentNotification(string importObjectName = null)
                {
                    spPaymentNotification.Children.Clear();
                    string name = importObjectName ?? objName;
                    var n = cfg.PaymentNotification;
                    if (p.NotificationRelation != null)
                        name = objPayment?.GetNavigationPath(p.NotificationRelation)?.GetFinalObjectInfo().Name;
                    if (name == null)
                        return;
                    var po = DesignedApplication.GetObject(name, false);
                    if (po == null)
                        return;
                    // These lists are rebuilt from whichever object the last refresh resolved, and
                    // polaText is shared with the items refresh, so its content follows whichever
                    // of the two ran last.
                    polaText = po.Properties.Where(prop => prop.Type == MobileObjectType.Text).Select(prop => prop.Name).ToList();
                    polaDate = po.Properties.Where(prop => prop.Type == MobileObjectType.DateTime || prop.Type == MobileObjectType.Date).Select(prop => prop.Name).ToList();
                    polaBool = po.Properties.Where(prop => prop.Type == MobileObjectType.Boolean).Select(prop => prop.Name).ToList();
                    var polaNumber = po.Properties.Where(prop => prop.IsIntegerNumber).Select(prop => prop.Name).ToList();
                    polaAmount = po.Properties.Where(prop => prop.IsRealNumber).Select(prop => prop.Name).ToList();
                    //Payment
                    AppendPickerEditor(spPaymentNotification, n, nameof(n.ConfigurationId), polaText, "Payment.ConfigurationId");
                    AppendPickerEditor(spPaymentNotification, n, nameof(n.AccountId), polaText, hasGateway(PaymentGateway.CashRegister) ? "Payment.CashRegisterId" : "AccountId");
                    // Transaction ids may be stored as text or as integers, so both kinds of
                    // property are offered.
                    AppendPickerEditor(spPaymentNotification, n, nameof(n.TransactionId), polaText.Union(polaNumber), hasGateway(PaymentGateway.CashRegister) ? "Payment.ReceiptNumber" : "Payment.TransactionId");
                    AppendPickerEditor(spPaymentNotification, n, nameof(n.Date), polaDate, "Payment.Date");
                    AppendPickerEditor(spPaymentNotification, n, nameof(n.Type), polaNumber, "Payment.Type");
                    AppendPickerEditor(spPaymentNotification, n, nameof(n.Status), polaNumber, "Payment.Status");
                    AppendPickerEditor(spPaymentNotification, n, nameof(n.Amount), polaAmount, "Payment.Amount");
                    AppendPickerEditor(spPaymentNotification, n, nameof(n.Currency), polaText, "Property.UnitType.Currency");
                    AppendPickerEditor(spPaymentNotification, n, nameof(n.Description), polaText, "Payment.Description");
                    if (hasGateway(PaymentGateway.CashRegister))
                    {
                        AppendPickerEditor(spPaymentNotification, n, nameof(n.FormType), polaNumber, "Payment.FormType");
                        AppendPickerEditor(spPaymentNotification, n, nameof(n.FormName), polaText, "Payment.FormName");
                    }
                    // default is the gateway enum's default value, so this option shows both for
                    // that value and for Ekoncentar.
                    if (hasGateway(default, PaymentGateway.Ekoncentar))
                    {
                        AppendBooleanEditor(spPaymentNotification, n, nameof(n.AllowImportNotRelated), "Payment.Notification.AllowImportNotRelated");
                    }
                }
                // The group is added before the first refresh so the editors fill a container that
                // is already placed in the gateway stack.
                var spPayment = AppendGroup(spGateway, spPaymentNotification, "Payment.Notification", IsExpandedDesigner, IsExpanded);
                refreshPaymentNotification();
                // Changing the import object reruns the notification refresh so its pickers list
                // that object's properties.
                AppendPickerEditor(spGateway, cfg, "PaymentNotification.ImportObjectName", DesignedApplication.GetObjectNames(ObjType.Business | ObjType.Mobile).ToList(), "*", false,
                    o => refreshPaymentNotification(o as string));
                //Payment item properties
                {
                    var spPaymentItems = NewStackLayout();
                    // Same resolution as the notification refresh, but through ItemsRelation and
                    // the items import object; an unresolved name or object leaves the items group
                    // empty.
                    void refreshPaymentItems(string importObjectName = null)
                    {
                        spPaymentItems.Children.Clear();
                        string name = importObjectName ?? objName;
                        var c = cfg.Items;
                        if (p.ItemsRelation != null)
                            name = objPayment?.GetNavigationPath(p.ItemsRelation)?.GetFinalObjectInfo().Name;
                        if (name == null)
                            return;
                        var po = DesignedApplication.GetObject(name, false);
                        if (po == null)
                            return;
                        polaText = po.Properties.Where(prop => prop.Type == MobileObjectType.Text).Select(prop => prop.Name).ToList();
                        polaDate = po.Properties.Where(prop => prop.Type == MobileObjectType.DateTime || prop.Type == MobileObjectType.Date).Select(prop => prop.Name).ToList();
                        polaBool = po.Properties.Where(prop => prop.Type == MobileObjectType.Boolean).Select(prop => prop.Name).ToList();
                        var polaNumber = po.Properties.Where(prop => prop.IsIntegerNumber).Select(prop => prop.Name).ToList();
                        polaAmount = po.Properties.Where(prop => prop.IsRealNumber).Select(prop => prop.Name).ToList();
                        //Payment item properties
                        if (hasGateway(PaymentGateway.Ekoncentar))
                        {
                            // The item id and product number may be text or integer properties, so
                            // both lists are offered.
                            AppendPickerEditor(spPaymentItems, c, nameof(c.Id), polaText.Union(polaNumber), nameof(c.Id));
                            AppendParameterEditor(spPaymentItems, c.Category, name, "Payment.Item.Category", null, null, new[] { MobileObjectType.Text });
                        }
                        AppendPickerEditor(spPaymentItems, c, nameof(c.Name), polaText, nameof(c.Name));
                        AppendPickerEditor(spPaymentItems, c, nameof(c.Description), polaText, nameof(c.Description));
                        AppendPickerEditor(spPaymentItems, c, nameof(c.Amount), polaAmount, "Payment.Item.Amount");
                        AppendParameterEditor(spPaymentItems, c.Unit, name, "Property.UnitName", null, null, new[] { MobileObjectType.Text });
                        AppendPickerEditor(spPaymentItems, c, nameof(c.UnitPrice), polaAmount, "Payment.Item.UnitPrice");
                        // These letters are only offered as sample choices in the VAT id editor.
                        var vatExampleList = new[] { "A", "B", "C", "D", "E", "F", "G" };
                        AppendParameterEditor(spPaymentItems, c.VatId, name, "Payment.Item.VatId", vatExampleList, null, new[] { MobileObjectType.Text, MobileObjectType.Double, MobileObjectType.Integer });
                        AppendParameterEditor(spPaymentItems, c.Vat, name, "Payment.Item.Vat", null, null, new[] { MobileObjectType.Text, MobileObjectType.Double, MobileObjectType.Integer, MobileObjectType.Percentage, MobileObjectType.Decimal });
                        if (hasGateway(PaymentGateway.Ekoncentar))
                        {
                            AppendPickerEditor(spPaymentItems, c, nameof(c.Number), polaText.Union(polaNumber), "ProductNumber");
                        }
                        FillPaymentDiscountSurcharge(spPaymentItems, c.DiscountSurcharge, name);
                    }
                    var sp = AppendGroup(spGateway, spPaymentItems, "Payment.Items", IsExpandedDesigner, IsExpanded);
                    refreshPaymentItems();
                    // Changing the items import object reruns the items refresh so its pickers
                    // list that object's properties.
                    AppendPickerEditor(spGateway, cfg, "Items.ImportObjectName", DesignedApplication.GetObjectNames(ObjType.Business | ObjType.Mobile).ToList(), "*", false,
                        o => refreshPaymentItems(o as string));
                }
            }
        }
#endif

        /// <summary>
        /// Initialize view.
        /// </summary>
        /// <returns>Returns visual element on given view.</returns>
        public virtual async Task<View> InitializeVisualAsync()
        {
            if (Parent != null)
            {
                // Walks every ancestor designer up to the root; if any of them already renders
                // this same view object, rendering here would nest the view inside itself without
                // end, so a red warning label is returned in its place.
                for (var p = Parent; p != null; p = p.Parent)
                {
                    if (p.MobileObjectView == MobileObjectView)
                        return new Xamarin.Forms.Label() { Text = "Cycle detected!", TextColor = Color.Red };
                }
            }
            //Render data item object when detached
            if (DataItem == null)
                DataItem = await CreatePreviewDataItemAsync(MobileObject, MobileObjectView.ViewType.IsFilterType());
            // The data item is set before this is built, so the preview never receives a null
            // DataItem from this path.
            return new DynamicView()
            {
                IsMainView = true,
                DataItem = DataItem,
                View = MobileObjectView,
                ViewSettings = new ViewSettings()
                {
                    ViewDesigner = this,
                    IsPreview = IsPreview,
                }
            };
        }
    }
}
