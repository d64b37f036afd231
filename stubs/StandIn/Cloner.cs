// Part of the stand-ins (not an outside API): Instantiate. Copies a GameObject with its components and
// children; serialized fields are copied, and references inside the copied tree point to the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>
    /// Copies a GameObject tree as Instantiate does, with some differences from Unity. Any struct
    /// field is copied whole, even one without [Serializable], and Object references inside such a
    /// struct still point at the originals, whereas Unity copies only serializable structs and
    /// remaps their references. A [SerializeReference] field of an abstract or interface type is
    /// skipped, whereas Unity copies it.
    /// </summary>
    internal static class Cloner
    {
        const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneAsset();
                if (copy is ScriptableObject so)
                {
                    Scripts.RegisterAsset(so);
                    Messages.Call(so, "Awake");
                    Messages.Call(so, "OnEnable");
                }
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = Build(source, map);
            clone.name = source.name + "(Clone)";
            clone.m_ActiveSelf = false;
            foreach (var pair in map)
            {
                if (pair.Key is Component c && c is not Transform)
                {
                    (c as ISerializationCallbackReceiver)?.OnBeforeSerialize();
                    CopyFields(c, pair.Value, c.GetType(), map, 0);
                    if (c is Behaviour b) ((Behaviour)pair.Value).enabled = b.enabled;
                    (pair.Value as ISerializationCallbackReceiver)?.OnAfterDeserialize();
                }
            }
            if (parent != null) clone.m_Transform.SetParent(parent, worldSpace && position == null);
            if (position.HasValue) clone.m_Transform.position = position.Value;
            if (rotation.HasValue) clone.m_Transform.rotation = rotation.Value;
            clone.SetActive(source.m_ActiveSelf);
            return original is GameObject ? clone : map[original];
        }

        static GameObject Build(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.m_Transform.GetType());
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.tag = source.tag;
            go.layer = source.layer;
            go.hideFlags = source.hideFlags;
            go.m_Transform.CopyFrom(source.m_Transform);
            map[source] = go;
            map[source.m_Transform] = go.m_Transform;
            foreach (Component c in source.m_Components)
                if (c is not Transform && !c.m_Destroyed) map[c] = Scripts.Attach(go, c.GetType());
            foreach (Transform child in source.m_Transform.m_Children)
            {
                GameObject cc = Build(child.m_GameObject, map);
                cc.m_Transform.SetParent(go.m_Transform, false);
            }
            return go;
        }

        // Serialized fields: public or [SerializeField] in the game's types; every field of a
        // serializable kind in the stand-ins' own types (their data sits in private fields).
        static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                 && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool standIn = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(Flags))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    if (!standIn && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)
                        && !f.IsDefined(typeof(SerializeReference), false)) continue;
                    if (!Serializable(f.FieldType)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
                }
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsClass && !t.IsAbstract && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t)
                   && !typeof(IDictionary).IsAssignableFrom(t);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _:
                case ValueType _:
                    return value;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map, depth));
                    return copy;
                default:
                    if (depth >= 10) return null;
                    Type t = value.GetType();
                    object inst = t.GetConstructor(Type.EmptyTypes) != null
                        ? Activator.CreateInstance(t)
                        : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                    // Each reference to a plain object gets its own copy. Two fields that share
                    // one [SerializeReference] object therefore end up with separate copies,
                    // whereas Unity keeps them shared.
                    CopyFields(value, inst, t, map, depth + 1);
                    return inst;
            }
        }
    }
}
