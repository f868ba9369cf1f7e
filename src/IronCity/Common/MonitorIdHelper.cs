/*
 * Gives each sensor kind a run of consecutive monitor ids built by ControlIdHelper.Ids from a base
 * id, so CoreVoltage[3] is 2003. P-core arrays hold 8 ids and E-core arrays 16.
 * GetThrottleMonitorName names monitors 3 and 1003 and falls back to "Monitor " plus the id.
 */
namespace IronCity.Common
{
    public static class MonitorIdHelper
    {
        // Index i holds the monitor of core i.
        public static readonly uint[] CoreVoltage = ControlIdHelper.Ids(2000, 8);
        public static readonly uint[] ECoreVoltage = ControlIdHelper.Ids(2100, 16);
        public static readonly uint[] CoreUtilization = ControlIdHelper.Ids(2200, 8);
        public static readonly uint[] ECoreUtilization = ControlIdHelper.Ids(2300, 16);
        public static readonly uint[] ECoreTemperature = ControlIdHelper.Ids(2400, 16);

        public static string GetThrottleMonitorName(uint id)
        {
            switch (id)
            {
                case 3: return "Thermal";
                case 1003: return "Package thermal";
                default: return "Monitor " + id;
            }
        }
    }
}
