/*
 * Holds the result of one characterization: average CPU temperature, average core voltage, the
 * recommended ratio and the count of usable samples, all set once through the constructor. The
 * tests expect a recommendation of 0 when throttling was seen.
 */
namespace IronCity.Core
{
    public class CharacterizationData
    {
        public CharacterizationData(decimal avgCpuTemperature, decimal avgCoreVoltage, decimal nAcRecommendation, int numUsableSamples)
        {
            AvgCpuTemperature = avgCpuTemperature;
            AvgCoreVoltage = avgCoreVoltage;
            NAcRecommendation = nAcRecommendation;
            NumUsableSamples = numUsableSamples;
        }

        public decimal AvgCpuTemperature { get; }

        public decimal AvgCoreVoltage { get; }

        public decimal NAcRecommendation { get; }

        public int NumUsableSamples { get; }
    }
}
