// Part of the weaver stand-in: finds the Mirror types in the referenced assemblies and rewrites the
// [Command] methods of one module.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mirror;

sealed class CommandWeaver
{
    const string SendName = "SendCommandInternal";

    readonly ModuleDefinition module;
    TypeDefinition networkBehaviour;
    MethodReference poolGet, poolReturn, writerWrite, send;
    TypeReference pooledWriter;

    public CommandWeaver(ModuleDefinition module) => this.module = module;

    public bool FindMirror()
    {
        foreach (AssemblyNameReference reference in module.AssemblyReferences)
        {
            AssemblyDefinition assembly;
            try
            {
                assembly = module.AssemblyResolver.Resolve(reference);
            }
            catch (AssemblyResolutionException)
            {
                continue;
            }
            TypeDefinition behaviour = assembly.MainModule.GetType("Mirror.NetworkBehaviour");
            if (behaviour == null) continue;
            TypeDefinition pool = assembly.MainModule.GetType("Mirror.NetworkWriterPool");
            TypeDefinition writer = assembly.MainModule.GetType("Mirror.NetworkWriter");
            networkBehaviour = behaviour;
            poolGet = module.ImportReference(pool.Methods.Single(m => m.Name == "Get" && m.Parameters.Count == 0));
            poolReturn = module.ImportReference(pool.Methods.Single(m => m.Name == "Return" && m.Parameters.Count == 1));
            pooledWriter = module.ImportReference(assembly.MainModule.GetType("Mirror.NetworkWriterPooled"));
            writerWrite = module.ImportReference(writer.Methods.Single(m => m.Name == "Write" && m.HasGenericParameters && m.Parameters.Count == 1));
            send = module.ImportReference(behaviour.Methods.Single(m => m.Name == SendName));
            return true;
        }
        return false;
    }

    public int WeaveAll()
    {
        int count = 0;
        foreach (TypeDefinition type in module.GetTypes().Where(IsNetworkBehaviour).ToList())
            foreach (MethodDefinition method in type.Methods.ToList())
                if (IsCommand(method) && !Sends(method) && Weave(type, method))
                    count++;
        return count;
    }

    bool IsNetworkBehaviour(TypeDefinition type)
    {
        for (TypeReference t = type.BaseType; t != null;)
        {
            TypeDefinition resolved;
            try
            {
                resolved = t.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return false;
            }
            if (resolved == null) return false;
            if (resolved.FullName == networkBehaviour.FullName && resolved.Module.Assembly.Name.Name == networkBehaviour.Module.Assembly.Name.Name)
                return true;
            t = resolved.BaseType;
        }
        return false;
    }

    static CustomAttribute CommandAttribute(MethodDefinition method) =>
        method.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "Mirror.CommandAttribute");

    static bool IsCommand(MethodDefinition method) =>
        method.HasBody && !method.IsStatic && !method.HasGenericParameters && CommandAttribute(method) != null;

    static bool Sends(MethodDefinition method) =>
        method.Body.Instructions.Any(i => i.Operand is MethodReference m && m.Name == SendName);

    static T Named<T>(CustomAttribute attribute, string name, T otherwise)
    {
        foreach (CustomAttributeNamedArgument arg in attribute.Fields.Concat(attribute.Properties))
            if (arg.Name == name) return (T)arg.Argument.Value;
        return otherwise;
    }

    /// <summary>
    /// Mirror's weaver also emits an InvokeUserCode_ handler for each command and registers it,
    /// with its requiresAuthority flag, in the type's static constructor. This one only rewrites
    /// the calling side to serialize and send, and writes no handler and no registration.
    /// </summary>
    bool Weave(TypeDefinition type, MethodDefinition method)
    {
        if (method.Parameters.Any(p => p.ParameterType.IsByReference || p.ParameterType.ContainsGenericParameter))
        {
            Console.Error.WriteLine($"Weaver: {method.FullName} has a ref/out or generic parameter; left as it is.");
            return false;
        }
        CustomAttribute attribute = CommandAttribute(method);
        int channel = Named(attribute, "channel", 0);
        bool requiresAuthority = Named(attribute, "requiresAuthority", true);
        string fullName = method.FullName;

        // A UserCode_ method of that signature written by hand already holds the server's body.
        string userCodeName = "UserCode_" + method.Name;
        bool written = type.Methods.Any(m => m.Name == userCodeName && m.Parameters.Count == method.Parameters.Count
            && m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(method.Parameters.Select(p => p.ParameterType.FullName)));
        if (!written) MoveBody(type, method, userCodeName);

        method.Body = new MethodBody(method);
        method.DebugInformation.SequencePoints.Clear();
        method.DebugInformation.Scope = null;
        var writer = new VariableDefinition(pooledWriter);
        method.Body.Variables.Add(writer);
        ILProcessor il = method.Body.GetILProcessor();
        il.Emit(OpCodes.Call, poolGet);
        il.Emit(OpCodes.Stloc, writer);
        foreach (ParameterDefinition parameter in method.Parameters)
        {
            if (parameter.ParameterType.Name == "NetworkConnectionToClient") continue;
            var write = new GenericInstanceMethod(writerWrite);
            write.GenericArguments.Add(parameter.ParameterType);
            il.Emit(OpCodes.Ldloc, writer);
            il.Emit(OpCodes.Ldarg, parameter);
            il.Emit(OpCodes.Callvirt, write);
        }
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldstr, fullName);
        il.Emit(OpCodes.Ldc_I4, fullName.GetStableHashCode());
        il.Emit(OpCodes.Ldloc, writer);
        il.Emit(OpCodes.Ldc_I4, channel);
        il.Emit(requiresAuthority ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
        il.Emit(OpCodes.Call, send);
        il.Emit(OpCodes.Ldloc, writer);
        il.Emit(OpCodes.Call, poolReturn);
        il.Emit(OpCodes.Ret);
        method.Body.OptimizeMacros();
        return true;
    }

    // The method's body, locals and debug information move to a new private method of the same signature.
    static void MoveBody(TypeDefinition type, MethodDefinition method, string name)
    {
        var userCode = new MethodDefinition(name, MethodAttributes.Private | MethodAttributes.HideBySig, method.ReturnType);
        foreach (ParameterDefinition p in method.Parameters)
            userCode.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, p.ParameterType));
        type.Methods.Add(userCode);

        MethodBody from = method.Body, to = userCode.Body;
        to.InitLocals = from.InitLocals;
        foreach (VariableDefinition variable in from.Variables) to.Variables.Add(variable);
        foreach (Instruction instruction in from.Instructions)
        {
            if (instruction.Operand is ParameterDefinition p)
                instruction.Operand = p == from.ThisParameter ? to.ThisParameter : userCode.Parameters[p.Index];
            to.Instructions.Add(instruction);
        }
        foreach (ExceptionHandler handler in from.ExceptionHandlers) to.ExceptionHandlers.Add(handler);

        foreach (SequencePoint point in method.DebugInformation.SequencePoints) userCode.DebugInformation.SequencePoints.Add(point);
        userCode.DebugInformation.Scope = method.DebugInformation.Scope;
        foreach (CustomAttribute stateMachine in method.CustomAttributes.Where(a => a.AttributeType.Name.EndsWith("StateMachineAttribute")).ToList())
        {
            method.CustomAttributes.Remove(stateMachine);
            userCode.CustomAttributes.Add(stateMachine);
        }
    }
}
