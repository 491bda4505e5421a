using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using NLog;
using System.Reactive.Subjects;

namespace Evdanex.AppStudio.Extensions.Text
{
    /// <summary>
    /// Recepta is the zero value, so an unset field means Recepta.
    /// </summary>
    public enum ClinicalDocumentType
    {
        Recepta,
        Skierowanie,
        ReceptaAnulowanie,
        // Names another version of the program gives to the documents above.
        MedicationPrescription = Recepta,
        NullifyMedicationPrescription = ReceptaAnulowanie
    }
}
