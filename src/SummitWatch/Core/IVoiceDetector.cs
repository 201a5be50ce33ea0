/*
 * Voice detector contract: Observe gets each voice block, Tick gets the current time, and either
 * may return null.
 */
namespace SummitWatch.Core
{
    public interface IVoiceDetector
    {
        string Id { get; }
        Hit Observe(VoiceBlock b);
        Hit Tick(double now);
    }
}
