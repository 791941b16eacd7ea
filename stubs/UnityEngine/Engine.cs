// Stands in for the engine's player loop: object registry, messages (Awake, Update, OnGUI, OnDestroy ...), cloning, destruction.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Engine
    {
        private static readonly List<GameObject> All = new List<GameObject>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> Messages = new ConcurrentDictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go)
        {
            lock (All) All.Add(go);
        }

        internal static GameObject[] Snapshot()
        {
            lock (All) return All.ToArray();
        }

        /// <summary>Calls a message method of any visibility, as the engine does; an exception is logged and the frame goes on.</summary>
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = Messages.GetOrAdd((behaviour.GetType(), message), key => Find(key.Item1, key.Item2));
            if (method == null) return;
            try
            {
                object result = method.Invoke(behaviour, null);
                if (result is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }

        internal static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && !behaviour.destroyed) Send(behaviour, "OnEnable");
        }

        /// <summary>Runs when a GameObject becomes active or inactive in the hierarchy (its own flag or a parent's).</summary>
        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (!go.InScene) return;
            foreach (Component component in go.components.ToArray())
            {
                if (component is not MonoBehaviour behaviour || behaviour.destroyed) continue;
                if (active) Wake(behaviour);
                else
                {
                    if (behaviour.awoken && behaviour.enabled) Send(behaviour, "OnDisable");
                    Coroutines.StopAll(behaviour);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, active);
            }
        }

        internal static void ForEachLive(Action<MonoBehaviour> action)
        {
            foreach (GameObject go in Snapshot())
            {
                if (!go.Live) continue;
                foreach (Component component in go.components.ToArray())
                {
                    if (component is MonoBehaviour behaviour && behaviour.awoken && behaviour.enabled && !behaviour.destroyed && go.Live) action(behaviour);
                }
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            lock (PendingDestroy) PendingDestroy.Add(obj);
        }

        internal static void FinishDestroys()
        {
            Object[] pending;
            lock (PendingDestroy)
            {
                pending = PendingDestroy.ToArray();
                PendingDestroy.Clear();
            }
            foreach (Object obj in pending) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component component in go.components.Skip(1).Reverse().ToArray()) DestroyNow(component);
                go.destroyed = true;
                go.transform.destroyed = true;
                go.transform.Link(null);
                lock (All) All.Remove(go);
            }
            else if (obj is Transform)
            {
                DestroyNow(((Transform)obj).gameObject);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour)
                {
                    Coroutines.StopAll(behaviour);
                    if (behaviour.awoken)
                    {
                        if (behaviour.enabled && component.gameObject.activeInHierarchy) Send(behaviour, "OnDisable");
                        Send(behaviour, "OnDestroy");
                    }
                }
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        internal static T Clone<T>(T original, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceObject = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceObject is null)
            {
                Object plain = original.ShallowCopy();
                CopyFields(original, plain, new Dictionary<object, object>(ReferenceEqualityComparer.Instance), 0);
                plain.name = original.name + "(Clone)";
                return (T)plain;
            }

            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(sourceObject, map);
            copy.name = sourceObject.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in map.ToArray())
            {
                // CopyFields reads fields only, so state that a component keeps in
                // auto-properties, such as a Renderer's enabled flag or sharedMaterials, keeps its
                // default on the copy in this stub, unlike Unity, which copies a built-in
                // component's state on Instantiate.
                if (pair.Key is Component && pair.Key is not Transform) CopyFields(pair.Key, pair.Value, map, 0);
            }
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            if (copy.Live) ActivationChanged(copy, true);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            GameObject go = new GameObject(source.name) { activeSelfValue = source.activeSelfValue };
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component component in source.components.Skip(1))
            {
                Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                if (copy is Behaviour behaviour) behaviour.enabled = ((Behaviour)component).enabled;
                go.Attach(copy);
                map[component] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                CopyTree(child.gameObject, map).transform.Link(go.transform);
            }
            return go;
        }

        /// <summary>Copies the fields the engine would serialize: public or [SerializeField], not static, readonly or [NonSerialized].</summary>
        private static void CopyFields(object source, object target, Dictionary<object, object> map, int depth)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object) && type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || !(field.IsPublic || field.IsDefined(typeof(SerializeField))) || !Serializable(field.FieldType)) continue;
                    field.SetValue(target, CopyValue(field.GetValue(source), map, depth));
                }
            }
        }

        private static bool Serializable(Type type)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 && Serializable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(type.GetGenericArguments()[0]);
            // This stub accepts any non-generic struct, unlike Unity, which serializes a
            // user-defined struct only when it carries [Serializable], beside built-in types such
            // as Vector3 and Color.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || type.IsValueType && !type.IsGenericType ||
                type.IsClass && !typeof(Delegate).IsAssignableFrom(type) && !type.IsGenericType && type.IsDefined(typeof(SerializableAttribute), false);
        }

        private static object CopyValue(object value, Dictionary<object, object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object reference:
                    return map.TryGetValue(reference, out object mapped) ? mapped : reference;
                case string or ValueType:
                    return value;
                case Array array:
                    Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                    return arrayCopy;
                case IList list:
                    IList listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map, depth));
                    return listCopy;
            }
            // The engine stops copying nested plain classes after a fixed depth.
            if (depth >= 10) return null;
            Type type = value.GetType();
            object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }
    }
}
