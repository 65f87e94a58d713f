using UnityEngine;

namespace BelmeZa
{
    /// <summary>
    /// The one instance of a component, created on a new GameObject named after T the first time it is asked for.
    /// </summary>
    public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        static T m_Instance;

        public static T Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return m_Instance;
            }
        }

        /// <summary>
        /// Same instance as Instance, for hot paths.
        /// </summary>
        public static T InstanceQuick
        {
            get { return m_Instance ?? Instance; }
        }

        protected virtual void Awake()
        {
            m_Instance = (T)this;
            Init();
        }

        protected abstract void Init();

        protected virtual void OnDestroy()
        {
            if (m_Instance == this)
            {
                m_Instance = null;
            }
        }
    }
}
