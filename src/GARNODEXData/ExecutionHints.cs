/*
 * Hints are single bits, so several can be combined in one value with bitwise OR and tested with
 * bitwise AND; None is zero.
 */
namespace GARNODEXData
{
    public enum ExecutionHints
    {
        None = 0,
        /// <summary>
        /// The first hint is 1 &lt;&lt; 1, which is 2, so the value 1 belongs to no hint.
        /// </summary>
        LongRunning = 1 << 1,
        CPUBound = 1 << 2,
        MemoryBound = 1 << 3,
        FastDisk = 1 << 4,
        GPUDependent = 1 << 5,
        BroadDistribution = 1 << 6,
        DontDeployNew = 1 << 7,
        Async = 1 << 8,
        GPUPreferred = 1 << 9,
        RequestChunk = 1 << 10,
        LastChunk = 1 << 11

    }
  
}
