// A plain stand-in for the Unity engine, not Unity's code: objects, game objects, components and their engine messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of everything the engine hands out.
    /// </summary>
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Destroys a game object with its components, or one component: each gets its OnDestroy message and its routines stop.
        /// </summary>
        public static void Destroy(Object aObject)
        {
            GameObject owner = aObject as GameObject;
            if (owner != null)
            {
                foreach (Component part in owner.m_Components.ToArray())
                {
                    Destroy(part);
                }
                return;
            }

            Component component = (Component)aObject;
            SendMessage(component, "OnDestroy");
            FrameLoop.Stop(component as MonoBehaviour, null);
            component.gameObject.m_Components.Remove(component);
        }

        /// <summary>
        /// Calls an engine message (Awake, OnDestroy) declared at any access level, the most derived one.
        /// </summary>
        internal static void SendMessage(object aTarget, string aMessage)
        {
            for (Type type = aTarget.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(aMessage, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(aTarget, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator aRoutine)
        {
            return FrameLoop.Start(this, aRoutine);
        }

        public void StopCoroutine(Coroutine aRoutine)
        {
            FrameLoop.Stop(this, aRoutine);
        }

        public void StopCoroutine(IEnumerator aRoutine)
        {
            FrameLoop.Stop(this, aRoutine);
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();

        public GameObject(string aName)
        {
            name = aName;
        }

        /// <summary>
        /// Creates the component on this game object and sends it Awake.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.name = name;
            component.gameObject = this;
            m_Components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }
    }
}
