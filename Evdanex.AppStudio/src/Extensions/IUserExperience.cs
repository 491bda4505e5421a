/*
 * Platform UI contract that the runtime uses for work that needs the user or the device:
 * navigation, menus, prompts and input, picking, saving and launching files, converting and
 * scanning images, messaging, location and barcode input. Most operations return Tasks. A few,
 * such as Navigate, ShowMenu and LaunchFile, are void, so callers cannot await them. Service can
 * be both read and set.
 */
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Evdanex.AppStudio.Extensions
{
    public interface IUserExperience
    {
        MobileImage GetSystemImage(SystemImage si);

        ApplicationService Service { get; set; }

        /// <summary>
        /// Width and height default to 0 and quality to 100 when the caller omits them.
        /// </summary>
        Task<MobileImage> ConvertImageAsync(MobileImage img, string imageType, int newWidth = 0, int newHeight = 0, int quality = 100);
        /// <summary>
        /// Takes the same defaults as ConvertImageAsync, but reads a SmartFile and returns raw
        /// bytes rather than a MobileImage.
        /// </summary>
        Task<byte[]> ConvertImageToBinaryAsync(SmartFile inputFile, string imageType, int newWidth = 0, int newHeight = 0, int quality = 100);
        Task ConvertToMultiPageAsync(IEnumerable<string> inputFiles, string outputFile, string format);
        void Navigate(NavigationTarget nd, QueryString qs = null);
        void ShowMenu(IList<ActionItem> menuItems, bool useTapPosition = true);
        /// <summary>
        /// The nullable bool result lets a prompt report a third outcome besides true and false.
        /// </summary>
        Task<bool?> ShowMessagePromptAsync(MessagePromptSettings mps);
        void LaunchFile(string path, string suggestedFileName, bool preview = false);
        /// <summary>
        /// Criteria and both script strings are optional and default to null.
        /// </summary>
        void ShowLookup(DataItemProperty dip, ViewItemData vid, Filter criteria = null, string commitScript = null, string rollbackScript = null);
        Task SaveMultipleFilesAsync(IList<DataItemFile> files, bool compress, string suggestedZipFileName = null);
        /// <summary>
        /// Unless the caller says otherwise, both message texts are null, input is single-line and
        /// the type is MobileObjectType.Text.
        /// </summary>
        Task<string> ShowInputAsync(string message, string msgCommit = null, string msgCancel = null, bool isMultiline = false, MobileObjectType inputType = MobileObjectType.Text);

        /// <summary>
        /// Opens a file/directory Picker dialog to get multiple files
        /// </summary>
        /// <param name="contentTypes">Media type. Pass null or an empty array for *.*</param>
        /// <returns>List of SmartFile objects or NULL if operation is canceled</returns>
        Task<List<SmartFile>> PickMultipleFilesAsync(string[] contentTypes = null);

        /// <summary>
        /// Opens a file/directory Picker dialog to get a single file
        /// </summary>
        /// <param name="contentTypes">Media type. Pass null or an empty array for *.*</param>
        /// <returns>A SmartFile object or NULL if operation is canceled</returns>
        Task<SmartFile> PickSingleFileAsync(string[] contentTypes = null, string source = null);

        /// <summary>
        /// ContentTypeInfo is optional and defaults to null.
        /// </summary>
        Task<SmartFile> PickSaveFileAsync(string suggestedFileName, ContentTypeInfo cti = null);
        void PhoneCall(string phoneNumber, string displayName);
        Task SendMessageAsync(Message message, EmailServerConfiguration serverConfiguration = null);
        string GetFontsInfo();
        void SetLanguage(string language);
        void OpenUri(Uri uri);
        void SetCursor(CursorType ct);
        /// <summary>
        /// Pointer coordinates as a pair of doubles.
        /// </summary>
        Tuple<double, double> PointerPosition { get; }
        void ShowItems(List<DataItem> items);
        void SetWindowTitle(string title);
        Task<SmartFile> InvokeImageEditorAsync(ImageEditorSettings settings);
        void ShowFlyout(DataItem di, MobileObjectViewType viewType = MobileObjectViewType.View, string viewName = null);
        void CloseApplication();
        Task<SmartFile> ScanImageAsync(string format);
        Task<bool> GetIsTiffAsync(Stream data);
        /// <summary>
        /// Returns a System.Reactive Subject, so callers subscribe to it to receive Barcode values
        /// as they are pushed.
        /// </summary>
        Subject<Barcode> StartKeyboardBarcodeScanner(bool isBatchMode);
        Task<Location> GetLastKnownLocationAsync();
        /// <summary>
        /// Needs an accuracy and a timeout, unlike GetLastKnownLocationAsync, which takes no
        /// arguments.
        /// </summary>
        Task<Location> GetLocationAsync(GeolocationAccuracy accuracy, TimeSpan timeout);
        Task<int> GetLookupTotalCountAsync(DataItemProperty dip);
    }
}
