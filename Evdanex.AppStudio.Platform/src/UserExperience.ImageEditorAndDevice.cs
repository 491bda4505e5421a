using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Image = Evdanex.AppStudio.Client.Views.Image;
using View = Xamarin.Forms.View;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Location = Evdanex.AppStudio.Runtime.Model.Location;
using GeolocationAccuracy = Evdanex.AppStudio.Extensions.GeolocationAccuracy;

namespace Evdanex.AppStudio.Platform.Extensions
{
    internal partial class UserExperience : Evdanex.AppStudio.Extensions.IUserExperience
    {
        /// <summary>
        /// Shows the image in a flyout with zoom, rotate and confirm buttons. The task finishes
        /// with the edited image on confirm, or is cancelled when the flyout closes first.
        /// </summary>
        private async Task<SmartFile> ShowImageEditorAsync(ImageEditorSettings settings)
        {
            var flyout = PageState.Current.RootFrame.CreateFlyout(true);
            var gMain = new SmartGrid()
            {
                BackgroundColor = MobileView.SystemBackgroundColor.GetColor(Service.MobileHost),
            };
            // A 3x4 grid. Columns are star / window / star. Rows are star / window / star /
            // buttons. The zero-size middle cell is resized later in ResizeClientEvent.
            gMain.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
            var gImageWidth = new ColumnDefinition() { Width = new GridLength(0) };
            gMain.ColumnDefinitions.Add(gImageWidth);
            gMain.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
            gMain.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
            var gImageHeight = new RowDefinition() { Height = new GridLength(0) };
            gMain.RowDefinitions.Add(gImageHeight);
            gMain.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
            gMain.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            var mi = new MobileImage();
            mi.Import(settings.Image);
            var size = mi.GetImageSizeFromData();
            if (size == null)
            {
                mi.Width = 0;
                mi.Height = 0;
            }
            else
            {
                mi.Width = size.Width;
                mi.Height = size.Height;
            }
            double width, height;
            // These sizes only seed the first scale. ResizeClientEvent overwrites them from the
            // window size. With only one side given, the aspect ratio is kept: width 500 on a
            // 2000x1000 image gives height 250.
            if (settings.Width != null && settings.Height != null)
            {
                width = settings.Width.Value;
                height = settings.Height.Value;
            }
            else if (settings.Width != null)
            {
                width = settings.Width.Value;
                height = mi.Height * width / mi.Width;
            }
            else if (settings.Height != null)
            {
                height = settings.Height.Value;
                width = mi.Width * height / mi.Height;
            }
            else
            {
                width = mi.Width;
                height = mi.Height;
            }
            var skalaWidth = mi.Width > width ? width / mi.Width : 1;
            var skalaHeight = mi.Height > height ? height / mi.Height : 1;
            var skalaImage = Math.Min(skalaWidth, skalaHeight);
            var skalaOkna = 1d;

            var image = new Image()
            {
                Source = mi,
                WidthRequest = mi.Width,
                HeightRequest = mi.Height,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
            };
            var v = new ScrollView()
            {
                Content = image,
                Orientation = ScrollOrientation.Both,
            };
            // The scroll view spans the whole grid so the image can be panned under the glass
            // panels.
            Grid.SetColumnSpan(v, gMain.ColumnDefinitions.Count);
            Grid.SetRowSpan(v, gMain.RowDefinitions.Count);
            gMain.Children.Add(v);

            // Four glass panels cover everything around the middle cell: top strip, left, right,
            // and bottom (including the button row). Only the image under the window stays clear.
            var gb = CreateSmartGrid();
            Grid.SetColumnSpan(gb, gMain.ColumnDefinitions.Count);
            gMain.Children.Add(gb);
            gb = CreateSmartGrid();
            Grid.SetRow(gb, 1);
            gMain.Children.Add(gb);
            gb = CreateSmartGrid();
            Grid.SetColumn(gb, 2);
            Grid.SetRow(gb, 1);
            gMain.Children.Add(gb);
            gb = CreateSmartGrid();
            Grid.SetColumnSpan(gb, gMain.ColumnDefinitions.Count);
            Grid.SetRowSpan(gb, 2);
            Grid.SetRow(gb, 2);
            gMain.Children.Add(gb);

            var gWindow = CreateSmartGrid();
            gWindow.BackgroundColor = Color.Transparent;
            Grid.SetColumn(gWindow, 1);
            Grid.SetRow(gWindow, 1);
            gMain.Children.Add(gWindow);

            // Continuations run asynchronously, so the caller's code after the await does not run
            // inline inside the button command or the close handler.
            var tcs = new TaskCompletionSource<SmartFile>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Sizes the transparent middle cell to the image scaled to fit the available space.
            // Then the user zoom is applied on top. For example, a 2000x1000 image in an 800x600
            // space gives 0.4 and 0.6, and the smaller one (0.4) sizes the window to 800x400.
            void ResizeClientEvent()
            {
                width = gMain.Width;
                // The last child is the button panel, whose row is not part of the fit space.
                height = gMain.Height - gMain.Children[gMain.Children.Count - 1].Height;
                if (width <= 0 || height <= 0) return;
                // A factor never goes above 1, so small images are not enlarged to fit.
                skalaWidth = mi.Width > width ? width / mi.Width : 1;
                skalaHeight = mi.Height > height ? height / mi.Height : 1;
                skalaImage = Math.Min(skalaWidth, skalaHeight);
                gWindow.WidthRequest = mi.Width * skalaImage;
                gWindow.HeightRequest = mi.Height * skalaImage;
                gImageWidth.Width = new GridLength(mi.Width * skalaImage);
                gImageHeight.Height = new GridLength(mi.Height * skalaImage);
                // The view zoom multiplies the fit factor. Each button press changes it by 0.05,
                // so 1.0 becomes 0.95 or 1.05.
                image.Scale = skalaImage * skalaOkna;
            }

            // If the flyout closes before confirm, the awaiting caller gets a cancelled task. Once
            // a result is set, closing leaves it as is.
            flyout.WhenClosed.Subscribe(c =>
            {
                if (c && !tcs.Task.IsCompleted)
                {
                    tcs.TrySetCanceled();
                }
            }).Stick(flyout);

            var panelButton = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center };
            var btnBack = new MobileButton()
            {
                IsImageVisible = false,
                WidthRequest = 100,
                Text = "🔍-",
                Margin = new Thickness(0, 10, 0, 10),
                Command = DelegateCommand.CreateWeak(c =>
                {
                    skalaOkna -= 0.05;
                    ResizeClientEvent();
                }),
            };
            var btnNext = new MobileButton()
            {
                IsImageVisible = false,
                WidthRequest = 100,
                Text = "🔍+",
                Margin = new Thickness(0, 10, 0, 10),
                Command = DelegateCommand.CreateWeak(c =>
                {
                    skalaOkna += 0.05;
                    ResizeClientEvent();
                })
            };
#if OTHER_VERSION // the rotate step treats MobileImage as raw pixels with int sizes, Reload() and a stream Source: another version's image
            var btnR = new MobileButton()
            {
                IsSquare = true,
                SystemImage = SystemImage.rotate_right,
                Margin = new Thickness(40, 10, 10, 10),
                Command = DelegateCommand.CreateWeak(c =>
                {
                    // Rotates clockwise in place. Data is treated as 4 bytes per pixel, row by
                    // row. Old row i becomes new column (oldHeight - 1 - i). For example, a 3x2
                    // image becomes 2x3.
                    var imgData = (byte[])mi.Data.Clone();
                    var imgHeight = mi.Height;
                    mi.Width = imgHeight;
                    // The new height equals the old width, taken from the byte count: 24 bytes / 4
                    // / old height 2 = 3.
                    mi.Height = imgData.Length / 4 / imgHeight;
                    for (var j = 0; j < mi.Width; j++)
                    {
                        for (var i = 0; i < mi.Height; i++)
                        {
                            mi.Data[i * 4 + 0 + j * mi.Height * 4] = imgData[(imgHeight - j - 1) * 4 + 0 + i * imgHeight * 4];
                            mi.Data[i * 4 + 1 + j * mi.Height * 4] = imgData[(imgHeight - j - 1) * 4 + 1 + i * imgHeight * 4];
                            mi.Data[i * 4 + 2 + j * mi.Height * 4] = imgData[(imgHeight - j - 1) * 4 + 2 + i * imgHeight * 4];
                            mi.Data[i * 4 + 3 + j * mi.Height * 4] = imgData[(imgHeight - j - 1) * 4 + 3 + i * imgHeight * 4];
                        }
                    }
                    // Rebuilds the encoded bytes for the new size and copies them back over Data
                    // from offset 0. The image is then reloaded so the view shows the rotated
                    // pixels.
                    Media.GetImageBytes(mi.Width, mi.Height, mi.Data).CopyTo(mi.Data, 0);
                    mi.Reload();
                    mi.Source = new MemoryStream(mi.Data);
                    ResizeClientEvent();
                })
            };
#endif
            var btnCommit = new MobileButton()
            {
                IsSquare = true,
                SystemImage = SystemImage.confirm,
                Margin = new Thickness(0, 10, 0, 10),
                Command = flyout.CreateCommand(c =>
                {
                    // A Bmp format is labelled "jpeg". Other formats keep their enum name.
                    tcs.TrySetResult(new SmartFile(mi.Data, settings.Format == MobileImageType.Bmp ? "jpeg" : settings.Format.ToString()));
                })
            };
            panelButton.Children.Add(btnBack);
            panelButton.Children.Add(btnNext);
#if OTHER_VERSION
            panelButton.Children.Add(btnR);
#endif
            panelButton.Children.Add(btnCommit);
            Grid.SetColumnSpan(panelButton, gMain.ColumnDefinitions.Count);
            Grid.SetRow(panelButton, 3);
            gMain.Children.Add(panelButton);
            // The flyout is shown before the size subscription and the first resize. This gives
            // the window cell a layout size to measure from.
            flyout.Show(gMain, false, true);
            gMain.SubscribeToSizeChangedEvent(ResizeClientEvent).Stick(flyout);
            ResizeClientEvent();
            return await tcs.Task.ConfigureAwait(false);
        }

        public async Task<SmartFile> ScanImageAsync(string format)
        {
            var ec = new ExtensionClient(Service.MobileHost);
            // The companion extension must be at least this version before a scan is requested.
            await ec.RequiredVersionAsync("1.0.9").ConfigureAwait(false);
            return await ec.TwainScanAsync(format).ConfigureAwait(false);
        }

        /// <summary>
        /// Marshals to the dispatcher, so it can be called from any thread. It returns before the
        /// flyout is shown.
        /// </summary>
        public void ShowFlyout(DataItem di, MobileObjectViewType viewType = Model.MobileObjectViewType.List, string viewName = null)
        {
            SmartDispatcher.BeginInvoke(() =>
            {
                var view = new DynamicView()
                {
                    IsMainView = true,
                    ViewType = viewType,
                    ViewName = viewName,
                    DataItem = di,
                };
                var rootFrame = RootFrame.Current;
                var gMain = new SmartGrid()
                {
                    BackgroundColor = MobileView.SystemBackgroundColor.GetColor(Service.MobileHost),
                    Padding = 10,
                    Content = view,
                };
                rootFrame.ShowFlyout(gMain, true, false);
            });
        }

        public void CloseApplication()
        {
            // Finishes every activity in the task, then ends the process with code 0.
            Xamarin.Essentials.Platform.CurrentActivity.FinishAffinity();
            Java.Lang.JavaSystem.Exit(0);
        }

        public Subject<Barcode> StartKeyboardBarcodeScanner(bool isBatchMode)
        {
            return Startup.StartKeyboardBarcodeScanner(isBatchMode);
        }

        /// <summary>
        /// Returns null when the platform gives no location.
        /// </summary>
        private Location ConvertLocation(Xamarin.Essentials.Location location)
        {
            if (location == null) return null;
            return new Location()
            {
                Latitude = location.Latitude,
                Longitude = location.Longitude,
                Altitude = location.Altitude,
                Accuracy = location.Accuracy,
                IsFromMockProvider = location.IsFromMockProvider,
            };
        }

        /// <summary>
        /// Returns null when nothing is cached, the feature is unsupported or disabled, permission
        /// is denied, or any other error occurs. The first three are logged as warnings, the rest
        /// as errors.
        /// </summary>
        public async Task<Location> GetLastKnownLocationAsync()
        {
            try
            {
                // Geolocation is called through the dispatcher rather than on the caller's thread.
                return await SmartDispatcher.RunAsync(async () =>
                {
                    var location = await Geolocation.GetLastKnownLocationAsync();
                    return ConvertLocation(location);
                }).ConfigureAwait(false);
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                Log.Warn(fnsEx);
                return null;
                // Handle not supported on device exception
            }
            catch (FeatureNotEnabledException fneEx)
            {
                Log.Warn(fneEx);
                return null;
                // Handle not enabled on device exception
            }
            catch (PermissionException pEx)
            {
                Log.Warn(pEx);
                return null;
                // Handle permission exception
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception");
                return null;
                // Unable to get location
            }
        }

        /// <summary>
        /// Returns null on the same failures as GetLastKnownLocationAsync.
        /// </summary>
        public async Task<Location> GetLocationAsync(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            try
            {
                return await SmartDispatcher.RunAsync(async () =>
                {
                    // The cast relies on the two accuracy enums having matching numeric values.
                    var request = new GeolocationRequest((Xamarin.Essentials.GeolocationAccuracy)accuracy, timeout);
                    var location = await Geolocation.GetLocationAsync(request);
                    return ConvertLocation(location);
                }).ConfigureAwait(false);
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                Log.Warn(fnsEx);
                return null;
                // Handle not supported on device exception
            }
            catch (FeatureNotEnabledException fneEx)
            {
                Log.Warn(fneEx);
                return null;
                // Handle not enabled on device exception
            }
            catch (PermissionException pEx)
            {
                Log.Warn(pEx);
                return null;
                // Handle permission exception
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception");
                return null;
                // Unable to get location
            }
        }

        /// <summary>
        /// Works only when the lookup references exactly one object type; otherwise it throws
        /// InvalidOperationException. The view model is disposed on both paths.
        /// </summary>
        public async Task<int> GetLookupTotalCountAsync(DataItemProperty dip)
        {
            using var olvm = await ObjectListViewModel.CreateSelectableAsync(dip).ConfigureAwait(false);
            if (dip.Metadata.ReferenceInfo.ReferencedObjects.Count == 1)
            {
                // int.MaxValue is passed so the count is not capped.
                return await olvm.SelectedObject.GetAllViewsMaxTotalCountAsync(int.MaxValue).ConfigureAwait(false);
            }
            throw new InvalidOperationException("Dictionary - single object allowed");
        }

        /// <summary>
        /// Glass panels ignore input, so touches pass through to the scroll view below them.
        /// </summary>
        internal static SmartGrid CreateSmartGrid()
        {
            return new SmartGrid()
            {
                BackgroundColor = RootFrame.GlassColor,
                InputTransparent = true,
            };
        }
    }
}
