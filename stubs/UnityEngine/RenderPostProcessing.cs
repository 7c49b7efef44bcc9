// Stand-in for Unity's Post-processing Stack v1 (UnityEngine.PostProcessing, shipped with the game; not available here): profiles and their eye-adaptation settings are held, nothing is drawn.
namespace UnityEngine.PostProcessing
{
    public abstract partial class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    public partial class EyeAdaptationModel : PostProcessingModel
    {
        public partial struct Settings
        {
            public float speedUp;
            public float speedDown;
        }

        public Settings settings { get; set; } = new Settings { speedUp = 2f, speedDown = 1f };
    }

    public partial class PostProcessingProfile : ScriptableObject
    {
        public EyeAdaptationModel eyeAdaptation = new EyeAdaptationModel();
    }

    public sealed partial class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}
