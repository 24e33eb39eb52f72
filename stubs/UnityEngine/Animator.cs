// The engine's plain stand-in: an animator; it holds its settings and the parameters set on it (nothing is animated).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly List<AnimatorControllerParameter> _parameters = new List<AnimatorControllerParameter>();

        public float speed { get; set; } = 1f;

        public AnimatorCullingMode cullingMode { get; set; }

        public AnimatorUpdateMode updateMode { get; set; }

        public bool applyRootMotion { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public Avatar avatar { get; set; }

        public bool isHuman => avatar != null && avatar.isHuman;

        public bool fireEvents { get; set; } = true;

        public bool keepAnimatorStateOnDisable { get; set; }

        public bool logWarnings { get; set; } = true;

        /// <summary>
        /// This is only ever 0 or 1, while Unity counts the controller's layers.
        /// </summary>
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;

        public AnimatorControllerParameter[] parameters => _parameters.Select(parameter => parameter.Copy()).ToArray();

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (char character in name ?? string.Empty)
            {
                crc ^= (byte)character;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return (int)~crc;
        }

        private AnimatorControllerParameter Find(int id) => _parameters.Find(parameter => parameter.nameHash == id);

        /// <summary>
        /// A name not seen before is created here, so any parameter can be set; Unity sets only the
        /// parameters the controller defines and warns about others.
        /// </summary>
        private AnimatorControllerParameter Parameter(int id, string name, AnimatorControllerParameterType type)
        {
            AnimatorControllerParameter parameter = Find(id);
            if (parameter == null)
            {
                parameter = new AnimatorControllerParameter { name = name, type = type };
                parameter.nameHashValue = id;
                _parameters.Add(parameter);
            }
            return parameter;
        }

        private float Value(int id) => Find(id)?.value ?? 0f;

        public bool GetBool(string name) => GetBool(StringToHash(name));

        public bool GetBool(int id) => Value(id) != 0f;

        public void SetBool(string name, bool value) => Parameter(StringToHash(name), name, AnimatorControllerParameterType.Bool).value = value ? 1f : 0f;

        public void SetBool(int id, bool value) => Parameter(id, null, AnimatorControllerParameterType.Bool).value = value ? 1f : 0f;

        public float GetFloat(string name) => GetFloat(StringToHash(name));

        public float GetFloat(int id) => Value(id);

        public void SetFloat(string name, float value) => Parameter(StringToHash(name), name, AnimatorControllerParameterType.Float).value = value;

        public void SetFloat(int id, float value) => Parameter(id, null, AnimatorControllerParameterType.Float).value = value;

        public int GetInteger(string name) => GetInteger(StringToHash(name));

        public int GetInteger(int id) => (int)Value(id);

        /// <summary>
        /// No transition consumes a trigger here, so it stays set until Rebind; Unity resets it
        /// once a transition uses it.
        /// </summary>
        public void SetTrigger(string name) => Parameter(StringToHash(name), name, AnimatorControllerParameterType.Trigger).value = 1f;

        public void SetTrigger(int id) => Parameter(id, null, AnimatorControllerParameterType.Trigger).value = 1f;

        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : 0f;

        public bool IsInTransition(int layerIndex) => false;

        /// <summary>
        /// This returns default values with hashes of 0, so IsName and IsTag give false; Unity
        /// describes the layer's current state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => clips?.Clear();

        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => clips?.Clear();

        /// <summary>
        /// This is always null, even for a human avatar; Unity returns the mapped bone's transform
        /// there.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        public void Rebind()
        {
            foreach (AnimatorControllerParameter parameter in _parameters)
            {
                parameter.value = 0f;
            }
        }
    }

    [System.Serializable]
    public class AnimatorControllerParameter
    {
        internal int nameHashValue;
        internal float value;

        public string name { get; set; }

        public int nameHash => nameHashValue != 0 ? nameHashValue : Animator.StringToHash(name);

        public AnimatorControllerParameterType type { get; set; }

        internal AnimatorControllerParameter Copy() => new AnimatorControllerParameter { name = name, type = type, nameHashValue = nameHash, value = value };
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public struct AnimatorStateInfo
    {
        internal int fullPathHash { get; set; }

        public int shortNameHash { get; internal set; }

        internal int tagHash { get; set; }

        public float normalizedTime { get; internal set; }

        public float length { get; internal set; }

        public bool loop { get; internal set; }

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return fullPathHash != 0 && (hash == fullPathHash || hash == shortNameHash);
        }

        public bool IsTag(string tag) => tagHash != 0 && Animator.StringToHash(tag) == tagHash;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }

        public float weight { get; internal set; }
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely
    }

    public enum AnimatorUpdateMode
    {
        Normal,
        AnimatePhysics,
        UnscaledTime
    }

    public class Avatar : Object
    {
        public bool isHuman { get; internal set; }
    }

    public enum HumanBodyBones
    {
        Hips,
        LeftUpperLeg,
        RightUpperLeg,
        LeftLowerLeg,
        RightLowerLeg,
        LeftFoot,
        RightFoot,
        Spine,
        Chest,
        Neck,
        Head,
        LeftShoulder,
        RightShoulder,
        LeftUpperArm,
        RightUpperArm,
        LeftLowerArm,
        RightLowerArm,
        LeftHand,
        RightHand,
        /// <summary>
        /// These two take the values 19 and 20 here, which Unity gives to other bones, so numeric
        /// casts differ from Unity's.
        /// </summary>
        RightMiddleProximal,
        RightRingProximal
    }
}
