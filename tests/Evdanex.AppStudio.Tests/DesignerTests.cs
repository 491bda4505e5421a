using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    public class DesignerTests
    {
        // The filter designer shows a value box, trims stored values and splits typed text by
        // the number of values an operator takes.
        [Theory]
        [InlineData(FilterConditionOperator.Today, 0)]
        [InlineData(FilterConditionOperator.InUserRoleId, 0)]
        [InlineData(FilterConditionOperator.Equal, 1)]
        [InlineData(FilterConditionOperator.LastXDays, 1)]
        [InlineData(FilterConditionOperator.Between, 2)]
        [InlineData(FilterConditionOperator.NotIn, int.MaxValue)]
        public void FilterOperatorTakesItsNumberOfValues(FilterConditionOperator op, int count)
            => Assert.Equal(count, op.GetAvailableValuesCount());
    }

    /// <summary>
    /// The designer over a definition file: it runs in the studio's own application (the offline
    /// workspace, whose "MADS:" objects the designer's records are made of) on a shown page.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class DesignerServiceTests : IDisposable
    {
        static DesignerServiceTests() => TemporaryStorageConfiguration.EnsureRegistered();

        private readonly List<string> _paths = new List<string>();

        public void Dispose()
        {
            foreach (var p in _paths.Where(p => File.Exists(p) || Directory.Exists(p)))
            {
                if (Directory.Exists(p)) Directory.Delete(p, true); else File.Delete(p);
            }
        }

        /// <summary>
        /// The studio's application as far as the designer reads it: the record of the designed
        /// application with the fields its converter fills.
        /// </summary>
        private static MobileApplication CreateStudioApplication()
        {
            MobileObjectProperty p(string name, MobileObjectType type = MobileObjectType.Text) => new MobileObjectProperty { Name = name, Type = type };
            var app = new MobileApplication
            {
                Id = Guid.Empty,
                Name = "Studio",
                Objects =
                {
                    new MobileObject
                    {
                        Name = "MADS:Application",
                        IsVirtual = true,
                        Properties =
                        {
                            p("Name"), p("Id", MobileObjectType.Guid), p("tidDescription"), p("Description"), p("BuildWarnings"),
                            p("MajorVersion", MobileObjectType.Integer), p("MinorVersion", MobileObjectType.Integer),
                            p("Copyright"), p("SupportEmail"), p("PrivacyPolicyUrl"), p("TokenSecret"), p("Language"), p("AvailableLanguages"),
                        },
                    },
                },
            };
            _ = new Evdanex.AppStudio.Model.Database.Metadata(app, null);
            return app;
        }

        /// <summary>A small definition: customers with an edit view that shows their name.</summary>
        private static MobileApplication CreateDesignedApplication()
        {
            var app = new MobileApplication
            {
                Id = Guid.NewGuid(),
                Name = "Shop",
                Objects =
                {
                    new MobileObject
                    {
                        Name = "Customer",
                        Properties =
                        {
                            new MobileObjectProperty { Name = "Id", Type = MobileObjectType.Integer, IsPrimaryKey = true },
                            new MobileObjectProperty { Name = "Name", Type = MobileObjectType.Text },
                        },
                    },
                },
            };
            var mov = new MobileObjectView { ViewType = MobileObjectViewType.Edit };
            mov.CreateAndAddDefaultViewTab().ViewSections.First().ViewItems.Add(new ViewItemData { PropertyName = "Name" });
            app.GetObject("Customer").Views.Add(mov);
            return app;
        }

        private async Task<ApplicationService> OpenStudioAsync()
        {
            var controller = new Uri("https://localhost/");
            var userName = "designer-" + Guid.NewGuid().ToString("N");
            SettingsContext.Current.InsertOrReplace(new ApplicationSettings
            {
                ControllerAddress = controller, Id = Guid.Empty, UserName = userName,
                AllowOffline = true, AllowOnline = false, IsOnline = false
            });
            var settings = SettingsContext.Current.GetApplication(controller, Guid.Empty, userName);
            Directory.CreateDirectory(settings.StoragePath);
            _paths.Add(settings.StoragePath);
            using (var fs = File.Create(ApplicationService.GetApplicationPath(settings)))
                await CreateStudioApplication().SaveAsync(fs);
            var qs = QueryString.Create().SetApplicationService(controller, Guid.Empty, userName);
            return await ApplicationService.FromPageStateAsync(qs, null, true, false, "DataItemPage");
        }

        /// <summary>Shows the start page, so the designer has a current page to report its edits to.</summary>
        private static async Task ShowPageAsync()
        {
            // The program's user experience, as the platform's start-up registers it.
            if (ServiceProvider.Instance.GetServices<IUserExperience>(false) == null)
                ServiceProvider.Instance.AddFactory<IUserExperience>(() => new Evdanex.AppStudio.Platform.Extensions.UserExperience(), false);
            if (PageState.Current != null)
                return;
            await new StudioActivity().PerformCreateAsync(null);
            for (var i = 0; i < 100 && PageState.Current == null; i++)
                await Task.Delay(50);
            Assert.NotNull(PageState.Current);
        }

        /// <summary>The activity the program is shown in, without the platform's start-up (the tests keep their own storage).</summary>
        private sealed class StudioActivity : FormsAppCompatActivity
        {
            protected override void OnCreate(Android.OS.Bundle savedInstanceState)
            {
                Forms.Init(this, savedInstanceState);
                LoadApplication(new Client.App());
            }
        }

        private static T Find<T>(Element root) where T : Element
            => root is T t ? t : ((IElementController)root).LogicalChildren.Select(Find<T>).FirstOrDefault(e => e != null);

        [Fact]
        public async Task EditsMadeInTheDesignersEditorsAreSavedToTheDefinitionFile()
        {
            await ShowPageAsync();
            var studio = await OpenStudioAsync();
            var path = Path.Combine(Path.GetTempPath(), "designed-" + Guid.NewGuid().ToString("N") + ".mcapp");
            _paths.Add(path);
            using (var fs = File.Create(path))
                await CreateDesignedApplication().SaveAsync(fs);

            var ds = await DesignerService.CreateAsync(studio, path);
            Assert.True(ds.IsSaveAllowed);
            Assert.Equal("Shop", await ds.DataItemApplication.GetStringAsync("Name"));
            var customer = ds.DesignedApplication.GetObject("Customer");
            var item = (ViewItemData)customer.GetView(MobileObjectViewType.Edit).ViewTabs[0].ViewSections[0].ViewItems[0];

            await HeadlessPlatform.InvokeAsync(() =>
            {
                var vd = new ViewDesigner(ds.MobileHost);
                var panel = new StackLayout();
                var title = vd.AppendTidEditor(panel, customer, nameof(MobileObject.tidDisplayName), "Property.ViewItem.tidDisplayName");
                Find<Entry>(title).Text = "Clients";
                var hidden = vd.AppendBooleanEditor(panel, item, nameof(ViewItemData.IsHiddenWhenEmpty), "Property.ViewItem.IsHiddenWhenEmpty");
                hidden.IsChecked = true;
            });
            await ds.SaveChangesAsync();

            MobileApplication saved;
            using (var fs = File.OpenRead(path))
                saved = await MobileApplication.LoadAsync(fs);
            var savedCustomer = saved.GetObject("Customer");
            Assert.Equal("Clients", saved.Localization.Translate(savedCustomer.tidDisplayName, ds.DesignedHost.Translator.Language));
            var savedItem = (ViewItemData)savedCustomer.GetView(MobileObjectViewType.Edit).ViewTabs[0].ViewSections[0].ViewItems[0];
            Assert.True(savedItem.IsHiddenWhenEmpty);
        }
    }
}
