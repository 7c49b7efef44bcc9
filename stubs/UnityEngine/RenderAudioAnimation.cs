// Stand-in for Unity's audio and animation types (the engine is not available here): sources, clips and animators hold their settings; nothing is heard and no pose changes.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed partial class AudioClip : Object { }

    public partial class AudioBehaviour : Behaviour { }

    public sealed partial class AudioSource : AudioBehaviour
    {
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get => _volume; set => _volume = Math.Clamp(value, 0f, 1f); }
        float _volume = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        /// <summary>
        /// isPlaying can be set directly in this stub, unlike Unity, where it is read-only; within
        /// this class, only Play and Stop change it.
        /// </summary>
        public bool isPlaying { get; set; }

        // Plays nothing; a source without a clip does not start, as in Unity.
        public void Play() => isPlaying = clip != null && isActiveAndEnabled;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip == null) Debug.LogWarning("PlayOneShot was called with a null AudioClip."); }
    }

    public partial class Motion : Object { }

    public sealed partial class AnimationClip : Motion
    {
        public float length { get; set; }
        public void SampleAnimation(GameObject go, float time) { if (go == null) throw new ArgumentNullException(nameof(go)); }
    }

    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    public sealed partial class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}
