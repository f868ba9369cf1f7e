// Stand-in for the Intel overclocking SDK's tuning library, which this machine lacks:
// it holds the simulated tuning controls and the Intel Speed Optimizer proposals that the caller sets.
using System.Collections.Generic;
using System.Linq;
using IronCity.Common;
using IronCity.Core;

namespace Intel.Overclocking.SDK.Tuning
{
    public class TuningControl
    {
        public uint Id { get; set; }

        public decimal BootValue { get; set; }

        public decimal Value { get; set; }
    }

    public interface ITuningLibrary
    {
        List<TuningControl> GetAvailableControls();
    }

    public class TuningLibrary : ITuningLibrary
    {
        public static TuningLibrary Instance { get; } = new TuningLibrary();

        readonly Dictionary<string, Dictionary<uint, decimal>> _profiles = new Dictionary<string, Dictionary<uint, decimal>>();
        Dictionary<uint, decimal> _ratiosBeforeCharacterization = new Dictionary<uint, decimal>();

        public List<TuningControl> Controls { get; } = new List<TuningControl>();

        public List<XtuTuningProposal> SpeedOptimizerValues { get; } = new List<XtuTuningProposal>();

        public List<TuningControl> GetAvailableControls() { return Controls; }

        public List<XtuTuningProposal> GetSpeedOptimizerValues() { return SpeedOptimizerValues; }

        public bool SaveBaseProfileBeforeAutomaticOC(string name)
        {
            _profiles[name] = Controls.ToDictionary(x => x.Id, x => x.Value);
            return true;
        }

        public bool RevertToPreAutomaticOCProfile(string name)
        {
            Dictionary<uint, decimal> profile;
            if (!_profiles.TryGetValue(name, out profile))
            {
                return false;
            }

            foreach (var control in Controls.Where(x => profile.ContainsKey(x.Id)))
            {
                control.Value = profile[control.Id];
            }
            return true;
        }

        public bool ApplyBootValues()
        {
            Controls.ForEach(x => x.Value = x.BootValue);
            return true;
        }

        // The real service's two flags are not known here; the P-core ratios are set either way.
        public bool SetRatiosBeforeCharacterization(decimal ratio, bool flag1, bool flag2)
        {
            var ratios = Controls.Where(x => ControlIdHelper.CoreMaxTurboRatio.Contains(x.Id)).ToList();
            _ratiosBeforeCharacterization = ratios.ToDictionary(x => x.Id, x => x.Value);
            ratios.ForEach(x => x.Value = ratio);
            return true;
        }

        public bool RestoreRatiosAfterCharacterization()
        {
            foreach (var control in Controls.Where(x => _ratiosBeforeCharacterization.ContainsKey(x.Id)))
            {
                control.Value = _ratiosBeforeCharacterization[control.Id];
            }
            return true;
        }
    }
}
