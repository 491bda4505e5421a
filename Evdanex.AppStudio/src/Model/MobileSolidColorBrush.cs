/*
 * Holds one colour as a packed ARGB uint and turns colour strings into that value. The string
 * constructor and SetColor both go through Parse, which reads hex forms itself and passes any
 * other text to the Xamarin.Forms colour converter, scaling its 0–1 channel values to bytes. The
 * byte properties unpack the value by shifting, and ToString writes it back as eight hex digits.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// One colour, kept as a 32-bit ARGB value (alpha in the high byte).
    /// </summary>
    [DataContract]
    public class MobileSolidColorBrush : MobileBrush
    {
        /// <summary>
        /// A new instance on each read, so a caller that changes its Color does not alter later
        /// Transparent values.
        /// </summary>
        public static MobileSolidColorBrush Transparent => new MobileSolidColorBrush(0u);

        public MobileSolidColorBrush()
        {
        }

        public MobileSolidColorBrush(uint color)
        {
            Color = color;
        }

        /// <summary>
        /// Accepts #RGB, #ARGB, #RRGGBB and #AARRGGBB (alpha FF when not given) and colour names
        /// such as "Black" or "transparent".
        /// </summary>
        public MobileSolidColorBrush(string color)
        {
            SetColor(color);
        }

        [DataMember]
        public uint Color { get; set; }

        /// <summary>
        /// Shifting and then casting to byte keeps the low 8 bits; for 0x80FF4000 this gives Alpha
        /// 0x80, Red 0xFF, Green 0x40 and Blue 0x00.
        /// </summary>
        public byte Alpha => (byte)(Color >> 24);

        public byte Red => (byte)(Color >> 16);

        public byte Green => (byte)(Color >> 8);

        public byte Blue => (byte)Color;

        public void SetColor(string color)
        {
            Color = Parse(color);
        }

        static uint Parse(string color)
        {
            if (color == null)
            {
                throw new ArgumentNullException(nameof(color));
            }
            // Trimming first lets " #fff " still take the hex branch.
            string s = color.Trim();
            if (s.StartsWith("#"))
            {
                string hex = s.Substring(1);
                // "#F0A" becomes "FF00AA" and then "FFFF00AA"; "#8F0A" becomes "88FF00AA".
                if (hex.Length == 3 || hex.Length == 4)
                {
                    // short form: every digit is doubled
                    var sb = new System.Text.StringBuilder();
                    foreach (char c in hex)
                    {
                        sb.Append(c).Append(c);
                    }
                    hex = sb.ToString();
                }
                if (hex.Length == 6)
                {
                    hex = "FF" + hex;
                }
                // Any other digit count, such as 5, or a non-hex digit ends in the FormatException
                // below.
                if (hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
                {
                    return argb;
                }
                throw new FormatException($"Invalid color '{color}'");
            }
            object named;
            try
            {
                // Text without "#" goes to the converter, which reads names such as "Black".
                named = new Xamarin.Forms.ColorTypeConverter().ConvertFromInvariantString(s);
            }
            catch (InvalidOperationException ex)
            {
                // an unknown name: the converter would ask the platform for a named colour
                throw new FormatException($"Invalid color '{color}'", ex);
            }
            if (named is Xamarin.Forms.Color xc)
            {
                // Math.Round rounds halves to even, so a channel of 0.5 gives 127.5 and then 128.
                return ((uint)Math.Round(xc.A * 255) << 24)
                    | ((uint)Math.Round(xc.R * 255) << 16)
                    | ((uint)Math.Round(xc.G * 255) << 8)
                    | (uint)Math.Round(xc.B * 255);
            }
            throw new FormatException($"Invalid color '{color}'");
        }

        public override MobileSolidColorBrush Clone()
        {
            return new MobileSolidColorBrush(Color);
        }

        public override MobileSolidColorBrush ToMobileSolidColorBrush(MobileHost mh)
        {
            // Returns this instance rather than a copy, so a change made through the result
            // changes this brush.
            return this;
        }

        /// <summary>
        /// #AARRGGBB.
        /// </summary>
        public override string ToString()
        {
            // X8 pads to eight digits, so Transparent prints as "#00000000".
            return "#" + Color.ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
