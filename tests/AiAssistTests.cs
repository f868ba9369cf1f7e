using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Intel.AiAssist;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;
using IntelOverclockingSDK.Common;
using IronCity.Common;
using IronCity.Core;
using IronCity.Core.Client.StressTesting;
using IronCity.Core.Client.Stubs;
using Xunit;

// One class, so that the tests run one at a time: the support test takes the model file away for a moment.
public class AiAssistTests
{
    readonly ServiceInfoLibrary _serviceInfo = new ServiceInfoLibrary();
    readonly TuningLibrary _tuning = new TuningLibrary();
    readonly MonitoringLibrary _monitoring = new MonitoringLibrary();
    readonly List<string> _events = new List<string>();
    readonly ManualResetEvent _done = new ManualResetEvent(false);

    public AiAssistTests()
    {
        Program.DescribeSimulatedCpu(_serviceInfo, _tuning, _monitoring);
    }

    AiAssist Create(IClientStressTesting stressTesting = null)
    {
        // Without an argument it uses the stub tester, which reports Running for the requested
        // duration and then Idle.
        var aiAssist = new AiAssist(_tuning, _monitoring, _serviceInfo, new AiAssistStress(stressTesting ?? new ClientLibrary().StressTesting));
        aiAssist.OnAiCharacterizeUpdate += stage => _events.Add(stage.ToString());
        aiAssist.OnAiCharacterizeDone += success => { _events.Add("Done " + success); _done.Set(); };
        return aiAssist;
    }

    /// <summary>
    /// Single throws if the id is missing or appears twice, so each lookup also checks that the id
    /// is proposed exactly once.
    /// </summary>
    decimal Value(List<XtuTuningProposal> proposals, uint id) => proposals.Single(x => x.Id == id).Value;

    decimal ControlValue(uint id) => _tuning.Controls.Single(x => x.Id == id).Value;

    /// <summary>
    /// libc's link makes a second hard link and returns 0 on success; this needs a platform where
    /// libc resolves.
    /// </summary>
    [DllImport("libc")]
    static extern int link(string oldPath, string newPath);

    [Fact]
    public void GetAiAssistValuesBeforeCharacterizationRaisesBootFloors()
    {
        // Control 47 gets no Value, so it stays 0; its proposal of 10 is above boot value 5 and is
        // expected unchanged.
        _tuning.SpeedOptimizerValues.Add(new XtuTuningProposal { Id = 47, Value = 10 });
        _tuning.Controls.Add(new TuningControl { Id = 47, BootValue = 5 });

        var values = Create().GetAiAssistValues();

        // The same count: no proposal is dropped or added.
        Assert.Equal(_tuning.SpeedOptimizerValues.Count, values.Count);
        // 102's proposal 1.2 is below its boot value 1.3, so the boot value is expected; the
        // 8-core ratio's 57 already equals its boot value.
        Assert.Equal(1.3m, Value(values, 102));
        Assert.Equal(10m, Value(values, 47));
        Assert.Equal(57m, Value(values, ControlIdHelper.CoreMaxTurboRatio[7]));
        Assert.Equal(1m, Value(values, ControlIdHelper.TVBRatioOffset[7]));
    }

    [Fact]
    public void SupportNeedsListedBrandAndModel()
    {
        Assert.True(Create().IsAiAssistSupported());

        // The trailing T makes the brand unsupported: Characterize is expected to return false and
        // raise only the UnsupportedPlatform stage, with no Done event.
        _serviceInfo.Processor.BrandString = "Intel(R) Core(TM) i9-14900KT";
        var aiAssist = Create();
        Assert.False(aiAssist.IsAiAssistSupported());
        Assert.False(aiAssist.AiAssistCharacterize());
        Assert.Equal(new[] { "AiAssistStage_UnsupportedPlatform" }, _events);

        // A model with a second hard link is removed, and without it AI Assist is not supported.
        _serviceInfo.Processor.BrandString = "Intel(R) Core(TM) i9-14900K";
        string model = Path.Combine(FileSystemCommon.XtuProgramFilesClientDirectory, "aioc.onnx");
        string other = model + ".link";
        File.Delete(other);
        // With a second hard link the model's link count is 2, which
        // SecurityCheck.RemoveFileIfSymOrHardLink treats as a reason to delete it.
        Assert.Equal(0, link(model, other));
        try
        {
            Assert.False(Create().IsAiAssistSupported());
            Assert.False(File.Exists(model));
        }
        finally
        {
            // Moving the link back to the model's name restores the file whether or not it was
            // deleted; File.Delete does not throw for a missing file.
            File.Delete(model);
            File.Move(other, model);
        }
    }

    [Fact]
    public void CharacterizeRecommendsModelRatioAndProposesIt()
    {
        int tvbIndex = _tuning.SpeedOptimizerValues.FindIndex(x => x.Id == ControlIdHelper.TVBRatioOffset[7]);
        // The list indexer returns a copy of the struct, so the element is replaced whole; it is
        // set to the disabled sentinel, -2.
        _tuning.SpeedOptimizerValues[tvbIndex] = new XtuTuningProposal { Id = ControlIdHelper.TVBRatioOffset[7], Value = Constants.TuningControlDisabledValue };
        var aiAssist = Create();

        Assert.True(aiAssist.AiAssistCharacterize());
        Assert.True(_done.WaitOne(TimeSpan.FromSeconds(90)));

        // Stages arrive in this order, and Done comes last.
        Assert.Equal(new[] { "AiAssistStage_Stress", "AiAssistStage_Inferencing", "AiAssistStage_Complete", "Done True" }, _events);
        Assert.Equal(80m, aiAssist.AiAssistData.AvgCpuTemperature);
        Assert.Equal(1.25m, aiAssist.AiAssistData.AvgCoreVoltage);
        // The exact count depends on timing, so only a range is checked.
        Assert.InRange(aiAssist.AiAssistData.NumUsableSamples, 10, 301);
        // The model: round(71 - 4 * 1.25 V - 0.1 * 80 C), within [57, 60].
        Assert.Equal(58m, aiAssist.AiAssistData.NAcRecommendation);
        // Boot values stood during the run: the ratios come back to them, not to the values from before.
        Assert.Equal(57m, ControlValue(ControlIdHelper.CoreMaxTurboRatio[7]));

        var values = aiAssist.GetAiAssistValues();
        // With a recommendation of 58, index 0 keeps Speed Optimizer's 59 and offset 1, index 2 is
        // expected at 58 with offset 2, and the disabled 8-core offset comes back as 1.
        Assert.Equal(59m, Value(values, ControlIdHelper.CoreMaxTurboRatio[0]));
        Assert.Equal(1m, Value(values, ControlIdHelper.TVBRatioOffset[0]));
        Assert.Equal(58m, Value(values, ControlIdHelper.CoreMaxTurboRatio[2]));
        Assert.Equal(2m, Value(values, ControlIdHelper.TVBRatioOffset[2]));
        Assert.Equal(1m, Value(values, ControlIdHelper.TVBRatioOffset[7]));

        // The restore goes back to the values from before the run, 58 and 1.35, not to the boot
        // values.
        Assert.True(aiAssist.RestorePreAiAssistProfile());
        Assert.Equal(58m, ControlValue(ControlIdHelper.CoreMaxTurboRatio[7]));
        Assert.Equal(1.35m, ControlValue(102));
    }

    [Fact]
    public void ThrottlingDuringCharacterizationGivesNoRecommendation()
    {
        // A nonzero Package thermal reading stands for throttling: the run still ends with Done
        // True, but with no recommendation.
        _monitoring.SetValue(1003, 1);
        var aiAssist = Create();

        Assert.True(aiAssist.AiAssistCharacterize());
        Assert.True(_done.WaitOne(TimeSpan.FromSeconds(90)));

        Assert.Equal("Done True", _events.Last());
        Assert.Equal(0m, aiAssist.AiAssistData.NAcRecommendation);
    }

    [Fact]
    public void FailedStressTestFailsCharacterization()
    {
        var aiAssist = Create(new FailingStressTesting());

        Assert.True(aiAssist.AiAssistCharacterize());
        // No Done event is expected after a failure, so the test polls _events instead of waiting
        // on _done.
        Assert.True(SpinWait.SpinUntil(() => _events.Contains("AiAssistStage_Failed"), TimeSpan.FromSeconds(90)));

        Assert.Equal(new[] { "AiAssistStage_Stress", "AiAssistStage_Failed" }, _events);
        // AiAssistData stays null when the stress test fails.
        Assert.Null(aiAssist.AiAssistData);
    }

    [Fact]
    public void CancelEndsCharacterizationAndRestoresProfile()
    {
        var aiAssist = Create();

        Assert.True(aiAssist.AiAssistCharacterize());
        Thread.Sleep(3000);
        // While the run is under way, the 8-core ratio is expected at 56, one below its boot value
        // of 57.
        Assert.Equal(56m, ControlValue(ControlIdHelper.CoreMaxTurboRatio[7]));
        aiAssist.AiAssistCancel();

        // Cancel is expected to finish before it returns: the Cancel stage and Done False are
        // already recorded, and the controls are back at 58 and 1.35.
        Assert.Equal(new[] { "AiAssistStage_Stress", "AiAssistStage_Cancel", "Done False" }, _events);
        Assert.Equal(58m, ControlValue(ControlIdHelper.CoreMaxTurboRatio[7]));
        Assert.Equal(1.35m, ControlValue(102));
    }

    // The service reports the Linpack run as failed.
    class FailingStressTesting : IClientStressTesting
    {
        public IEnumerable<StressTest> AvailableTests { get; } = new[] { new StressTest { TestType = StressTestType.LinpackCpu } };

        /// <summary>
        /// Reports Error from the start, while StartTest still succeeds and CancelTest does
        /// nothing.
        /// </summary>
        public StressTestStatus CurrentStatus { get; } = new StressTestStatus { TestState = StressTestState.Error };

        public bool StartTest(StressTestType testType, TimeSpan duration) => true;

        public void CancelTest() { }
    }
}
