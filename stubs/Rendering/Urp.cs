// Stand-in for UnityEngine.Rendering (Volume, VolumeProfile) and URP 2D (Light2D, PixelPerfectCamera): they keep the values set on them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }


        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = ScriptableObject.CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float weight = 1f;
        public float priority;
        public VolumeProfile sharedProfile;
        VolumeProfile instanceProfile;

        public VolumeProfile profile
        {
            get => instanceProfile != null ? instanceProfile : sharedProfile;
            set => instanceProfile = value;
        }

    }
}

namespace UnityEngine.Rendering.Universal
{
    public class Light2D : MonoBehaviour
    {
        public enum LightType { Parametric = 0, Freeform = 1, Sprite = 2, Point = 3, Global = 4 }

        public LightType lightType = LightType.Point;
        public float intensity = 1f;
        public Color color = Color.white;
        public float pointLightOuterRadius = 1f;
        public float pointLightInnerRadius;
        public float falloffIntensity = 0.5f;
    }
}

namespace UnityEngine.Experimental.Rendering.Universal
{
    public class PixelPerfectCamera : MonoBehaviour
    {
        public int assetsPPU = 100;
        public int refResolutionX = 320;
        public int refResolutionY = 180;
    }
}
