/*
 * Provides the Android side of the user-experience service: image lookup and format conversion,
 * page navigation, dialogs, file picking and opening files in other apps. Image work flows from
 * ConvertImageAsync or ConvertImageToBinaryAsync into a private stream converter. That converter
 * maps a MIME type to a SkiaSharp encoder through GetSKImageFormat, and for TIFF output it encodes
 * BMP first and converts that to TIFF. UI calls go through SmartDispatcher onto PageState.Current
 * and its root frame, so a current page state must exist before navigation or dialogs can work.
 * The Service property supplies the application, host and exception reporting these members rely
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using AndroidX.Core.Content;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Security;
using Evdanex.AppStudio.Threading;
using ObriNo.Droid;
using Environment = System.Environment;
using File = Java.IO.File;
using Uri = System.Uri;

namespace Evdanex.AppStudio.Platform.Extensions
{
  internal partial class UserExperience : IUserExperience
  {
    /// <summary>
    /// Picks the dark-mode table when the host reports Dark, otherwise the regular one. A missing
    /// entry returns null. A found image gets its Name set to "System." followed by the enum
    /// member's name.
    /// </summary>
    public MobileImage GetSystemImage(SystemImage si)
    {
      MobileImage img;
      var images = Runtime.MobileHost.CurrentColorMode == ThemeColorMode.Dark ? StaticImagesDarkMode : StaticImages;
      images.TryGetValue(si, out img);
      if (img != null)
        img.Name = $"System.{si}";
      return img;
    }

    /// <summary>
    /// Navigate compares this with the current page's service, and the file and menu methods report
    /// their exceptions through its host.
    /// </summary>
    public ApplicationService Service { get; set; }

    /// <summary>
    /// Has two paths. An image with Paths is drawn to a bitmap at the requested size and encoded
    /// directly. Otherwise its Data goes through the stream converter. Either path returns null
    /// when the type has no encoder or SkiaSharp is disabled in the debug config, and null Data
    /// also gives null.
    /// </summary>
    public async Task<MobileImage> ConvertImageAsync(MobileImage img, string imageType, int newWidth = 0, int newHeight = 0, int quality = 100)
    {
      if (img.Paths != null)
      {
        var x = GetSKImageFormat(imageType);
        if (!x.HasValue)
          return null;
        if (!Runtime.DebugConfig.IsSkiaSharpEnabled)
          return null;
        // A zero width or height is passed as null rather than 0.
        using (var bmp = img.ToBitmap(newWidth != 0 ? newWidth : (int?)null, newHeight != 0 ? newHeight : (int?)null))
        using (var stream = new SkiaSharp.SKDynamicMemoryWStream())
        {
          bmp.Encode(stream, x.Value, quality);
          // DetachAsData hands over the written bytes, and ToArray copies them into the managed
          // array stored on the new image.
          return new MobileImage { Data = stream.DetachAsData().ToArray(), DataType = imageType };
        }
      }
      if (img.Data == null)
        return null;
      if (!Runtime.DebugConfig.IsSkiaSharpEnabled)
        return null;
      var data = await ConvertImageAsync(new MemoryStream(img.Data), imageType, newWidth, newHeight, quality);
      // Example: converting to "image/webp" finds no encoder, so the stream converter returns null
      // and the caller gets the unchanged input image back instead of null.
      return data == null ? img : new MobileImage { Data = data.ToArray(), DataType = imageType };
    }

    /// <summary>
    /// TIFF output with no resize goes straight to ConvertToTiffDataAsync on the raw input.
    /// Otherwise the input may first be swapped for the stream returned by
    /// ConvertTiffToBitmapDataAsync, then decoded, optionally resized and encoded. It returns null
    /// when the (possibly substituted) type has no encoder.
    /// </summary>
    private static async Task<MemoryStream> ConvertImageAsync(Stream data, string imageType, int newWidth = 0, int newHeight = 0, int quality = 100)
    {
      var outputTiff = imageType == "image/tiff";
      if (outputTiff && newWidth <= 0 && newHeight <= 0)
        return await ConvertToTiffDataAsync(data).ConfigureAwait(false);

      var oldPosition = data.Position;
      var r = await ConvertTiffToBitmapDataAsync(data).ConfigureAwait(false);
      // Rewinds after the TIFF probe so the original stream can still be decoded when no
      // substitute stream is returned.
      data.Position = oldPosition;
      if (r != null)
        data = r;

      // Example: "image/tiff" at 200x0 resizes to width 200, encodes BMP, and the BMP bytes are
      // converted to TIFF at the end.
      if (outputTiff)
        imageType = "image/bmp";
      var x = GetSKImageFormat(imageType);
      if (!x.HasValue)
        return null;
      MemoryStream result;
      using (var bmp = SkiaSharp.SKBitmap.Decode(data))
      {
        // A non-positive dimension becomes null. When ResizeIfNeeded returns null, the decoded
        // bitmap is encoded as it is.
        using (var resizedBmp = bmp.ResizeIfNeeded(newWidth <= 0 ? (int?)null : newWidth, newHeight <= 0 ? (int?)null : newHeight))
        {
          var bitmap = resizedBmp ?? bmp;
          using (var stream = new SkiaSharp.SKDynamicMemoryWStream())
          {
            bitmap.Encode(stream, x.Value, quality);
            result = new MemoryStream(stream.DetachAsData().ToArray());
          }
        }
      }

      if (outputTiff)
        result = await ConvertToTiffDataAsync(result).ConfigureAwait(false);
      return result;
    }

    /// <summary>
    /// Only bmp, gif, jpeg and png are mapped. Any other string, including null or "image/tiff",
    /// yields null, which callers treat as unsupported.
    /// </summary>
    private static SkiaSharp.SKEncodedImageFormat? GetSKImageFormat(string imageType)
    {
      SkiaSharp.SKEncodedImageFormat? x = null;
      switch (imageType)
      {
        case "image/bmp":
          x = SkiaSharp.SKEncodedImageFormat.Bmp;
          break;
        case "image/gif":
          x = SkiaSharp.SKEncodedImageFormat.Gif;
          break;
        case "image/jpeg":
          x = SkiaSharp.SKEncodedImageFormat.Jpeg;
          break;
        case "image/png":
          x = SkiaSharp.SKEncodedImageFormat.Png;
          break;
      }
      return x;
    }

    public async Task<bool> GetIsTiffAsync(Stream data)
    {
      return false;
    }

    private static async Task<MemoryStream> ConvertTiffToBitmapDataAsync(Stream data)
    {
      return null;
    }

    /// <summary>
    /// The "image/x-obrino-image" type imports the file into a MobileImage and serializes it with
    /// DataCryptor instead of encoding pixels. For any other type, when the converter returns null
    /// the original bytes are copied unchanged, so an unsupported type gives back the input rather
    /// than null.
    /// </summary>
    public async Task<byte[]> ConvertImageToBinaryAsync(SmartFile inputFile, string imageType, int newWidth = 0, int newHeight = 0, int quality = 100)
    {
      if (imageType == "image/x-obrino-image")
      {
        var x = new MobileImage();
        x.Import(inputFile);
        return await DataCryptor.SerializeAsync(x).ConfigureAwait(false);
      }

      using (var sRead = inputFile.OpenStreamForRead())
      {
        var mem = await ConvertImageAsync(sRead, imageType, newWidth, newHeight, quality);
        if (mem == null)
        {
          mem = new MemoryStream();
          // Rewinds because the conversion attempt may already have read the stream. This requires
          // the stream to be seekable.
          sRead.Position = 0;
          await sRead.CopyToAsync(mem).ConfigureAwait(false);
        }
        return mem.ToArray();
      }
    }

    /// <summary>
    /// Navigates relative to PageState.Current. When the current page belongs to another service,
    /// the query string is extended so the target page can find this one: a designer service is
    /// registered and referenced by ServiceId, and any other service is written into the query
    /// string directly. Exceptions thrown here end in the catch below.
    /// </summary>
    public async void Navigate(NavigationTarget nd, QueryString qs = null)
    {
      try
      {
        var cs = PageState.Current;
        if (cs == null)
          throw new InvalidOperationException("Current PageState missing");
        if (cs.Service != Service)
        {
          if (Service is DesignerService)
          {
            PageState.RegisterService(Service);
            // qs may be null on entry, so an empty query string is created before the id is added.
            qs = (qs ?? QueryString.Create(null)).SetValue("ServiceId", Service.Id);
          }
          else
            qs = (qs ?? QueryString.Create(null)).SetValue(Service);
        }
        switch (nd)
        {
          case NavigationTarget.Reload:
            cs.Navigate<ReloadPage>(qs);
            break;
          case NavigationTarget.Back:
            // The page gets the first chance to handle Back. The frame navigates back only when
            // the page reports it did not.
            if (!cs.SendBackButtonPressed())
              cs.NavigateBack();
            break;
          case NavigationTarget.Forward:
            cs.NavigateBack();
            break;
          case NavigationTarget.Settings:
            cs.Navigate<SettingsPage>(qs);
            break;
          case NavigationTarget.DataItem:
            cs.Navigate<DataItemPage>(qs);
            break;
          case NavigationTarget.Logon:
            // Mode defaults to "LogOn" when qs or its Mode entry is missing. An unknown name makes
            // Enum.Parse throw, which lands in the catch.
            var m = (LogonPage.LogonPageState.PageMode)Enum.Parse(typeof(LogonPage.LogonPageState.PageMode), qs?["Mode"] ?? "LogOn");
            if (m == LogonPage.LogonPageState.PageMode.PasswordChange || m == LogonPage.LogonPageState.PageMode.PasswordRecovery)
            {
              // For password change or recovery, the caller's query string is replaced by a clone
              // of the current page's one. Only Mode is carried over from the caller, and
              // ClearNavigationStack is cleared.
              qs = cs.QueryString.Clone();
              qs.SetValue("ClearNavigationStack", null);
              qs.SetValue("Mode", m.ToString());
            }
            cs.Navigate<LogonPage>(qs);
            break;
          case NavigationTarget.DesignerService:
            // qs is dereferenced for its Path entry. The new service is registered before its home
            // page is shown.
            var s = await DesignerService.CreateAsync(Service, qs["Path"]).ConfigureAwait(false);
            PageState.RegisterService(s);
            s.NavigateToHome();
            break;
          case NavigationTarget.List:
            if (qs != null && qs.GetItemId("Parent") == 0)
            {
              // The Parent value might be 0 for singleton objects
              var tn = qs["Name"];
              var t = Service.Application.GetObject(tn);
              if (t != null && t.IsSingleton && !t.CanGetData)
              {
                // We can create singleton persistent objects - if possible because non-authenticated service can't
                var itm = await t.CreateDataItemAsync(Service.MobileHost).ConfigureAwait(false);
                // Opens the newly created singleton item directly, and the break skips the
                // ListPage navigation below.
                Service.MobileHost.Task.NavigateToDataItem(itm, (DataItem)null);
                break;
              }
            }
            cs.Navigate<ListPage>(qs);
            break;
          case NavigationTarget.Popup:
            // Runs on the UI dispatcher. The item id comes from the empty-named query entry and
            // ViewName chooses the view. Handheld frames navigate to the item page, and other
            // frames show it in a flyout.
            await SmartDispatcher.RunAsync(async () =>
            {
              var itm = await Service.MobileHost.Data.GetDataItemAsync(qs.GetItemId(string.Empty));
              var vn = qs["ViewName"];
              if (PageState.Current.Tailor.IsFramePropertyHandheld)
                Service.MobileHost.Task.NavigateToDataItem(itm, vn);
              else
                ShowFlyout(itm, MobileObjectViewType.View, vn);
            }).ConfigureAwait(false);
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(nd), nd, null);
        }
      }
      catch
      {
        // Sometimes debugger (VS) wants to know why "Navigate" is async void...
      }
    }

    public void ShowMenu(IList<ActionItem> menuItems, bool useTapPosition = true)
    {
      SmartDispatcher.BeginInvoke(() => { PageState.Current.RootFrame.ShowMenu(menuItems, useTapPosition); });
    }

    public Task<bool?> ShowMessagePromptAsync(MessagePromptSettings mps)
    {
      // The frame's prompt is started on the UI thread, and its yes/no/null result becomes the
      // returned task's result.
      return SmartDispatcher.RunAsync(() => PageState.Current.RootFrame.ShowMessagePromptAsync(mps));
    }

    /// <summary>
    /// Opens a local file in another app through a VIEW intent. The file is exposed through the
    /// FileProvider authority (package name plus ".fileprovider") and typed with the first MIME
    /// type registered for its extension. The URI grants let the receiving app access it. If no
    /// type is known, First throws, and that failure or a failed StartActivity is reported through
    /// ShowException.
    /// </summary>
    public async void LaunchFile(string path, string suggestedFileName, bool preview = false)
    {
      try
      {
        var authority = ApplicationManager.DefaultPackageName + ".fileprovider";
        var f = new File(path);
        f.SetReadable(true); // https://issuetracker.google.com/issues/37124582
        var uri = FileProvider.GetUriForFile(MainActivity.Current, authority, f);
        var intent = new Intent("android.intent.action.VIEW");
        var mimeTypes = ContentTypeInfo.GetContentTypesFromFileExtension(Path.GetExtension(path));
        intent.SetDataAndType(uri, mimeTypes.First());
        intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
        intent.AddFlags(ActivityFlags.NoHistory | ActivityFlags.NewTask);
        MainActivity.Current.StartActivity(intent);
        await Task.CompletedTask.ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        Service.MobileHost.Task.ShowException(ex, null);
      }
    }

    public Task<string> ShowInputAsync(string message, string msgCommit = null, string msgCancel = null, bool isMultiline = false, MobileObjectType inputType = MobileObjectType.Text)
    {
      // RunContinuationsAsynchronously keeps the awaiting code from resuming inline on the UI
      // thread when the result is set.
      var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Don't use async/await here - UI might interfere
      SmartDispatcher.BeginInvoke(() =>
      {
        var pcs = PageState.Current;
        if (pcs == null)
        {
          // It can happen that nobody should see the error
          tcs.TrySetResult(null);
          return;
        }
        // The frame's input task is piped into the completion source, so its result or failure
        // reaches the caller.
        pcs.RootFrame.ShowInputAsync(message, msgCommit, msgCancel, isMultiline, inputType).PipeTo(tcs);
      });
      return tcs.Task;
    }

    public void ShowLookup(DataItemProperty dip, ViewItemData vid, Filter criteria = null, string commitScript = null, string rollbackScript = null)
    {
      Client.Views.DataBox.ShowLookup(dip, vid, criteria, commitScript, rollbackScript);
    }

    public async Task SaveMultipleFilesAsync(IList<DataItemFile> files, bool compress, string suggestedZipFileName = null)
    {
      if (files == null || files.Count == 0)
        return;
      await Task.CompletedTask.ConfigureAwait(false);
      throw new NotImplementedException("SaveMultipleFiles - not implemented");
    }

    /// <summary>
    /// Only the content type's Name is passed as a one-entry filter, and a null cti means no
    /// filter.
    /// </summary>
    public async Task<SmartFile> PickSaveFileAsync(string suggestedFileName, ContentTypeInfo cti = null)
    {
      // The phone's file picker gives the path the file is written to; null when cancelled.
      return await SmartDispatcher.RunAsync(() => PipeLines.GetSingleFile(cti == null ? null : new[] { cti.Name }, MainActivity.Current)).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: when source is "media", or no requested type is an image, a desktop idiom throws
    /// NotSupportedException before picking. An image content type in the list skips that check and
    /// opens the picker directly.
    /// </summary>
    public async Task<SmartFile> PickSingleFileAsync(string[] contentTypes = null, string source = null)
    {
      return await SmartDispatcher.RunAsync(async () =>
      {
        var fourSimpleVariations = source == "media";
        if (!fourSimpleVariations)
        {
          if (contentTypes?.Any(x => ContentTypeInfo.Create(x).IsImage) ?? false)
            // There can be some non-image content types, but it means only "fileType"
            return await PipeLines.GetSingleFile(contentTypes, MainActivity.Current).ConfigureAwait(false);
        }

        if (Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Desktop)
          throw new NotSupportedException();
        return await PipeLines.GetSingleFile(contentTypes, MainActivity.Current).ConfigureAwait(false);
      }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns at most one file. The result of the single-file picker is wrapped in a list, which
    /// is empty when the user cancels.
    /// </summary>
    public async Task<List<SmartFile>> PickMultipleFilesAsync(string[] contentTypes = null)
    {
      var res = new List<SmartFile>();
      var f = await PickSingleFileAsync(contentTypes);
      if (f != null)
        res.Add(f);
      return res;
    }

    public void PhoneCall(string phoneNumber, string displayName)
    {
      throw new NotImplementedException("PhoneCall - not implemented");
    }

    public void OpenUri(Uri uri)
    {
      // Xamarin.Forms hands the URI to the system on the UI dispatcher.
      SmartDispatcher.BeginInvoke(() =>
      {
          Xamarin.Forms.Device.OpenUri(uri);
      });
    }

    public string GetFontsInfo()
    {
      return string.Empty;
    }

    public void SetLanguage(string language)
    {
    }

    public void SetCursor(CursorType ct)
    {
    }

    public Tuple<double, double> PointerPosition
    {
      get
      {
        return null;
      }
    }

    /// <summary>
    /// Failures from the root menu, including a missing current page, are reported through
    /// ShowException instead of escaping the async void method.
    /// </summary>
    public async void ShowItems(List<DataItem> items)
    {
      try
      {
        await PageState.Current.RootFrame.RootMenu.ShowItemsAsync(items).ConfigureAwait(false);
      }
      catch(Exception ex)
      {
        Service.MobileHost.Task.ShowException(ex, null);
      }
    }

    public void SetWindowTitle(string title)
    {
    }

    public async Task<SmartFile> InvokeImageEditorAsync(ImageEditorSettings settings)
    {
      if (!settings.IsInteractive)
        throw new NotImplementedException("NonInteractive ShowImageEditorAsync");
      // The editor is opened through the UI dispatcher, and the task completes with the file the
      // editor returns.
      return await SmartDispatcher.RunAsync(async () =>
      {
        return await ShowImageEditorAsync(settings);
      }).ConfigureAwait(false);
    }
  }
}
