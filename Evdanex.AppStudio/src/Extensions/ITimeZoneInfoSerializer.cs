/*
 * Converts a TimeZoneInfo to a string and back again.
 */
using System;

namespace Evdanex.AppStudio.Extensions
{
    public interface ITimeZoneInfoSerializer
    {
        string Serialize(TimeZoneInfo tzi);
        TimeZoneInfo Deserialize(string data);
    }
}
