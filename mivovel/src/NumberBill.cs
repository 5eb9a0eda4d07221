namespace mivovel
{
    /// <summary>
    /// The numbers of one transfer, from GetLaufendeNummer: the running number of UNB and UNZ and
    /// the three-digit transfer number of the order file.
    /// </summary>
    class NumberBill
    {
        public string runningNumber { get; set; }
        public string transferNumber { get; set; }

        /// <summary>
        /// The invoice number of the REC segment and the cover sheet: the running number, five
        /// digits as in UNB.
        /// </summary>
        public string GlobalInvoiceNumber
        {
            get { return runningNumber.PadLeft(5, '0'); }
        }
    }
}
