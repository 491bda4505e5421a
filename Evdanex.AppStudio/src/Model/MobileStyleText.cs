/*
 * Holds a text style (font size, weight, alignment, wrapping, trimming) that is serialized as a
 * data contract, where each enum's Default member, a FontSize of 0 or a null FontWeight marks a
 * value as unset. IsEmpty, ApplyStyle and ApplyStyleNew all test for that unset marker, so it
 * works as a shared rule across the class. ApplyStyle layers styles so that later calls win, while
 * ApplyStyleNew only fills gaps so that the first value set is kept. Both merges change the object
 * in place, and Clone gives a separate copy to merge into.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileStyleText
    {
        /// <summary>
        /// Values are the numeric weights that FontWeight stores, and FontWeightName converts
        /// between the two by a plain cast. A stored weight with no member here, such as 450, casts
        /// to an unnamed non-Default value and still counts as set.
        /// </summary>
        [DataContract]
        public enum FontWeightEnum
        {
            [EnumMember]
            Default = 0,
            [EnumMember]
            Thin = 100,
            [EnumMember]
            ExtraLight = 200,
            [EnumMember]
            Light = 300,

            [EnumMember]
            SemiLight = 350,
            [EnumMember]
            Normal = 400,
            [EnumMember]
            Medium = 500,
            [EnumMember]
            SemiBold = 600,

            [EnumMember]
            Bold = 700,
            [EnumMember]
            ExtraBold = 800,
            [EnumMember]
            Black = 900,
            [EnumMember]
            ExtraBlack = 950,
        }

        [DataContract]
        public enum TextAlignmentEnum
        {
            [EnumMember]
            Default = 0,
            [EnumMember]
            Center = 1,
            [EnumMember]
            Left = 2,
            [EnumMember]
            Right = 3,
            [EnumMember]
            Justify = 4,
        }

        /// <summary>
        /// Every member except Default counts as set, so None or Clip in a source style overrides
        /// an existing trimming in ApplyStyle.
        /// </summary>
        [DataContract]
        public enum TextTrimmingEnum
        {
            [EnumMember]
            Default = 0,
            [EnumMember]
            None = 1,
            [EnumMember]
            CharacterEllipsis = 2,
            [EnumMember]
            WordEllipsis = 3,
            [EnumMember]
            Clip = 4,
            [EnumMember]
            Elipsis = 5,
        }

        /// <summary>
        /// NoWrap is an explicit value, not an unset one, so it replaces an existing Wrap when
        /// merged with ApplyStyle.
        /// </summary>
        [DataContract]
        public enum TextWrappingEnum
        {
            [EnumMember]
            Default = 0,
            [EnumMember]
            NoWrap = 1,
            [EnumMember]
            Wrap = 2,
            [EnumMember]
            WrapWholeWords = 3,
            [EnumMember]
            Elipsis = 4,
        }

        [DataContract]
        public enum VerticalTextAlignmentEnum
        {
            [EnumMember]
            Default = 0,
            [EnumMember]
            Center = 1,
            [EnumMember]
            Top = 2,
            [EnumMember]
            Bottom = 3,
        }

        /// <summary>
        /// Only exactly 0 means unset; any other value, including a negative one, counts as set in
        /// IsEmpty and in both merges.
        /// </summary>
        [DataMember]
        [DefaultValue(0.0)]
        public Double FontSize { get; set; }

        /// <summary>
        /// This flag never merges on its own; it is copied only together with a nonzero FontSize.
        /// </summary>
        [DataMember]
        [DefaultValue(false)]
        public Boolean IsFontSizeFixed { get; set; }

        public FontWeightEnum FontWeightName
        {
            // FontWeight holds the raw number that is serialized; this enum view maps null to
            // Default, and setting Default stores null, so Default is never persisted as 0.
            get { return FontWeight != null ? (FontWeightEnum)FontWeight : FontWeightEnum.Default; }
            set { FontWeight = value == FontWeightEnum.Default ? null : (Int32?)value; }
        }

        /// <summary>
        /// A raw value of 0 reads back through FontWeightName as Default, so IsEmpty and the merges
        /// treat it as unset even though it serializes as 0 rather than null.
        /// </summary>
        [DataMember]
        public Int32? FontWeight { get; set; }

        [DataMember]
        [DefaultValue(TextAlignmentEnum.Default)]
        public TextAlignmentEnum TextAlignment { get; set; }

        [DataMember]
        [DefaultValue(VerticalTextAlignmentEnum.Default)]
        public VerticalTextAlignmentEnum VerticalTextAlignment { get; set; }

        [DataMember]
        [DefaultValue(TextWrappingEnum.Default)]
        public TextWrappingEnum TextWrapping { get; set; }

        [DataMember]
        [DefaultValue(TextTrimmingEnum.Default)]
        public TextTrimmingEnum TextTrimming { get; set; }

        public Boolean IsEmpty
        {
            get
            {
                // FontSize 0 means unset. IsFontSizeFixed is not checked, so a style with only
                // that flag set still counts as empty.
                if (FontSize != 0)
                    return false;

                // Compared through FontWeightName so that both null and 0 count as unset.
                if (FontWeightName != FontWeightEnum.Default)
                    return false;

                if (TextAlignment != TextAlignmentEnum.Default)
                    return false;

                if (VerticalTextAlignment != VerticalTextAlignmentEnum.Default)
                    return false;

                if (TextTrimming != TextTrimmingEnum.Default)
                    return false;

                if (TextWrapping != TextWrappingEnum.Default)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Override merge as in the layout style: set values in style win. FontSize and
        /// IsFontSizeFixed are copied together, and the flag moves only when a size is set.
        /// </summary>
        public void ApplyStyle(MobileStyleText style)
        {
            // A null style throws here. A zero size in the source never clears the size on this
            // object.
            if (style.FontSize != 0)
            {
                FontSize = style.FontSize;
                // The flag is copied even when false, so merging size 16 with the flag unset onto
                // a fixed size 12 gives 16 and turns the flag off.
                IsFontSizeFixed = style.IsFontSizeFixed;
            }

            // Since Default is skipped, ApplyStyle can never reset a property back to Default;
            // applying styles A then B keeps A's values only where B is unset.
            if (style.FontWeightName != FontWeightEnum.Default)
                FontWeightName = style.FontWeightName;

            if (style.TextAlignment != TextAlignmentEnum.Default)
                TextAlignment = style.TextAlignment;
            
            if (style.VerticalTextAlignment != VerticalTextAlignmentEnum.Default)
                VerticalTextAlignment = style.VerticalTextAlignment;
            
            if (style.TextTrimming != TextTrimmingEnum.Default)
                TextTrimming = style.TextTrimming;

            if (style.TextWrapping != TextWrappingEnum.Default)
                TextWrapping = style.TextWrapping;
        }

        /// <summary>
        /// Fill-in merge: a value is taken only where this object still has Default or a zero size.
        /// Example: FontSize 0 here and 14 in style gives 14 along with that style's fixed flag.
        /// </summary>
        public void ApplyStyleNew(MobileStyleText style)
        {
            // Both sizes are checked. With 12 here and 14 in style, the size stays 12 and the flag
            // stays as it was, so the first style applied wins.
            if (style.FontSize != 0 && FontSize == 0)
            {
                FontSize = style.FontSize;
                IsFontSizeFixed = style.IsFontSizeFixed;
            }

            // Reads both sides through FontWeightName, so a raw weight of 0 on this object still
            // counts as unset and can be filled.
            if (style.FontWeightName != FontWeightEnum.Default && FontWeightName == FontWeightEnum.Default)
                FontWeightName = style.FontWeightName;

            if (style.TextAlignment != TextAlignmentEnum.Default && TextAlignment == TextAlignmentEnum.Default)
                TextAlignment = style.TextAlignment;
            
            if (style.VerticalTextAlignment != VerticalTextAlignmentEnum.Default && VerticalTextAlignment == VerticalTextAlignmentEnum.Default)
                VerticalTextAlignment = style.VerticalTextAlignment;
            
            if (style.TextTrimming != TextTrimmingEnum.Default && TextTrimming == TextTrimmingEnum.Default)
                TextTrimming = style.TextTrimming;

            if (style.TextWrapping != TextWrappingEnum.Default && TextWrapping == TextWrappingEnum.Default)
                TextWrapping = style.TextWrapping;
        }

        /// <summary>
        /// Shallow copy; it is complete because all fields are value types or nullable value types.
        /// </summary>
        public MobileStyleText Clone()
        {
            // Both merge methods change the object they are called on, so merging into this copy
            // leaves the source style as it was.
            return (MobileStyleText)this.MemberwiseClone();
        }
    }
}
