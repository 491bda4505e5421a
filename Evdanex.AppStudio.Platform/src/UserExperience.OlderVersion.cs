/*
 * Provides the Android side of the app's user dialogs and device services. It covers an input box
 * and an image-cropping editor shown in right-side flyouts, a picker for files, photos and videos,
 * an external preview viewer, a share menu with OAuth sign-in flows, reverse geocoding over HTTP,
 * and location and address lookups. Callback-driven UI is turned into awaitable results through a
 * TaskCompletionSource, which button commands, selection events or the flyout's back button
 * complete. Flyouts and menus are all opened on PageState.Current.RootFrame, so a current page
 * state must exist before any of these methods runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Android.Content;
using Plugin.Media;
using SkiaSharp;
using Xamarin.Essentials;

using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Layouts;
using static Evdanex.AppStudio.Client.Views.RootFrame;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio;
using Xamarin.Forms;
using SmartFile = Evdanex.AppStudio.IO.SmartFile;
using Image = Evdanex.AppStudio.Client.Views.Image;
using Evdanex.AppStudio.Extensions;
using Newtonsoft.Json;

namespace Evdanex.AppStudio.Platform.Extensions
{
    partial class UserExperience : IUserExperience
    {
        /// <summary>
        /// Builds an input control for the requested property type and shows it, with the message
        /// label, in a flyout as wide as the page body. The returned task completes with the
        /// submitted text, or with null when Cancel is pressed.
        /// </summary>
        public async Task<string> ShowInputBoxAsync(string title, string message, string cancelLocalizedString, string okLocalizedString, string inputTitle, string validationExpression, string invalidMessage, object initialValue, MobileObjectPropertyType? type, string[] values)
        {
            // Both SubmitInput and the Cancel command complete this source with TrySetResult, so
            // only the first result counts and later taps do not throw.
            var tcs = new TaskCompletionSource<string>();
            var grid = new SmartGrid();
            grid.ColumnDefinitions = DefinitionCollection.Asterisk(1);
            grid.HorizontalOptions = LayoutOptions.Fill;
            grid.VerticalOptions = LayoutOptions.Center;
            grid.BackgroundColor = Color.White;

            // Keep a reference to the text value
            string textValue = null;
            // SubmitInput and the Cancel command capture this variable; it is assigned only when
            // the flyout is opened further down.
            Flyout f = null;

            // Determine the input type
            var inputType = (MobileObjectPropertyType)(type ?? MobileObjectPropertyType.Default);
            // A non-null values array always turns the input into an option list, whatever type
            // was passed; for example values ["A","B"] becomes Values "A,B" on the property below.
            if (values != null)
                inputType = MobileObjectPropertyType.Options;

            // Create input control
            var input = MobileObjectProperty.CreateInputControl(new MobileObjectProperty { Type = inputType, Values = values == null ? null : string.Join(",", values), DefaultValue = Convert.ToString(initialValue) });
            input.Margin = new Thickness(20, 20);

            // Set binding to capture value
            var inputView = input as Xamarin.Forms.InputView;
            // Entries and editors submit when the keyboard's completion action fires; their text
            // is read straight from the control in SubmitInput, so textValue is not kept in sync
            // for them.
            if (inputView != null)
            {
                if (inputView is Entry entryInput)
                    entryInput.Completed += (s, e) => { SubmitInput(); };
                else if (inputView is Editor editorInput)
                    editorInput.Completed += (s, e) => { SubmitInput(); };
            }
            else if (input is Picker)
            {
                var picker = input as Picker;
                // Choosing an item in a picker stores it and submits at once, so a selection
                // closes the flyout without an OK button.
                picker.SelectedIndexChanged += (s, e) => { textValue = picker.SelectedItem as string; SubmitInput(); };
                // Seeds textValue with the selection already present from DefaultValue, so it is
                // set before any event fires.
                textValue = picker.SelectedItem as string;
            }
            else if (input is DatePicker)
            {
                var entry = input as DatePicker;
                // A date change only updates the serialized value; the user must still press OK to
                // submit it.
                entry.DateSelected += (s, e) => { textValue = MobileObjectProperty.SerializeValue(inputType, entry.Date); };
                textValue = MobileObjectProperty.SerializeValue(inputType, entry.Date);
            }
            else if (input is TimePicker)
            {
                var entry = input as TimePicker;
                // The time picker is watched through PropertyChanged filtered to TimeProperty, and
                // each change re-serializes the time into textValue.
                entry.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == Xamarin.Forms.TimePicker.TimeProperty.PropertyName)
                    {
                        textValue = MobileObjectProperty.SerializeValue(inputType, entry.Time);
                    }
                };
                textValue = MobileObjectProperty.SerializeValue(inputType, entry.Time);
            }

            // Text inputs get a transparent scroll view; every other input gets white, and the
            // frame below takes that color through its binding.
            var scrollView = new ScrollView { Content = input, BackgroundColor = inputView != null ? Color.Transparent : Color.White };

            // Submit the input
            void SubmitInput()
            {
                // This is a hack because some controls like Picker don't raise an event on text change
                var text = textValue;
                // Text from an InputView wins over textValue; pickers and date or time controls
                // rely on textValue, which their event handlers set.
                var inputView = input as Xamarin.Forms.InputView;
                if (inputView != null)
                    text = inputView.Text;

                // Empty or null text is ignored, so the flyout stays open until valid input or
                // Cancel.
                if (string.IsNullOrEmpty(text))
                    return;
                tcs.TrySetResult(text);
                // Close is called only after the result is set, so awaiting callers see the text
                // and not a closed flyout without a result.
                f.Close(true);
            }

            var iChild = new SmartGrid { Margin = new Thickness(20) };
            iChild.ColumnDefinitions = DefinitionCollection.Asterisk(1);
            iChild.RowDefinitions = DefinitionCollection.Asterisk(1);
            // Only text inputs are wrapped in the scroll view; other controls are placed directly
            // in the grid cell.
            iChild.Add(inputView != null ? scrollView : input);
            var frame = new Frame { Padding = new Thickness(0), Content = iChild, CornerRadius = 10 };
            // Frame color follows the scroll view's BackgroundColor one way, giving white for
            // pickers and transparent for text inputs.
            frame.SetBinding(Frame.BackgroundColorProperty, new Binding("BackgroundColor", BindingMode.OneWay, source: scrollView));
            grid.Add(frame);

            // Options
            grid.Add(new Label { Text = message });

            // Initialize flyout
            f = PageState.Current.RootFrame.OpenFlyoutFromRight(PageState.Current.RootFrame.PageBody.Width, grid);

            // Hook up flyout commands
            if (inputView != null || input is DatePicker || input is TimePicker)
            {
                // Focusing the text control brings up the keyboard right away; date and time
                // pickers are not focused here.
                inputView?.Focus();
                var toolbar = new SmartGrid { Spacing = 10 };
                // The toolbar starts with one star column and a second column is added, so Cancel
                // sits in column 0 and OK in column 1, each taking half the width.
                toolbar.ColumnDefinitions = DefinitionCollection.Star(1);
                // Cancel completes the task with null rather than an empty string, so callers can
                // tell a cancel from a submission.
                toolbar.Add(new Button { Text = cancelLocalizedString, BackgroundColor = Xamarin.Forms.Color.Red, Command = new SmartCommand(b => { tcs.TrySetResult(null); f.Close(true); }) }, 0, 0);
                toolbar.ColumnDefinitions.Add(new ColumnDefinition());
                toolbar.Add(new Button { Text = okLocalizedString, BackgroundColor = Xamarin.Forms.Color.Blue, Command = new SmartCommand(b => SubmitInput()) }, 1, 0);
                grid.Add(toolbar);
                grid.RowDefinitions.Add(new RowDefinition());
            }
            else if (input is Picker)
            {
                var picker = (Picker)input;
                // A picker gets no toolbar; focusing it opens the selection list, and the result
                // comes only from SelectedIndexChanged.
                picker.Focus();
            }
            return await tcs.Task;
        }

        /// <summary>
        /// Picks a media or storage source, asks the user when more than one is usable, and returns
        /// the chosen or captured file wrapped as a SmartFile, or null when nothing is usable or
        /// the user cancels.
        /// </summary>
        public async Task<SmartFile> TakePhotoAsync(string source = null, string[] contentTypes = null)
        {
            // The media plugin must be initialized before its IsPickPhotoSupported and camera
            // flags are read below.
            await CrossMedia.Current.Initialize();

            var allSources = new List<string>(MobileFile.FileSources);
            // source is a comma-separated list, trimmed and filtered to names in
            // MobileFile.FileSources. For example "Camera, Storage" gives ["Camera","Storage"] if
            // both are known, while a list with no known names gives an empty list, not null.
            var sources = source?.Split(',').Select(s => s.Trim()).Where(allSources.Contains).ToList();
            // With no source given, every known source is a candidate.
            if (sources == null)
                sources = new List<string>(allSources);

            // Sources the device cannot serve are removed; both camera sources also need an
            // available camera.
            if (sources.Contains("PhotoGallery") && !CrossMedia.Current.IsPickPhotoSupported)
                sources.Remove("PhotoGallery");
            if (sources.Contains("Camera") && (!CrossMedia.Current.IsTakePhotoSupported || !CrossMedia.Current.IsCameraAvailable))
                sources.Remove("Camera");
            if (sources.Contains("VideoGallery") && !CrossMedia.Current.IsPickVideoSupported)
                sources.Remove("VideoGallery");
            if (sources.Contains("VideoCamera") && (!CrossMedia.Current.IsTakeVideoSupported || !CrossMedia.Current.IsCameraAvailable))
                sources.Remove("VideoCamera");

            // Scanner is never offered by this method, whatever source lists.
            sources.Remove("Scanner");

            // Content-type filtering applies only when the caller did not name sources. For
            // example contentTypes ["application/pdf"] removes both photo and both video sources,
            // because null entries or types without the "image/" or "video/" prefix do not count
            // as a match.
            if (source == null)
            {
                if (contentTypes != null && contentTypes.Length > 0)
                {
                    if (contentTypes.All(ct => ct == null || !ct.StartsWith("image/")))
                    {
                        sources.Remove("PhotoGallery");
                        sources.Remove("Camera");
                    }
                    if (contentTypes.All(ct => ct == null || !ct.StartsWith("video/")))
                    {
                        sources.Remove("VideoGallery");
                        sources.Remove("VideoCamera");
                    }
                }
            }

            // When no source is left, the method returns null without showing any UI.
            if (sources.Count == 0)
                return null;

            // With two or more sources the user chooses from a menu; with exactly one it is used
            // without prompting.
            if (sources.Count > 1)
            {
                var tl = PageState.Current.Service.MobileHost;
                var actions = new List<ActionItem>();
                foreach (var src in sources)
                {
                    // MenuName and Text start as the raw source name; known sources get a
                    // translated label and a system icon, while MenuName keeps the raw name that
                    // the switch below compares against.
                    var ai = new ActionItem { MenuName = src, Text = src };
                    actions.Add(ai);
                    switch (src)
                    {
                        case "Storage":
                            ai.Image = GetSystemImage(SystemImage.Cloud);
                            ai.Text = tl.Translator["!Source.Storage"];
                            break;
                        case "Scanner":
                            ai.Image = GetSystemImage(SystemImage.Scanner);
                            ai.Text = tl.Translator["!Source.Scanner"];
                            break;
                        case "PhotoGallery":
                            ai.Image = GetSystemImage(SystemImage.Folder);
                            ai.Text = tl.Translator["!Source.PhotoGallery"];
                            break;
                        case "Camera":
                            ai.Image = GetSystemImage(SystemImage.Camera);
                            ai.Text = tl.Translator["!Source.Camera"];
                            break;
                        case "VideoGallery":
                            ai.Image = GetSystemImage(SystemImage.Video);
                            ai.Text = tl.Translator["!Source.VideoGallery"];
                            break;
                        case "VideoCamera":
                            ai.Image = GetSystemImage(SystemImage.VideoCamera);
                            ai.Text = tl.Translator["!Source.VideoCamera"];
                            break;
                    }
                }
                // Any menu result that is not one of the handled names, including a dismissed
                // menu, falls to the default case and returns null.
                source = await PageState.Current.RootFrame.ShowMenuAsync(actions, true);
            }
            else
            {
                source = sources.First();
            }

            switch (source)
            {
                case "Storage":
                    {
                        // Storage uses the Xamarin.Essentials file picker, which yields null when
                        // the user cancels.
                        var result = await FilePicker.PickAsync();
                        if (result == null)
                            return null;
                        // A file with a full path is wrapped by path; otherwise its content is
                        // read as a stream under the picked file name.
                        if (result.FullPath != null)
                        {
                            return SmartFile.CreateFromPath(result.FullPath);
                        }
                        var fileStream = await result.OpenReadAsync();
                        return SmartFile.CreateFromStream(fileStream, result.FileName);
                    }
                case "PhotoGallery":
                    {
                        var file = await CrossMedia.Current.PickPhotoAsync();
                        if (file == null)
                            return null;
                        // Photos and videos are wrapped from the media file's stream, named after
                        // the last segment of its path.
                        return SmartFile.CreateFromStream(file.GetStream(), Path.GetFileName(file.Path));
                    }
                case "Camera":
                    {
                        // Captures are saved in the plugin's "Media" directory under a fixed file
                        // name; the returned SmartFile takes its name from the saved path.
                        var file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions { Directory = "Media", Name = "test.jpg" });
                        if (file == null)
                            return null;
                        return SmartFile.CreateFromStream(file.GetStream(), Path.GetFileName(file.Path));
                    }
                case "VideoGallery":
                    {
                        var file = await CrossMedia.Current.PickVideoAsync();
                        if (file == null)
                            return null;
                        return SmartFile.CreateFromStream(file.GetStream(), Path.GetFileName(file.Path));
                    }
                case "VideoCamera":
                    {
                        var file = await CrossMedia.Current.TakeVideoAsync(new Plugin.Media.Abstractions.StoreVideoOptions { Directory = "Media", Name = "test.avi" });
                        if (file == null)
                            return null;
                        return SmartFile.CreateFromStream(file.GetStream(), Path.GetFileName(file.Path));
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Shows a crop editor in a flyout 220 units wider than the page body. The image sits under
        /// a fixed-size crop window whose size comes from settings.Size, and the user can zoom and
        /// scroll it. OK renders the part under the window into a new image of the window's size;
        /// Cancel or the back button returns null.
        /// </summary>
        public async Task<SmartFile> EditImageAsync(ImageEditorSettings settings, int[] quality, string format)
        {
            var tcs = new TaskCompletionSource<SmartFile>();

            var f = PageState.Current.RootFrame.OpenFlyoutFromRight(PageState.Current.RootFrame.PageBody.Width + 220);
            // The hardware back button only sets a null result; it does not close the flyout
            // itself here.
            f.BackButtonPressed += (b) =>
            {
                tcs.TrySetResult(null);
            };
            // skalaImage is the user's zoom on the image's native size, starting at 1; skalaOkna
            // is the factor that fits the crop window into the available area and is set by
            // resizeWindow.
            double skalaImage = 1;

            // These locals are declared up front because the OK command and resizeWindow capture
            // them before they are assigned further down.
            ScrollView v = null;
            SmartGrid gMain = null;
            SmartGrid gWindow = null;
            SmartGrid gImage;
            double skalaOkna = 1;
            double width = 0;
            double height = 0;
            ColumnDefinition gImageWidth = null;
            RowDefinition gImageHeight = null;
            MobileImage mi = null;
            Image image = null;

            var okno = new SmartGrid();
            // Row 0 is a fixed 68 units for the button panel; resizeWindow subtracts the same 68
            // when it computes space for the image.
            okno.RowDefinitions = new RowDefinitionCollection(new RowDefinition { Height = new GridLength(68) }, new RowDefinition { Height = GridLength.Star });
            okno.ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition { Width = GridLength.Star });

            var panel = new FlexLayout();
            panel.HorizontalOptions = LayoutOptions.End;
            panel.Padding = new Thickness(10);
            panel.Direction = FlexDirection.Row;
            // Wrapping lets the four 150-unit buttons flow onto more lines when the flyout is
            // narrow.
            panel.Wrap = FlexWrap.Wrap;
            panel.BackgroundColor = Color.White;
            okno.Add(panel, 0, 0);

            // Each press divides or multiplies the zoom by 1.1 and relayouts; two Zoom-Out presses
            // from 1 give about 0.826.
            panel.Children.Add(new Button { Text = TranslateExtension.GetValue("!Application.Action.Zoom-Out"), WidthRequest = 150, Command = new ActionCommand(b => { skalaImage /= 1.1; resizeWindow(); }) });
            panel.Children.Add(new Button { Text = TranslateExtension.GetValue("!Application.Action.Zoom-In"), WidthRequest = 150, Command = new ActionCommand(b => { skalaImage *= 1.1; resizeWindow(); }) });
            panel.Children.Add(new Button { Text = TranslateExtension.GetValue("!Application.Cancel"), WidthRequest = 150, Command = new ActionCommand(b => { tcs.TrySetResult(null); f.Close(true); }) });
            panel.Children.Add(new Button { Text = "OK", WidthRequest = 150, Command = new ActionCommand(b =>
            {
                var file = settings.Image;
                // Offset of the image origin from the crop window, converted from screen units to
                // output pixels by dividing by skalaOkna. For example Padding.Left 100, ScrollX
                // 150, gWindow.X 0 and skalaOkna 0.5 give (100-150)/0.5 = -100, so the image is
                // drawn 100 pixels left of the output's origin.
                var x = (v.Padding.Left - v.ScrollX - gWindow.X) / skalaOkna;
                var y = (v.Padding.Top - v.ScrollY - gWindow.Y) / skalaOkna;
                using (var bitmap = mi.ToBitmap())
                {
                    var info = bitmap.Info;

                    SKBitmap resizedBitmap = null;
                    // A resized copy is made only when zoomed; its size is the native size times
                    // the zoom, truncated to whole pixels, so 300 px at zoom 1.1 becomes 330.
                    if (skalaImage != 1)
                    {
                        var nw = mi.Width * skalaImage;
                        var nh = mi.Height * skalaImage;
                        resizedBitmap = bitmap.Resize(info.WithSize((int)nw, (int)nh), SKFilterQuality.High);
                    }
                    try
                    {
                        // create the destination bitmap
                        using (var bitmap2 = new SKBitmap(info.WithSize((int)width, (int)height)))
                        {
                            // create the surface and canvas
                            var canvas = new SKCanvas(bitmap2);

                            // make sure the main bitmap is clear
                            canvas.Clear();

                            // draw bitmap
                            canvas.DrawBitmap(resizedBitmap ?? bitmap, (int)x, (int)y, null);
                            canvas.Flush();

                            canvas.Save();

                            // The output format follows the source type; bmp, gif and jpeg map to
                            // their encoders and any other type is encoded as PNG.
                            var imageFormat = SKEncodedImageFormat.Png;
                            switch (mi.DataType)
                            {
                                case "image/bmp":
                                    imageFormat = SKEncodedImageFormat.Bmp;
                                    break;
                                case "image/gif":
                                    imageFormat = SKEncodedImageFormat.Gif;
                                    break;
                                case "image/jpeg":
                                    imageFormat = SKEncodedImageFormat.Jpeg;
                                    break;
                            }

                            // The result keeps the original image's name, and its content is
                            // encoded at quality 100 from the cropped bitmap.
                            file = SmartFile.CreateFromStream(new MemoryStream(MobileImage.Create(bitmap2, imageFormat, 100).Data), settings.Image.Name);
                        }
                    }
                    finally
                    {
                        // The resized copy is disposed even if drawing or encoding throws; the
                        // source bitmap is disposed by the enclosing using block.
                        resizedBitmap?.Dispose();
                    }
                }
                tcs.TrySetResult(file);
                f.Close(true);
            } ) });

            // Fits the crop window into the flyout, leaving a 40-unit margin and the 68-unit
            // toolbar, and pads the scroll view so the window stays centered. For example gMain
            // 800×700 with a 256 square gives room of 760×592, skalaOkna = min(2.97, 2.3125) =
            // 2.3125 and a 592 square window, with padding left 104, top 20, right 696 and bottom
            // 680.
            void resizeWindow()
            {
                var vSirina = gMain.Width;
                var vVisina = gMain.Height;

                // Before layout the sizes are not positive, so the first call right after
                // FlyoutView is set returns here, before gImageWidth and image are assigned; real
                // sizing happens on SizeChanged.
                if (vSirina <= 0 || vVisina <= 0)
                    return;

                var newVSirina = vSirina - 40;
                var newVVisina = (vVisina) - 68 - 40;
                // Clamped so a very small flyout yields a zero-size window instead of a negative
                // one.
                if (newVSirina < 0)
                    newVSirina = 0;
                if (newVVisina < 0)
                    newVVisina = 0;
                var skalaX = newVSirina / width;
                var skalaY = newVVisina / height;
                skalaOkna = Math.Min(skalaX, skalaY);
                var nw = width * skalaOkna;
                var nh = height * skalaOkna;
                // gImageWidth and gImageHeight are shared by gImage and gWindow, so changing them
                // resizes both grids together.
                gImageWidth.Width = nw;
                gImageHeight.Height = nh;
                // The displayed image size is native size × user zoom × fit factor, matching the
                // scale the OK command divides out.
                image.WidthRequest = skalaImage * skalaOkna * mi.Width;
                image.HeightRequest = skalaImage * skalaOkna * mi.Height;
                v.Padding = new Thickness((vSirina - nw) / 2, (vVisina - 68 - nh) / 2, (vSirina - nw) / 2 + nw, (vVisina - 68 - nh) / 2 + 68 + nh);
            }

            var view = new FlexLayout();
            view.JustifyContent = Xamarin.Forms.FlexJustify.Start;
            view.AlignItems = FlexAlignItems.Center;
            view.Padding = new Thickness(20);
            view.BackgroundColor = Color.White;

            v = new ScrollView { Orientation = ScrollOrientation.Both, Content = view };

            okno.Add(v, 0, 1);

            gMain = new SmartGrid();
            gMain.ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition { Width = GridLength.Star });
            gMain.RowDefinitions = new RowDefinitionCollection(new RowDefinition { Height = GridLength.Star });
            gMain.BackgroundColor = Color.White;
            gMain.Add(okno, 0, 0);
            f.FlyoutView = gMain;
            resizeWindow();
            f.SizeChanged += (b, s) => resizeWindow();

            // The crop window defaults to a 200 square; named sizes map to squares, for example
            // "Medium" gives 128×128, and an unknown name keeps 200.
            var w = height = 200;
            if (settings != null)
            {
                switch (settings.Size)
                {
                    case "Thumb": w = height = 32; break;
                    case "Small": w = height = 64; break;
                    case "Medium": w = height = 128; break;
                    case "Large": w = height = 256; break;
                    case "Huge": w = height = 512; break;
                }
            }
            width = w;
            gImageWidth = new ColumnDefinition { Width = w };
            gImageHeight = new RowDefinition { Height = height };
            gImage = new SmartGrid();
            gImage.BackgroundColor = Color.White;
            gImage.ColumnDefinitions = new ColumnDefinitionCollection(gImageWidth);
            gImage.RowDefinitions = new RowDefinitionCollection(gImageHeight);
            view.Children.Add(gImage);
            gWindow = new SmartGrid();
            gWindow.BackgroundColor = Color.White;
            gWindow.ColumnDefinitions = new ColumnDefinitionCollection(gImageWidth);
            gWindow.RowDefinitions = new RowDefinitionCollection(gImageHeight);
            // The crop window lies over the image in the same cell and ignores input, so scrolling
            // gestures reach the scroll view while the red border marks the crop area.
            gWindow.InputTransparent = true;
            gWindow.WidthRequest = width;
            gWindow.HeightRequest = height;
            gWindow.BorderColor = Color.Red;

            // The image data is decoded once into mi, which serves both for display and as the
            // pixel source when OK is pressed.
            mi = new MobileImage(settings.Image.Data);
            image = mi.ToFormsImage(format: mi.DataType ?? MobileFile.MediaTypeImageJpeg, cache: false);
            // AspectFill makes the image fill the width and height requested in resizeWindow.
            image.Aspect = Aspect.AspectFill;
            gImage.Add(image, 0, 0);
            gImage.Add(gWindow, 0, 0);

            return await tcs.Task;
        }

        /// <summary>
        /// Multi pages not supported
        /// </summary>
        public Task<List<SmartFile>> CreatePdfAsync(string[] sources, string title = null, string format = "application/pdf", int quality = 80)
        {
            // Always throws, so callers must catch it; the message carries the requested format,
            // for example "Multi page not supported in: application/pdf".
            throw new Exception("Multi page not supported in: " + format);
        }

        /// <summary>
        /// Multi pages not supported
        /// </summary>
        public Task<List<SmartFile>> CreateImageAsync(string[] sources, string format, int quality)
        {
            // Always throws, with the same message pattern as CreatePdfAsync.
            throw new Exception("Multi page not supported in: " + format);
        }

        /// <summary>
        /// Opens the required source (PDF, Image) in external viewer
        /// </summary>
        /// <param name="file">SmartFile to open</param>
        /// <param name="title">Parameter not used on Android</param>
        /// <param name="popupControl">Parameter not used on Android</param>
        /// <returns>True is file was opened successfully</returns>
        public async Task<bool> ShowPreviewAsync(SmartFile file, string title = null, VisualElement popupControl = null)
        {
            // PDFs are copied to a local path and handed to the system through Device.OpenUri;
            // every other type goes through the content-provider branch below.
            if (file.ContentType == "application/pdf")
            {
                var path = file.CopyToPath();
                Device.OpenUri(new Uri(path));
                // Input is unblocked after the viewer is launched, and true is returned without
                // waiting for the viewer to close.
                await UnblockInputAsync();
                return true;
            }
            // Other files are written to a temporary file, because Android's FileProvider can only
            // share files by path.
            var fileName = PageState.Current.Service.MobileHost.Ioc.Resolve<ITemporaryFileManager>().CreateTemporaryFile(file);
            // The authority is the package name plus ".fileprovider", which must match the
            // provider declared for the app, or GetUriForFile throws.
            var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(Xamarin.Forms.Forms.Context, Client.ApplicationManager.DefaultPackageName + ".fileprovider", new Java.IO.File(fileName));
            var localIntent = new Intent(Intent.ActionView);
            localIntent.SetDataAndType(uri, file.ContentType);
            // The read grant lets the external viewer open the content URI without its own storage
            // permission.
            localIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
            ((Android.App.Activity)Xamarin.Forms.Forms.Context).StartActivity(localIntent);
            await UnblockInputAsync();
            return true;
        }

        const string FACEBOOK_KEY = "YOUR_FACEBOOK_APP_ID";
        const string FACEBOOK_SECRET = "YOUR_FACEBOOK_APP_SECRET";
        const string TWITTER_KEY = "YOUR_TWITTER_CONSUMER_KEY";
        const string TWITTER_SECRET = "YOUR_TWITTER_CONSUMER_SECRET";

        /// <summary>
        /// Shows a share menu in a flyout and returns a task that completes once a share path has
        /// finished and the sheet has been closed. Social entries appear only when their key
        /// constant is non-empty, and e-mail appears only when neither does.
        /// </summary>
        public Task ShareAsync(string text, string title = null, string url = null, VisualElement popupControl = null)
        {
            var tcs = new TaskCompletionSource<bool>();
            var lista = new List<Evdanex.AppStudio.Runtime.Model.ActionItem>();
            if (!string.IsNullOrEmpty(FACEBOOK_KEY))
                lista.Add(new Evdanex.AppStudio.Runtime.Model.ActionItem(this.GetSystemImage(SystemImage.Facebook)) { MenuName = "Facebook", Text = TranslateExtension.GetValue("!Application.Action.Share.Facebook.Text") });
            if (!string.IsNullOrEmpty(TWITTER_KEY))
                lista.Add(new Evdanex.AppStudio.Runtime.Model.ActionItem(this.GetSystemImage(SystemImage.Twitter)) { MenuName = "Twitter", Text = TranslateExtension.GetValue("!Application.Action.Share.Twitter.Text") });
            if (lista.Count == 0)
                lista.Add(new Evdanex.AppStudio.Runtime.Model.ActionItem(this.GetSystemImage(SystemImage.E_Mail)) { MenuName = "E-mail", Text = TranslateExtension.GetValue("!Application.Action.Share.Email.Text") });

            // mn is shown below in a flyout that cannot be dismissed, so the task completes only
            // through MenuCommand.
            var mn = new Evdanex.AppStudio.Client.Views.Menu { ItemsSource = lista, ItemMargin = new Thickness(10) };
            // The command parameter is converted to text and matched against the MenuName values
            // set above; anything else goes to the default branch.
            mn.MenuCommand = new SmartCommand(x =>
            {
                switch (Convert.ToString(x))
                {
                    case "Twitter":
                        // The OAuth1 sign-in UI runs as a separate Android activity, and its
                        // Completed event continues the share flow.
                        var twitterAuth = new Xamarin.Auth.OAuth1Authenticator(TWITTER_KEY, TWITTER_SECRET, new Uri("https://api.twitter.com/oauth/request_token"),
                            new Uri("https://api.twitter.com/oauth/authorize"), new Uri("https://api.twitter.com/oauth/access_token"), new Uri("http://mobile.twitter.com/home"))
                        {
                            Title = "Twitter"
                        };
                        twitterAuth.Completed += async (s, e) =>
                        {
                            PageState.Current.RootFrame.CloseSheet();
                            // The fallback share link puts title ahead of text and both are
                            // URL-encoded; the link is opened only when sign-in did not
                            // authenticate.
                            var twitterURL = $"https://twitter.com/share?text={System.Net.WebUtility.UrlEncode(title ?? text)}";
                            if (url != null)
                                twitterURL += "&url=" + System.Net.WebUtility.UrlEncode(url);
                            // When authenticated, the status update is posted in the background
                            // and the share task completes right away without waiting for the
                            // response.
                            if (e.IsAuthenticated)
                            {
                                var oaRequest = new Xamarin.Auth.OAuth1Request("POST", new Uri("https://api.twitter.com/1.1/statuses/update.json"), new Dictionary<string, string> { { "status", title ?? text } }, e.Account);
                                oaRequest.GetResponseAsync().ContinueWith(t =>
                                {
                                    var responseString = t.Result.GetResponseText();
                                });
                                tcs.TrySetResult(true);
                                return;
                            }
                            Device.OpenUri(new Uri(twitterURL));
                            tcs.TrySetResult(true);
                        };
                        ((Android.App.Activity)Xamarin.Forms.Forms.Context).StartActivity(twitterAuth.GetUI(Xamarin.Forms.Forms.Context) as Intent);
                        break;
                    case "Facebook":
                        // Facebook follows the same pattern as Twitter: sign-in activity first,
                        // then a feed post when authenticated or a browser feed dialog otherwise.
                        var auth = new FacebookLoginAuthenticator(FACEBOOK_KEY);
                        auth.Completed += async (s, e) =>
                        {
                            PageState.Current.RootFrame.CloseSheet();
                            if (e.IsAuthenticated)
                            {
                                var request = new Xamarin.Auth.OAuth2Request("POST", new Uri("https://graph.facebook.com/me/feed"),
                                    new Dictionary<string, string> { { "continue", "https://www.facebook.com/connect/login_success.html" }, { "message", title ?? text }, { "link", url}, { "description", text } }, e.Account);
                                request.GetResponseAsync().ContinueWith(t =>
                                {
                                    var responseString = t.Result.GetResponseText();
                                });
                                tcs.TrySetResult(true);
                                return;
                            }
                            // The unauthenticated fallback opens a feed dialog in the browser with
                            // the same fields, URL-encoded, plus a fixed redirect.
                            var facebookURL = $"https://www.facebook.com/dialog/feed?app_id={FACEBOOK_KEY}&name={System.Net.WebUtility.UrlEncode(title ?? text)}&description={System.Net.WebUtility.UrlEncode(text)}";
                            if (url != null)
                                facebookURL += "&link=" + System.Net.WebUtility.UrlEncode(url);
                            facebookURL += "&redirect_uri=https://www.facebook.com/connect/login_success.html";
                            Device.OpenUri(new Uri(facebookURL));
                            tcs.TrySetResult(true);
                        };
                        ((Android.App.Activity)Xamarin.Forms.Forms.Context).StartActivity(auth.GetUI(Xamarin.Forms.Forms.Context) as Intent);
                        break;
                    default:
                        // The e-mail entry and any other value use the base share implementation,
                        // and the task is completed right after that call returns.
                        base.ShareAsync(text, title, url, popupControl);
                        tcs.TrySetResult(true);
                        break;
                }
            });

            // The menu is wrapped in a white frame centered in a RelativeLayout and shown as a
            // flyout.
            var absoluteLayout = new RelativeLayout { HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand };
            absoluteLayout.Children.Add(new Frame { BackgroundColor = Color.White, Content = mn });
            PageState.Current.RootFrame.ShowFlyout(absoluteLayout, false);
            // The caller's task finishes only after CloseSheet has run on completion, so awaiting
            // it ensures the menu sheet is gone.
            return tcs.Task.ContinueWith(t => { PageState.Current.RootFrame.CloseSheet(); });
        }

        /// <summary>
        /// Reverse geocoding by using Google Maps API
        /// </summary>
        /// <param name="location">Location geocoordinates</param>
        /// <param name="address">Parameter is not yet used on Android</param>
        /// <returns>Task with dynamic object that includes all properties returned by Google Maps</returns>
        public async Task<dynamic> ReverseGeocodeAsync(Evdanex.AppStudio.Runtime.Model.Location location, string address = null)
        {
            // With no map key configured, no request is made and null is returned.
            var mapKey = MobileEnvironment.Settings.GoogleMaps?.ApiKey;
            if (!string.IsNullOrEmpty(mapKey))
            {
                var httpClient = new MobileHttpClient();

                // Coordinates are formatted with the invariant culture so the decimal separator is
                // always a dot, for example "46.05,14.5", whatever the device locale.
                var url = "https://maps.googleapis.com/maps/api/geocode/json?latlng=" + Convert.ToString(location.Latitude, CultureInfo.InvariantCulture) + "," + Convert.ToString(location.Longitude, CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(address))
                    url += "&address=" + System.Net.WebUtility.UrlEncode(address);

                // The full request URL is written to the debug log before the call is made.
                await MobileEnvironment.LogDebugAsync("Reverse geocoding from Google using " + url, "Http", 1, "GPS");

                string result = null;
                try
                {
                    result = await httpClient.GetStringAsync(url);
                }
                catch (Exception e)
                {
                    // An unknown-host error from the Java network stack is reported as a
                    // not-connected MobileException; any other failure is written to debug output
                    // and rethrown wrapped with a geolocation message key.
                    if (e.GetType().FullName == "Java.Net.UnknownHostException")
                        throw new MobileException("!Message.NotConnected", e);
                    else
                        System.Diagnostics.Debug.WriteLine($"Error: {e.Message} \n {e.StackTrace}.");
                    throw new Exception("!Geolocation.Reverse.Exception", e);
                }

                try
                {
                    // The response is read as a JSON dictionary and only the first entry of its
                    // "results" array is returned; an empty array yields null.
                    var json = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(result);
                    var results = json["results"];
                    if (results.Count > 0)
                        return results[0];
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine("Error in " + url + ": " + e.Message);
                    // Parse errors are logged with the request URL and rethrown unchanged.
                    throw;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Converts location information to user readable address
        /// </summary>
        /// <param name="location">Location</param>
        /// <param name="address">Partial address already created</param>
        /// <returns>Address</returns>
        public async Task<Address> GetAddressAsync(Evdanex.AppStudio.Runtime.Model.Location location, Address address = null)
        {
            // A missing address is created here, and the location is always stored on the address
            // before the base lookup runs.
            if (address == null)
                address = new Address();

            address.Location = location;
            var xfLoc = new global::Xamarin.Essentials.Location { Latitude = location.Latitude, Longitude = location.Longitude, IsFromMockProvider = location.IsFromMockProvider };

            // When the location comes from a mock provider and GPS is set to "Native", the lookup
            // is refused with an access-denied exception instead of resolving an address.
            if (xfLoc.IsFromMockProvider && MobileEnvironment.Settings.GPS == "Native")
                throw new AccessDeniedGpsException("Location", "Mock locations are enabled");

            // Every other case is resolved by the base implementation with the updated address.
            return await base.GetAddressAsync(location, address);
        }

        /// <summary>
        /// Gets current GPS location using native GPS services
        /// </summary>
        /// <param name="accuracy">Requested GPS location accuracy</param>
        /// <param name="timeout">Requested GPS lock timeout</param>
        /// <param name="startListening">Starts additional GPS listening. This parameter is not used in current implementation and may be removed in the next release.</param>
        /// <returns>Task with object Location</returns>
        public async Task<Evdanex.AppStudio.Runtime.Model.Location> GetNativeLocationAsync(Evdanex.AppStudio.Extensions.GeolocationAccuracy accuracy, TimeSpan timeout, bool startListening)
        {
            // The accuracy value of the app's enum is cast to the Xamarin.Essentials enum.
            // ConvertLocation receives null if no fix is found.
            var res = await global::Xamarin.Essentials.Geolocation.GetLocationAsync(new Xamarin.Essentials.GeolocationRequest(accuracy: (global::Xamarin.Essentials.GeolocationAccuracy)accuracy, timeout: timeout));
            return ConvertLocation(res);
        }
    }
}
