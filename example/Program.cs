// The client UI's part: hands in the stress tester, describes a simulated i9-14900K to the SDK stand-ins, and runs AI Assist.
// Usage: mono Example.exe [cancel]
using System;
using System.Linq;
using System.Threading;
using Intel.AiAssist;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;
using IronCity.Common;
using IronCity.Core;
using IronCity.Core.Client;
using IronCity.Core.Client.Stubs;

/// <summary>
/// Main runs one characterization against the singletons and prints its stages, data and proposals.
/// </summary>
public static class Program
{
    /// <summary>
    /// Writes into the three libraries it is given rather than into the singletons, so each test
    /// can describe the same CPU on its own fresh instances.
    /// </summary>
    public static void DescribeSimulatedCpu(ServiceInfoLibrary serviceInfo, TuningLibrary tuning, MonitoringLibrary monitoring)
    {
        var processor = serviceInfo.Processor;
        processor.BrandString = "Intel(R) Core(TM) i9-14900K";
        // Eight P-cores and sixteen E-cores: the loop below makes one ratio and one offset control
        // for each active P-core count, and the E-core monitor arrays hold 16 ids.
        processor.PhysicalCpuCoreCount = 8;
        processor.PhysicalCpuEfficientCoreCount = 16;
        processor.IntelSpeedOptimizerSupported = true;

        // Speed Optimizer proposes 59 for 1-2 active P-cores, 57 for more; TVB offsets of 1; control 102 below its boot value.
        for (int i = 0; i < 8; i++)
        {
            // Boot value 57, current value 58: the tests expect characterization to leave this
            // ratio at 57 and RestorePreAiAssistProfile to bring back 58.
            tuning.Controls.Add(new TuningControl { Id = ControlIdHelper.CoreMaxTurboRatio[i], BootValue = 57, Value = 58 });
            tuning.Controls.Add(new TuningControl { Id = ControlIdHelper.TVBRatioOffset[i], BootValue = 0, Value = 0 });
            tuning.SpeedOptimizerValues.Add(new XtuTuningProposal { Id = ControlIdHelper.CoreMaxTurboRatio[i], Value = i < 2 ? 59 : 57 });
            tuning.SpeedOptimizerValues.Add(new XtuTuningProposal { Id = ControlIdHelper.TVBRatioOffset[i], Value = 1 });
        }
        // Id 102 lies outside the ratio ids 130-137 and offset ids 140-147; the tests expect its
        // 1.2 proposal to come out as the 1.3 boot value.
        tuning.Controls.Add(new TuningControl { Id = 102, BootValue = 1.3m, Value = 1.35m });
        tuning.SpeedOptimizerValues.Add(new XtuTuningProposal { Id = 102, Value = 1.2m });

        // Sensors under Linpack: 80 C package, 1.25 V, all cores at 100 %, no throttling.
        foreach (var id in MonitorIdHelper.CoreVoltage.Concat(MonitorIdHelper.ECoreVoltage)) monitoring.SetValue(id, 1.25m);
        foreach (var id in MonitorIdHelper.CoreUtilization.Concat(MonitorIdHelper.ECoreUtilization)) monitoring.SetValue(id, 100);
        foreach (var id in MonitorIdHelper.ECoreTemperature) monitoring.SetValue(id, 72);
        monitoring.SetValue(2701131777u, 80);
        monitoring.SetValue(1000, 253);
        monitoring.SetValue(1001, 190);
        // Monitors 3 and 1003 are the ones MonitorIdHelper names Thermal and Package thermal; the
        // throttling test sets 1003 to 1.
        monitoring.SetValue(3, 0);
        monitoring.SetValue(1003, 0);
    }

    static void Main(string[] args)
    {
        // Register replaces any earlier IClientLibrary, and resolving that type throws until this
        // line has run.
        IoC.Register<IClientLibrary>(new ClientLibrary());
        var tuning = TuningLibrary.Instance;
        DescribeSimulatedCpu(ServiceInfoLibrary.Instance, tuning, MonitoringLibrary.Instance);

        var aiAssist = AiAssist.Instance;
        // Set from the Done handler, which can run on another thread, so that WaitOne below holds
        // Main until characterization ends.
        var done = new ManualResetEvent(false);
        aiAssist.OnAiCharacterizeUpdate += stage => Console.WriteLine("Stage: " + stage);
        aiAssist.OnAiCharacterizeDone += success => { Console.WriteLine("Done: " + success); done.Set(); };

        Console.WriteLine("Supported: " + aiAssist.IsAiAssistSupported());
        Console.WriteLine("Characterize started: " + aiAssist.AiAssistCharacterize());
        if (args.Contains("cancel"))
        {
            // After three seconds the run is in its stress stage; the cancel test expects the
            // 8-core ratio at 56 by then.
            Thread.Sleep(3000);
            aiAssist.AiAssistCancel();
            Console.WriteLine("Profile restored, ratio of 8 active cores: " + tuning.Controls.First(x => x.Id == ControlIdHelper.CoreMaxTurboRatio[7]).Value);
            return;
        }

        done.WaitOne();
        var data = aiAssist.AiAssistData;
        Console.WriteLine("Average temperature {0}, average voltage {1}, recommended ratio {2}, samples {3}", data.AvgCpuTemperature, data.AvgCoreVoltage, data.NAcRecommendation, data.NumUsableSamples);
        foreach (var proposal in aiAssist.GetAiAssistValues())
        {
            Console.WriteLine("Proposal: control {0} = {1}", proposal.Id, proposal.Value);
        }
        Console.WriteLine("Restored: " + aiAssist.RestorePreAiAssistProfile());
    }
}
