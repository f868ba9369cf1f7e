/*
 * Runs an ONNX model that recommends an all-core P-core maximum turbo ratio, and merges that ratio
 * into the baseline tuning proposals read from the tuning library. AiAssistCharacterize checks
 * platform support, saves the current profile, applies boot values and starts a worker thread. The
 * worker raises the core ratios to a fixed stress ratio, runs a 30-second stress test and polls
 * the monitors every 100 ms. It then turns the fully utilized samples into 12 features and stores
 * the model's answer in _nAcRecommendation. GetAiAssistValues later reads that shared
 * recommendation. AiAssistCancel and the worker's ratio changes synchronize on
 * _characterizeAbortLock, so an abort cannot land in the middle of a tuning-library write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IronCity.Core;
using System.Diagnostics;
using IronCity.Common;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Intel.Overclocking.SDK.Tuning;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.ServiceInfo;
using IntelOverclockingSDK.Common;

namespace Intel.AiAssist
{
    /// <summary>
    /// Usually reached through Instance, but the public constructor lets callers inject their own
    /// libraries and stress runner. State from one characterization run (recommendation, sample
    /// count, throttle flag) lives in fields, so one run at a time is assumed.
    /// </summary>
    public class AiAssist : IAiAssist
    {
        /// <summary>
        /// Any of these four may be null. Most methods check for null first and fall back to a
        /// false or empty result.
        /// </summary>
        TuningLibrary _tuningLibrary;
        IMonitoringLibrary _monitoringLibrary;
        IServiceInfoLibrary _serviceInfoLibrary;
        AiAssistStress _aiAssistStress;

        /// <summary>
        /// Worker thread for the current run. It is replaced on each AiAssistCharacterize call and
        /// cleared to null by AiAssistCancel.
        /// </summary>
        Thread _runAiAssistCharacterizeThread;

        /// <summary>
        /// Name under which the tuning library keeps the profile saved before characterization.
        /// RestorePreAiAssistProfile reverts to it.
        /// </summary>
        const string _preAiAssistProfileName = "PreAiAssistProfile";

        /// <summary>
        /// IsAiModelFilePresent checks this path, and CharacterizationThread loads the model from
        /// it.
        /// </summary>
        private static readonly string _aiModelFullPath = Path.Combine(FileSystemCommon.XtuProgramFilesClientDirectory, "aioc.onnx");
        static object _instanceLocker = new object();
        /// <summary>
        /// Held while the tuning library saves the profile, applies boot values or sets and
        /// restores ratios, and while AiAssistCancel aborts the worker. An abort therefore happens
        /// only between those calls.
        /// </summary>
        static object _characterizeAbortLock = new object();

        /// <summary>
        /// Inference runs only if the usable-sample count and every collected list reach this
        /// count. Otherwise the recommendation stays 0.
        /// </summary>
        const int _minimumSampleCount = 10;

        // AiAssist active variables
        List<XtuTuningProposal> _isoTuningValues;
        bool _isMonitoringLibraryInitialized = false;
        /// <summary>
        /// Written by RunInference on the worker thread. It is reset to 0 at the start of each run
        /// and stays 0 if inference is skipped.
        /// </summary>
        decimal _nAcRecommendation;
        /// <summary>
        /// Count of polling rounds in which every core reported at least 100 utilization.
        /// StartCharacterizationMonitor sets it.
        /// </summary>
        int _numUsableSamples;
        /// <summary>
        /// Set if any throttle monitor was nonzero or unreadable during any polling round. A set
        /// flag blocks inference.
        /// </summary>
        bool _throttled;

        /// <summary>
        /// Per-model values: the ratio applied during stress, plus three floats (index, minRatio,
        /// maxRatio) that are passed to the model as features.
        /// </summary>
        private struct BrandStringProperties
        {
            public decimal stressRatio;
            public float index;
            public float minRatio;
            public float maxRatio;
        }

        /// <summary>
        /// Keys are matched against the processor brand string without regard to case. A brand with
        /// no matching key leaves _processorNumber empty, and then IsAiAssistSupported returns
        /// false.
        /// </summary>
        private readonly Dictionary<string, BrandStringProperties> _processorProperties = new Dictionary<string, BrandStringProperties>
        (
            System.StringComparer.OrdinalIgnoreCase
        ) {
            { "i9-14900K",    new BrandStringProperties { stressRatio = 56, index = 0, minRatio = 57, maxRatio = 60 } },
            { "i9-14900KF",   new BrandStringProperties { stressRatio = 56, index = 1, minRatio = 57, maxRatio = 60 } },
            { "i9-14900KS",   new BrandStringProperties { stressRatio = 56, index = 2, minRatio = 58, maxRatio = 60 } },
            { "i7-14700K",    new BrandStringProperties { stressRatio = 54, index = 3, minRatio = 55, maxRatio = 59 } },
            { "i7-14700KF",   new BrandStringProperties { stressRatio = 54, index = 4, minRatio = 55, maxRatio = 59 } }
        };
        /// <summary>
        /// Holds one key of _processorProperties, or empty. The worker indexes the dictionary with
        /// it, which is safe only because a run requires it to be non-empty.
        /// </summary>
        string _processorNumber = string.Empty;

        /// <summary>
        /// Model input shape is [_numCpus, _numModelFeatures] = [1, 12]. The array built in
        /// CharacterizationThread must hold exactly 12 floats, in the order the model expects.
        /// </summary>
        const int _numModelFeatures = 12;
        const int _numCpus = 1;

        /// <summary>
        /// GetAiAssistValues raises proposals for these control ids to each control's boot value
        /// when they fall below it.
        /// </summary>
        static List<uint> _bootFloorControls = new List<uint>
        {
            102u,
            47u,
            48u,
        };

        /// <summary>
        /// Monitors read as throttle status. Any nonzero reading, or a monitor that is not ready,
        /// counts as throttling.
        /// </summary>
        readonly List<uint> _throttleMonitorIds = new List<uint>
        {
            3u,
            1003u
        };

        public bool IsMonitoringLibraryInitialized { get { return _isMonitoringLibraryInitialized; } }
        public CharacterizationData AiAssistData { get; private set; }

        public event Action<AiAssistStage> OnAiCharacterizeUpdate;
        public event Action<bool> OnAiCharacterizeDone;

        /// <summary>
        /// Uses the library singletons and a new stress runner. This constructor runs when Instance
        /// is first read.
        /// </summary>
        public AiAssist() : this(TuningLibrary.Instance, MonitoringLibrary.Instance, ServiceInfoLibrary.Instance, new AiAssistStress())
        {
        }

        /// <summary>
        /// Initialize runs here, so the baseline values, monitoring check and processor number are
        /// read once, at construction.
        /// </summary>
        public AiAssist(TuningLibrary tuningLibrary, MonitoringLibrary monitoringLibrary, ServiceInfoLibrary serviceInfoLibrary, AiAssistStress aiAssistStress)
        {
            _tuningLibrary = tuningLibrary;
            _monitoringLibrary = monitoringLibrary;
            _serviceInfoLibrary = serviceInfoLibrary;
            _aiAssistStress = aiAssistStress;

            Initialize();
        }

        private static AiAssist _instance;

        /// <summary>
        /// Double access is serialized by _instanceLocker, so only one instance is created, even
        /// under concurrent first calls.
        /// </summary>
        public static AiAssist Instance
        {
            get
            {
                lock (_instanceLocker)
                {
                    if (_instance == null)
                    {
                        _instance = new AiAssist();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Caches the speed-optimizer (ISO) values, whether monitoring initialized, and the
        /// processor number. Later calls use these cached results and do not re-query them.
        /// </summary>
        private void Initialize()
        {
            if (_tuningLibrary != null)
            {
                _isoTuningValues = _tuningLibrary.GetSpeedOptimizerValues();
            }

            if (_monitoringLibrary != null)
            {
                _isMonitoringLibraryInitialized = _monitoringLibrary.InitializeCheck();
            }

            _processorNumber = GetProcessorNumberFromBrandstring();
        }

        /// <summary>
        /// Returns the matching key, or empty if the service library, the brand string or a match
        /// is missing. If several keys match, the last one iterated wins.
        /// </summary>
        private string GetProcessorNumberFromBrandstring()
        {

            string ret = string.Empty;

            if (_serviceInfoLibrary != null)
            {
                var brandstring = _serviceInfoLibrary.Processor.GetBrandString();

                if (brandstring != null)
                {
                    foreach (var procnum in _processorProperties.Keys)
                    {
                        int index = brandstring.IndexOf(procnum, StringComparison.OrdinalIgnoreCase);
                        // The boundary check stops a shorter key from matching a longer model. For
                        // "i9-14900KF", key "i9-14900K" is found, but it is followed by 'F', so it
                        // is rejected. Key "i9-14900KF" ends the match at the string's end or
                        // before a space, so it is accepted.
                        if (index >= 0 && (brandstring.Length == index + procnum.Length ||
                        (brandstring.Length > index + procnum.Length && !char.IsLetterOrDigit(brandstring[index + procnum.Length]))))
                        {
                            // It was found, and it is either at the end of the string or not followed by a letter or digit
                            ret = procnum;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Leaves value unchanged and returns false when the library is null or the monitor is not
        /// ready.
        /// </summary>
        private bool GetValueForMonitorId(uint id, ref decimal value)
        {
            bool ret = false;
            if (_monitoringLibrary != null && _monitoringLibrary.MonitorIsReady(id))
            {
                value = _monitoringLibrary.GetValue(id);
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Stops at the first unreadable id and returns false. Values read before that point stay
        /// appended to the caller's list.
        /// </summary>
        private bool GetValuesForMonitorIds(List<uint> ids, ref List<decimal> values)
        {
            bool ret = true;

            foreach (var id in ids)
            {
                decimal value = 0;
                if (GetValueForMonitorId(id, ref value))
                {
                    values.Add(value);
                }
                else
                {
                    ret = false;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Picks the max-turbo-ratio control for the highest physical core. With 8 cores, it uses
        /// CoreMaxTurboRatio[7]. A count of 0 returns false.
        /// </summary>
        private bool GetMaxCoreRatioControlId(out uint nAcControlId)
        {
            bool ret = false;
            nAcControlId = 0;

            if (_serviceInfoLibrary != null)
            {
                uint cpuCoreCount = _serviceInfoLibrary.Processor.GetPhysicalCpuCoreCount();
                if (cpuCoreCount > 0)
                {
                    nAcControlId = IronCity.Common.ControlIdHelper.CoreMaxTurboRatio[cpuCoreCount - 1];
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Defaults to true, so the recommendation is applied when the control id is unknown or the
        /// ISO baseline lacks the control. It returns false only when the ISO value is defined and
        /// at least the recommendation.
        /// </summary>
        private bool IsAiAssistNacHigherThanIsoNac()
        {
            bool retval = true;

            // If the NAC control ID is valid and the ISOTR control has been set
            uint nAcControlId;
            if (GetMaxCoreRatioControlId(out nAcControlId) && _isoTuningValues != null &&
                _isoTuningValues.Contains(x => x.Id == nAcControlId))
            {
                // If the ISO NAC control is already defined and the ISO NAC value is greater than or equal to AiAssist
                decimal isoNacValue = _isoTuningValues.First(x => x.Id == nAcControlId).Value;
                // Example: ISO value 58 and recommendation 57 gives false, so GetAiAssistValues
                // leaves the per-core ratios alone.
                if (isoNacValue != Constants.TuningControlUndefinedValue && _nAcRecommendation <= isoNacValue)
                {
                    retval = false;
                }
            }

            return retval;
        }

        /// <summary>
        /// Removes the model file first if it is a symbolic or hard link, so a linked file reports
        /// as absent.
        /// </summary>
        private bool IsAiModelFilePresent()
        {
            new SecurityCheck().RemoveFileIfSymOrHardLink(_aiModelFullPath);
            return File.Exists(_aiModelFullPath);
        }

        /// <summary>
        /// Starts from a copy of the ISO proposals. If the recommendation beats the ISO all-core
        /// value, it sets every core's max ratio to max(ISO, recommendation), shifts each core's
        /// TVB ratio offset by the same increase, and then enforces boot floors. It returns an
        /// empty list when the ISO values or service library are missing.
        /// </summary>
        public List<XtuTuningProposal> GetAiAssistValues()
        {
            List<XtuTuningProposal> retVals = new List<XtuTuningProposal>();

            if (_isoTuningValues != null && _serviceInfoLibrary != null)
            {
                // A copy, so the removals and additions below never change the cached
                // _isoTuningValues. Those cached values stay the baseline for the deltas computed
                // later.
                retVals = new List<XtuTuningProposal>(_isoTuningValues);

                uint cpuCoreCount = _serviceInfoLibrary.Processor.GetPhysicalCpuCoreCount();
                if (cpuCoreCount > 0 && IsAiAssistNacHigherThanIsoNac())
                {
                    for (int i = 0; i < cpuCoreCount; i++)
                    {
                        uint ratioControlId = ControlIdHelper.CoreMaxTurboRatio[i];
                        XtuTuningProposal coreMaxRatio = new XtuTuningProposal { Id = ratioControlId, Value = _nAcRecommendation };

                        // Replaces any existing proposal for this core. Each control id then
                        // appears at most once, and a higher defined ISO value is kept over the
                        // recommendation.
                        if (retVals.Contains(x => x.Id == ratioControlId))
                        {
                            decimal isoValue = retVals.First(x => x.Id == ratioControlId).Value;
                            if (isoValue != Constants.TuningControlUndefinedValue && isoValue > _nAcRecommendation)
                            {
                                coreMaxRatio.Value = isoValue;
                            }

                            retVals.Remove(retVals.First(x => x.Id == ratioControlId));
                        }
                        retVals.Add(coreMaxRatio);

                        // TVB offset for core i. It is adjusted only when both the offset and the
                        // core ratio exist in the ISO baseline.
                        uint downbin0ControlId = ControlIdHelper.TVBRatioOffset[i];
                        if (retVals.Contains(x => x.Id == downbin0ControlId) && _isoTuningValues.Contains(x => x.Id == ratioControlId))
                        {
                            // Increase of the new core ratio over the ISO core ratio. Example: ISO
                            // 57 and new 59 gives a delta of 2. An ISO offset of 1 becomes 3, and
                            // a disabled offset becomes 2.
                            decimal tvbRatio0Delta = retVals.First(x => x.Id == ratioControlId).Value - _isoTuningValues.First(x => x.Id == ratioControlId).Value;
                            if (tvbRatio0Delta > 0)
                            {
                                decimal tvbRatio0Value = _isoTuningValues.First(x => x.Id == downbin0ControlId).Value;
                                decimal newtvbRatio0Value = ((tvbRatio0Value == Constants.TuningControlDisabledValue) ? tvbRatio0Delta : tvbRatio0Value + tvbRatio0Delta);

                                XtuTuningProposal tvbRatio0 = new XtuTuningProposal { Id = downbin0ControlId, Value = newtvbRatio0Value };
                                retVals.Remove(retVals.First(x => x.Id == downbin0ControlId));
                                retVals.Add(tvbRatio0);
                            }
                        }
                    }
                }

                // Apply boot floors
                var availableControls = _tuningLibrary.GetAvailableControls();
                // Boot floors: a proposal below the control's boot value is replaced with the boot
                // value. Controls not offered by the tuning library, or with no proposal, are
                // skipped.
                foreach (var controlId in _bootFloorControls)
                {
                    var tuningControl = availableControls.FirstOrDefault(x => x.Id == controlId);
                    var xtuTuningProposal = retVals.FirstOrDefault(x => x.Id == controlId);

                    // A proposal whose Id is 0 is treated as not found.
                    if (tuningControl != null && xtuTuningProposal.Id != 0 && xtuTuningProposal.Value < tuningControl.BootValue)
                    {
                        retVals.Remove(xtuTuningProposal);
                        retVals.Add(new XtuTuningProposal { Id = controlId, Value = tuningControl.BootValue });
                    }
                }
            }

            return retVals;
        }

        /// <summary>
        /// Needs ISO support from the processor, non-empty cached ISO values, the model file on
        /// disk, and a recognized processor number. The file check runs on each call.
        /// </summary>
        public bool IsAiAssistSupported()
        {
            bool ret = false;

            if (_serviceInfoLibrary != null && _serviceInfoLibrary.Processor.IsIntelSpeedOptimizerSupported() && _isoTuningValues != null && 
                _isoTuningValues.Count() > 0 && IsAiModelFilePresent() && !string.IsNullOrEmpty(_processorNumber))
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Performs the synchronous setup and returns true once the worker starts. Completion,
        /// failure and cancellation are reported later through the two events, and AiAssistData is
        /// set by the worker.
        /// </summary>
        public bool AiAssistCharacterize()
        {
            bool ret = false;
            // Clears the previous run's results, so a skipped inference leaves the recommendation
            // at 0 rather than a stale value.
            _nAcRecommendation = 0;
            _numUsableSamples = 0;
            _throttled = false;

            if (_tuningLibrary == null)
            {
                OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_Invalid);
                Log.LogError("Error in AI Assist characterization -- null params");
                return ret;
            }

            if (!IsAiAssistSupported())
            {
                OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_UnsupportedPlatform);
                Log.LogError("This platform does not support AI-Assisted OC");
                return ret;
            }

            _runAiAssistCharacterizeThread = new Thread(CharacterizationThread);
            if (_runAiAssistCharacterizeThread == null)
            {
                OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_Invalid);
                Log.LogError("Error in AI Assist characterization -- failed to create worker thread");
                return ret;
            }

            bool boot_floors_applied = false;
            // The profile is saved before any tuning change, so RestorePreAiAssistProfile can
            // return to the state from before this run.
            lock (_characterizeAbortLock)
            {
                _tuningLibrary.SaveBaseProfileBeforeAutomaticOC(_preAiAssistProfileName);

                // For AI Assist boot floors are not an iterative step -- it must apply all values every time
                boot_floors_applied = _tuningLibrary.ApplyBootValues();
            }
            if (!boot_floors_applied)
            {
                OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_Invalid);
                Log.LogError("Error in AI Assist characterization worker thread -- apply boot values failed");
                return ret;
            }

            // Cleared before the worker starts, so a non-null AiAssistData means this run finished
            // its sampling.
            AiAssistData = null;

            OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_Stress);

            // The worker runs in a single-threaded apartment.
            _runAiAssistCharacterizeThread.SetApartmentState(ApartmentState.STA);
            _runAiAssistCharacterizeThread.Start();

            ret = true;
            return ret;
        }

        /// <summary>
        /// Stops the stress test first, so the worker's wait loop can exit. It then aborts and
        /// joins the worker, restores the saved profile, and reports cancellation. It raises
        /// OnAiCharacterizeDone(false) even when no run is active.
        /// </summary>
        public void AiAssistCancel()
        {
            if (_aiAssistStress != null)
            {
                _aiAssistStress.StopStressTest();
            }

            if (_runAiAssistCharacterizeThread != null)
            {
                // Taking the lock means the abort cannot interrupt a profile save, a boot-value
                // apply, or a ratio set or restore on the worker.
                lock (_characterizeAbortLock)
                {
                    _runAiAssistCharacterizeThread.Abort();
                }

                // Join is attempted only for a thread that was started. An unstarted thread is
                // just dropped.
                if ((_runAiAssistCharacterizeThread.ThreadState & System.Threading.ThreadState.Unstarted) == 0)
                {
                    try
                    {
                        _runAiAssistCharacterizeThread.Join();
                    }
                    catch(Exception e)
                    {
                        Log.LogError("Failed to Join thread:\n" + e);
                    }
                }

                // Clears the reference, so a second cancel skips the abort and join and only
                // restores the profile and raises the events.
                _runAiAssistCharacterizeThread = null;
            }

            // Runs even if the worker already restored its ratios. It returns tuning to the
            // profile saved at the start of the run.
            RestorePreAiAssistProfile();
            OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_Cancel);
            OnAiCharacterizeDone?.Invoke(false);
        }

        /// <summary>
        /// Returns false if the tuning library is null or the revert fails.
        /// </summary>
        public bool RestorePreAiAssistProfile()
        {
            bool ret = false;

            if (_tuningLibrary != null)
            {
                ret = _tuningLibrary.RevertToPreAutomaticOCProfile(_preAiAssistProfileName);
            }

            return ret;
        }

        /// <summary>
        /// Feeds one [1, 12] float tensor to the model input named "data". It stores the first
        /// element of the first output, read as a long tensor, as the recommendation.
        /// </summary>
        void RunInference(float[] sample, int[] shape, InferenceSession session)
        {
            //Create a tensor out of the sample data with the given shape
            var tensor = new DenseTensor<float>(sample, shape);

            //Create input data for session. Request all outputs in this case.
            var container = new List<NamedOnnxValue> {NamedOnnxValue.CreateFromTensor<float>("data", tensor)};

            //Run the inference
            var results = session.Run(container);

            // The model's integer output is taken as is, with no clamp to the processor's minRatio
            // or maxRatio.
            _nAcRecommendation = results.First().AsTensor<long>().First();

            //Manually disposing of IDisposableReadOnlyCollection results
            results.Dispose();
        }

        /// <summary>
        /// Worker body: stress and sample, then infer only if the run was not throttled and every
        /// list reached _minimumSampleCount. It then publishes AiAssistData and signals completion.
        /// A ThreadAbortException from AiAssistCancel is logged and reset here, with no events
        /// raised, because AiAssistCancel raises them itself.
        /// </summary>
        void CharacterizationThread()
        {
            List<decimal> cpuTemperatures = new List<decimal>();
            List<decimal> coreVoltages = new List<decimal>();
            List<decimal> ecoreTemperatures = new List<decimal>();
            List<decimal> packageTdps = new List<decimal>();
            List<decimal> coreTdps = new List<decimal>();

            try
            {
                if (_tuningLibrary == null)
                {
                    OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_Invalid);
                    Log.LogError("Error in AI Assist characterization worker thread: null params");
                    return;
                }

                // Fails when parameters are missing or the stress runner reports failure. Ratios
                // have already been restored by StressAndMonitor when that method got past its
                // null checks.
                if (!StressAndMonitor(ref cpuTemperatures, ref coreVoltages, ref ecoreTemperatures, ref packageTdps, ref coreTdps))
                {
                    OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_Failed);
                    Log.LogError("Error in AI Assist characterization worker thread: failed to start stress/monitor");
                    return;
                }

                OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_Inferencing);

                // A throttled or short run still completes, but with a recommendation of 0.
                // GetAiAssistValues then keeps the ISO ratios, because 0 never exceeds a defined
                // ISO value.
                if (!_throttled && _numUsableSamples >= _minimumSampleCount &&
                    cpuTemperatures.Count >= _minimumSampleCount && coreVoltages.Count >= _minimumSampleCount &&
                    ecoreTemperatures.Count >= _minimumSampleCount && packageTdps.Count >= _minimumSampleCount &&
                    coreTdps.Count >= _minimumSampleCount)
                {
                    var avgPackageTdp = (float)packageTdps.Average();
                    var maxPackageTdp = (float)packageTdps.Max();
                    var avgCoreTdp = (float)coreTdps.Average();
                    // Population variance, meaning the sum of squared deviations divided by the
                    // count. Example: samples 10, 12, 14 have mean 12, and the variance is (4 + 0
                    // + 4) / 3 ≈ 2.67.
                    var varCoreTdp = (float)coreTdps.Sum(num => Math.Pow((float)num - avgCoreTdp, 2)) / coreTdps.Count;

                    var avgCoreVoltage = (float)coreVoltages.Average();
                    var maxCoreVoltage = (float)coreVoltages.Max();
                    var varCoreVoltage = (float)coreVoltages.Sum(num => Math.Pow((float)num - avgCoreVoltage, 2)) / coreVoltages.Count;

                    var avgCpuTemperature = (float)cpuTemperatures.Average();
                    var maxCpuTemperature = (float)cpuTemperatures.Max();
                    var avgEcoreTemperature = (float)ecoreTemperatures.Average();
                    var varEcoreTemperature = (float)ecoreTemperatures.Sum(num => Math.Pow((float)num - avgEcoreTemperature, 2)) / ecoreTemperatures.Count;

                    // Safe only because _processorNumber was checked non-empty by
                    // IsAiAssistSupported and StressAndMonitor, so the key is present.
                    var procId = _processorProperties[_processorNumber].index;
                    var minRatio = _processorProperties[_processorNumber].minRatio;
                    var maxRatio = _processorProperties[_processorNumber].maxRatio;

                    Log.LogInformation("AiAssist procId: {0}", procId);
                    Log.LogInformation("AiAssist avg package TDP: {0}", avgPackageTdp);
                    Log.LogInformation("AiAssist max package TDP: {0}", maxPackageTdp);
                    Log.LogInformation("AiAssist variance core TDP: {0}", varCoreTdp);

                    Log.LogInformation("AiAssist avg core voltage: {0}", avgCoreVoltage);
                    Log.LogInformation("AiAssist max core voltage: {0}", maxCoreVoltage);
                    Log.LogInformation("AiAssist variance core voltage: {0}", varCoreVoltage);

                    Log.LogInformation("AiAssist avg cpu temperature: {0}", avgCpuTemperature);
                    Log.LogInformation("AiAssist max cpu temperature: {0}", maxCpuTemperature);
                    Log.LogInformation("AiAssist variance ecore temperature: {0}", varEcoreTemperature);

                    // Batch of one sample with 12 features.
                    var shape = new[] { _numCpus, _numModelFeatures };

                    var session = new InferenceSession(_aiModelFullPath);
                    // Feature order: package power (avg, max), core power variance, core voltage
                    // (avg, max, variance), CPU temperature (avg, max), E-core temperature
                    // variance, then the processor's index, minRatio and maxRatio.
                    var sampleSingleCpu = new float[] { avgPackageTdp, maxPackageTdp, varCoreTdp, avgCoreVoltage, maxCoreVoltage, varCoreVoltage, avgCpuTemperature, maxCpuTemperature, varEcoreTemperature, procId, minRatio, maxRatio };
                    RunInference(sampleSingleCpu, shape, session);
                    session.Dispose();

                    Log.LogInformation("AiAssist recommends all-active P-Core Fmax: {0}", _nAcRecommendation);
                }

                // Average throws on an empty list. A run that gathered no usable samples therefore
                // falls into the general catch and reports Failed instead of Complete.
                AiAssistData = new CharacterizationData(cpuTemperatures.Average(), coreVoltages.Average(), _nAcRecommendation, _numUsableSamples);

                OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_Complete);
                OnAiCharacterizeDone?.Invoke(true);
            }
            catch (ThreadAbortException)
            {
                Log.LogInformation("AiAssist characterization cancelled");
                // Cancels the rethrow of the abort so the thread ends normally. AiAssistCancel
                // then joins it and restores the profile.
                Thread.ResetAbort();
            }
            catch (Exception ex)
            {
                OnAiCharacterizeUpdate?.Invoke(AiAssistStage.AiAssistStage_Failed);
                Log.LogError("Exception thrown while running AiAssist characterization: " + ex);
            }
        }

        /// <summary>
        /// Checks every throttle monitor without stopping early, so each throttling source gets its
        /// own log entry.
        /// </summary>
        bool IsThrottling()
        {
            bool thermalThrottle = false;
            foreach (var id in _throttleMonitorIds)
            {
                decimal thermalThrottleStatus = default(decimal);
                // A monitor that is not ready is treated as throttling, which conservatively
                // blocks inference.
                if (!GetValueForMonitorId(id, ref thermalThrottleStatus) || !thermalThrottleStatus.Equals(decimal.Zero))
                {
                    Log.LogInformation("AiAssist: {0} throttling occurred during characterization", MonitorIdHelper.GetThrottleMonitorName(id));
                    thermalThrottle = true;
                }
            }

            return thermalThrottle;
        }

        /// <summary>
        /// Polls until monitorDuration has elapsed and appends only the rounds where every core
        /// reads 100 utilization or more. Per round it adds one CPU temperature, package power and
        /// core power value, plus one voltage per core and one temperature per E-core. The voltage
        /// list therefore grows (P + E) times faster than cpuTemperatures.
        /// </summary>
        bool StartCharacterizationMonitor(int monitorInterval, TimeSpan monitorDuration, ref List<decimal> cpuTemperatures, ref List<decimal> coreVoltages, ref List<decimal> ecoreTemperatures, ref List<decimal> packageTdps, ref List<decimal> coreTdps)
        {
            bool ret = false;

            // Core counts limit the per-core monitor id tables. With 8 P-cores and 16 E-cores,
            // there are 24 voltage and utilization ids and 16 E-core temperature ids.
            var cpuCoreCount   = _serviceInfoLibrary.Processor.GetPhysicalCpuCoreCount();
            var ecpuCoreCount  = _serviceInfoLibrary.Processor.GetPhysicalCpuEfficientCoreCount();
            var cpuPackageTdp  = 1000u;
            var pCoreVoltages  = MonitorIdHelper.CoreVoltage.Take((int)cpuCoreCount).ToList();
            var eCoreVoltages  = MonitorIdHelper.ECoreVoltage.Take((int)ecpuCoreCount).ToList();
            var coreVoltageIds = pCoreVoltages.Concat(eCoreVoltages).Take((int)cpuCoreCount + (int)ecpuCoreCount).ToList();

            var pCoreUtils    = MonitorIdHelper.CoreUtilization.Take((int)cpuCoreCount).ToList();
            var eCoreUtils    = MonitorIdHelper.ECoreUtilization.Take((int)ecpuCoreCount).ToList();
            var coreUtilizationIds = pCoreUtils.Concat(eCoreUtils).Take((int)cpuCoreCount + (int)ecpuCoreCount).ToList();

            var eCoreTemperatureIds = MonitorIdHelper.ECoreTemperature.Take((int)ecpuCoreCount).ToList();

            // Monitor ids read each round for CPU temperature and core power. The value read for
            // the package power id above goes into packageTdps.
            var cpuTemperature = 2701131777u;
            var coreTdp = 1001u;

            // Returns true once monitoring is usable, even if no sample is usable. The caller's
            // sample-count checks decide whether the data is enough.
            if (_monitoringLibrary != null && IsMonitoringLibraryInitialized)
            {
                ret = true;

                Stopwatch time = Stopwatch.StartNew();

                // Starts the library only if needed. It is left running afterwards.
                if (!_monitoringLibrary.IsRunning())
                {
                    _monitoringLibrary.Start();
                }

                int numUsableSamples = 0;
                int underutilizedSampleCount = 0;

                decimal tempCpuPackageTdp;
                decimal tempCpuTemperature;
                decimal tempCoreTdp;
                List<decimal> tempCoreUtilization;
                List<decimal> tempCoreVoltages;
                List<decimal> tempCoreTemps;
                // Compares remaining time against zero, so the loop ends once elapsed time exceeds
                // monitorDuration.
                while ((monitorDuration - TimeSpan.FromMilliseconds(time.ElapsedMilliseconds)).TotalSeconds >= 0)
                {
                    tempCpuTemperature = default(decimal);
                    tempCoreUtilization = new List<decimal>();
                    tempCoreVoltages = new List<decimal>();
                    tempCoreTemps = new List<decimal>();
                    tempCpuPackageTdp = default(decimal);
                    tempCoreTdp = default(decimal);

                    // The flag is sticky for the run. One throttling round blocks inference even
                    // if all later rounds are clean.
                    if (IsThrottling())
                    {
                        _throttled = true;
                    }
                    // Every monitor must be readable in the same round, or nothing from that round
                    // is recorded. The temp lists are rebuilt each round, so a partial read never
                    // reaches the caller's lists.
                    if (GetValueForMonitorId(cpuTemperature, ref tempCpuTemperature) && GetValuesForMonitorIds(coreUtilizationIds, ref tempCoreUtilization) && GetValuesForMonitorIds(coreVoltageIds, ref tempCoreVoltages)
                        && GetValuesForMonitorIds(eCoreTemperatureIds, ref tempCoreTemps)  && GetValueForMonitorId(cpuPackageTdp, ref tempCpuPackageTdp)
                        && GetValueForMonitorId(coreTdp, ref tempCoreTdp))
                    {
                        // Only gather data when all cores are active
                        if (!tempCoreUtilization.Any(x => x < 100))
                        {
                            // Utilization values are only used to accept or reject the round and
                            // are not stored.
                            cpuTemperatures.Add(tempCpuTemperature);
                            coreVoltages.AddRange(tempCoreVoltages);
                            ecoreTemperatures.AddRange(tempCoreTemps);
                            packageTdps.Add(tempCpuPackageTdp);
                            coreTdps.Add(tempCoreTdp);
                            numUsableSamples++;
                        }
                        else
                        {
                            underutilizedSampleCount++;
                        }

                        // The sleep runs only after a complete read. A round with an unreadable
                        // monitor is retried at once.
                        System.Threading.Thread.Sleep(monitorInterval);
                    }
                }

                // Published to the field only after the loop, so it reflects this run's final
                // count.
                _numUsableSamples = numUsableSamples;

                time.Reset();

                Log.LogInformation("AiAssist utilization data: {0} of {1} samples were at 100% utilization on all cores.", numUsableSamples, numUsableSamples + underutilizedSampleCount);

                Log.LogInformation("AiAssist cpuTemperatures.Count: {0}", cpuTemperatures.Count);
                Log.LogInformation("AiAssist coreVoltages.Count: {0}", coreVoltages.Count);
                Log.LogInformation("AiAssist ecoreTemperatures.Count: {0}", ecoreTemperatures.Count);
                Log.LogInformation("AiAssist packageTdps.Count: {0}", packageTdps.Count);
                Log.LogInformation("AiAssist coreTdps.Count: {0}", coreTdps.Count);
            }
            else
            {
                Log.LogError("Failed to start AiAssist characterization monitoring: monitoring library null or uninitialized");
            }

            return ret;
        }

        /// <summary>
        /// Lowers the polling period to 100 ms, sets the stress ratio and waits 2 s, runs 30 s of
        /// stress while sampling, and waits for stress to end. It then restores the polling period
        /// and ratios. The result reflects only whether the stress test reported failure, not the
        /// amount of data collected.
        /// </summary>
        bool StressAndMonitor(ref List<decimal> cpuTemperatures, ref List<decimal> coreVoltages, ref List<decimal> ecoreTemperatures, ref List<decimal> packageTdps, ref List<decimal> coreTdps)
        {
            bool ret = false;

            if (!String.IsNullOrEmpty(_processorNumber) && _monitoringLibrary != null && _aiAssistStress != null && _tuningLibrary != null)
            {
                int delayTimerInSeconds = 2;
                decimal stressRatio = _processorProperties[_processorNumber].stressRatio;
                Log.LogInformation("AiAssist: using stress frequency of {0}", stressRatio);
                int stressTimeInSeconds = 30;
                int monitorIntervalInMilliseconds = 100;
                int monitorPollingPeriod = 100;
                // The original period is restored after the stress wait, so the faster polling
                // lasts only for the sampling window.
                int originalPollingPeriod = _monitoringLibrary.GetActivePollingPeriod();
                _monitoringLibrary.UpdatePollingPeriod(monitorPollingPeriod);

                lock(_characterizeAbortLock)
                {
                    // The result of setting the ratios is ignored, so sampling goes ahead even if
                    // this call fails.
                    _ = _tuningLibrary.SetRatiosBeforeCharacterization(stressRatio, true, true);
                }

                // Pause after the ratio change, before stress and sampling begin.
                Thread.Sleep(delayTimerInSeconds * 1000);

                _aiAssistStress.StartStressTest(TimeSpan.FromSeconds(stressTimeInSeconds));

                // Sampling runs on this thread for the same 30 s as the stress test, which runs on
                // its own. The return value is ignored, and a missing or uninitialized monitoring
                // library only leaves the lists empty.
                StartCharacterizationMonitor(monitorIntervalInMilliseconds, TimeSpan.FromSeconds(stressTimeInSeconds), ref cpuTemperatures, ref coreVoltages, ref ecoreTemperatures, ref packageTdps, ref coreTdps);

                // fallback polling cycles, in case the stress result
                // doesn't come back in time.
                while (_aiAssistStress.IsStressRunning())
                {
                    Log.LogInformation("AiAssist: Waiting for stress to finish");
                    Thread.Sleep(500);
                }

                // Restored only after stress has stopped, so the faster polling covers the whole
                // stress window.
                _monitoringLibrary.UpdatePollingPeriod(originalPollingPeriod);

                // bring the ratios back down after characterization
                lock (_characterizeAbortLock)
                {
                    // Runs whether stress passed or failed, so core ratios drop back before any
                    // failure is reported.
                    _ = _tuningLibrary.RestoreRatiosAfterCharacterization();
                }

                // Checked after cleanup, so a failed stress test still leaves ratios and polling
                // restored.
                if (!_aiAssistStress.DidStressTestFail())
                {
                    ret = true;
                }
                else
                {
                    Log.LogError("AiAssist: stress test failed");
                }
            }
            else
            {
                Log.LogError("AiAssistCharacterizationStressAndMonitor: null params");
            }

            return ret;
        }
    };
};
