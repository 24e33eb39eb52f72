// The engine's plain stand-in: the post-processing component of a camera; it holds its profile.
using UnityEngine;

namespace UnityEngine.PostProcessing
{
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}
