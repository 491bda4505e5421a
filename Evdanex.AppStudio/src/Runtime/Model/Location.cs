namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// The Location class
  /// </summary>
  public class Location
  {
    /// <summary>
    /// Plain position value; Altitude and Accuracy are null when unknown.
    /// </summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? Altitude { get; set; }
    public double? Accuracy { get; set; }
    /// <summary>
    /// True when the position came from a mock location provider.
    /// </summary>
    public bool IsFromMockProvider { get; set; }
  }
}
