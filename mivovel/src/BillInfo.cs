/*
 * Plain holder for three string properties and one int property, with no logic.
 */
namespace mivovel
{
    class BillInfo
    {
        public string ikKasse { get; set; }
        public string abrechnungsDatum { get; set; }
        public int laufendeNummer { get; set; }
        public string fileName { get; set; }
    }
}
