/*
 * Base designer for an optional configuration object that is either present or absent, as reported
 * by the subclass through IsConfigured. BuildBinding shows the subclass content plus a delete
 * button when the object is configured, and otherwise a create button. Each button flips
 * IsConfigured and refills the same stack, so the view switches between the two states on its own.
 * In read-only mode neither button appears, which leaves an unconfigured view empty.
 */
using System;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer {
    internal abstract class GenericConfigurationDesigner<T> : CommonDesigner {
        private readonly string _buttonCreateText;
        private readonly string _buttonDeleteText;

        /// <summary>
        /// Holds the object passed to the most recent BuildBinding call.
        /// </summary>
        protected T ConfigurationObject;

        protected GenericConfigurationDesigner(MobileHost mh, string buttonCreateText, string buttonDeleteText): base(mh) {
            _buttonCreateText = buttonCreateText;
            _buttonDeleteText = buttonDeleteText;
        }

        internal View BuildBinding(T obj) {
            ConfigurationObject = obj;

            var spMain = new StackLayout { Orientation = StackOrientation.Vertical };

            if (IsConfigured) {
                BuildBinding_Content(obj, spMain);
                BuildBinding_ContentDelete(obj, spMain);
            }
            else {
                BuildBinding_Create(obj, spMain);
            }

            // Scrolling in both directions lets content wider or taller than the view be reached.
            return new ScrollView { Content = spMain, Orientation = ScrollOrientation.Both };
        }

        void BuildBinding_Create(T obj, StackLayout spMain) {
            if (IsReadOnly) { return; }

            View btCreate;

            btCreate = new MobileButton {
                SystemImage = AppStudio.Extensions.SystemImage.SystemReplaceTextualWithIcon,
                Text = _buttonCreateText,
                Command = DelegateCommand.CreateWeak(_ => {
                    // IsConfigured is set only while it is still false. The stack is then cleared
                    // and refilled with the content and the delete button, in the same order that
                    // BuildBinding uses.
                    if (!IsConfigured) {
                        IsConfigured = true;
                    }

                    spMain.Children.Clear();
                    BuildBinding_Content(obj, spMain);
                    BuildBinding_ContentDelete(obj, spMain);
                })
            };
            spMain.Children.Add(btCreate);
        }

        void BuildBinding_ContentDelete(T obj, StackLayout spMain) {
            if (IsReadOnly) { return; }

            View btDelete;

            btDelete = new MobileButton {
                SystemImage = AppStudio.Extensions.SystemImage.EditActionDeleteNavigationIcon,
                Text = _buttonDeleteText,
                Command = DelegateCommand.CreateWeak(async _ => {
                    // Nothing changes unless the user confirms; on confirmation IsConfigured is
                    // cleared and the create button replaces the content.
                    if (await MobileHost.Task.ConfirmAsync(MobileHost.Translator["!Confirm.Delete"], _buttonDeleteText)) {
                        if (IsConfigured) {
                            IsConfigured = false;
                        }

                        spMain.Children.Clear();
                        BuildBinding_Create(obj, spMain);
                    }
                }),
                Margin = new Thickness(0, 20, 0, 20)
            };
            spMain.Children.Add(btDelete);
        }

        protected abstract void BuildBinding_Content(T obj, StackLayout sp);
        protected abstract bool IsConfigured { get; set; }
    }
}
