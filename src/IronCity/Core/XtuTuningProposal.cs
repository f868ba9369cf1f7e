/*
 * Pairs a control id with a proposed value; as a struct it is copied on assignment.
 */
namespace IronCity.Core
{
    public struct XtuTuningProposal
    {
        public uint Id { get; set; }

        public decimal Value { get; set; }
    }
}
