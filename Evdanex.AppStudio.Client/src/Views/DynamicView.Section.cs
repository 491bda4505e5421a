using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
  public partial class DynamicView : ContentView, IBackgroundView, IView
  {
    public partial class Section : SmartContentView, IViewSection
    {
      public static Thickness DefaultItemMargin { get; } = new Thickness(2);

      /// <summary>
      /// Builds the view for a navigation-path item, or returns null when the path is not found or
      /// its target may not be read. With a list hint the list is embedded; otherwise a tile or a
      /// button opens the list.
      /// </summary>
      async Task<View> BuildNavigationPathAsync(ViewItemNavigationPath vi, ViewSettings vs,
        IViewSection viewSection)
      {
        var np = _di.MobileObject.NavigationPaths.FirstOrDefault(p => p.Name == vi.PathName);
        if (np == null)
        {
          return null;
        }

        var mh = _di.MobileHost;
        var service = mh.ApplicationService;
        // The read check is skipped in the designer and for paths without a relation, so those
        // always get a view.
        if (!_viewSettings.IsDesigner && np.Relation != null)
        {
          var readable =
            await service.AllowReadDataItemAsync(service.Application.GetObject(np.GetFinalObjectInfo()?.Name, false), _di, np);
          if (!readable)
          {
            return null;
          }
        }

        var vbc = vi.GetViewBuilderCache(_viewSettings);

        View v = null;
        if (vbc.DataItemListViewHint == null)
        {
          Func<Task<Dictionary<string, string>>> getParsedParametersAsync;
          if (_viewSettings.IsDesigner)
          {
            // The designer never resolves parameters, so navigation there passes null instead of
            // evaluating them against the data item.
            getParsedParametersAsync = () => Task.FromResult<Dictionary<string, string>>(null);
          }
          else
          {
            // Parameters are parsed when the tile is built or the button is pressed, so the button
            // uses the item's values at the time of the click.
            getParsedParametersAsync = () =>
              MobileParametersSettings.ParseParametersAsync(_di, vi, null);
          }

          if (MobileObjectView.IsTileStyle(vi.StyleName))
          {
            v = await BuildTileAsync(vi, "Navigate", QueryString
                .Create()
                .SetValue("Name", vi.PathName)
                .SetDictionary("Parameters", await getParsedParametersAsync())
                .ToString(),
              async nItem => await vi.FillTileAsync(nItem, np),
              vs);
          }

          // Also reached when a tile style is set but no tile was built, so a button is the
          // fallback.
          if (v == null)
          {
            var caption = mh.Translator[vi.GetActualTidDisplayName(np)];
            var imageName = vi.GetActualImageName(mh, true);
            var image = service.Application.GetImage(imageName, false);
            v = new MobileButton
            {
              Image = image,
              Text = caption,
              Command = DelegateCommand.CreateWeak(async _ =>
              {
                var parsedParameters = await getParsedParametersAsync();
                mh.Task.NavigateToList(vi.PathName, _di, parsedParameters);
              }, true),
            };
          }

          v.ApplyStyle(vi.Style.WithDesigner(vs.ViewDesigner), _di);
        }
        else
        {
          var sId = vs.Sequencer.Id;

          var isOnDemand = vbc.DataItemListViewHint.IsOnDemand;
          v = await BuildViewItemNavigationPathEmbeddedListAsync(vi, np, vbc, sId, isOnDemand, vs, viewSection);

          // A null embedded list here means it was deferred; printing keeps the null so no start
          // button is printed.
          if (v == null && !vs.IsPrinting)
          {
            var itemStartBorderBtn = new MobileButton
            {
              Image = service.UserExperience.GetSystemImage(SystemImage.ActionAdd),
              Text = mh.Translator["!Menu.Start"],
              ImageSize = 96,
              ItemSize = 120
            };

            var itemStartBorder = new SmartGrid
            {
              Content = itemStartBorderBtn,
              WidthRequest = 240,
              VerticalOptions = LayoutOptions.Center,
              HorizontalOptions = LayoutOptions.Center
            };

            var startBorder =
              new SmartGrid
              {
                Content = itemStartBorder
              };

            itemStartBorder.ApplyStyle(vi.Style.WithDesigner(vs.ViewDesigner), _di, startBorder);

            // Pressing start builds the list with on-demand forced off and puts it in place of the
            // button.
            itemStartBorderBtn.Command = DelegateCommand.CreateWeak(async _ =>
            {
              try
              {
                // The section may be disposed while the list loads; that exception is swallowed so
                // the click just does nothing.
                var childView = await BuildViewItemNavigationPathEmbeddedListAsync(vi, np, vbc, sId, false, vs,
                  viewSection);
                startBorder.Content = childView;
              }
              catch (ObjectDisposedException)
              {
                // Ok, this could happen
              }
            }, false, mh);
            v = startBorder;
          }
        }

        return v;
      }

#if REPEATED_MEMBER // GridItem is built from DynamicView.SectionView.cs
      private class GridItem
      {
        public ViewBuilderCache ViewBuilderCache { get; set; }

        public ViewItem ViewItem { get; set; }

        public LayoutSettings LayoutSettings { get; set; }
      }
#endif
    }
  }
}
