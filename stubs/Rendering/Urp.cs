// Stand-in for UnityEngine.Rendering (Volume, VolumeProfile) and URP 2D (Light2D, PixelPerfectCamera): they keep the values set on them; nothing is drawn.
namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject
    {
    }

    public class Volume : MonoBehaviour
    {
        public float weight = 1f;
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
        public float intensity = 1f;
        public Color color = Color.white;
    }
}

namespace UnityEngine.Experimental.Rendering.Universal
{
    public class PixelPerfectCamera : MonoBehaviour
    {
    }
}
