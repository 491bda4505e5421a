/*
 * A page that, once its state loads, hands the global navigation to PageStateManager, then pops
 * the top page after a 250 ms delay.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Client.Pages {

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ReloadPage : PageWithState {

		public ReloadPage() {
			PageState = new ReloadPageState(this);
			InitializeComponent();
		}

		private class ReloadPageState : PageState<ReloadPage> {

			public ReloadPageState(ReloadPage page) : base(page) { }

			protected override void OnLoadState() {
				PageStateManager.PushToCache(PageState.GlobalNavigation, 1);
				PageStateManager.Process(PageState.GlobalNavigation);
				// The pop is deferred via SmartDispatcher, after the cache push and processing
				// have run.
				SmartDispatcher.CallLaterAsync(async () => {
					await Task.Delay(250);
					// The pop is animated unless PageStateManager allows non-animated transitions.
					var animated = !PageStateManager.AllowNotAnimatedTransition;
					await PageState.GlobalNavigation.PopAsync(animated).ConfigureAwait(false);
				});
			}
		}
	}
}
