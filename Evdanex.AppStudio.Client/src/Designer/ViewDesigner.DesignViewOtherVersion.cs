/*
 * Builds the designer page for one named view of the application being designed, and imports
 * images into that application. DesignPage stacks its controls in one layout: an image action for
 * permitted users, the title, and, for editable views, hidden delete, clone and defaults buttons
 * reached through icon taps. It then puts a clone of the designed application into the host's
 * application service and binds a data document through mBinder and Binding.BindContext. It tries
 * a base view first, then a fresh or located designer form, and shows either a property grid with
 * a commit action or a read-only render. mBinder.Document is reassigned before each BindContext
 * call, so the order of those assignments decides what every bind sees. ImportImageAsync replaces
 * an image by name, saves, and then runs its callbacks on the dispatcher.
 */
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner
    {
        /// <summary>
        /// Every path returns the same stack layout, though some paths return early and skip the
        /// AllowsTypeEditing block at the end. For the barcode scanner view nothing is added, and
        /// an empty layout with spacing 10 comes back.
        /// </summary>
        public async Task<View> DesignPage(string viewName, DataItem di, MobileObjectViewType viewType)
        {
            var result = new StackLayout();
            result.Spacing = 10;
            if (viewName != Constants.BarCodeScannerView)
            {
                // The image action is always created, but it is added only for permitted users. It
                // gets a click handler only in the editor branch or in the application-information
                // branch; elsewhere, tapping it does nothing.
                var actionAddImage = new ImageButton()
                {
                    WebImage = action_images["view_image"],
                    HorizontalOptions = LayoutOptions.End,                    
                    BackgroundColor = Color.White,
                    Transparent = true
                };
                // The lookup asks for the wildcard-named administrator permission of the designed
                // application; a null result counts as no privilege.
                var permission = new MobilePermission() { Application = maDesigned, Type = MobilePermission.OperationType.Administrator, Name = "*" };
                permission = (MobilePermission)(await mtHost.DataService.Get(permission));
                // && binds tighter than ||, so IsAdmin alone is enough; otherwise a non-null
                // permission whose hasPrivilege returns true is needed.
                if (IsAdmin || permission != null && permission.hasPrivilege())
                {
                    result.Children.Add(actionAddImage);
                }
                result.Children.Add(new Label() { Text = viewName, Style = ApplicationTheme.GetStyleFor(TextKind.Page) });
                var view_button_action = new StackLayout() { Orientation = StackOrientation.Horizontal, Spacing = 10 };
                // When viewName equals the application's own information name, the else branch
                // shows only a label and wires the image action.
                if (viewName != mInformation.Name)
                {
                    MobileApplication clonedApp;
                    // The theme view and Result-type views get no delete, clone or defaults
                    // controls.
                    if (viewName != Constants.ApplicationTheme && viewType != MobileObjectViewType.Result)
                    {
                        // The button starts hidden. The tap recognizer built next carries it as
                        // CommandParameter to OnTapGestureToggleButton, and that recognizer is
                        // attached to the recycle icon.
                        Button button_delete_view = new Button()
                        {
                            Text = Platform.Localize(TextKind.Delete),
                            Style = ApplicationTheme.GetStyleFor(TextKind.ListItemSecondary),
                            IsVisible = false
                        };
                        // The view is deleted before navigating back, so the page is left after
                        // the removal has been requested.
                        button_delete_view.Clicked += delegate
                        {
                            DeleteView(viewName);
                            UserExperience.Instance.GoBack();
                        };
                        result.Children.Add(button_delete_view);
                        TapGestureRecognizer delete_view_tap = new TapGestureRecognizer();
                        delete_view_tap.CommandParameter = button_delete_view;
                        delete_view_tap.Tapped += OnTapGestureToggleButton;
                        Button button_clone_view = new Button()
                        {
                            Text = Platform.Localize(TextKind.Clone),
                            Style = ApplicationTheme.GetStyleFor(TextKind.ListItemSecondary),
                            IsVisible = false
                        };
                        button_clone_view.Clicked += delegate
                        {
                            ViewClone();
                        };
                        result.Children.Add(button_clone_view);
                        TapGestureRecognizer clone_view_tap = new TapGestureRecognizer();
                        clone_view_tap.CommandParameter = button_clone_view;
                        clone_view_tap.Tapped += OnTapGestureToggleButton;
                        {
                            var button_generate = new Button()
                            {
                                Text = Platform.Localize(TextKind.Defaults),
                                Style = ApplicationTheme.GetStyleFor(TextKind.ListItemSecondary),
                                IsVisible = false
                            };
                            button_generate.Clicked += delegate
                            {
                                ViewGenerate();
                            };
                            result.Children.Add(button_generate);
                            var generate_tap = new TapGestureRecognizer();
                            generate_tap.CommandParameter = button_generate;
                            generate_tap.Tapped += OnTapGestureToggleButton;
                            var imageSource = new FileImageSource();
                            imageSource.File = "application_group.png";
                            // The three icons go into one horizontal row in the order clone,
                            // delete, generate; each carries the tap recognizer of its hidden
                            // button.
                            var actionClone = new ImageButton() { Source = imageSource, HorizontalOptions = LayoutOptions.End, BackgroundColor = Color.White, Transparent = true };
                            actionClone.GestureRecognizers.Add(clone_view_tap);
                            imageSource = new FileImageSource();
                            imageSource.File = "finish.png";
                            var actionGenerate = new ImageButton() { Source = imageSource, HorizontalOptions = LayoutOptions.End, BackgroundColor = Color.White, Transparent = true };
                            actionGenerate.GestureRecognizers.Add(generate_tap);
                            imageSource = new FileImageSource();
                            imageSource.File = "recycle.png";
                            var actionDelete = new ImageButton() { Source = imageSource, HorizontalOptions = LayoutOptions.End, BackgroundColor = Color.White, Transparent = true };
                            actionDelete.GestureRecognizers.Add(delete_view_tap);
                            view_button_action.Children.Add(actionClone);
                            view_button_action.Children.Add(actionDelete);
                            view_button_action.Children.Add(actionGenerate);
                            // The icon row is added after the three hidden buttons, so it sits
                            // below them in the page.
                            result.Children.Add(view_button_action);
                        }
                    }

                    // The application service is pointed at a clone of the designed application
                    // rather than at maDesigned itself. Its data type is resolved from the clone's
                    // ApplicationDataType, and this setting stays for later renders through the
                    // service.
                    clonedApp = (MobileApplication)maDesigned.Clone(false);
                    mtHost.ApplicationService.Current = clonedApp;
                    mtHost.ApplicationService.CurrentDataType = mMetaData.findDataType(clonedApp.ApplicationDataType);
                    mtHost.ApplicationService.RenderViewOptions.ShowApplicationImages = false;
                    // Non-theme Result views also show a format string filled with four metadata
                    // values: object, property, view and item.
                    if (viewType == MobileObjectViewType.Result && viewName != Constants.ApplicationTheme)
                    {
                        Label designer_type_information = new Label()
                        {
                            Text = string.Format(AppStudioLocalization.Current.Get(TextKind.LookupDisplayFormatDesigner), mMetaData.DataObject(), mMetaData.DataProperty(), mMetaData.DataView(), mMetaData.DataItem()),
                            Style = ApplicationTheme.GetStyleFor(TextKind.ListItemSecondary)
                        };
                        result.Children.Add(designer_type_information);
                    }
                    // The first bind uses di's own view, id and revision under the
                    // viewName/CurrentPage key. If it succeeds, the whole designer block is
                    // skipped and control falls to the AllowsTypeEditing check.
                    mBinder.Document = new DataDocument() { DataView = di.DataView, Id = di.Id, Revision = di.Revision, Descriptor = di.Descriptor };
                    mBinder.ApplicationService = mtHost.ApplicationService;
                    var context = new BinderContext(viewName, CurrentPage);
                    if (!Binding.BindContext(context.ToKey(), di, mBinder))
                    {
                        MobileObjectView ov = null;
                        if (di.DataView != null)
                        {
                            // BaseViewId is a nullable Guid, so both null and Guid.Empty mean the
                            // view has no base view.
                            MobileApplicationView cl = (MobileApplicationView)(di.DataView);
                            if (cl.BaseViewId != null && cl.BaseViewId != Guid.Empty)
                            {
                                ov = new MobileObjectView() { Id = cl.BaseViewId.Value };
                                ov = (MobileObjectView)(await mtHost.DataService.Get(ov));
                                // A base view that cannot be found leaves ov null, so a fresh
                                // view is made below.
                                if (ov != null && ov.Designer != null && ov.Designer.Controls != null && ov.Designer.Controls.Count > 0)
                                {
                                    // A base view counts only if it has at least one designer
                                    // control. The rebind then uses the base view's id and
                                    // revision but keeps di's descriptor, and the bind result is
                                    // ignored. A base view found without controls stays in ov and
                                    // is reused below.
                                    result.Children.Add(new Label() { Text = Platform.Localize(TextKind.ItemView_DesignerBase) + ": " + ov.Title, Style = ApplicationTheme.GetStyleFor(TextKind.ListItemSecondary) });
                                    mBinder.Document = new DataDocument() { DataView = ov, Id = ov.Id, Revision = ov.Revision, Descriptor = di.Descriptor };
                                    Binding.BindContext(context.ToKey(), di, mBinder);
                                }
                            }
                        }
                        if (ov == null)
                        {
                            ov = new MobileObjectView() { ApplicationDataType = clonedApp.ApplicationDataType, Type = viewType };
                        }
                        // viewTitles and viewNames are read as parallel lists: a title at index 2
                        // maps to viewNames[2]. A title that is not found (-1) keeps viewName
                        // unchanged.
                        string viewExt = viewName;
                        int index = viewTitles.IndexOf(viewExt);
                        if (index != -1)
                        {
                            viewExt = viewNames[index];
                        }
                        // This replaces any View part loaded from a base view. Its type defaults
                        // to the descriptor's DefaultId and is overridden when MapSource returns a
                        // template.
                        ov.View = new ViewPartProperties { Title = viewExt, Type = di.Descriptor.DefaultId };
                        string viewTemplate = new MobileMetaDataHost().MapSource(viewName);
                        if (viewTemplate != null)
                        {
                            ov.View.Type = viewTemplate;
                        }
                        // Setting Content changes the key. The exact key is tried first, then the
                        // any-content key; only when both fail is a form generated by
                        // UIFormLocator, with the renderer set to Divider.
                        context.Content = viewName;
                        if (!Binding.BindContext(context.ToKey(), di, mBinder))
                        {
                            if (!Binding.BindContext(context.ToKeyAnyContent(), di, mBinder))
                            {
                                var loc = new UIFormLocator(mtHost.ApplicationService.CurrentDataType, di.DataItem.GetDescriptor());
                                ov.Designer = loc.Locate(di.DataItem, context.ViewName, ov.View.GetViewOptions());
                                ov.Renderer = Constants.Divider;
                            }
                        }
                        // With no designer form at this point, nothing else is added here and
                        // control falls to the feature check.
                        if (ov.Designer != null)
                        {
                            result.Children.Add(new Label() { Text = Platform.Localize(TextKind.ItemView_Designer) + ": " + ov.Title, Style = ApplicationTheme.GetStyleFor(TextKind.ListItemSecondary) });
                            // The document now carries ov as its view but keeps di's id and
                            // revision.
                            mBinder.Document = new DataDocument() { DataView = ov, Id = di.Id, Revision = di.Revision, Descriptor = di.Descriptor };
                            Binding.BindContext(context.ToKey(), di, mBinder);
                            if (viewName != Constants.ApplicationTheme && viewType != MobileObjectViewType.Result)
                            {
                                // Because of short-circuiting, IsViewDirty is awaited only for
                                // non-admins. A dirty view shown to a non-admin is rendered
                                // read-only instead of as an editor.
                                if (IsAdmin || await IsViewDirty() == false)
                                {
                                    // The page's BindingContext follows the DataSource property of
                                    // the designed data item.
                                    Binding binding = new Binding("DataSource");
                                    binding.Source = di.DataItem;
                                    result.SetBinding(StackLayout.BindingContextProperty, binding);
                                    var propertyGrid = new PropertyGrid()
                                    {
                                        Style = ApplicationTheme.GetStyleFor(TextKind.ListItem),
                                        Renderer = "PropertyGrid"
                                    };
                                    // The view model gets the host, the designed application and
                                    // the metadata before the grid is initialised from Get() and
                                    // refreshed with Update().
                                    var vmDataSourceEditor = new DataSourceViewModel(mtHost);
                                    vmDataSourceEditor.DesignedApp = maDesigned;
                                    vmDataSourceEditor.DataBuilder.MetaData = mMetaData;
                                    propertyGrid.BindingContext = vmDataSourceEditor;
                                    propertyGrid.Init(vmDataSourceEditor.Get());
                                    propertyGrid.Update();
                                    result.Children.Add(propertyGrid);
                                    Button button_designer = new Button()
                                    {
                                        Text = Platform.Localize(TextKind.Commit),
                                        Style = ApplicationTheme.GetStyleFor(TextKind.ListItemSecondary),
                                        IsVisible = true
                                    };
                                    result.Children.Add(button_designer);
                                    // Commit and ToolbarSubmitAction both save ov.Designer cast to
                                    // UIForm; a designer of any other type would throw
                                    // InvalidCastException when either is used.
                                    button_designer.Clicked += delegate
                                    {
                                        SaveView(viewName, (UIForm)ov.Designer);
                                    };
                                    actionAddImage.Clicked += delegate
                                    {
                                        OpenImageDialog(viewName);
                                    };
                                    ToolbarSubmitAction = delegate
                                    {
                                        SaveView(viewName, (UIForm)ov.Designer);
                                    };
                                }
                                else
                                {
                                    UIFormView uiv = new UIFormView(context);
                                    View view = uiv.Render((UIForm)ov.Designer);
                                    result.Children.Add(view);
                                }
                                // Returning here skips the AllowsTypeEditing information block for
                                // editable views.
                                return result;
                            }
                            else
                            {
                                // For theme and Result views, pending changes trigger an alert. A
                                // true answer resets the designer and clears the item's modified
                                // flag; any other answer reloads the view instead.
                                if (HasChanges())
                                {
                                    if (await UserExperience.DisplayAlert(AppStudioLocalization.Current.Get(TextKind.UnsavedData), AppStudioLocalization.Current.Get(TextKind.AskBeforeLosingUnsavedChanges), AppStudioLocalization.Current.Get(TextKind.LoseChanges), AppStudioLocalization.Current.Get(TextKind.Continue)) == true)
                                    {
                                        Reset();
                                        di.DataItem.IsModified = false;
                                    }
                                    else
                                    {
                                        // The view is reloaded by id and added back to the
                                        // designed views. If it is not found, the first designer
                                        // is added instead, and a clone of it with the generic
                                        // view type replaces both di.DataView and ov.
                                        MobileObjectView x = new MobileObjectView() { Id = ov.Id };
                                        ov = (MobileObjectView)await mtHost.DataService.Get(x);
                                        if (ov != null)
                                        {
                                            maDesigned.Views.Add(ov);
                                        }
                                        else if (designers[0] != null)
                                        {
                                            maDesigned.Views.Add(designers[0]);
                                            MobileApplicationView cldv = (MobileApplicationView)designers[0].Clone();
                                            cldv.View.Type = Constants.GenericView;
                                            di.DataView = cldv;
                                            ov = cldv;
                                        }
                                    }
                                }
                                // ov is null here only when the reload found nothing and
                                // designers[0] was null, so the page stays without a render.
                                if (ov == null)
                                {
                                    return result;
                                }
                                // Two renders are stacked: the designer form itself, then the
                                // application service's render of the same context with ov's
                                // renderer.
                                UIFormView uiv = new UIFormView(context);
                                View view = uiv.Render((UIForm)ov.Designer);
                                result.Children.Add(view);
                                view = mtHost.ApplicationService.Render(context, ov.Renderer);
                                result.Children.Add(view);
                                return result;
                            }
                        }
                    }
                }
                else
                {
                    // The application-information view gets only its name and the image action; no
                    // binding or designer is built for it.
                    var designer = new Label() { Text = viewName, Style = ApplicationTheme.GetStyleFor(TextKind.ListItemSecondary) };
                    result.Children.Add(designer);
                    actionAddImage.Clicked += delegate
                    {
                        OpenImageDialog(viewName);
                    };
                }
                // With type editing disabled, the page explains why and shows the theme designer.
                // It is bound under the advanced content key through the any-content lookup and
                // rendered disabled.
                if (!EnableFeature("AllowsTypeEditing"))
                {
                    Label label_information = new Label()
                    {
                        Text = Platform.Localize(TextKind.DesignerViewError_Information),
                        Style = ApplicationTheme.GetStyleFor(TextKind.ListItemSecondary)
                    };
                    result.Children.Add(label_information);
                    // The document goes back to di's original view here, whatever earlier binds
                    // assigned.
                    mBinder.Document = new DataDocument() { DataView = di.DataView, Id = di.Id, Revision = di.Revision, Descriptor = di.Descriptor };
                    mBinder.ApplicationService = mtHost.ApplicationService;
                    var context = new BinderContext(viewName, CurrentPage);
                    context.Content = Constants.AdvancedContent;
                    Binding.BindContext(context.ToKeyAnyContent(), di, mBinder);
                    UIFormView uiv = new UIFormView(context);
                    View view = uiv.Render(mtHost.ApplicationService.ApplicationTheme.Designer);
                    // Disabling the rendered view keeps the theme designer visible but not
                    // editable.
                    view.IsEnabled = false;
                    result.Children.Add(view);
                }
            }
            return result;
        }

        /// <summary>
        /// ConfigureAwait(false) lets the rest of the method run off the UI thread, which is why
        /// the callbacks are dispatched at the end. A cancelled pick (null file) returns with
        /// nothing changed.
        /// </summary>
        private async Task ImportImageAsync(string imageName, Action showImage, Action actionImageChanged)
        {
            var file = await imt.MobileHost.ApplicationService.UserExperience.PickSingleFileAsync(MobileImage.ImportFileContentTypes, null).ConfigureAwait(false);
            if (file == null)
            {
                return;
            }
            var image = new MobileImage() { Name = imageName };
            image.Import(file);
            // Removing by name before adding keeps one image per name: importing "logo" twice
            // leaves a single "logo" entry.
            maDesigned.Images.RemoveAll(item => item.Name == imageName);
            maDesigned.Images.Add(image);
            // Changes are saved before the callbacks are queued, so the callbacks run after the
            // saved state.
            imt.SaveChanges();
            SmartDispatcher.BeginInvoke(() =>
            {
                showImage.Invoke();
                // actionImageChanged may be null, but showImage is invoked unchecked and must be
                // supplied.
                actionImageChanged?.Invoke();
            }, false);
        }
    }
}
