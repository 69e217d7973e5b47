// Stand-in for UnityEngine's Animator, AnimatorStateInfo and HumanBodyBones (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        LeftUpperArm = 13,
        RightUpperArm = 14
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPathHash;
        internal float m_Length;
        internal float m_NormalizedTime;

        public int fullPathHash
        {
            get { return m_FullPathHash; }
        }

        public float length
        {
            get { return m_Length; }
        }

        public float normalizedTime
        {
            get { return m_NormalizedTime; }
        }
    }

    // The current state, without a controller asset: there are no transitions, so the parameters drive nothing and
    // are not kept, and the state is the one last played. Every state lasts StateLength seconds of game time.
    public class Animator : Behaviour
    {
        private const float StateLength = 1f;

        private int m_StateHash;
        private float m_StateStartNormalized;
        private float m_StateStartTime;

        // A stable 32-bit hash of the name (FNV-1a), the same every run.
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }

        // Seconds into the current state.
        public float playbackTime
        {
            get { return NormalizedTime() * StateLength; }
            set
            {
                m_StateStartNormalized = value / StateLength;
                m_StateStartTime = Time.time;
            }
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (float.IsNegativeInfinity(normalizedTime))
            {
                // Keep the current state's time when it is already playing, as Unity does.
                if (stateNameHash == m_StateHash)
                {
                    return;
                }
                normalizedTime = 0f;
            }
            m_StateHash = stateNameHash;
            m_StateStartNormalized = normalizedTime;
            m_StateStartTime = Time.time;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            AnimatorStateInfo info = new AnimatorStateInfo();
            info.m_FullPathHash = m_StateHash;
            info.m_Length = StateLength;
            info.m_NormalizedTime = NormalizedTime();
            return info;
        }

        public void SetTrigger(int id) { }
        public void ResetTrigger(int id) { }
        public void SetFloat(int id, float value) { }

        // No avatar asset: a bone is the descendant transform named after it (e.g. "LeftUpperArm"), or null.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string boneName = humanBoneId.ToString();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == boneName)
                {
                    return t;
                }
            }
            return null;
        }

        private float NormalizedTime()
        {
            return m_StateStartNormalized + (Time.time - m_StateStartTime) / StateLength;
        }
    }
}
