/*
 * Pairs a text line with two ordering numbers and a flag; ToString shows the flag, OrderNumber and
 * Title, but not OrderSeq.
 */
namespace AgentModel.Model.MedicationGuide
{
    public class StringOrderPair
    {
        public string Title { get; set; }
        public int OrderNumber { get; set; }
        public int OrderSeq { get; set; }
        public bool Is { get; set; }

        public override string ToString()
        {
            return $"{nameof(Is)}: {Is}, {nameof(OrderNumber)}: {OrderNumber}, {nameof(Title)}: {Title}";
        }
    }
}
