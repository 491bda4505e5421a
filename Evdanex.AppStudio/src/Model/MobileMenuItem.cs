/*
 * Describes a menu item or button and supplies default captions and icons for the reserved
 * "@System." item names. Each lookup checks the current theme's Buttons entry for that name first,
 * then falls back to a fixed mapping. A name matched by neither gets null.
 * GetDefaultActionItemPart pairs the two lookups into an ActionItem. TemplateKey and
 * IsTemplateKeyEqual encode and compare Name as a URI-escaped key.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using NLog;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileMenuItem : ITemplate
    {
        /// <summary>
        /// A theme button with a non-null tidDisplayName wins. Otherwise the switch picks a
        /// "!Menu." key, which is passed through mh.Translator. Previous, Next, Preview and Go have
        /// no case here, so they get null text unless the theme provides it. A null menuName skips
        /// the theme lookup and falls to default, returning null.
        /// </summary>
        public static string GetDefaultTranslation(MobileHost mh, string menuName)
        {
            string predef = null;
            if (menuName != null && mh.CurrentTheme.Buttons.TryGetValue(menuName, out var b) && b.tidDisplayName != null)
                predef = b.tidDisplayName;
            if (predef == null)
                switch (menuName)
            {
                case DefaultNameForSave: predef = "!Menu.Save"; break;
                case DefaultNameForBack: predef = "!Menu.Back"; break;
                case DefaultNameForUndo: predef = "!Menu.Undo"; break;
                case DefaultNameForCreate: predef = "!Menu.Add"; break;
                case DefaultNameForUpdate: predef = "!Menu.Edit"; break;
                case DefaultNameForDelete: predef = "!Menu.Delete"; break;
                case DefaultNameForDetails: predef = "!Menu.Details"; break;
                case DefaultNameForCopyFile: predef = "!Menu.CopyFile"; break;
                case DefaultNameForDownload: predef = "!Menu.Download"; break;
                case DefaultNameForOpen: predef = "!Menu.Open"; break;
                case DefaultNameForSynchronize: predef = "!Menu.Synchronize"; break;
                case DefaultNameForCut: predef = "!Menu.Cut"; break;
                case DefaultNameForCopy: predef = "!Menu.Copy"; break;
                case DefaultNameForPaste: predef = "!Menu.Paste"; break;
                case DefaultNameForMore: predef = "!Menu.More"; break;
                case DefaultNameForCheckOut: predef = "!Menu.CheckOut"; break;
                case DefaultNameForOpenAndCheckOut: predef = "!Menu.OpenAndCheckOut"; break;
                case DefaultNameForCheckIn: predef = "!Menu.CheckIn"; break;
                case DefaultNameForDiscardCheckOut: predef = "!Menu.DiscardCheckOut"; break;
                case DefaultNameForDownloadAndOpen: predef = "!Menu.DownloadAndOpen"; break;
                case DefaultNameForFileShow: predef = "!Menu.Show"; break;
                case DefaultNameForPrint: predef = "!Menu.Print"; break;
                    default: break;
            }
            if (predef == null)
                return null;
            return mh.Translator[predef];
        }

        public static MobileImage GetDefaultMenuIcon(MobileHost mh, string menuName)
        {
            // The theme's image is used only when the application resolves ImageName to an image.
            // Otherwise the code falls through to the built-in system image.
            if (menuName != null && mh.CurrentTheme.Buttons.TryGetValue(menuName, out var b) && b.ImageName != null)
            {
                var app = mh.Application.GetImage(b.ImageName, false);
                if (app != null)
                    return app;
            }
            // Nullable so that "no match" (null, returns null) can be told apart from an actual
            // enum value. Several names share an image: Back and Previous both use Back, CopyFile
            // uses Save, and FileShow uses the same image as DownloadAndOpen.
            SystemImage? im = null;
            switch (menuName)
            {
                case DefaultNameForPrevious: im = SystemImage.Back; break;
                case DefaultNameForNext: im = SystemImage.Forward; break;
                case DefaultNameForSave: im = SystemImage.Save; break;
                case DefaultNameForBack: im = SystemImage.Back; break;
                case DefaultNameForUndo: im = SystemImage.Undo; break;
                case DefaultNameForCreate: im = SystemImage.PlusMath; break;
                case DefaultNameForUpdate: im = SystemImage.Edit; break;
                case DefaultNameForDelete: im = SystemImage.EditingDelete; break;
                case DefaultNameForDownload: im = SystemImage.Download; break;
                case DefaultNameForOpen: im = SystemImage.FileOpen; break;
                case DefaultNameForCopyFile: im = SystemImage.Save; break;
                case DefaultNameForSynchronize: im = SystemImage.Synchronize; break;
                case DefaultNameForPreview: im = SystemImage.PreviewPane; break;
                case DefaultNameForDetails: im = SystemImage.Details; break;
                case DefaultNameForMore: im = SystemImage.More; break;
                case DefaultNameForCut: im = SystemImage.EditingCut; break;
                case DefaultNameForCopy: im = SystemImage.EditingCopy; break;
                case DefaultNameForPaste: im = SystemImage.EditingPaste; break;
                case DefaultNameForGo: im = SystemImage.RunCommand; break;
                case DefaultNameForCheckOut: im = SystemImage.FileCheckOut; break;
                case DefaultNameForOpenAndCheckOut: im = SystemImage.FileOpenAndCheckOut; break;
                case DefaultNameForCheckIn: im = SystemImage.FileCheckIn; break;
                case DefaultNameForDiscardCheckOut: im = SystemImage.FileDiscardCheckOut; break;
                case DefaultNameForDownloadAndOpen: im = SystemImage.FileDownloadAndOpen; break;
                case DefaultNameForFileShow: im = SystemImage.FileDownloadAndOpen; break;
                case DefaultNameForPrint: im = SystemImage.Print; break;
                    default: break;
            }
            if (im == null)
                return null;
            return mh.GetSystemImage(im.Value);
        }

        /// <summary>
        /// Either Image or Text may be null when the name has no default for that part.
        /// </summary>
        public static ActionItem GetDefaultActionItemPart(MobileHost mh, string menuName)
        {
            var im = GetDefaultMenuIcon(mh, menuName);
            var text = GetDefaultTranslation(mh, menuName);
            return new ActionItem
            {
                Image = im,
                Text = text,
            };
        }

        /// <summary>
        /// A seven-name subset of the reserved names. ButtonNames below lists all 26 constants.
        /// </summary>
        public static string[] DefaultNames = new string[] {
            DefaultNameForUpdate,
            DefaultNameForDelete,
            DefaultNameForUndo,
            DefaultNameForMore,
            DefaultNameForBack,
            DefaultNameForSave,
            DefaultNameForPrint,
        };

        public static string[] ButtonNames = new string[] {
            DefaultNameForCreate,
            DefaultNameForUpdate,
            DefaultNameForDelete,
            DefaultNameForUndo,
            DefaultNameForBack,
            DefaultNameForSave,
            DefaultNameForDownload,
            DefaultNameForOpen,
            DefaultNameForCopyFile,
            DefaultNameForSynchronize,
            DefaultNameForCheckOut,
            DefaultNameForOpenAndCheckOut,
            DefaultNameForCheckIn,
            DefaultNameForDiscardCheckOut,
            DefaultNameForDownloadAndOpen,
            DefaultNameForFileShow,
            DefaultNameForPreview,
            DefaultNameForDetails,
            DefaultNameForMore,
            DefaultNameForCut,
            DefaultNameForCopy,
            DefaultNameForPaste,
            DefaultNameForGo,
            DefaultNameForPrint,
            DefaultNameForPrevious,
            DefaultNameForNext,
        };

        public const string DefaultNameForCreate = "@System.Create";
        public const string DefaultNameForUpdate = "@System.Update";
        public const string DefaultNameForDelete = "@System.Delete";
        public const string DefaultNameForUndo = "@System.Undo";
        public const string DefaultNameForBack = "@System.Back";
        public const string DefaultNameForSave = "@System.Save";
        public const string DefaultNameForDownload = "@System.Download";
        public const string DefaultNameForOpen = "@System.Open";
        public const string DefaultNameForCopyFile = "@System.CopyFile";
        public const string DefaultNameForSynchronize = "@System.Synchronize";
        public const string DefaultNameForCheckOut = "@System.CheckOut";
        public const string DefaultNameForOpenAndCheckOut = "@System.OpenAndCheckOut";
        public const string DefaultNameForCheckIn = "@System.CheckIn";
        public const string DefaultNameForDiscardCheckOut = "@System.DiscardCheckOut";
        public const string DefaultNameForDownloadAndOpen = "@System.DownloadAndOpen";
        public const string DefaultNameForFileShow = "@System.FileShow";
        public const string DefaultNameForPreview = "@System.Preview";
        public const string DefaultNameForDetails = "@System.Details";
        public const string DefaultNameForMore = "@System.More";
        public const string DefaultNameForCut = "@System.Cut";
        public const string DefaultNameForCopy = "@System.Copy";
        public const string DefaultNameForPaste = "@System.Paste";
        public const string DefaultNameForGo = "@System.Go";
        public const string DefaultNameForPrint = "@System.Print";
        public const string DefaultNameForPrevious = "@System.Previous";
        public const string DefaultNameForNext = "@System.Next";

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string tidDisplayName { get; set; }

        [DataMember]
        public string tidToolTip { get; set; }

        [DataMember]
        public string Action { get; set; }
        // The name this member had in older definitions; the binary serializer maps it on reading.
        public const string Script = nameof(Script);

        public string TemplateKey
            => Uri.EscapeDataString(this.Name ?? "");

        /// <summary>
        /// Unescapes the key before comparing, so it is the inverse of TemplateKey. The comparison
        /// is ordinal and case-sensitive, and null Name matches an empty key.
        /// </summary>
        public bool IsTemplateKeyEqual(string key)
            => (this.Name ?? "") == Uri.UnescapeDataString(key);

        /// <summary>
        /// Each value is marked EnumMember so the enum serializes as part of the data contract.
        /// </summary>
        [DataContract]
        public enum MultipleModeEnum
        {
            [EnumMember] Disabled,
            [EnumMember] EnabledForEach,
            [EnumMember] EnabledForAll,
        }

        /// <summary>
        /// Starts as Disabled, the first enum value, when not set.
        /// </summary>
        [DataMember]
        public MultipleModeEnum MultipleMode { get; set; }

        /// <summary>
        /// If false  MobileMenuItem is invisible. Default is true.
        /// </summary>
        [DataMember]
        [System.ComponentModel.DefaultValue(true)]
        public bool IsVisible {get;set;} = true;

/// <summary>
/// The DefaultValue attribute only describes the default to tools and serializers that read it; the
/// value itself starts at bool's default of false.
/// </summary>
[DataMember]
[System.ComponentModel.DefaultValue(false)]
        public bool IsJavaScriptNotifyEnabled { get; set; }
}

    }
