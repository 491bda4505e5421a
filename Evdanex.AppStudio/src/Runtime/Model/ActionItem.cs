using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime.View;

namespace Evdanex.AppStudio.Runtime.Model
{
    /// <summary>
    /// One entry of a menu, prompt or ribbon: text, image and the command it runs. An item with
    /// no command and sub-items opens those sub-items as a menu.
    /// </summary>
    public class ActionItem : ViewModelBase
    {
        /// <summary>
        /// Context of a ribbon button: the list parent and the navigation path it was shown for.
        /// </summary>
        public class Settings
        {
            public DataItem Parent { get; set; }
            public NavigationPath NavigationPath { get; set; }
            public string ViewNameForEditing { get; set; }
            public bool IsPermissionRequired { get; set; }
            public IViewItem ViewItem { get; set; }
        }

        private bool _isVisible = true;
        private string _text;
        private MobileImage _image;
        private List<ActionItem> _items;

        public ActionItem()
        {
        }

        public ActionItem(MobileImage image)
        {
            _image = image;
        }

        public string Text {
            get => _text;
            set {
                if (_text == value) return;
                _text = value;
                OnPropertyChanged(nameof(Text));
            }
        }

        public MobileImage Image {
            get => _image;
            set {
                if (_image == value) return;
                _image = value;
                OnPropertyChanged(nameof(Image));
            }
        }

        public double ImageWidth { get; set; }

        public double ImageHeight { get; set; }

        public ItemLocation ImageLocation { get; set; }

        public string ToolTip { get; set; }

        public ICommand Command { get; set; }

        public object CommandParameter { get; set; }

        /// <summary>
        /// Name of the menu item this entry stands for (e.g. "@System.Delete"); returned by the
        /// flyout menu as the chosen entry.
        /// </summary>
        public string MenuName { get; set; }

        /// <summary>
        /// In a prompt a default entry answers true.
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// In a prompt a cancel entry answers false.
        /// </summary>
        public bool IsCancel { get; set; }

        public bool IsVisible {
            get => _isVisible;
            set {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        public List<ActionItem> Items => LazyInitializer.EnsureInitialized(ref _items, () => new List<ActionItem>());

        public int Count => _items?.Count ?? 0;

        public override string ToString() => Text ?? MenuName ?? base.ToString();

        /// <summary>
        /// The entry of a prompt that answers true.
        /// </summary>
        public static ActionItem CreateDefault(MobileHost mh, string text)
        {
            return new ActionItem {
                Text = text ?? mh.Translator["!Menu.OK"],
                IsDefault = true
            };
        }

        /// <summary>
        /// The entry of a prompt that answers false.
        /// </summary>
        public static ActionItem CreateCancel(MobileHost mh, string text)
        {
            return new ActionItem {
                Text = text ?? mh.Translator["!Menu.Cancel"],
                Image = mh.GetSystemImage(SystemImage.Cancel),
                IsCancel = true
            };
        }

        /// <summary>
        /// The "prepare offline" entry: it imports the data of the application's default bulk
        /// import settings before the application goes offline. As default entry it answers the
        /// prompt with true, so the caller switches to offline after it.
        /// </summary>
        public static ActionItem CreateBulkImport(MobileHost mh, bool isDefault)
        {
            return new ActionItem {
                Text = mh.Translator["!Menu.PrepareOffline"],
                Image = mh.GetSystemImage(SystemImage.Download),
                IsDefault = isDefault,
                Command = DelegateCommand.CreateWeak(async _ => {
                    await mh.ApplicationService.SynchronizeAsync(mh.Application.DefaultBulkImportSettings).ConfigureAwait(false);
                }, true, mh)
            };
        }

        /// <summary>
        /// The entry of a ribbon button of a record: its text and image come from the button, or
        /// from the defaults of its menu name, and its command runs the record's menu item (or
        /// the button's tap action).
        /// </summary>
        public static ActionItem Create(DataItem di, ViewItemButton vib, Settings settings)
        {
            var mh = di.MobileHost;
            var ai = Create(mh, di.MobileObject, vib);
            var menuName = vib.MenuName;
            // A menu the user may not run is not offered (the button follows IsVisible).
            if (settings?.IsPermissionRequired == true && string.IsNullOrEmpty(vib.TapAction) && !string.IsNullOrEmpty(menuName)) {
                HasMenuPermissionAsync(mh.ApplicationService, di, menuName, settings).ContinueWith(t => ai.IsVisible = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion);
            }
            ai.Command = DelegateCommand.CreateWeak(async _ => {
                if (!string.IsNullOrEmpty(vib.TapAction)) {
                    await di.ExecuteWorkflowAsync(vib.TapAction).ConfigureAwait(false);
                }
                else if (!string.IsNullOrEmpty(menuName)) {
                    if (settings?.IsPermissionRequired == true
                        && !await HasMenuPermissionAsync(mh.ApplicationService, di, menuName, settings).ConfigureAwait(false)) {
                        throw MobileException.CreateAccessDenied(mh.Translator["!Error.AccessDenied"]);
                    }
                    await di.InvokeMenuAsync(menuName).ConfigureAwait(false);
                }
            }, true, mh);
            return ai;
        }

        /// <summary>
        /// The permission a menu needs: editing Update, deleting Delete, the object's own menus
        /// their special permission; the other system menus need none.
        /// </summary>
        private static Task<bool> HasMenuPermissionAsync(ApplicationService service, DataItem di, string menuName, Settings settings)
        {
            if (menuName == MobileMenuItem.DefaultNameForUpdate)
                return service.AllowEditDataItemAsync(di, false, settings.Parent, settings.NavigationPath);
            if (menuName == MobileMenuItem.DefaultNameForDelete)
                return service.AllowDeleteDataItemAsync(di, settings.Parent, settings.NavigationPath);
            if (MobileMenuItem.ButtonNames.Contains(menuName))
                return Task.FromResult(true);
            return service.HasSpecialPermissionDataItemAsync(di, menuName, settings.Parent, settings.NavigationPath);
        }

        /// <summary>
        /// The entry of a button of an object's view, without a record (and so without a command).
        /// </summary>
        public static ActionItem Create(MobileHost mh, MobileObject mo, ViewItemButton vib)
        {
            var defaults = MobileMenuItem.GetDefaultActionItemPart(mh, vib.MenuName);
            var text = vib.tidDisplayName != null ? mh.Translator[vib.tidDisplayName] : null;
            if (text == null && vib.MenuName != null && mo != null) {
                var mi = mo.MenuItems.FirstOrDefault(m => m.Name == vib.MenuName);
                if (mi?.tidDisplayName != null) {
                    text = mh.Translator[mi.tidDisplayName];
                }
            }
            return new ActionItem {
                Text = text ?? defaults.Text ?? vib.MenuName,
                Image = vib.GetButtonImage(mh, true) ?? defaults.Image,
                ImageLocation = vib.ImageLocation,
                ToolTip = vib.tidToolTip != null ? mh.Translator[vib.tidToolTip] : null,
                MenuName = vib.MenuName
            };
        }
    }
}
