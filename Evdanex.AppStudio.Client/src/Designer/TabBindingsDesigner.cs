/*
 * Serves as a generic base that edits a list of bindings as tabs, one tab per binding. Subclasses
 * supply each binding's id, its editing panel and a factory for new bindings. DefaultId and
 * Bindings must be set before BuildTabBindings is called. The tab control's add panel suggests a
 * unique id and creates a new binding from it, then SaveChanges persists the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Client.Views;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Entry = Evdanex.AppStudio.Client.Views.Entry;

namespace Evdanex.AppStudio.Client.Designer
{
  abstract class TabBindingsDesigner<T> : CommonDesigner
  {
    protected MobileObject MobileObject { get; }

    protected abstract String GetId(T binding);
    protected abstract Xamarin.Forms.View BuildPanel(T binding);
    protected abstract T CreateBinding(String id);

    //-----------------------------------------------------------------
    protected TabBindingsDesigner(MobileHost mh, MobileObject mobileObject) : base(mh)
    {
      MobileObject = mobileObject;
    }

    protected String DefaultId { get; set; }
    /// <summary>
    /// A null list would make the add panel fail when it counts or searches bindings.
    /// </summary>
    protected List<T> Bindings { get; set; }

    internal View BuildTabBindings()
    {
      return ViewBuilder.CreateTabControlForCollection<T>(MobileHost, Bindings, true,
        fb => { return GetId(fb) ?? ""; },
        (arg) =>
        {
          return new ScrollView { Content = BuildPanel(arg), Orientation = ScrollOrientation.Both };
        },
        () => SaveChanges(),
        (a) =>
        {
          // DefaultId is suggested only when the list is empty. Otherwise a numeric suffix
          // starting at 2 is added until the id is free. For example, with "main" and "main-2"
          // present, "main-2" is taken, so "main-3" is suggested.
          var id = DefaultId;
          if (Bindings.Count > 0)
          {
            String newId = null;
            int i = 2;
            do
            {
              newId = $"{id}-{i}";
              i++;
            } while (Bindings.Any(b => GetId(b) == newId));
            id = newId;
          }
          StackLayout sp = new StackLayout { Orientation = StackOrientation.Horizontal };
          sp.VerticalOptions = LayoutOptions.Start;
          var tbAdd = new Entry();
          tbAdd.Text = id;
          tbAdd.MinimumWidthRequest = 200;
          sp.Children.Add(tbAdd);
          var bAdd = new MobileButton { SystemImage = SystemImage.Add, IsSquare = true,
            Command = DelegateCommand.CreateWeak(_ =>
            {
              var newId = tbAdd.Text;
              // Blank input is silently ignored, while a duplicate id is reported to the user as
              // an error and nothing is added.
              if (string.IsNullOrWhiteSpace(newId))
                return;
              if (Bindings.Any(c => GetId(c) == newId))
              {
                throw MobileException.CreateUserError(MobileHost.Translator["!Error.Id.Exists"]);
              }
              var nb = CreateBinding(newId);
              Bindings.Add(nb);
              // The new binding goes to the callback given by the tab control before the list is
              // saved.
              a(nb);
              SaveChanges();
            }, false, MobileHost)
          };
          sp.Children.Add(bAdd);
          return sp;
        });
    }
  }
}
