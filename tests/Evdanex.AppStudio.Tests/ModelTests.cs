/*
 * Tests for the application model, all built on one small shop definition that CreateApplication
 * rebuilds fresh for each test, so no state is shared between tests. They check name lookups and
 * template paths, the findings that Validate reports for good and broken definitions, and round
 * trips through the binary format and through JSON. They also cover new data items with defaults,
 * Refresh against a generated definition, and tailoring-rule matching. A final check guards the
 * model's enums against two names sharing one value. AssertSameDefinition holds the checks that
 * both round-trip tests share.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Evdanex.AppStudio.Model;
using Newtonsoft.Json;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
	public class ModelTests
	{
		/// <summary>
		/// Two objects: Order.CustomerId references Customer (or the given object name). Customer
		/// has a list view, a navigation path to its orders and a default view with one tab, one
		/// section and two items.
		/// </summary>
		private static MobileApplication CreateApplication(string referencedObjectName = "Customer")
		{
			var customer = new MobileObject
			{
				Name = "Customer",
				tidDisplayName = "Customer",
				Properties =
				{
					new MobileObjectProperty { Name = "Id", Type = MobileObjectType.Integer, IsPrimaryKey = true },
					new MobileObjectProperty { Name = "Name", Type = MobileObjectType.Text },
				},
				ListViews = { new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Customer" } } },
				NavigationPaths =
				{
					new NavigationPath
					{
						Name = "Orders",
						ListViews = { new MobileObjectListView { Name = "OfCustomer", Query = new MobileQuery { ObjectName = "Order" } } },
					},
				},
			};

			// The default view tab comes with a section at index 0, which is where the two items
			// below go; later tests reach the same section by the same indexes.
			var view = new MobileObjectView { ViewType = MobileObjectViewType.View };
			var tab = view.CreateAndAddDefaultViewTab("Tab.Main");
			tab.ViewSections[0].ViewItems.Add(new ViewItemData("Id", 0, 0));
			tab.ViewSections[0].ViewItems.Add(new ViewItemData("Name", 1, 0));
			customer.Views.Add(view);

			var order = new MobileObject
			{
				Name = "Order",
				Properties =
				{
					new MobileObjectProperty { Name = "Id", Type = MobileObjectType.Integer, IsPrimaryKey = true },
					new MobileObjectProperty
					{
						Name = "CustomerId",
						Type = MobileObjectType.Integer,
						ReferenceInfo = new MobileObjectProperty.ReferenceMetadata
						{
							ReferencedObjects =
							{
								new MobileObjectProperty.ReferenceMetadata.ReferencedObject { ObjectName = referencedObjectName, PropertyNames = new[] { "Id" } },
							},
						},
					},
				},
			};

			// The fixed Id and Version give the round-trip tests known values to compare after
			// loading.
			return new MobileApplication
			{
				Id = new Guid("6f9c1f0e-7d3c-4b8e-9a51-2d1b0c7e4a10"),
				Name = "Shop",
				Version = new Version(1, 2),
				Objects = { customer, order },
			};
		}

		[Fact]
		public void LooksObjectsViewsPropertiesAndPathsUp()
		{
			var app = CreateApplication();

			var customer = app.GetObject("Customer");
			Assert.Same(app.Objects[0], customer);
			// GetObject throws ArgumentException for an unknown name unless its second argument is
			// false, in which case it returns null.
			Assert.Null(app.GetObject("Nobody", false));
			Assert.Throws<ArgumentException>(() => app.GetObject("Nobody"));

			var view = customer.GetView(MobileObjectViewType.View);
			Assert.NotNull(view);
			Assert.Null(customer.GetView(MobileObjectViewType.Edit));
			// View items are read through GetAllViewItems and filtered with OfType, so they come
			// back in the order they were added.
			Assert.Equal(new[] { "Id", "Name" }, view.GetAllViewItems().OfType<ViewItemData>().Select(vi => vi.PropertyName));

			Assert.Equal(MobileObjectType.Text, customer.GetProperty("Name").Type);
			Assert.Null(customer.GetProperty("Missing", false));
			// Only Id is marked IsPrimaryKey, so KeyProperties leaves out Name.
			Assert.Equal(new[] { "Id" }, customer.KeyProperties.Select(p => p.Name));

			// The final object comes from the path's list view query, which names Order, and the
			// default list view is that path's only one.
			var np = customer.GetNavigationPath("Orders");
			Assert.Equal("Order", np.GetFinalObjectInfo().Name);
			Assert.Equal("OfCustomer", np.GetDefaultListView().Name);
			// GetNavigationPath returns null for an unknown name without being asked to, unlike
			// GetObject and GetProperty.
			Assert.Null(customer.GetNavigationPath("Invoices"));
		}

		[Fact]
		public void TemplatePathsLeadBackToTheirItems()
		{
			var app = CreateApplication();
			var customer = app.GetObject("Customer");
			var view = customer.Views[0];
			var section = view.ViewTabs[0].ViewSections[0];
			var item = section.ViewItems[1];

			// Each part is one level of the definition, from the object down to a view item, plus
			// a property, a navigation path and a list view; each must map to a path and back to
			// the same instance.
			foreach (var part in new object[] { customer, view, section, item, customer.GetProperty("Name"), customer.GetNavigationPath("Orders"), customer.ListViews[0] })
			{
				var path = app.GetTemplatePath(part);
				Assert.NotNull(path);
				Assert.Same(part, app.GetTemplateItem(path));
			}

			// Each level is one item: level 1 is the object, level 2 the view.
			var itemPath = app.GetTemplatePath(item);
			Assert.Same(customer, app.GetTemplateItem(itemPath, 1));
			Assert.Same(view, app.GetTemplateItem(itemPath, 2));
			// Lookup goes by instance, not by name: an object that is not in the application has
			// no path even though its name matches one that is.
			Assert.Null(app.GetTemplatePath(new MobileObject { Name = "Customer" }));
			Assert.Null(app.GetTemplateItem("Customer/Views/Nothing"));
		}

		[Fact]
		public void ValidDefinitionHasNoFindings()
		{
			// A complete, consistent definition gives an empty list of findings.
			var mav = CreateApplication().Validate(null);

			Assert.Empty(mav.Items);
		}

		[Fact]
		public void BrokenReferenceIsReportedOnTheProperty()
		{
			// Nothing in the definition is named Client, so the reference on Order.CustomerId
			// points at nothing.
			var app = CreateApplication(referencedObjectName: "Client");

			var mav = app.Validate(null);

			var finding = Assert.Single(mav.Items);
			Assert.True(finding.IsError);
			Assert.Equal(MobileApplicationValidationCode.Missing, finding.Code);
			// The finding points at the property itself, and ObjectRoot points at the object that
			// owns it.
			Assert.Same(app.GetObject("Order").GetProperty("CustomerId"), finding.Object);
			Assert.Same(app.GetObject("Order"), finding.ObjectRoot);
		}

		[Fact]
		public void ViewItemOfAnUnknownPropertyIsAWarning()
		{
			var app = CreateApplication();
			// Customer has no Phone property, so this item refers to nothing.
			var item = new ViewItemData("Phone", 0, 1);
			app.GetObject("Customer").Views[0].ViewTabs[0].ViewSections[0].ViewItems.Add(item);

			var mav = app.Validate(null);

			var finding = Assert.Single(mav.Items);
			Assert.False(finding.IsError);
			Assert.Same(item, finding.Object);
			// A missing view item property is only a warning, so it adds nothing to ErrorsCount.
			Assert.Equal(0, mav.ErrorsCount);
		}

		[Fact]
		public void DuplicateObjectNamesAreReported()
		{
			var app = CreateApplication();
			// A second object named Order, with no properties, is added to the definition.
			app.Objects.Add(new MobileObject { Name = "Order" });

			var mav = app.Validate(null);

			// Other findings may come with the duplicate, so only the presence of a Duplicated
			// item whose message is the repeated name is checked.
			Assert.Contains(mav.Items, i => i.Code == MobileApplicationValidationCode.Duplicated && i.Message == "Order");
		}

		[Fact]
		public async Task DefinitionRoundTripsThroughTheBinarySerializer()
		{
			var app = CreateApplication();
			byte[] hash;
			byte[] data;
			using (var ms = new MemoryStream())
			{
				hash = await app.SaveAsync(ms);
				// The bytes are copied out before the stream is disposed, so the load below reads
				// exactly what was saved.
				data = ms.ToArray();
			}
			// The hash that SaveAsync returns matches the hash of the in-memory definition, and
			// the reloaded copy must give the same hash again.
			Assert.Equal(hash, await app.GetMemoryHashAsync());

			MobileApplication loaded;
			using (var ms = new MemoryStream(data))
				loaded = await MobileApplication.LoadAsync(ms);

			AssertSameDefinition(app, loaded);
			Assert.Equal(hash, await loaded.GetMemoryHashAsync());
		}

		[Fact]
		public void DefinitionRoundTripsThroughJson()
		{
			// TypeNameHandling.Auto writes type names where a value's runtime type differs from
			// the declared type, so items such as ViewItemData come back as the same types.
			var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
			var app = CreateApplication();

			var loaded = JsonConvert.DeserializeObject<MobileApplication>(JsonConvert.SerializeObject(app, settings), settings);

			AssertSameDefinition(app, loaded);
		}

		[Fact]
		public async Task NewRecordHasTheObjectsPropertiesAndDefaults()
		{
			var app = CreateApplication();
			var customer = app.GetObject("Customer");
			var name = customer.GetProperty("Name");
			// With Constant as the source, the default value is taken from SerializedDefaultValue.
			name.DefaultValueSource = DefaultValueSource.Constant;
			name.SerializedDefaultValue = "Anonymous";

			var di = await customer.CreateDataItemAsync();

			Assert.Same(customer, di.MobileObject);
			Assert.True(di.IsCreated);
			// The new item carries every property of the object, in declaration order, and Name
			// holds the constant default.
			Assert.Equal(new[] { "Id", "Name" }, di.PropertyNames);
			Assert.Equal("Anonymous", await di.GetStringAsync("Name"));
		}

		[Fact]
		public void RefreshFromTheDataSourceKeepsTheDesign()
		{
			var designed = CreateApplication();
			var generated = CreateApplication();
			// The generated copy differs in three ways: an extra Email property, no views, and an
			// extra Invoice object.
			generated.GetObject("Customer").Properties.Add(new MobileObjectProperty { Name = "Email", Type = MobileObjectType.Text });
			generated.GetObject("Customer").Views.Clear();
			generated.Objects.Add(new MobileObject { Name = "Invoice" });
			var view = designed.GetObject("Customer").Views.Single();

			// addMissing brings in Invoice, and keepDesign keeps the designed views that the
			// generated copy lacks; the call returns true because something changed.
			Assert.True(designed.Refresh(generated, new[] { "Customer", "Invoice" }, addMissing: true, keepDesign: true));

			var customer = designed.GetObject("Customer");
			Assert.Equal(new[] { "Id", "Name", "Email" }, customer.Properties.Select(p => p.Name));
			// The view is the same instance, not a copy, so the design survives the refresh.
			Assert.Same(view, customer.Views.Single());
			Assert.NotNull(designed.GetObject("Invoice", false));
			// After the first refresh, Customer already matches the generated properties and the
			// views it lacks are kept by design, so a second refresh reports no change.
			Assert.False(designed.Refresh(generated, new[] { "Customer" }, addMissing: true, keepDesign: true));
		}

		/// <summary>
		/// A rule is a list of Key:Value pairs separated by semicolons, and a key that repeats
		/// lists alternatives. For example, Size:Medium;Size:Large matches Medium but not Small. An
		/// empty rule matches any frame, and a rule key missing from the frame fails the match.
		/// </summary>
		[Theory]
		[InlineData("Platform:Android;Size:Small", "", true)]
		[InlineData("Platform:Android;Size:Small", "Platform:Android", true)]
		[InlineData("Platform:Android;Size:Small", "Platform:iOS", false)]
		[InlineData("Platform:iOS;Size:Medium", "Platform:iOS;Size:Medium;Size:Large", true)]
		[InlineData("Platform:iOS;Size:Small", "Platform:iOS;Size:Medium;Size:Large", false)]
		[InlineData("Platform:iOS", "Platform:iOS;Size:Small", false)]
		public void TailoringRuleNeedsEveryKeyWithOneOfItsValues(string frameProperties, string rule, bool expected)
		{
			Assert.Equal(expected, MobileApplication.IsTailoringRuleMatch(frameProperties, rule));
		}

		/// <summary>
		/// The binary serializer reads the enums of definitions in older formats by name, through a
		/// map from each value's name to the value, which fails when two names share one value.
		/// </summary>
		[Fact]
		public void EveryEnumValueOfTheDefinitionHasOneName()
		{
			// This covers enums declared in the model namespace or nested in its types, leaving
			// out [Flags] enums.
			var enums = typeof(MobileApplication).Assembly.GetTypes()
				.Where(t => t.IsEnum && (t.Namespace == typeof(MobileApplication).Namespace || t.DeclaringType?.Namespace == typeof(MobileApplication).Namespace) && !t.IsDefined(typeof(FlagsAttribute), false));
			foreach (var type in enums)
			{
				var values = Enum.GetValues(type).Cast<object>().ToList();
				// Enum.GetValues returns one entry per declared name, but ToString gives a shared
				// value a single name. Two names for one value therefore collapse under Distinct,
				// and the count drops below the number of values.
				Assert.True(values.Select(v => v.ToString()).Distinct().Count() == values.Count, type.FullName);
			}
		}

		/// <summary>
		/// Spot-checks the loaded definition: ids, the object order, and one example each of a
		/// property, a key, a navigation path, view items and a reference.
		/// </summary>
		private static void AssertSameDefinition(MobileApplication expected, MobileApplication actual)
		{
			Assert.Equal(expected.Id, actual.Id);
			Assert.Equal(expected.Version, actual.Version);
			Assert.Equal(expected.Objects.Select(o => o.Name), actual.Objects.Select(o => o.Name));
			var customer = actual.GetObject("Customer");
			Assert.Equal(MobileObjectType.Text, customer.GetProperty("Name").Type);
			Assert.True(customer.GetProperty("Id").IsPrimaryKey);
			Assert.Equal("Order", customer.GetNavigationPath("Orders").GetFinalObjectInfo().Name);
			var items = customer.GetView(MobileObjectViewType.View).GetAllViewItems().OfType<ViewItemData>().Select(vi => vi.PropertyName);
			Assert.Equal(new[] { "Id", "Name" }, items);
			Assert.Equal("Customer", actual.GetObject("Order").GetProperty("CustomerId").ReferenceInfo.ReferencedObjects.Single().ObjectName);
		}
	}
}
