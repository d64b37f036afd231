// Stands in for Mirror's RemoteProcedureCalls: the table from a remote call's hash (of its full
// name, e.g. "System.Void PlayerGuild::CmdLeaveGuild()") to the function that runs it. A class
// registers its calls in its static constructor; the [Command]/[TargetRpc]/[ClientRpc] methods of
// a class that registers none are found by their attributes and called with their arguments read
// in order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror.RemoteCalls
{
    public delegate void RemoteCallDelegate(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection);

    public enum RemoteCallType { Command, ClientRpc }

    public static class RemoteProcedureCalls
    {
        sealed class Invoker
        {
            public Type componentType;
            public string name;
            public RemoteCallType callType;
            public RemoteCallDelegate function;
            public bool requiresAuthority;
            public MethodInfo method;
        }

        static readonly Dictionary<ushort, Invoker> remoteCalls = new Dictionary<ushort, Invoker>();
        static readonly HashSet<Type> scanned = new HashSet<Type>();

        static void Register(Type componentType, string functionFullName, RemoteCallType callType, RemoteCallDelegate func, bool requiresAuthority, MethodInfo method = null)
        {
            ushort hash = (ushort)functionFullName.GetStableHashCode();
            if (remoteCalls.TryGetValue(hash, out Invoker old) && old.name != functionFullName)
            {
                Debug.LogError($"Function {old.name} and {functionFullName} have the same hash. Rename one of them.");
                return;
            }
            if (old != null && old.componentType == componentType) return;
            remoteCalls[hash] = new Invoker
            {
                componentType = componentType, name = functionFullName, callType = callType,
                function = func, requiresAuthority = requiresAuthority, method = method
            };
        }

        public static void RegisterCommand(Type componentType, string functionFullName, RemoteCallDelegate func, bool requiresAuthority) =>
            Register(componentType, functionFullName, RemoteCallType.Command, func, requiresAuthority);

        public static void RegisterRpc(Type componentType, string functionFullName, RemoteCallDelegate func) =>
            Register(componentType, functionFullName, RemoteCallType.ClientRpc, func, false);

        internal static bool CommandRequiresAuthority(ushort hash) =>
            !remoteCalls.TryGetValue(hash, out Invoker invoker) || invoker.requiresAuthority;

        /// <summary>The method a call's hash names, when it is a method of that class.</summary>
        internal static MethodInfo GetMethod(ushort hash)
        {
            if (!remoteCalls.TryGetValue(hash, out Invoker invoker)) return null;
            return invoker.method ??= invoker.componentType
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => FullName(m) == invoker.name);
        }

        internal static string GetFunctionName(ushort hash) =>
            remoteCalls.TryGetValue(hash, out Invoker invoker) ? invoker.name : hash.ToString();

        /// <summary>Runs the call of that hash on the component; false when it is unknown there.</summary>
        internal static bool Invoke(ushort hash, RemoteCallType callType, NetworkReader reader, NetworkBehaviour component, NetworkConnectionToClient senderConnection = null)
        {
            Scan(component.GetType());
            if (!remoteCalls.TryGetValue(hash, out Invoker invoker) || invoker.callType != callType
                || !invoker.componentType.IsInstanceOfType(component))
                return false;
            invoker.function(component, reader, senderConnection);
            return true;
        }

        /// <summary>Registers a class's calls: its static constructor first (the calls it registers itself), then the rest by attribute.</summary>
        internal static void Scan(Type type)
        {
            lock (scanned)
            {
                if (!scanned.Add(type)) return;
            }
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.GetCustomAttribute<CommandAttribute>() is CommandAttribute command)
                        Register(t, FullName(method), RemoteCallType.Command, Caller(method, UserCode(method)), command.requiresAuthority, method);
                    else if (method.IsDefined(typeof(TargetRpcAttribute)) || method.IsDefined(typeof(ClientRpcAttribute)))
                        Register(t, FullName(method), RemoteCallType.ClientRpc, Caller(method, method), false, method);
                }
            }
        }

        // A Command whose body was moved to UserCode_<name> runs that body; otherwise the method itself.
        static MethodInfo UserCode(MethodInfo method) =>
            method.DeclaringType.GetMethod("UserCode_" + method.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, method.GetParameters().Select(p => p.ParameterType).ToArray(), null) ?? method;

        // Reads the arguments in order; a leading connection of a TargetRpc and a sender connection of a Command are not sent.
        static RemoteCallDelegate Caller(MethodInfo method, MethodInfo target)
        {
            return (component, reader, sender) =>
            {
                object[] args = ReadArguments(method, reader, sender);
                try
                {
                    target.Invoke(component, args);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            };
        }

        internal static object[] ReadArguments(MethodInfo method, NetworkReader reader, NetworkConnectionToClient sender)
        {
            ParameterInfo[] parameters = method.GetParameters();
            bool isTarget = method.IsDefined(typeof(TargetRpcAttribute));
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (typeof(NetworkConnection).IsAssignableFrom(type))
                    args[i] = isTarget && i == 0 ? null : sender;
                else
                    args[i] = AutoSerializer.Read(reader, type);
            }
            return args;
        }

        /// <summary>The call's full name as the weaver writes it: "System.Void Type::Name(System.Int32,Outer/Inner)".</summary>
        public static string FullName(MethodInfo method) =>
            $"{TypeName(method.ReturnType)} {TypeName(method.DeclaringType)}::{method.Name}({string.Join(",", method.GetParameters().Select(p => TypeName(p.ParameterType)))})";

        static string TypeName(Type type)
        {
            if (type.IsArray) return TypeName(type.GetElementType()) + "[]";
            if (type.IsByRef) return TypeName(type.GetElementType()) + "&";
            string name = type.IsNested ? TypeName(type.DeclaringType) + "/" + type.Name
                : string.IsNullOrEmpty(type.Namespace) ? type.Name : type.Namespace + "." + type.Name;
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                name += "<" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">";
            return name;
        }
    }
}
