// Stand-in for Photon Voice (Photon.Voice.Unity, Photon.Voice.PUN): each remote scout's Speaker and its link to
// the decoded voice stream. No audio runs here; the host raises the decoded float frames on the link.
using System;

namespace Photon.Voice
{
    public struct VoiceInfo
    {
        public int SamplingRate;
        public int Channels;
    }
}

namespace Photon.Voice.Unity
{
    public class FrameOut<T>
    {
        public FrameOut(T[] buf) => Buf = buf;
        public T[] Buf { get; }
    }

    public class RemoteVoiceLink
    {
        public RemoteVoiceLink(Photon.Voice.VoiceInfo info) => VoiceInfo = info;
        public Photon.Voice.VoiceInfo VoiceInfo { get; }
        public event Action<FrameOut<float>> FloatFrameDecoded;

        /// <summary>A decoded frame arriving from the voice stream.</summary>
        public void Decoded(float[] frame) => FloatFrameDecoded?.Invoke(new FrameOut<float>(frame));
    }

    public class Speaker : UnityEngine.MonoBehaviour
    {
        public RemoteVoiceLink RemoteVoice { get; set; }
    }
}

namespace Photon.Voice.PUN
{
    /// <summary>
    /// Empty here, unlike Photon's PhotonVoiceView, which has members.
    /// </summary>
    public class PhotonVoiceView : UnityEngine.MonoBehaviour { }
}
