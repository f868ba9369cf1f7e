// Stand-in for the Intel overclocking SDK's common constants, which this machine lacks.
namespace IntelOverclockingSDK.Common
{
    public static class Constants
    {
        // Sentinels of a tuning control's value; neither is a real ratio.
        public const int TuningControlUndefinedValue = -1;
        public const int TuningControlDisabledValue = -2;
    }
}
