// Stand-in for the Intel overclocking SDK's service-info library, which this machine lacks:
// it describes a simulated processor whose values the caller sets.
namespace Intel.Overclocking.SDK.ServiceInfo
{
    public interface IServiceInfoLibrary
    {
        ProcessorInfo Processor { get; }
    }

    public class ProcessorInfo
    {
        public string BrandString { get; set; }

        public uint PhysicalCpuCoreCount { get; set; }

        public uint PhysicalCpuEfficientCoreCount { get; set; }

        public bool IntelSpeedOptimizerSupported { get; set; }

        public string GetBrandString() { return BrandString; }

        public uint GetPhysicalCpuCoreCount() { return PhysicalCpuCoreCount; }

        public uint GetPhysicalCpuEfficientCoreCount() { return PhysicalCpuEfficientCoreCount; }

        public bool IsIntelSpeedOptimizerSupported() { return IntelSpeedOptimizerSupported; }
    }

    public class ServiceInfoLibrary : IServiceInfoLibrary
    {
        public static ServiceInfoLibrary Instance { get; } = new ServiceInfoLibrary();

        public ProcessorInfo Processor { get; } = new ProcessorInfo();
    }
}
