/*
 * A MobileHost marked as designed that takes its application from the service's
 * DesignedApplication and keeps its own Translator, whose language follows the service's
 * translator.
 */
using System.ComponentModel;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Designer
{
    public class DesignedHost : MobileHost
    {
        private readonly DesignerService _service;
        private readonly Translator _translator;
        public DesignedHost(DesignerService service) : base(service)
        {
            IsDesigned = true;
            _service = service;
            _translator = new Translator(this);
            var translatorDictionary = _service.Translator;
            // Copies each later Language change from the service translator, and the next line
            // sets the current value once.
            translatorDictionary.SubscribeToPropertyChanged("Language", () => _translator.Language = translatorDictionary.Language).Stick(_translator);
            _translator.Language = translatorDictionary.Language;
        }

        public override MobileApplication Application => _service.DesignedApplication;

        public override Translator Translator => _translator;

    }
}
