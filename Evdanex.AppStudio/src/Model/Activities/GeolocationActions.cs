namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// The values of Geolocation.Action.
    /// </summary>
    public static class GeolocationActions
    {
        public const string GetLastKnownLocation = Geolocation.ActionGetLastKnownLocation;
        public const string GetLocation = Geolocation.ActionGetLocation;
    }
}
