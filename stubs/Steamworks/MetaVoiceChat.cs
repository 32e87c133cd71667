// Stands in for MetaVoiceChat, the outside voice-chat library that VOIPFollower drives. Plain: there is no
// microphone and no voice is sent or played, so the agent only keeps its mute and volume settings and its
// audio input never has a frame ready.
using System;
using UnityEngine;

namespace MetaVoiceChat
{
    /// <summary>The microphone side: OnFrameReady would give each captured frame's index and samples.</summary>
    public class VcAudioInput
    {
        public event Action<int, float[]> OnFrameReady { add { } remove { } }
    }

    /// <summary>The voice-chat agent on a player's connection object.</summary>
    public class MetaVc : MonoBehaviour
    {
        public VcAudioInput audioInput = new VcAudioInput();
        public bool isInputMuted, isOutputMuted;
        public float outputVolume = 1;
    }
}
