/*
 * Tests the shipped Orders application from the data store up to the screens, workflows and
 * reports. Most tests install the shipped definition under a fresh id, store customers and orders
 * through the installed service, and then drive a page or a workflow JSON. Workflow variables are
 * passed as a scope dictionary whose keys the JSON refers to. One test starts a real server and
 * logs on over loopback. Another loads the store twice from one temporary folder to compare what
 * survives. The "ApplicationServices" collection keeps these tests from running in parallel with
 * other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.ControllerServer;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static Evdanex.AppStudio.Tests.ClientViewsTests;
using static Evdanex.AppStudio.Tests.ClientViewsTests.Phone;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// The controller stand-in's shipped "Orders" as the jobs read it: printing, lists, a customer's orders, and a
    /// store that outlives a restart.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class OrdersDefinitionTests
    {
        /// <summary>
        /// The static constructor runs once, before the first test of this class touches any
        /// storage.
        /// </summary>
        static OrdersDefinitionTests() => TemporaryStorageConfiguration.EnsureRegistered();

        /// <summary>The shipped definition installed locally, as the log-on leaves it.</summary>
        private static async Task<(QueryString Query, ApplicationService Service)> InstallShippedAsync()
        {
            MobileApplication app;
            // The stream is disposed right after the definition is parsed, so the file isn't held
            // open while the test runs.
            using (var s = File.OpenRead(Path.Combine(Program.DefaultDefinitionFolder, ControllerStore.ApplicationFileName)))
                app = await MobileApplication.LoadAsync(s);
            // A new id per call keeps each installation separate from those made by earlier tests
            // in the same run.
            app.Id = Guid.NewGuid();
            return await ClientViewsTests.InstallAsync(app);
        }

        /// <summary>
        /// Stores a customer and an order that names it, opens the order's page and presses Print.
        /// It then checks that the printed HTML holds both the order's number and the customer's
        /// name.
        /// </summary>
        [Fact]
        public async Task TheMenusPrintItemWritesAnOrdersCustomerThroughItsReferenceView()
        {
            var (qs, service) = await InstallShippedAsync();
            await StoreAsync(service, "Customer", ("Name", "Kappa Paper"), ("City", "Turku"));
            var order = await StoreAsync(service, "Order", ("Number", "K-7"), ("Customer", "Kappa Paper"));
            await qs.SetDataItemAsync(order);
            // The predicate returns null until the page's texts include the order number, so
            // navigation waits for the loaded item rather than an empty page.
            var page = await NavigateAsync<DataItemPage, DataItemPage>(qs, p => Texts(p).Contains("K-7") ? p : null);
            // The main activity is created on the headless platform's thread before the button is
            // pressed.
            await HeadlessPlatform.InvokeAsync(() => new ObriNo.Droid.MainActivity());
            var started = new List<Android.Content.Intent>();
            void onStarted(Android.Content.Intent i) => started.Add(i);
            // ActivityStarted is static, so the handler is removed in the finally block; otherwise
            // later tests would keep adding intents to this list.
            Android.Content.Context.ActivityStarted += onStarted;
            try
            {
                // WaitForAsync keeps polling while the lambda returns null, so this waits until a
                // button whose texts include "Print" exists.
                var printItem = await WaitForAsync(() => Descendants(page).OfType<MobileButton>().FirstOrDefault(b => Texts(b).Contains("Print")));
                await HeadlessPlatform.InvokeAsync(() => printItem.Command.Execute(null));
                // Waiting for at least one started intent marks the print as finished before the
                // HTML file is read.
                await WaitForAsync(() => started.Count > 0 ? started : null);
            }
            finally
            {
                Android.Content.Context.ActivityStarted -= onStarted;
            }

            // The order's own values from its Form view, its customer's through the Reference view.
            var html = File.ReadAllText(Path.Combine(service.StoragePath, "print.html"));
            Assert.Contains("K-7", html);
            Assert.Contains("Kappa Paper", html);
        }

        /// <summary>
        /// Stores the two customers out of alphabetical order by city, then switches the list to
        /// its "By city" view.
        /// </summary>
        [Fact]
        public async Task TheCustomerListByCityShowsItsRowsInCityOrder()
        {
            var (qs, service) = await InstallShippedAsync();
            await StoreAsync(service, "Customer", ("Name", "Oslo Oils"), ("City", "Oslo"));
            await StoreAsync(service, "Customer", ("Name", "Bern Bikes"), ("City", "Bern"));
            // Setting Name to "Customer" points the query string at the Customer list.
            var list = await NavigateAsync<ListPage, ListPage>(qs.SetValue("Name", "Customer"), p => Texts(p).Contains("Oslo Oils") ? p : null);
            var views = await WaitForAsync(() => Descendants(list).OfType<Xamarin.Forms.Picker>().FirstOrDefault(p => p.Items.Contains("By city")));
            // Changing the picker goes through the headless platform's invoke so the selection
            // runs where the UI expects it.
            await HeadlessPlatform.InvokeAsync(() => views.SelectedIndex = views.Items.IndexOf("By city"));

            // The rows stand in the list view's order, Bern before Oslo.
            await WaitForAsync(() => Texts(list).Where(t => t.EndsWith("Bikes") || t.EndsWith("Oils")).SequenceEqual(new[] { "Bern Bikes", "Oslo Oils" }) ? list : null);
        }

        /// <summary>
        /// Runs the Report workflow twice against one customer. The first run returns HTML; the
        /// second passes a PDF form as the template and reads back its fields.
        /// </summary>
        [Fact]
        public async Task AWorkflowsReportsWriteACustomersValuesFromTheShippedPrintViewAndIntoAPdfTemplatesFields()
        {
            var (_, service) = await InstallShippedAsync();
            var customer = await StoreAsync(service, "Customer", ("Name", "Fjord Fish"), ("City", "Bergen"));
            // "c" and "t" are the names the workflow JSON uses in Root and in the template
            // expression's Content.
            var scope = new Dictionary<string, object> { ["c"] = customer, ["t"] = PdfForm("Name", "City", "Note") };

            // Without a Format, the Report returns a string of HTML.
            var html = (string)await service.MobileHost.ExecuteWorkflowAsync(@"{""Type"":""Report"",""Name"":""Print"",""Root"":""c""}", scope);
            Assert.Contains("Fjord Fish", html);
            Assert.Contains("Bergen", html);

            // The fields named after properties are filled and read-only; Note, no property of Customer, stays empty and writable.
            var pdf = (byte[])await service.MobileHost.ExecuteWorkflowAsync(
                @"{""Type"":""Report"",""Name"":""Document"",""Root"":""c"",""Format"":""application/pdf"",""Template"":{""Type"":""Expression"",""Content"":""t""}}", scope);
            // Each field is keyed by its /T name and maps to its /V value and bit 1 of /Ff, which
            // is the read-only flag in a PDF form. For example, an untouched field with no flags
            // gives ("", 0).
            var fields = ((PdfArray)PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).AcroForm.Fields).Elements.Items
                .Select(i => ((PdfReference)i).Value as PdfDictionary).ToDictionary(f => f.Elements.GetString("/T"), f => (f.Elements.GetString("/V"), f.Elements.GetInteger("/Ff") & 1));
            // Both fields named after Customer properties must come back filled and with the
            // read-only bit set.
            Assert.Equal(("Fjord Fish", 1), fields["Name"]);
            Assert.Equal(("Bergen", 1), fields["City"]);
            Assert.Equal(("", 0), fields["Note"]);
        }

        /// <summary>
        /// Builds a minimal workbook by hand that holds a calcChain part, listed both in the
        /// content types and in the workbook's relationships. It then checks that the report output
        /// drops the part and every reference to it.
        /// </summary>
        [Fact]
        public async Task AWorkbookReportOfATemplateWithACalculationChainNamesOnlyPartsItHolds()
        {
            var (_, service) = await InstallShippedAsync();
            var customer = await StoreAsync(service, "Customer", ("Name", "Delta Dairy"), ("City", "Odense"));
            // rel ends with '/', so it can be used as a prefix for relationship Types. It is
            // trimmed for the xmlns:r namespace on the workbook element.
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
            // The archive is opened with leaveOpen set, and disposing it writes the central
            // directory. ToArray is therefore called only after the using block, on a complete
            // zip.
            var template = new MemoryStream();
            using (var zip = new ZipArchive(template, ZipArchiveMode.Create, true))
                foreach (var (name, xml) in new[] {
                    ("[Content_Types].xml", @"<Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types""><Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/><Default Extension=""xml"" ContentType=""application/xml""/>"
                        + @"<Override PartName=""/xl/workbook.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml""/><Override PartName=""/xl/worksheets/sheet1.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml""/>"
                        + @"<Override PartName=""/xl/sharedStrings.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml""/><Override PartName=""/xl/calcChain.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.calcChain+xml""/></Types>"),
                    ("_rels/.rels", $@"<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships""><Relationship Id=""rId1"" Type=""{rel}officeDocument"" Target=""xl/workbook.xml""/></Relationships>"),
                    ("xl/workbook.xml", $@"<workbook xmlns=""{main}"" xmlns:r=""{rel.TrimEnd('/')}""><sheets><sheet name=""Sheet1"" sheetId=""1"" r:id=""rId1""/></sheets></workbook>"),
                    ("xl/_rels/workbook.xml.rels", $@"<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships""><Relationship Id=""rId1"" Type=""{rel}worksheet"" Target=""worksheets/sheet1.xml""/>"
                        + $@"<Relationship Id=""rId2"" Type=""{rel}sharedStrings"" Target=""sharedStrings.xml""/><Relationship Id=""rId3"" Type=""{rel}calcChain"" Target=""calcChain.xml""/></Relationships>"),
                    ("xl/worksheets/sheet1.xml", $@"<worksheet xmlns=""{main}""><sheetData><row r=""1""><c r=""A1""><f>1+1</f><v>2</v></c></row></sheetData></worksheet>"),
                    ("xl/sharedStrings.xml", $@"<sst xmlns=""{main}"" count=""0"" uniqueCount=""0""/>"),
                    ("xl/calcChain.xml", $@"<calcChain xmlns=""{main}""><c r=""A1"" i=""1""/></calcChain>") })
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                        w.Write(xml);
            // The template bytes go into the scope under "t", the name the Template expression
            // reads.
            var scope = new Dictionary<string, object> { ["c"] = customer, ["t"] = template.ToArray() };

            // The workbook content type constant makes the Report produce a workbook from the
            // template.
            var xlsx = (byte[])await service.MobileHost.ExecuteWorkflowAsync(
                @"{""Type"":""Report"",""Name"":""Document"",""Root"":""c"",""Format"":""" + DocumentBuilder.ContentTypeOfficeOpenXmlWorkbook + @""",""Template"":{""Type"":""Expression"",""Content"":""t""}}", scope);
            using (var zip = new ZipArchive(new MemoryStream(xlsx)))
            {
                // The calculation chain is dropped, and neither the content types nor the workbook's relationships name it any more.
                XDocument Read(string name) { using (var s = zip.GetEntry(name).Open()) return XDocument.Load(s); }
                // GetEntry returns null for a part that isn't in the archive.
                Assert.Null(zip.GetEntry("xl/calcChain.xml"));
                // Override PartNames start with '/', and zip entry names don't. "/xl/workbook.xml"
                // is looked up as "xl/workbook.xml", so every listed override must name a part
                // that exists.
                Assert.All(Read("[Content_Types].xml").Root.Elements().Where(e => e.Name.LocalName == "Override"), o => Assert.NotNull(zip.GetEntry(o.Attribute("PartName").Value.TrimStart('/'))));
                // Workbook relationship targets are relative to xl/. "worksheets/sheet1.xml" is
                // checked as "xl/worksheets/sheet1.xml".
                Assert.All(Read("xl/_rels/workbook.xml.rels").Root.Elements(), r => Assert.NotNull(zip.GetEntry("xl/" + r.Attribute("Target").Value)));
            }
        }

        /// <summary>A one-page PDF form with a text field of each name.</summary>
        private static byte[] PdfForm(params string[] names)
        {
            // Each field dictionary is both the form field and its widget annotation, so one array
            // serves as the page's /Annots and the form's /Fields.
            var doc = new PdfDocument();
            var page = doc.AddPage();
            var fields = new PdfArray(doc);
            foreach (var name in names)
            {
                var field = new PdfDictionary(doc);
                field.Elements["/FT"] = new PdfName("/Tx");
                field.Elements["/T"] = new PdfString(name);
                field.Elements["/Subtype"] = new PdfName("/Widget");
                // Each field sits 40 points below the one before it, using the count of fields
                // already added. The first spans y 700 to 720, the second 660 to 680, and the
                // third 620 to 640.
                field.Elements["/Rect"] = new PdfArray(doc, new PdfInteger(100), new PdfInteger(700 - 40 * fields.Elements.Count), new PdfInteger(400), new PdfInteger(720 - 40 * fields.Elements.Count));
                // Registering the dictionary as an indirect object gives it the Reference that is
                // added to the array. The test later reads the fields back through these
                // references.
                doc.Internals.AddObject(field);
                fields.Elements.Add(field.Reference);
            }
            page.Elements["/Annots"] = fields;
            var form = new PdfDictionary(doc);
            form.Elements["/Fields"] = fields;
            // The form is attached to the catalog's /AcroForm entry, which the reader in the test
            // later looks up.
            doc.Internals.Catalog.Elements["/AcroForm"] = form;
            var s = new MemoryStream();
            doc.Save(s);
            return s.ToArray();
        }

        /// <summary>
        /// Starts a server and logs on, then checks that reading a customer's Orders path online
        /// returns only that customer's orders. It then moves one order with Relation and SetParent
        /// workflows and watches the server's store change.
        /// </summary>
        [Fact]
        public async Task ACustomersOrdersAreItsOwnOnlineAndRelationAndSetParentMoveThem()
        {
            var root = MobileHost.Configuration.StorageRootDirectory;
            // The storage root is created only when one is configured; an empty or null root is
            // left alone.
            if (!string.IsNullOrEmpty(root))
                Directory.CreateDirectory(root);
            // Port 0 lets the operating system pick a free port, and the bound address is read
            // back from server.Urls at log-on.
            var server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            var store = (ControllerStore)server.Services.GetService(typeof(ControllerStore));
            await server.StartAsync();
            ApplicationService service = null;
            try
            {
                // service stays null if log-on throws, which is why the cleanup uses a
                // null-conditional call.
                service = await ControllerServerTests.LogOnAsDemoAsync(new Uri(server.Urls.First() + "/"), ShippedDefinition.ApplicationId);
                var mh = service.MobileHost;
                var customers = await mh.Data.GetAllDataAsync(new MobileQuery { ObjectName = "Customer" });
                // Single throws unless exactly one customer has this name. Result waits
                // synchronously for each name read.
                var alpine = customers.Single(c => c.GetStringAsync("Name").Result == "Alpine Foods");
                var baltic = customers.Single(c => c.GetStringAsync("Name").Result == "Baltic Tools");
                // The same navigation path object is used to read the children of both customers.
                var orders = alpine.MobileObject.GetNavigationPath("Orders");

                // The path's children read online are the customer's own orders.
                var order = Assert.Single(await mh.Data.GetChildrenAsync(alpine, orders));
                // The other customer has no orders under the same path.
                Assert.Empty(await mh.Data.GetChildrenAsync(baltic, orders));

                // Relation links the order to another customer and unlinks it; SetParent sets it again.
                ICollection<object> Held() => store.Records.Values.Single(r => r.Values.Values.Contains("A-1")).Values.Values;
                var scope = new Dictionary<string, object> { ["o"] = order, ["a"] = alpine, ["b"] = baltic };
                await mh.ExecuteWorkflowAsync(@"{""Type"":""Relation"",""Name"":""Orders"",""Parent"":""b"",""Link"":""o""}", scope);
                // The lambda returns null until the store shows the new customer, so the wait
                // lasts until the server has applied the link.
                await WaitForAsync(() => Held().Contains("Baltic Tools") ? order : null);
                await mh.ExecuteWorkflowAsync(@"{""Type"":""Relation"",""Name"":""Orders"",""Parent"":""b"",""Unlink"":""o""}", scope);
                // The condition is inverted here: the wait ends once "Baltic Tools" is gone from
                // the record.
                await WaitForAsync(() => Held().Contains("Baltic Tools") ? null : order);
                await mh.ExecuteWorkflowAsync(@"{""Type"":""SetParent"",""Name"":""o"",""Parent"":""a"",""Path"":""Orders""}", scope);
                await WaitForAsync(() => Held().Contains("Alpine Foods") ? order : null);
            }
            finally
            {
                // The connection monitor is stopped before the server shuts down.
                service?.Connection.StopConnectionMonitor();
                await server.StopAsync();
                await server.DisposeAsync();
            }
        }

        /// <summary>
        /// Extends the shipped Customer and Order with the extra properties a ZusZla document
        /// needs, and configures one document service. It then runs its Create action for a
        /// customer and reads the XML written into that customer's order.
        /// </summary>
        [Fact]
        public async Task ADocumentEditorWritesTheZusZlaDocumentOfACustomersOrders()
        {
            MobileApplication app;
            using (var s = File.OpenRead(Path.Combine(Program.DefaultDefinitionFolder, ControllerStore.ApplicationFileName)))
                app = await MobileApplication.LoadAsync(s);
            app.Id = Guid.NewGuid();
            // The customer (a reference to itself) stands for each person of the document; its orders are its items.
            var (customer, order) = (app.GetObject("Customer"), app.GetObject("Order"));
            // Self reuses the reference info of Order.Customer, so a customer can refer to a
            // customer.
            customer.Properties.Add(new MobileObjectProperty { Name = "Self", Type = MobileObjectType.Text, ReferenceInfo = order.GetProperty("Customer").ReferenceInfo });
            foreach (var (mo, name, type) in new[] { (customer, "Since", MobileObjectType.DateTime), (customer, "Nip", MobileObjectType.Text), (order, "Position", MobileObjectType.Integer),
                (order, "Since", MobileObjectType.DateTime), (order, "Ref", MobileObjectType.Text), (order, "Codes", MobileObjectType.Text), (order, "Xml", MobileObjectType.Text), (order, "XmlCopy", MobileObjectType.Text) })
                mo.Properties.Add(new MobileObjectProperty { Name = name, Type = type });
            // Several person fields are mapped to the same few properties, so one customer fills
            // every person of the document.
            var person = new EntityConfiguration { ExternalId = "Nip", FirstName = "Name", LastName = "City", NIP = "Nip", InsuranceCompany = "City", NumerPrawaWykonywaniaZawodu = "Nip", DateOfBirth = "Since" };
            person.ContactConfiguration.HouseNo = "Nip";
            app.DocumentServiceConfigurations.Add(new DocumentServiceConfiguration { Id = "Zla", Gateway = DocumentGateway.ZusZla, Document = new DocumentConfiguration {
                Query = new MobileQuery { ObjectName = "Customer" }, Date = "Since", Recipient = "Self", Issuer = "Self", PersonAuthorizedToIssue = "Self", Payer = "Self", PlaceOfIssue = "Self",
                RecipientConfiguration = person, IssuerConfiguration = person, PersonAuthorizedToIssueConfiguration = person, PayerConfiguration = person, SubjectPersonConfiguration = person, Items = "Orders",
                ItemConfiguration = new DocumentItemConfiguration { Position = "Position", EffectiveDate = "Since", ExternalId = "Ref", Unit = "Codes", Document = "Xml", DocumentCopy = "XmlCopy" } } });
            var (_, service) = await ClientViewsTests.InstallAsync(app);
            // Self holds the customer's own name so that the reference resolves back to this
            // customer.
            var lima = await StoreAsync(service, "Customer", ("Name", "Lima Labs"), ("City", "Lublin"), ("Self", "Lima Labs"), ("Since", DateTime.Today), ("Nip", "5260001246"));
            var l1 = await StoreAsync(service, "Order", ("Number", "L-1"), ("Customer", "Lima Labs"), ("Position", 1), ("Since", DateTime.Today), ("Ref", "Z1;Z2"), ("Codes", "A"));

            // The Source expression "c" resolves to the customer given in the scope.
            await service.MobileHost.ExecuteWorkflowAsync(@"{""Type"":""DocumentEditor"",""Name"":""Zla"",""Action"":""Create"",""Source"":{""Type"":""Expression"",""Content"":""c""}}", new Dictionary<string, object> { ["c"] = lima });
            // The order is read again by its id so the test sees the Xml value the editor stored,
            // not the copy held from before.
            var xml = await (await service.MobileHost.Data.GetDataItemAsync(l1.Id)).GetStringAsync("Xml");
            Assert.StartsWith("<?xml", xml);
            // FirstName maps to Name and LastName to City, so both values are expected side by
            // side.
            Assert.Contains("<p2>Lima Labs</p2><p3>Lublin</p3>", xml);
        }

        /// <summary>
        /// Adds a record to a store, loads a second store from the same folder, and compares the
        /// two.
        /// </summary>
        [Fact]
        public async Task TheStoreKeepsItsRecordsAndLastIdAcrossARestart()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every run gets its own folder
            // name.
            var data = Path.Combine(Path.GetTempPath(), "orders-store-" + Guid.NewGuid().ToString("N"));
            try
            {
                var store = await ControllerStore.LoadAsync(Program.DefaultDefinitionFolder, data);
                var added = await store.AddRecordAsync("Customer", new Dictionary<string, string> { ["Name"] = "Echo Foods", ["City"] = "Oslo" });

                // Loading again from the same data folder plays the part of a restart; only what
                // was written to disk can appear here.
                var restarted = await ControllerStore.LoadAsync(Program.DefaultDefinitionFolder, data);
                Assert.Equal(store.Records.Count, restarted.Records.Count);
                Assert.Contains("Echo Foods", restarted.Records[added.Id].Values.Values);
                // The version must survive as well as the values.
                Assert.Equal(added.Version, restarted.Records[added.Id].Version);
                // An id is never handed out twice.
                Assert.True(restarted.NewId() > added.Id);
            }
            finally
            {
                // The folder and everything written into it are deleted whether or not the asserts
                // pass.
                Directory.Delete(data, true);
            }
        }
    }
}
