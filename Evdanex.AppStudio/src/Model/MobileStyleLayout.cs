/*
 * Holds the layout hints of a mobile style: size bounds, alignment, margins, padding and corner
 * radius. Numeric members start at NaN and count as set only when IsFiniteNumber accepts them.
 * Alignments count as set when they are not Default, and IsSizeFixed counts as set when it is not
 * null. IsEmpty asks whether anything is set. ApplyStyle and ApplyStyleNew combine two layouts
 * member by member: in the first the incoming style wins, and the second only fills members still
 * unset here.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Serialized under DataContract rules, so only members marked DataMember are written;
    /// IsSizeFixed and the computed properties are left out.
    /// </summary>
    [DataContract]
    public class MobileStyleLayout : ViewHint
    {
        /// <summary>
        /// Sentinel stored in CornerRadius to ask for an automatic radius; it differs from the NaN
        /// a new layout starts with, so IsCornerRadiusAuto reads false until -1 is assigned.
        /// </summary>
        public const double CornerRadiusAuto = -1;

        /// <summary>
        /// Puts NaN into every numeric member, the same value their DefaultValue attributes
        /// declare; the alignments stay at Default (0) and IsSizeFixed at null by the language
        /// defaults.
        /// </summary>
        public MobileStyleLayout()
        {
            this.MinWidth = Double.NaN;
            this.MinHeight = Double.NaN;
            this.Width = Double.NaN;
            this.Height = Double.NaN;
            this.MaxWidth = Double.NaN;
            this.MaxHeight = Double.NaN;
            this.BottomMargin = Double.NaN;
            this.LeftMargin = Double.NaN;
            this.RightMargin = Double.NaN;
            this.TopMargin = Double.NaN;
            this.BottomPadding = Double.NaN;
            this.LeftPadding = Double.NaN;
            this.RightPadding = Double.NaN;
            this.TopPadding = Double.NaN;
            this.CornerRadius = Double.NaN;
        }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double Width { get; set; }

        /// <summary>
        /// Packs Width with the size-fixed flag; the == true comparison turns a null IsSizeFixed
        /// into false, and an unset Width passes through as NaN. Example: IsSizeFixed null and
        /// Width 120 give IsSizeFixed false and Value 120.
        /// </summary>
        public MobileGridLength GetGridWidth()
        {
            var ml = new MobileGridLength();

            ml.IsSizeFixed = IsSizeFixed == true;
            ml.Value = this.Width;
            return ml;
        }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double Height { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double MaxWidth { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double MaxHeight { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double MinWidth { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double MinHeight { get; set; }

        /// <summary>
        /// Three-state flag in which null means unset; IsEmpty and both merge methods test it with
        /// != null rather than by its value.
        /// </summary>
        public Boolean? IsSizeFixed { get; set; }

        /// <summary>
        /// Default (0) means no alignment was chosen; IsEmpty and both merge methods skip it, so a
        /// style can never force an alignment back to Default.
        /// </summary>
        [DataContract]
        public enum HorizontalAlignmentEnum
        {
            [EnumMember]
            Default = 0,
            [EnumMember]
            Stretch = 1,
            [EnumMember]
            Center = 2,
            [EnumMember]
            Left = 3,
            [EnumMember]
            Right = 4,
        }

        /// <summary>
        /// Follows the same Default-as-unset rule as the horizontal enum; EnumMember makes each
        /// value serialize by its name.
        /// </summary>
        [DataContract]
        public enum VerticalAlignmentEnum
        {
            [EnumMember]
            Default = 0,
            [EnumMember]
            Stretch = 1,
            [EnumMember]
            Center = 2,
            [EnumMember]
            Top = 3,
            [EnumMember]
            Bottom = 4,
        }

        [DataMember]
        [DefaultValue(HorizontalAlignmentEnum.Default)]
        public HorizontalAlignmentEnum HorizontalAlignment { get; set; }

        [DataMember]
        [DefaultValue(VerticalAlignmentEnum.Default)]
        public VerticalAlignmentEnum VerticalAlignment { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double LeftMargin { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double TopMargin { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double RightMargin { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double BottomMargin { get; set; }

        [DataMember]
        [DefaultValue(HorizontalAlignmentEnum.Default)]
        public HorizontalAlignmentEnum HorizontalContentAlignment { get; set; }

        [DataMember]
        [DefaultValue(VerticalAlignmentEnum.Default)]
        public VerticalAlignmentEnum VerticalContentAlignment { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double LeftPadding { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double TopPadding { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double RightPadding { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double BottomPadding { get; set; }

        [DataMember]
        [DefaultValue(Double.NaN)]
        public Double CornerRadius { get; set; }

        /// <summary>
        /// Only the -1 sentinel counts; NaN compares unequal to everything, so an unset radius
        /// reads false.
        /// </summary>
        public bool IsCornerRadiusAuto { get { return CornerRadius == CornerRadiusAuto; } }

        /// <summary>
        /// Returns false at the first set member and true only when none is set, checking members
        /// in the same order ApplyStyle copies them.
        /// </summary>
        public Boolean IsEmpty
        {
            get
            {
                if (IsSizeFixed != null)
                    return false;

                if (MinWidth.IsFiniteNumber())
                    return false;

                if (Width.IsFiniteNumber())
                    return false;

                if (MaxWidth.IsFiniteNumber())
                    return false;

                if (MinHeight.IsFiniteNumber())
                    return false;

                if (Height.IsFiniteNumber())
                    return false;

                if (MaxHeight.IsFiniteNumber())
                    return false;

                if (HorizontalAlignment != HorizontalAlignmentEnum.Default)
                    return false;

                if (VerticalAlignment != VerticalAlignmentEnum.Default)
                    return false;

                if (LeftMargin.IsFiniteNumber())
                    return false;

                if (TopMargin.IsFiniteNumber())
                    return false;

                if (RightMargin.IsFiniteNumber())
                    return false;

                if (BottomMargin.IsFiniteNumber())
                    return false;

                if (HorizontalContentAlignment != HorizontalAlignmentEnum.Default)
                    return false;

                if (VerticalContentAlignment != VerticalAlignmentEnum.Default)
                    return false;

                if (LeftPadding.IsFiniteNumber())
                    return false;

                if (TopPadding.IsFiniteNumber())
                    return false;

                if (RightPadding.IsFiniteNumber())
                    return false;

                if (BottomPadding.IsFiniteNumber())
                    return false;

                if (CornerRadius.IsFiniteNumber())
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Overlays style onto this layout: each member that style sets replaces the value here,
        /// whether or not it was set, and members style leaves unset keep their current value.
        /// Example: Width 100 here and 50 in style gives 50, while Width NaN in style keeps 100.
        /// style must not be null.
        /// </summary>
        public void ApplyStyle(MobileStyleLayout style)
        {
            if (style.IsSizeFixed != null)
                IsSizeFixed = style.IsSizeFixed;

            if (style.MinWidth.IsFiniteNumber())
                MinWidth = style.MinWidth;

            if (style.Width.IsFiniteNumber())
                Width = style.Width;

            if (style.MaxWidth.IsFiniteNumber())
                MaxWidth = style.MaxWidth;

            if (style.MinHeight.IsFiniteNumber())
                MinHeight = style.MinHeight;

            if (style.Height.IsFiniteNumber())
                Height = style.Height;

            if (style.MaxHeight.IsFiniteNumber())
                MaxHeight = style.MaxHeight;

            if (style.HorizontalAlignment != HorizontalAlignmentEnum.Default)
                HorizontalAlignment = style.HorizontalAlignment;

            if (style.VerticalAlignment != VerticalAlignmentEnum.Default)
                VerticalAlignment = style.VerticalAlignment;

            if (style.LeftMargin.IsFiniteNumber())
                LeftMargin = style.LeftMargin;

            if (style.TopMargin.IsFiniteNumber())
                TopMargin = style.TopMargin;

            if (style.RightMargin.IsFiniteNumber())
                RightMargin = style.RightMargin;

            if (style.BottomMargin.IsFiniteNumber())
                BottomMargin = style.BottomMargin;

            if (style.HorizontalContentAlignment != HorizontalAlignmentEnum.Default)
                HorizontalContentAlignment = style.HorizontalContentAlignment;

            if (style.VerticalContentAlignment != VerticalAlignmentEnum.Default)
                VerticalContentAlignment = style.VerticalContentAlignment;

            if (style.LeftPadding.IsFiniteNumber())
                LeftPadding = style.LeftPadding;

            if (style.TopPadding.IsFiniteNumber())
                TopPadding = style.TopPadding;

            if (style.RightPadding.IsFiniteNumber())
                RightPadding = style.RightPadding;

            if (style.BottomPadding.IsFiniteNumber())
                BottomPadding = style.BottomPadding;

            if (style.CornerRadius.IsFiniteNumber())
                CornerRadius = style.CornerRadius;
        }

        /// <summary>
        /// Fills gaps only: a member is copied when style sets it and this layout does not, so
        /// values already here win. Example: Width 100 here and 50 in style stays 100, while Width
        /// NaN here becomes 50. When several styles are applied in turn, the first one applied has
        /// priority.
        /// </summary>
        public void ApplyStyleNew(MobileStyleLayout style)
        {
            if (style.IsSizeFixed != null)
                if (IsSizeFixed == null)
                    IsSizeFixed = style.IsSizeFixed;

            if (style.MinWidth.IsFiniteNumber())
                if (!MinWidth.IsFiniteNumber())
                    MinWidth = style.MinWidth;

            if (style.Width.IsFiniteNumber())
                if (!Width.IsFiniteNumber())
                    Width = style.Width;

            if (style.MaxWidth.IsFiniteNumber())
                if (!MaxWidth.IsFiniteNumber())
                    MaxWidth = style.MaxWidth;

            if (style.MinHeight.IsFiniteNumber())
                if (!MinHeight.IsFiniteNumber())
                    MinHeight = style.MinHeight;

            if (style.Height.IsFiniteNumber())
                if (!Height.IsFiniteNumber())
                    Height = style.Height;

            if (style.MaxHeight.IsFiniteNumber())
                if (!MaxHeight.IsFiniteNumber())
                    MaxHeight = style.MaxHeight;

            if (style.HorizontalAlignment != HorizontalAlignmentEnum.Default)
                if (HorizontalAlignment == HorizontalAlignmentEnum.Default)
                    HorizontalAlignment = style.HorizontalAlignment;

            if (style.VerticalAlignment != VerticalAlignmentEnum.Default)
                if (VerticalAlignment == VerticalAlignmentEnum.Default)
                    VerticalAlignment = style.VerticalAlignment;

            if (style.LeftMargin.IsFiniteNumber())
                if (!LeftMargin.IsFiniteNumber())
                    LeftMargin = style.LeftMargin;

            if (style.TopMargin.IsFiniteNumber())
                if (!TopMargin.IsFiniteNumber())
                    TopMargin = style.TopMargin;

            if (style.RightMargin.IsFiniteNumber())
                if (!RightMargin.IsFiniteNumber())
                    RightMargin = style.RightMargin;

            if (style.BottomMargin.IsFiniteNumber())
                if (!BottomMargin.IsFiniteNumber())
                    BottomMargin = style.BottomMargin;

            if (style.HorizontalContentAlignment != HorizontalAlignmentEnum.Default)
                if (HorizontalContentAlignment == HorizontalAlignmentEnum.Default)
                    HorizontalContentAlignment = style.HorizontalContentAlignment;

            if (style.VerticalContentAlignment != VerticalAlignmentEnum.Default)
                if (VerticalContentAlignment == VerticalAlignmentEnum.Default)
                    VerticalContentAlignment = style.VerticalContentAlignment;

            if (style.LeftPadding.IsFiniteNumber())
                if (!LeftPadding.IsFiniteNumber())
                    LeftPadding = style.LeftPadding;

            if (style.TopPadding.IsFiniteNumber())
                if (!TopPadding.IsFiniteNumber())
                    TopPadding = style.TopPadding;

            if (style.RightPadding.IsFiniteNumber())
                if (!RightPadding.IsFiniteNumber())
                    RightPadding = style.RightPadding;

            if (style.BottomPadding.IsFiniteNumber())
                if (!BottomPadding.IsFiniteNumber())
                    BottomPadding = style.BottomPadding;

            if (style.CornerRadius.IsFiniteNumber())
                if (!CornerRadius.IsFiniteNumber())
                    CornerRadius = style.CornerRadius;
        }

        /// <summary>
        /// A width counts as limited by an explicit or a maximum width; MinWidth alone does not
        /// limit it. The height rule below works the same way.
        /// </summary>
        public bool IsWidthLimited { get { return MaxWidth.IsFiniteNumber() || Width.IsFiniteNumber(); } }
        public bool IsHeightLimited { get { return MaxHeight.IsFiniteNumber() || Height.IsFiniteNumber(); } }

        /// <summary>
        /// Shallow copy through MemberwiseClone; the members declared here are all value types
        /// (double, enum, bool?), so changing the copy's layout values leaves this instance as it
        /// was.
        /// </summary>
        public MobileStyleLayout Clone()
        {
            return (MobileStyleLayout)this.MemberwiseClone();
        }
    }
}
