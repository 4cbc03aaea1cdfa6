/*
 * Holds the filters for a drug price query as plain settable properties. Months starts at 12, the
 * flags start false and the strings start null.
 */
namespace PushQuery
{
    public class DrugPriceQuery
    {
        public bool OnlyUnprocessed { get; set; }
        public bool OnlyPriceCut { get; set; }
        public bool IncludeEmpty { get; set; }
        public bool OnlyUpcoming { get; set; }
        public int Months { get; set; } = 12;
        public string Keyword { get; set; }
        public string AppliedFrom { get; set; }
        public string AppliedTo { get; set; }
    }
}
