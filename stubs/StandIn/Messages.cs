// Part of the stand-ins (not an outside API): finds and calls the engine messages (Awake, Update, ...) that
// scripts declare, by name, as the engine does; one lookup per type and name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, Type), MethodInfo> s_Methods = new Dictionary<(Type, string, Type), MethodInfo>();
        static readonly Dictionary<(Type, string, Type), MethodInfo> s_Found = new Dictionary<(Type, string, Type), MethodInfo>();
        static readonly Dictionary<Type, int> s_Orders = new Dictionary<Type, int>();

        const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static bool IsEngineBase(Type t) =>
            t == null || t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component)
            || t == typeof(ScriptableObject) || t == typeof(Object) || t == typeof(object);

        // The most derived method of that name taking no argument (or one of argType).
        internal static MethodInfo Get(Type type, string name, Type argType = null)
        {
            if (s_Methods.TryGetValue((type, name, argType), out MethodInfo m)) return m;
            Type[] args = argType == null ? Type.EmptyTypes : new[] { argType };
            for (Type t = type; !IsEngineBase(t) && m == null; t = t.BaseType)
                m = t.GetMethod(name, Flags, null, args, null);
            s_Methods[(type, name, argType)] = m;
            return m;
        }

        // A method for Invoke/SendMessage/StartCoroutine(string): no parameter, or one when a value is given;
        // one lookup per type, name and value type.
        internal static MethodInfo FindMethod(Type type, string name, object value)
        {
            var key = (type, name, value?.GetType());
            if (!s_Found.TryGetValue(key, out MethodInfo m)) s_Found[key] = m = Search(type, name, value);
            return m;
        }

        static MethodInfo Search(Type type, string name, object value)
        {
            for (Type t = type; !IsEngineBase(t); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Flags))
                {
                    if (m.Name != name) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0) return m;
                    if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value)))
                        return m;
                }
            }
            return null;
        }

        internal static int Order(Type type)
        {
            if (!s_Orders.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                s_Orders[type] = order;
            }
            return order;
        }

        // Calls the message if the script declares it; an exception is logged, as the engine does.
        internal static bool Call(Object target, string name)
        {
            MethodInfo m = Get(target.GetType(), name);
            if (m == null) return false;
            Invoke(target, m, null);
            return true;
        }

        internal static bool Call(Object target, string name, bool arg)
        {
            MethodInfo m = Get(target.GetType(), name, typeof(bool));
            if (m == null) return false;
            Invoke(target, m, new object[] { arg });
            return true;
        }

        internal static void Invoke(Object target, MethodInfo m, object[] args)
        {
            try
            {
                object result = m.Invoke(target, args);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
        }

        // SendMessage to every script on one GameObject; true if any had the method.
        internal static bool Send(GameObject go, string name, object value)
        {
            bool any = false;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.m_Destroyed) continue;
                MethodInfo m = FindMethod(mb.GetType(), name, value);
                if (m == null) continue;
                any = true;
                Invoke(mb, m, m.GetParameters().Length == 0 ? null : new[] { value });
            }
            return any;
        }
    }
}
