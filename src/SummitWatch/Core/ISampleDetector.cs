/*
 * Sample detector contract: Observe takes one sample and may return a Hit, and Reset clears any
 * state.
 */
namespace SummitWatch.Core
{
    public interface ISampleDetector
    {
        string Id { get; }
        Hit Observe(Sample s);
        void Reset();
    }
}
