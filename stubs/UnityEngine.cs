// Stand-in for the Unity engine, which can't run here: only the members this project calls, plus
// Engine, which does the player's part. Engine.RunFrames runs frames: each frame moves game time on
// by one fixed step, calls Update on every live MonoBehaviour, resumes the coroutines whose
// WaitForSeconds is over, then, at the end of the frame, those waiting for it.
// Engine.Reset destroys every object, as unloading the scene would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events { }

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 1f / 60;
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(IEnumerator routine, float due)> routines = new List<(IEnumerator, float)>();
        static float time;

        public static void RunFrames(int count = 1)
        {
            for (int frame = 0; frame < count; frame++)
            {
                time += FrameTime;
                foreach (var behaviour in behaviours.ToList())
                {
                    behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(behaviour, null);
                }
                ResumeWhere(waiting => waiting.due <= time);
                ResumeWhere(waiting => float.IsNaN(waiting.due));
            }
        }

        public static void Reset()
        {
            behaviours.ForEach(behaviour => behaviour.destroyed = true);
            behaviours.Clear();
            routines.Clear();
        }

        internal static void Add(MonoBehaviour behaviour) => behaviours.Add(behaviour);

        // Runs the coroutine to its next yield; WaitForEndOfFrame is kept with a NaN due time.
        internal static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                routines.Add((routine, routine.Current is WaitForSeconds wait ? time + wait.seconds : float.NaN));
            }
        }

        static void ResumeWhere(Func<(IEnumerator routine, float due), bool> ready)
        {
            foreach (var waiting in routines.Where(ready).ToList())
            {
                routines.Remove(waiting);
                Resume(waiting.routine);
            }
        }
    }

    public class Object
    {
        internal bool destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
        static Object Alive(Object o) => o is null || o.destroyed ? null : o;
    }

    public class GameObject : Object
    {
        public string name;

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            var component = Activator.CreateInstance<T>();
            Engine.Add(component);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public void StartCoroutine(IEnumerator routine) => Engine.Resume(routine);
    }

    public class TextAsset : Object
    {
        public string text;
    }

    public static class Resources
    {
        // Reads Resources/<path>.txt beside the program; null when there is none.
        public static Object Load(string path, Type type)
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".txt");
            return File.Exists(file) ? new TextAsset { text = File.ReadAllText(file) } : null;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class WaitForEndOfFrame
    {
    }
}
