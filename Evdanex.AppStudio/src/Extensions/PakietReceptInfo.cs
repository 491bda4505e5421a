#region Using directives


#endregion

namespace Evdanex.AppStudio.Extensions
{
    /// <summary>
    /// Informacja o serii przepisów.
    /// </summary>
    public class PakietReceptInfo
    {
        /// <summary>
        /// Klucz pakietu
        /// </summary>
        public string Klucz { get; set; }
        /// <summary>
        /// Kod pakietu
        /// </summary>
        public string Kod { get; set; }
        /// <summary>
        /// Klucze pozycji zezwolonych w tym pakiecie.
        /// </summary>
        public string[] KluczePozycji { get; set; }
    }
}
