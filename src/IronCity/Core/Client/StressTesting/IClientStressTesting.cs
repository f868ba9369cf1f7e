/*
 * Contract for a stress tester: a test is started by type for a duration, CurrentStatus is polled
 * for Running, Idle or Error, and CancelTest ends it. StressTest and StressTestStatus each wrap
 * one enum value.
 */
using System;
using System.Collections.Generic;

namespace IronCity.Core.Client.StressTesting
{
    public enum StressTestType
    {
        LinpackCpu
    }

    public enum StressTestState
    {
        Idle,
        Running,
        Error
    }

    public class StressTest
    {
        public StressTestType TestType { get; set; }
    }

    public class StressTestStatus
    {
        public StressTestState TestState { get; set; }
    }

    public interface IClientStressTesting
    {
        IEnumerable<StressTest> AvailableTests { get; }

        StressTestStatus CurrentStatus { get; }

        bool StartTest(StressTestType testType, TimeSpan duration);

        void CancelTest();
    }
}
