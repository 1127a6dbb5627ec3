// Stand-in for Unity's Post Processing Stack v2 (UnityEngine.Rendering.PostProcessing): a volume and
// its profile of effect settings, each setting a parameter with a value and an override switch.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public partial class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;
    }

    public sealed partial class BoolParameter : ParameterOverride<bool> { }

    public sealed partial class FloatParameter : ParameterOverride<float> { }

    public partial class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { overrideState = true, value = false };
    }

    public sealed partial class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter { value = 10f };
    }

    public sealed partial class Bloom : PostProcessEffectSettings { }

    public sealed partial class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        // One effect of each type, as the package allows.
        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
        {
            if (settings.Exists(s => s.GetType() == effect.GetType()))
                throw new InvalidOperationException("An effect of type " + effect.GetType().Name + " is already in the profile");
            settings.Add(effect);
            return effect;
        }
    }

    public sealed partial class PostProcessVolume : MonoBehaviour
    {
        PostProcessProfile m_Profile;

        // The volume's own profile, made empty when it has none yet.
        public PostProcessProfile profile
        {
            get => m_Profile ?? (m_Profile = ScriptableObject.CreateInstance<PostProcessProfile>());
            set => m_Profile = value;
        }
    }
}
