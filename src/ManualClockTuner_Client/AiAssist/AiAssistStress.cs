/*
 * Wraps the client stress-testing service to run and watch a Linpack CPU stress test for a given
 * duration. The status and control methods return fixed results when no service was supplied,
 * instead of calling it.
 */
using System.Linq;
using System;
using IronCity.Common;
using IronCity.Core.Client;
using IronCity.Core.Client.StressTesting;

namespace Intel.AiAssist
{
    public class AiAssistStress
    {
        private IClientStressTesting _clientStressTesting;

        /// <summary>
        /// Parameterless construction takes the stress-testing service from the client library
        /// registered in the IoC container.
        /// </summary>
        public AiAssistStress() : this(IronCity.Common.IoC.Resolve<IClientLibrary>().StressTesting) { }

        public AiAssistStress(IClientStressTesting clientStressTesting)
        {
            _clientStressTesting = clientStressTesting;
        }

        public bool IsLinpackCpuTestAvailable()
        {
            return _clientStressTesting.AvailableTests.Contains(x => x.TestType == StressTestType.LinpackCpu);
        }

        public bool DidStressTestFail()
        {
            // Starts true, so a missing service counts as a failed test; otherwise only the Error
            // state counts as failure.
            bool retVal = true;

            if (_clientStressTesting != null)
            {
                retVal = _clientStressTesting.CurrentStatus.TestState == StressTestState.Error;
            }

            return retVal;
        }

        public bool IsStressRunning()
        {
            bool retVal = false;

            if (_clientStressTesting != null)
            {
                retVal = _clientStressTesting.CurrentStatus.TestState == StressTestState.Running;
            }

            return retVal;
        }

        public bool StartStressTest(TimeSpan duration)
        {
            bool retVal = false;

            if (_clientStressTesting != null)
            {
                // Only the Linpack CPU test is started; if it is not among the available tests,
                // nothing starts and the call returns false.
                if (IsLinpackCpuTestAvailable())
                {
                    retVal = _clientStressTesting.StartTest(StressTestType.LinpackCpu, duration);
                }
            }

            return retVal;
        }

        public bool StopStressTest()
        {
            bool retVal = false;

            if (_clientStressTesting != null)
            {
                _clientStressTesting.CancelTest();
                // Reports success once cancellation has been requested, without checking the
                // resulting test state.
                retVal = true;
            }

            return retVal;
        }
    }
}
