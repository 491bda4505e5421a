/*
 * Holds part of the UserExperience class: a class-wide NLog logger and two fixed tables that each
 * map the same nine SystemImage values to a MobileImage, one for the default look and one for dark
 * mode. Both tables are built once, when the type is first used. After a table is chosen by theme,
 * any of those SystemImage keys can be looked up in it and gives the matching icon.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using NLog;
using SkiaSharp;
using System.Collections.Generic;

namespace Evdanex.AppStudio.Platform.Extensions
{
    internal partial class UserExperience : IUserExperience
    {
        /// <summary>
        /// One logger named after this class, shared by all instances through the static field.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Default-theme icons use the white 24dp assets, named as dotted resource paths and tagged
        /// ImageType.Url. Edit is the only SVG; the rest are PNG. Readonly fixes only the
        /// reference, so the entries themselves could still be changed.
        /// </summary>
        private static readonly Dictionary<SystemImage, MobileImage> StaticImages = new Dictionary<SystemImage, MobileImage>
        {
            {SystemImage.Ok, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.done_white_24dp.png") },
            {SystemImage.Error, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.error_white_24dp.png") },
            {SystemImage.Delete, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.delete_forever_white_24dp.png") },
            {SystemImage.Add, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.add_white_24dp.png") },
            {SystemImage.Inspect, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.pageview_white_24dp.png") },
            {SystemImage.Edit, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.edit_white_24dp.svg") },
            {SystemImage.Cancel, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.open_with_white_24dp.png") },
            {SystemImage.MeasureStepFront, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.arrow_upward_white_24dp.png") },
            {SystemImage.MeasureStepBack, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.arrow_downward_white_24dp.png") }
        };
        /// <summary>
        /// Dark-mode counterpart with the same nine keys, pointing at the black variants of the
        /// same assets. A SystemImage not listed here has no entry in either table.
        /// </summary>
        private static readonly Dictionary<SystemImage, MobileImage> StaticImagesDarkMode = new Dictionary<SystemImage, MobileImage>
        {
            {SystemImage.Ok, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.done_black_24dp.png") },
            {SystemImage.Error, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.error_black_24dp.png") },
            {SystemImage.Delete, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.delete_forever_black_24dp.png") },
            {SystemImage.Add, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.add_black_24dp.png") },
            {SystemImage.Inspect, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.pageview_black_24dp.png") },
            {SystemImage.Edit, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.edit_black_24dp.svg") },
            {SystemImage.Cancel, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.open_with_black_24dp.png") },
            {SystemImage.MeasureStepFront, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.arrow_upward_black_24dp.png") },
            {SystemImage.MeasureStepBack, new MobileImage(ImageType.Url, "Evdanex.AppStudio.Client.Assets.UX.arrow_downward_black_24dp.png") }
        };
    }
}
