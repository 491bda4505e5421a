/*
 * Workflow activity that returns a Barcode from a camera scan, from a keyboard-style scanner, or
 * straight from a bound SourceText. The AllowedFormats and SourceText inputs are evaluated first,
 * then the chosen Action runs inside SmartDispatcher.RunAsync. Camera scans use ZXing's
 * MobileBarcodeScanner, limited to the listed formats when any are given. Keyboard scans go
 * through the host's UserExperience service and yield either one Barcode or, in batch mode, the
 * whole observable stream. Any exception is logged and turned into a null result.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ZXing;
using ZXing.Mobile;

namespace Evdanex.AppStudio.Client.Activities
{
    [ActivityCategory(ActivityCategory.DeviceCategory)]
    public class BarcodeScanner : Activity
    {
        #region Members

        private static readonly Logger Log = LogManager.GetLogger("BarcodeScanner");

        /// <summary>
        /// Values the Action property understands; Actions lists the two scan modes.
        /// </summary>
        public const string ActionScan = @"Scan";
        public const string ActionScanKeyboard = @"ScanKeyboard";
        public const string ActionParse = @"Parse";
        public static string[] Actions = new[] {
            "Scan",
            "ScanKeyboard"
        };

        #endregion

        #region Properties

        public string Action
        {
            // An unset property, or one with a null value, falls back to camera scanning.
            get => GetSimpleProperty(nameof(Action))?.SerializedValue ?? ActionScan;

            set => SetSimpleProperty(nameof(Action), value, MobileObjectType.TextBox);
        }

        #endregion

        #region Methods

        #region OnExecuteAsync

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            // Both inputs are evaluated before switching to the dispatcher, and a non-string
            // result becomes null through the as-cast.
            var allowedFormats = (await ExecuteAsync("AllowedFormats", context)) as string;
            var sourceText = (await ExecuteAsync("SourceText", context)) as string;

            return await SmartDispatcher.RunAsync<object>(async () =>
            {
                try
                {
                    switch (Action)
                    {
                        case ActionScan:
                            // A bound SourceText skips the camera: its text is wrapped as a
                            // Barcode with Format left at its default, even when that text is
                            // null.
                            if (ContainsActivityBinding("SourceText"))
                            {
                                return new Barcode()
                                {
                                    Text = sourceText
                                };
                            }

                            MobileBarcodeScanningOptions options = null;
                            // A list such as "QR_CODE, EAN_13, foo" yields QR_CODE and EAN_13.
                            // Blanks and unknown names are dropped and matching is case-sensitive.
                            // A non-null input with no valid names still produces options, with an
                            // empty format list.
                            if (allowedFormats != null)
                            {
                                var list = new List<ZXing.BarcodeFormat>();
                                foreach (var aFormat in allowedFormats.Split(','))
                                {
                                    var format = aFormat.Trim();
                                    if (!string.IsNullOrWhiteSpace(format) && Enum.TryParse(format, false, out ZXing.BarcodeFormat barFormat))
                                    {
                                        list.Add(barFormat);
                                    }
                                }
                                options = new MobileBarcodeScanningOptions
                                {
                                    PossibleFormats = list
                                };
                            }
                            var scanner = new ZXing.Mobile.MobileBarcodeScanner(); 
                            Result result;
                            // Options are passed only when AllowedFormats was supplied; otherwise
                            // the scanner's own defaults apply.
                            if (options != null)
                            {
                                result = await scanner.Scan(options);
                            }
                            else
                            {
                                result = await scanner.Scan();
                            }

                            // A null scan result gives null rather than an empty Barcode.
                            if (result != null)
                            {
                                // The format is converted by numeric value, so the two
                                // BarcodeFormat enums must share values.
                                return new Barcode()
                                {
                                    Format = (Evdanex.AppStudio.Runtime.Model.BarcodeFormat)result.BarcodeFormat,
                                    Text = result.Text
                                };
                            }

                            return null;
                        case ActionScanKeyboard:
                            // A missing IsBatchMode value counts as false.
                            var isBatchMode = Convert.ToBoolean(await ExecuteAsync("IsBatchMode", context) ?? false);

                            var subject = context.MobileHost.ApplicationService.UserExperience.StartKeyboardBarcodeScanner(isBatchMode);
                            // Batch mode hands back the observable itself, so the caller receives
                            // every scanned barcode.
                            if (isBatchMode) return subject;

                            // Single mode waits for the first item. Completion with no item gives
                            // null, and an error is rethrown at the await, where the catch below
                            // logs it.
                            var tcs = new TaskCompletionSource<Barcode>();
                            using (var subscription = subject.Subscribe(
                                iteratorItem => tcs.TrySetResult(iteratorItem),
                                error => tcs.TrySetException(error),
                                () => tcs.TrySetResult(null)))
                            {
                                // Leaving the using block disposes the subscription, so later
                                // scans are not delivered here.
                                return await tcs.Task.ConfigureAwait(false);
                            }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure ends as a logged error and a null result.
                    Log.Error(ex, "Exception");
                }

                return null;
            });
        }

        #endregion

        #endregion

        #region ActivityHelper

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            // Adds the Action, SourceText and IsBatchMode bindings to the base defaults; Union
            // drops duplicates.
            return base.OnGetDefaultActivityBindings().Union(new[]
            {
                new ActivityBinding("Action", 0, int.MaxValue, true), 
                new ActivityBinding("SourceText", 0, int.MaxValue),
                new ActivityBinding("IsBatchMode", 0, int.MaxValue)
            });
        }

        #endregion
    }
}
