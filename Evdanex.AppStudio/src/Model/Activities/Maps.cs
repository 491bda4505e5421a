/*
 * Maps is an activity that first branches on its Name (the provider) and then on the value of its
 * Action binding. It returns null after opening a search URL, a Location from geocoding, or a map
 * page as an HTML string. Each input is read from a named binding through ExecuteAsync or
 * GetObjectSourceAsync at the moment it is needed. Map pages are built by plain string Replace on
 * the templates below. The MarkersProvider binding decides between the widget page and a generic
 * marker page. The generic page is built from DataItems that carry a MapBinding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions.Text;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using NLog;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.API)]
    public class Maps : Activity
    {
        #region Constants

        /// <summary>
        /// These provider names are matched exactly against the activity Name in OnExecuteAsync;
        /// any other name throws "Unknown provider".
        /// </summary>
        public const string ProviderGoogleMapsUrls = "GoogleMapsURLs";
        public const string ProviderGoogleMaps = "GoogleMaps";
        public const string ProviderOpenStreetMap = "OpenStreetMap";

        /// <summary>
        /// Which action is valid depends on the provider: only Search for URLs, Geocode or
        /// GetMapHtml for GoogleMaps, and only GetMapHtml for OpenStreetMap.
        /// </summary>
        public const string ActionSearch = "Search";
        public const string ActionGeocode = "Geocode";
        public const string ActionGetMapHtml = "GetMapHtml";

        /// <summary>
        /// This is the MarkersProvider value that selects the widget page; any other non-null value
        /// throws.
        /// </summary>
        public const string MarkersProviderInPost = "InPost";

        /// <summary>
        /// These fragments are joined with ",\n" and placed in the {InitMap} slot of the widget
        /// template, the key first and then the default location.
        /// </summary>
        private const string InPostInitMapLocation = "defaultLocation: [{Latitude}, {Longitude}]";
        private const string InPostInitMapGoogleKey = "googleKey: {ApiKey}";
        /// <summary>
        /// BuildInPostMapHtmlAsync fills {MapType}, {SearchType}, {InitMap} and {Action}; the
        /// widget callback receives the chosen point and runs the {Action} statement with it in
        /// scope.
        /// </summary>
        private const string InPostMapsHtmlTemplate = @"<!DOCTYPE html>
<html>
	<head>
		<meta charset=""utf-8"" />
		<script async src=""https://geowidget.easypack24.net/js/sdk-for-javascript.js""></script>
		<link rel=""stylesheet"" type=""text/css"" href=""https://geowidget.easypack24.net/css/easypack.css"">
        <style type=""text/css"">
          /* Optional: Makes the sample page fill the window. */
          html,
          body {
            height: 100%;
            width: 100%;
            margin: 0;
            padding: 0;
          }
        </style>
		<script type=""text/javascript"">
			window.easyPackAsyncInit = function () {
				easyPack.init({
                    mapType: '{MapType}',
                    searchType: '{SearchType}',
                    map: {
                        {InitMap}
                    }
                });
				var map = easyPack.mapWidget('easypack-map', function(point) {
					{Action};
				});
			};
		</script>
	</head>

	<body>
	  <div id=""easypack-map""></div>
	</body>
</html>"; // NOI18N

        /// <summary>
        /// BuildJsPoint fills this with invariant-culture decimals, so 52.23 and 21.01 give "{ lat:
        /// 52.23, lng: 21.01 }".
        /// </summary>
        private const string MapsJsPoint = "{ lat: {Latitude}, lng: {Longitude} }";
        /// <summary>
        /// Counter makes each variable name unique (marker0, marker1, ...) so later click listeners
        /// can refer to it, and every marker extends latlngbounds, which the centering code
        /// appended at the end relies on.
        /// </summary>
        private const string MapsJsMarker = @"const marker{Counter} = new google.maps.Marker({position: {Point}, map, title: {Name}, label: {Label}, icon: {Icon} }); latlngbounds.extend({Point});";

        /// <summary>
        /// The generated marker statements are placed inside initMap after map, latlngbounds and
        /// infoWindow are declared, so they may use all three; {CenterPoint} is only the initial
        /// center.
        /// </summary>
        private const string MapsHtmlTemplate = @"<!DOCTYPE html>
<html>
  <head>
    <title>Simple Markers</title>
    <script src=""https://polyfill.io/v3/polyfill.min.js?features=default""></script>
    <script
      src=""https://maps.googleapis.com/maps/api/js?key={ApiKey}&callback=initMap&libraries=&v=weekly""
      defer
    ></script>
    <style type=""text/css"">
      /* Always set the map height explicitly to define the size of the div
       * element that contains the map. */
      #map {
        height: 100%;
      }

      /* Optional: Makes the sample page fill the window. */
      html,
      body {
        height: 100%;
        margin: 0;
        padding: 0;
      }
    </style>
    <script>
      function initMap() {
        const map = new google.maps.Map(document.getElementById(""map""), {
          zoom: 10, // city
          center: {CenterPoint},
        });
        //Create LatLngBounds object.
        var latlngbounds = new google.maps.LatLngBounds();

        // Create an info window to share between markers.
        const infoWindow = new google.maps.InfoWindow();

        {MapsJsMarkers}
      }
    </script>
  </head>
  <body>
    <div id=""map""></div>
  </body>
</html>";

        #endregion

        #region Enums

        /// <summary>
        /// Provider names, and for each provider the actions that OnExecuteAsync accepts for it.
        /// </summary>
        public static string[] Providers = { ProviderGoogleMapsUrls, ProviderGoogleMaps, ProviderOpenStreetMap };

        public static string[] ActionsGoogleMapsUrls = { ActionSearch };
        public static string[] ActionsGoogleMaps = { ActionGeocode, ActionGetMapHtml };
        public static string[] ActionsOpenStreetMap = { ActionGetMapHtml };

        public static string[] MarkersProviders = { MarkersProviderInPost };

        #endregion

        #region Properties

        /// <summary>
        /// This stores the action as a text property and returns null when unset; OnExecuteAsync
        /// does not use this getter but evaluates the Action binding.
        /// </summary>
        public string Action
        {
            get => GetSimpleProperty(nameof(Action))?.SerializedValue;
            set => SetSimpleProperty(nameof(Action), value, MobileObjectType.Text);
        }

        #endregion

        #region Methods

        /// <summary>
        /// The names of the added bindings must match the strings passed to ExecuteAsync and
        /// GetObjectSourceAsync below, so renaming one means renaming both places.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new[]
            {
                new ActivityBinding(nameof(Name), 0, int.MaxValue, true),
                new ActivityBinding(nameof(Action), 0, int.MaxValue, true),
                new ActivityBinding("PlaceId"),
                new ActivityBinding("PlaceName"),
                new ActivityBinding("Latitude"),
                new ActivityBinding("Longitude"),
                new ActivityBinding("Street"),
                new ActivityBinding("HouseNo"),
                new ActivityBinding("PostalCode"),
                new ActivityBinding("City"),
                new ActivityBinding("StateOrProvince"),
                new ActivityBinding("Country"),
                new ActivityBinding("Markers"),
                new ActivityBinding("ApiKey"),
                new ActivityBinding("MarkersProvider"),
                new ActivityBinding("ActionMenuName"),
                new ActivityBinding("DefaultLocation")
            });
        }

        /// <summary>
        /// Results differ by path: null for the URL search, a Location for geocoding, and an HTML
        /// string for map pages; an unknown provider or action throws an Exception containing the
        /// value.
        /// </summary>
        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            // The provider comes from the Name property itself, not from a binding.
            string provider = Name;
            switch (provider)
            {
                case ProviderGoogleMapsUrls:
                    #region GoogleMapUrl
                    {
                        // A non-string result becomes null through "as", falls to the default case
                        // and throws "Unknown action: ".
                        string action = await ExecuteAsync(nameof(Action), context).ConfigureAwait(false) as string;
                        switch (action)
                        {
                            case ActionSearch:
                                {
                                    // The coordinates are kept as object so that a null can be
                                    // detected before Convert.ToDecimal, which accepts numeric
                                    // values or numeric strings.
                                    object oLatitude = await ExecuteAsync("Latitude", context).ConfigureAwait(false);
                                    object oLongitude = await ExecuteAsync("Longitude", context).ConfigureAwait(false);
                                    string placeId = await ExecuteAsync("PlaceId", context).ConfigureAwait(false) as string;
                                    string placeName = await ExecuteAsync("PlaceName", context).ConfigureAwait(false) as string;
                                    string country = await ExecuteAsync("Country", context).ConfigureAwait(false) as string;
                                    string stateOrProvince = await ExecuteAsync("StateOrProvince", context).ConfigureAwait(false) as string;
                                    string city = await ExecuteAsync("City", context).ConfigureAwait(false) as string;
                                    string postalCode = await ExecuteAsync("PostalCode", context).ConfigureAwait(false) as string;
                                    string street = await ExecuteAsync("Street", context).ConfigureAwait(false) as string;
                                    string houseNo = await ExecuteAsync("HouseNo", context).ConfigureAwait(false) as string;

                                    StringBuilder query = new StringBuilder();

                                    // This joins non-empty parts with ", " and skips null or empty
                                    // ones, so missing fields leave no empty separators.
                                    void AppendQueryPart(string p)
                                    {
                                        if (string.IsNullOrEmpty(p))
                                            return;
                                        if (query.Length > 0)
                                            query.Append(", ");
                                        query.Append(p);
                                    }

                                    // Coordinates are used only when both are present; a lone
                                    // latitude or longitude is dropped.
                                    if (oLatitude != null && oLongitude != null)
                                    {
                                        decimal latitude = Convert.ToDecimal(oLatitude);
                                        decimal longitude = Convert.ToDecimal(oLongitude);
                                        AppendQueryPart(MobileObjectProperty.SerializeValueAutomatic(latitude));
                                        AppendQueryPart(MobileObjectProperty.SerializeValueAutomatic(longitude));
                                    }
                                    AppendQueryPart(placeName);
                                    // In C#, null + " " + null gives " ", which Trim turns into ""
                                    // and AppendQueryPart skips; a street without a house number
                                    // gives just the street.
                                    AppendQueryPart((street + " " + houseNo).Trim());
                                    AppendQueryPart((postalCode + " " + city).Trim());
                                    AppendQueryPart(stateOrProvince);
                                    AppendQueryPart(country);

                                    // For example, with placeName "Cafe", postalCode "10115" and
                                    // city "Berlin", the query is "Cafe, 10115 Berlin", with a
                                    // place id parameter added first when one is given.
                                    StringBuilder url = new StringBuilder("https://www.google.com/maps/search/?api=1");
                                    if (!string.IsNullOrEmpty(placeId))
                                        url.Append("&query_place_id=").Append(Uri.EscapeDataString(placeId));
                                    // After escaping, commas are forced to %2C, so the separators
                                    // are always percent-encoded whatever EscapeDataString left.
                                    url.Append("&query=").Append(Uri.EscapeDataString(query.ToString()).Replace(",", "%2C"));
                                    // The URL is handed to the host to open, and this path returns
                                    // null.
                                    context.MobileHost.ApplicationService.UserExperience.OpenUri(new Uri(url.ToString()));
                                }
                                break;

                            default:
                                throw new Exception("Unknown action: " + action);
                        }
                    }
                    #endregion
                    return null;

                case ProviderGoogleMaps:
                    {
                        string action = await ExecuteAsync(nameof(Action), context).ConfigureAwait(false) as string;
                        switch (action)
                        {
                            case ActionGeocode:
                                #region Geocode
                                {
                                    // Geocoding uses only the postal address fields, not the place
                                    // name, place id or coordinates.
                                    string country = await ExecuteAsync("Country", context).ConfigureAwait(false) as string;
                                    string stateOrProvince = await ExecuteAsync("StateOrProvince", context).ConfigureAwait(false) as string;
                                    string city = await ExecuteAsync("City", context).ConfigureAwait(false) as string;
                                    string postalCode = await ExecuteAsync("PostalCode", context).ConfigureAwait(false) as string;
                                    string street = await ExecuteAsync("Street", context).ConfigureAwait(false) as string;
                                    string houseNo = await ExecuteAsync("HouseNo", context).ConfigureAwait(false) as string;
                                    // The key falls back to "" because Uri.EscapeDataString throws
                                    // on null.
                                    string sApiKey = await ExecuteAsync("ApiKey", context).ConfigureAwait(false) as string ?? "";

                                    StringBuilder query = new StringBuilder();

                                    void AppendQueryPart(string p)
                                    {
                                        if (string.IsNullOrEmpty(p))
                                            return;
                                        if (query.Length > 0)
                                            query.Append(", ");
                                        query.Append(p);
                                    }

                                    AppendQueryPart((street + " " + houseNo).Trim());
                                    AppendQueryPart((postalCode + " " + city).Trim());
                                    AppendQueryPart(stateOrProvince);
                                    AppendQueryPart(country);

                                    StringBuilder url = new StringBuilder();
                                    // This is only the query part; ApiClient adds it to the
                                    // BaseUrl set just below.
                                    url.Append("?address=").Append(Uri.EscapeDataString(query.ToString()));
                                    url.Append("&key=").Append(Uri.EscapeDataString(sApiKey));

                                    ApiClient client = new ApiClient();
                                    client.BaseUrl = new Uri("https://maps.googleapis.com/maps/api/geocode/json");

                                    // The response is deserialized into the private classes below,
                                    // whose field names follow the JSON keys; no cancellation is
                                    // possible here.
                                    GoogleMapsGeocodeResponse r = await client.InvokeGetAsync<GoogleMapsGeocodeResponse>(url.ToString(), CancellationToken.None).ConfigureAwait(false);
                                    // Only status "OK" produces a Location, taken from the first
                                    // result; a null response or any other status throws, with an
                                    // empty status text when the response is null.
                                    if (r?.status == "OK")
                                    {
                                        Evdanex.AppStudio.Runtime.Model.Location location = new Evdanex.AppStudio.Runtime.Model.Location();
                                        location.Latitude = r.results[0].geometry.location.lat;
                                        location.Longitude = r.results[0].geometry.location.lng;
                                        return location;
                                    }
                                    else
                                        throw new Exception("Status: " + r?.status);
                                }
                                #endregion
                            // In Google mode, BuildMapHtmlPickerAsync also allows the generic
                            // marker page.
                            case ActionGetMapHtml:
                                return await BuildMapHtmlPickerAsync(context, true).ConfigureAwait(false);

                            default:
                                throw new Exception("Unknown action: " + action);
                        }
                    }

                case ProviderOpenStreetMap:
                    {
                        string action = await ExecuteAsync(nameof(Action), context).ConfigureAwait(false) as string;
                        switch (action)
                        {
                            case ActionGetMapHtml:
                                // In OpenStreetMap mode only the widget page is possible, because
                                // a null markers provider throws.
                                return await BuildMapHtmlPickerAsync(context, false).ConfigureAwait(false);

                            default:
                                throw new Exception("Unknown action: " + action);
                        }
                    }

                default:
                    throw new Exception("Unknown provider: " + Name);
            }
        }

        /// <summary>
        /// These are JSON data carriers whose lower-case field names must match the geocoding
        /// response keys for deserialization.
        /// </summary>
        private class GoogleMapsGeocodeResponse
        {
            public GoogleMapsGeocodeResult[] results;
            public string status;
        }
        private class GoogleMapsGeocodeResult
        {
            public string formatted_address;
            public string place_id;
            public GoogleMapsGeometry geometry;
        }
        private class GoogleMapsGeometry
        {
            public GoogleMapsLocation location;
        }
        private class GoogleMapsLocation
        {
            public double lat;
            public double lng;
        }

        #region InPost

        /// <summary>
        /// The widget page is chosen for MarkersProviderInPost in either mode; the generic marker
        /// page only when googleMaps is true and no provider is bound; anything else throws,
        /// including null in OpenStreetMap mode.
        /// </summary>
        private async Task<string> BuildMapHtmlPickerAsync(ActivityContext context, bool googleMaps)
        {
            object oProvider = await ExecuteAsync("MarkersProvider", context).ConfigureAwait(false);
            string provider = oProvider as string;
            switch (provider)
            {
                case MarkersProviderInPost:
                    return await BuildInPostMapHtmlAsync(context, googleMaps).ConfigureAwait(false);

                default:
                    if (googleMaps && provider == null)
                        return await BuildGenericGoogleMapHtmlAsync(context).ConfigureAwait(false);
                    else
                        throw new Exception("Unknown markers provider: " + provider);
            }
        }

        private async Task<string> BuildInPostMapHtmlAsync(ActivityContext context, bool googleMaps)
        {
            // initMap collects the map options; AppendToInitMap puts ",\n" between entries, so
            // with both present it holds the key fragment, a comma and newline, then the location
            // fragment.
            string initMap = "";

            void AppendToInitMap(string s)
            {
                if (initMap.Length > 0)
                    initMap += ",\n";
                initMap += s;
            }

            // Both values start as "osm" and become "google" only in Google mode.
            string mapType = "osm";
            string searchType = "osm";

            if (googleMaps)
            {
                string sApiKey = await ExecuteAsync("ApiKey", context).ConfigureAwait(false) as string ?? "";
                // The key is turned into a JavaScript string by JavaScriptWriter.ConvertToString
                // before it is inserted.
                AppendToInitMap(InPostInitMapGoogleKey.Replace("{ApiKey}", JavaScriptWriter.ConvertToString(sApiKey)));

                mapType = "google";
                searchType = "google";
            }

            object oActionMenuName = await ExecuteAsync("ActionMenuName", context).ConfigureAwait(false);
            string actionMenuName = oActionMenuName as string;
            // This value is required, because the widget callback invokes this menu action for the
            // picked point.
            if (string.IsNullOrEmpty(actionMenuName))
                throw new Exception("ActionMenuName missing");

            // The default location is read as an object source; a missing value or one that is not
            // a Location simply leaves the option out.
            Evdanex.AppStudio.Runtime.Model.Location defaultLocation = await GetObjectSourceAsync(context, "DefaultLocation").ConfigureAwait(false) as Evdanex.AppStudio.Runtime.Model.Location;
            if (defaultLocation != null)
                AppendToInitMap(InPostInitMapLocation
                    .Replace("{Latitude}", defaultLocation.Latitude.ToString("N", CultureInfo.InvariantCulture))
                    .Replace("{Longitude}", defaultLocation.Longitude.ToString("N", CultureInfo.InvariantCulture)));

            // The callback passes the point's name and both address lines, joined with "\n", as
            // the JavaScript argument expression of the C# action call.
            string html = InPostMapsHtmlTemplate
                    .Replace("{MapType}", mapType)
                    .Replace("{SearchType}", searchType)
                    .Replace("{InitMap}", initMap)
                    .Replace("{Action}", JavaScriptWriter.InvokeCSharpAction(new InvokeCSharpArgs(0, actionMenuName,
                        "point.name + \"\\n\" + point.address.line1 + \"\\n\" + point.address.line2", true)))
                ;
            return html;
        }

        /// <summary>
        /// The method collects the marker items and waits for their pending calculations. It then
        /// writes one marker plus an optional click handler per item that has coordinates, and adds
        /// the centering code.
        /// </summary>
        private async Task<string> BuildGenericGoogleMapHtmlAsync(ActivityContext context)
        {
            object oMarkers = await GetObjectSourceAsync(context, "Markers").ConfigureAwait(false);
            List<DataItem> markers = new List<DataItem>();
            // A single DataItem or any enumerable of DataItems is accepted, and an empty
            // enumerable gives a map with no markers. null hits default and throws, and so does a
            // string, because its chars are not DataItems.
            switch (oMarkers)
            {
                case DataItem m:
                    markers.Add(m);
                    break;

                case System.Collections.IEnumerable ie:
                    foreach (object o in ie)
                    {
                        DataItem m = o as DataItem;
                        if (m != null)
                            markers.Add(m);
                        else
                            throw new InvalidOperationException("Markers - DataItem or DataItem[] - (" + o?.GetType().Name + ")");
                    }
                    break;

                default:
                    throw new InvalidOperationException("Markers - DataItem or DataItem[] - (" + oMarkers?.GetType().Name + ")");
            }

            int counter = 0;
            decimal latTotal = 0, longTotal = 0;
            StringBuilder mapsjs = new StringBuilder();
            if (markers.Count > 0)
            {
                // Each item's pending calculations are awaited through a TaskQueueProcessor before
                // its values are read. Each wait gets a 10-second token, and any exception from it
                // is only logged as a warning, so one slow item does not stop the page.
                TaskQueueProcessor tasks = new TaskQueueProcessor(10);
                foreach (DataItem item in markers)
                {
                    MapBinding mapBinding = item.MobileObject?.MapBinding;
                    // A missing MapBinding is reported here, before any waiting starts.
                    if (mapBinding == null)
                        throw new InvalidOperationException("MapBinding not defined");

                    // The lambda captures this per-item copy.
                    DataItem itemLocal = item;
                    tasks.Add(async () =>
                    {
                        try
                        {
                            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                                await itemLocal.WaitForCalculationsAsync(cts.Token).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            Log.Warn(e, "WaitForCalculations");
                        }
                    });
                }
                // Every queued wait finishes before any marker value is read below.
                await tasks.WaitAsync().ConfigureAwait(false);
            }

            foreach (DataItem item in markers)
            {
                MapBinding mapBinding = item.MobileObject?.MapBinding;
                if (mapBinding == null)
                    throw new InvalidOperationException("MapBinding not defined");

                // An item without both coordinates is skipped entirely: it gets no marker, does
                // not advance the counter and does not count toward the center average.
                decimal? latitude = await item.GetNullableDecimalAsync(mapBinding.Latitude).ConfigureAwait(false);
                decimal? longitude = await item.GetNullableDecimalAsync(mapBinding.Longitude).ConfigureAwait(false);
                if (!latitude.HasValue || !longitude.HasValue)
                    continue;

                string name = await item.GetStringAsync(mapBinding.Name).ConfigureAwait(false);

                string info = await item.GetStringAsync(mapBinding.Info).ConfigureAwait(false);
                // The property metadata decides whether info is HTML; whitespace-only info counts
                // as absent, and plain text is HTML-encoded through HtmlWriter before use.
                bool isHtmlInfo = item.GetProperty(mapBinding.Info, false)?.Metadata?.TypeInfoAsText?.IsHtml ?? false;
                if (string.IsNullOrWhiteSpace(info))
                    info = null;
                if (info != null && !isHtmlInfo)
                {
                    HtmlWriter hw = new HtmlWriter(new HtmlWriter.Settings(context.MobileHost) { IsFullHtml = false, IsPrint = true });
                    hw.WriteText(info);
                    info = hw.ToString();
                }

                // Label and icon are read only when their bindings are set; otherwise null is
                // passed to BuildJsMarker.
                string label = mapBinding.Label == null ? null : await item.GetStringAsync(mapBinding.Label).ConfigureAwait(false);
                string iconUrl = mapBinding.IconUrl == null ? null : await item.GetStringAsync(mapBinding.IconUrl).ConfigureAwait(false);

                mapsjs.Append(BuildJsMarker(counter, name, latitude.Value, longitude.Value, label, iconUrl));

                // When the binding names a menu action, this builds the JavaScript call that
                // invokes it for this item.
                string action = mapBinding.ActionMenuName;
                string strInvoke = null;
                if (action != null)
                    strInvoke = Evdanex.AppStudio.Extensions.Text.JavaScriptWriter.InvokeCSharpAction(new InvokeCSharpArgs(item, action));

                // With info, a click opens the shared info window; if there is also an action, the
                // info is wrapped in a div whose onclick runs the action, with & and " escaped for
                // the attribute. Without info, the action runs on the marker click. With neither,
                // no listener is added.
                if (info != null)
                {
                    if (strInvoke != null)
                    {
                        string escapedInvoke = strInvoke.Replace("&", "&amp;").Replace("\"", "&quot;");
                        info = "<div onclick=\"" + escapedInvoke + "\">" + info + "</div>";
                    }

                    // For counter 2, this produces infoWindow.open(map, marker2), which matches
                    // the variable declared by BuildJsMarker.
                    strInvoke = @"{
infoWindow.close();
infoWindow.setContent({Info});
infoWindow.open(map, marker{Counter});
}".Replace("{Counter}", counter.ToString()).Replace("{Info}", Evdanex.AppStudio.Extensions.Text.JavaScriptWriter.ConvertToString(info)); // NOI18N
                }
                if (strInvoke != null)
                    mapsjs.Append($" marker{counter}.addListener(\"click\", () => {strInvoke});");

                mapsjs.AppendLine();

                // The counter moves only for markers that were written, so the names stay
                // consecutive and counter ends as the number of markers.
                ++counter;
                latTotal += latitude.Value;
                longTotal += longitude.Value;
            }

            // A non-string or missing key becomes "" and is inserted into the template as it is.
            string sApiKey = await ExecuteAsync("ApiKey", context).ConfigureAwait(false) as string ?? "";

            decimal centerLat = 0;
            decimal centerLon = 0;
            // The average gives the initial center: markers at (50, 20) and (52, 22) give (51,
            // 21). The page then recenters on the bounds and, with more than one marker, fits them
            // all. With zero markers the center stays (0, 0).
            if (counter > 0)
            {
                centerLat = latTotal / counter;
                centerLon = longTotal / counter;

                mapsjs.AppendLine("map.setCenter(latlngbounds.getCenter());");
                if (counter > 1)
                    mapsjs.AppendLine("map.fitBounds(latlngbounds);");
            }
            string centerPoint = BuildJsPoint(centerLat, centerLon);

            return MapsHtmlTemplate
                    .Replace("{ApiKey}", sApiKey)
                    .Replace("{CenterPoint}", centerPoint)
                    .Replace("{MapsJsMarkers}", mapsjs.ToString())
                ;

        }

        /// <summary>
        /// The invariant culture keeps "." as the decimal separator whatever the thread culture is,
        /// which the JavaScript literal needs.
        /// </summary>
        private string BuildJsPoint(decimal latitude, decimal longitude)
        {
            return MapsJsPoint
                    .Replace("{Latitude}", latitude.ToString(CultureInfo.InvariantCulture))
                    .Replace("{Longitude}", longitude.ToString(CultureInfo.InvariantCulture))
                ;
        }

        /// <summary>
        /// Name, label and icon are written as JavaScript string values through ConvertToString,
        /// and the same counter names the marker variable.
        /// </summary>
        private string BuildJsMarker(int counter, string name, decimal latitude, decimal longitude, string label, string iconUrl)
        {
            return MapsJsMarker
                    .Replace("{Counter}", counter.ToString())
                    .Replace("{Point}", BuildJsPoint(latitude, longitude))
                    .Replace("{Name}", JavaScriptWriter.ConvertToString(name))
                    .Replace("{Label}", JavaScriptWriter.ConvertToString(label))
                    .Replace("{Icon}", JavaScriptWriter.ConvertToString(iconUrl))
                ;
        }

        #endregion

        #endregion

        /// <summary>
        /// Warnings from the calculation waits in BuildGenericGoogleMapHtmlAsync are written to
        /// this logger.
        /// </summary>
        private static readonly ILogger Log = LogManager.GetLogger("Maps");

    }
}
