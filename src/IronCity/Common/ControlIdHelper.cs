using System.Linq;

namespace IronCity.Common
{
    public static class ControlIdHelper
    {
        // Index i holds the control of i + 1 active P-cores.
        public static readonly uint[] CoreMaxTurboRatio = Ids(130, 8);
        public static readonly uint[] TVBRatioOffset = Ids(140, 8);

        /// <summary>
        /// Consecutive ids from first; Ids(130, 8) gives 130 through 137.
        /// </summary>
        internal static uint[] Ids(uint first, int count)
        {
            return Enumerable.Range(0, count).Select(i => first + (uint)i).ToArray();
        }
    }
}
