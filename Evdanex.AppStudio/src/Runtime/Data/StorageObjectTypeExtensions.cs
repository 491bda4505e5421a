/*
 * Maps model property types to the storage column kinds and converts values between model and
 * storage form. Dates are stored as whole day counts, times and date-times as tick counts, and
 * GUIDs as byte arrays; every other value passes through unchanged in both directions.
 */
using Evdanex.AppStudio.Model;
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime.Data
{
    public static class StorageObjectTypeExtensions
    {
        public static StorageObjectType GetStorageObjectType(this MobileObjectProperty mop)
        {
            // Time and DateTime map to LongInteger because both are stored as tick counts, and
            // Date maps to Integer because it is stored as a day count. Types not listed give
            // None.
            switch (mop.Type) {
                case MobileObjectType.LongInteger:
                case MobileObjectType.Time:
                case MobileObjectType.DateTime:
                    return StorageObjectType.LongInteger;
                case MobileObjectType.Integer:
                case MobileObjectType.Date:
                    return StorageObjectType.Integer;
                case MobileObjectType.Double:
                    return StorageObjectType.Double;
                case MobileObjectType.Decimal:
                    return StorageObjectType.Decimal;
                case MobileObjectType.Boolean:
                    return StorageObjectType.Boolean;
                case MobileObjectType.Text:
                    return StorageObjectType.Text;
                case MobileObjectType.Binary:
                    return StorageObjectType.Binary;
                case MobileObjectType.Guid:
                    return StorageObjectType.Guid;
            }
            return StorageObjectType.None;
        }

        public static StorageObjectType GetStorageObjectType(this MobileObjectProperty mop, object val)
        {
            // A null value is reported as Null whatever the declared type is.
            if (val == null) {
                return StorageObjectType.Null;
            }
            return GetStorageObjectType(mop);
        }

        public static async Task<StorageObjectType> GetStorageObjectTypeAsync(this DataItemProperty dip)
        {
            // ConfigureAwait(false) lets the rest of the method run without returning to the
            // caller's context.
            object val = await dip.GetValueAsync().ConfigureAwait(false);

            return GetStorageObjectType(dip.Metadata, val);
        }


        public static object ConvertToStorageValue(this MobileObjectProperty mop, object val)
        {
            // A value that is not of the CLR type its case expects is returned as is.
            switch (mop.Type) {
                case MobileObjectType.Date:
                    if (val is DateTime) {
                        // Whole days since DateTime.MinValue: a value ten days after it gives 10,
                        // and any time of day is dropped. The largest DateTime is far below int's
                        // range.
                        return (int)(((DateTime)val).Ticks / TimeSpan.TicksPerDay);
                    }
                    break;
                case MobileObjectType.Time:
                    if (val is TimeSpan) {
                        return ((TimeSpan)val).Ticks;
                    }
                    break;
                case MobileObjectType.DateTime:
                    if (val is DateTime) {
                        return ((DateTime)val).Ticks;
                    }
                    break;
                case MobileObjectType.Guid:
                    if (val is Guid) {
                        return ((Guid)val).ToByteArray();
                    }
                    break;
            }
            return val;
        }

        public static object ConvertFromStorageValue(this MobileObjectProperty mop, object val)
        {
            // Reverses ConvertToStorageValue only for exactly these CLR types: for example, a Date
            // must arrive as an int, so a long is returned unchanged. Rebuilt DateTimes have an
            // unspecified Kind.
            switch (mop.Type) {
                case MobileObjectType.Date:
                    if (val is int) {
                        // The day count is multiplied as a long, so the product cannot overflow
                        // int.
                        return new DateTime(((int)val) * TimeSpan.TicksPerDay);
                    }
                    break;
                case MobileObjectType.Time:
                    if (val is long) {
                        return new TimeSpan((long)val);
                    }
                    break;
                case MobileObjectType.DateTime:
                    if (val is long) {
                        return new DateTime((long)val);
                    }
                    break;
                case MobileObjectType.Guid:
                    if (val is byte[]) {
                        // The Guid constructor requires exactly 16 bytes, matching ToByteArray's
                        // output.
                        return new Guid((byte[])val);
                    }
                    break;
            }
            return val;
        }
    }
}
