// Stand-in for the client library's stress tester, whose Linpack test runs in the overclocking service that this
// machine lacks: a started test is Running for its duration, then Idle; no load is put on the CPU.
using System;
using System.Collections.Generic;
using IronCity.Core.Client;
using IronCity.Core.Client.StressTesting;

namespace IronCity.Core.Client.Stubs
{
    public class ClientLibrary : IClientLibrary
    {
        public IClientStressTesting StressTesting { get; } = new ClientStressTesting();
    }

    public class ClientStressTesting : IClientStressTesting
    {
        DateTime _endTime = DateTime.MinValue;

        public IEnumerable<StressTest> AvailableTests { get; } = new[] { new StressTest { TestType = StressTestType.LinpackCpu } };

        public StressTestStatus CurrentStatus
        {
            get { return new StressTestStatus { TestState = DateTime.UtcNow < _endTime ? StressTestState.Running : StressTestState.Idle }; }
        }

        public bool StartTest(StressTestType testType, TimeSpan duration)
        {
            _endTime = DateTime.UtcNow + duration;
            return true;
        }

        public void CancelTest()
        {
            _endTime = DateTime.UtcNow;
        }
    }
}
