// Part of the Mirror stand-in (what Mirror's weaver generates per type): write and read functions
// for a type that no code registered in Writer<T>/Reader<T>. A built-in type uses its Write/Read
// extension method; an enum travels as its underlying integer; arrays and lists as a length and
// their elements; a NetworkBehaviour as a reference; any other class or struct as its public
// fields in declaration order (a class first sends whether it is null).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Mirror
{
    /// <summary>
    /// Builds each writer and reader by reflection the first time it is used and keeps it in the
    /// returned delegate, where Mirror's weaver emits them into the assembly when the project is
    /// built.
    /// </summary>
    internal static class AutoSerializer
    {
        public static Action<NetworkWriter, T> MakeWriter<T>()
        {
            Action<NetworkWriter, object> write = null;
            return (writer, value) => (write ??= WriterFor(typeof(T)))(writer, value);
        }

        public static Func<NetworkReader, T> MakeReader<T>()
        {
            Func<NetworkReader, object> read = null;
            return reader => (T)(read ??= ReaderFor(typeof(T)))(reader);
        }

        // Writes or reads a value of a type known only at run time, through Writer<T>/Reader<T> of that type.
        public static void Write(NetworkWriter writer, Type type, object value) =>
            Generic(nameof(WriteTyped), type).Invoke(null, new[] { writer, value });

        public static object Read(NetworkReader reader, Type type) =>
            Generic(nameof(ReadTyped), type).Invoke(null, new object[] { reader });

        static void WriteTyped<T>(NetworkWriter writer, object value) => writer.Write((T)value);

        static object ReadTyped<T>(NetworkReader reader) => reader.Read<T>();

        static readonly Dictionary<(string, Type), MethodInfo> generics = new Dictionary<(string, Type), MethodInfo>();

        static MethodInfo Generic(string name, Type type)
        {
            lock (generics)
            {
                if (!generics.TryGetValue((name, type), out MethodInfo method))
                    generics[(name, type)] = method = typeof(AutoSerializer)
                        .GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(type);
                return method;
            }
        }

        static Action<NetworkWriter, object> WriterFor(Type type)
        {
            MethodInfo builtIn = typeof(NetworkWriterExtensions).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => !m.IsGenericMethod && m.Name.StartsWith("Write") && m.GetParameters().Length == 2
                                     && m.GetParameters()[1].ParameterType == type);
            if (builtIn != null)
                return (writer, value) => builtIn.Invoke(null, new[] { writer, value });
            if (type.IsEnum)
            {
                Type underlying = Enum.GetUnderlyingType(type);
                return (writer, value) => Write(writer, underlying, Convert.ChangeType(value, underlying));
            }
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
                return (writer, value) => writer.WriteNetworkBehaviour((NetworkBehaviour)value);
            Type element = ElementOf(type);
            if (element != null)
                return (writer, value) =>
                {
                    if (value == null) { writer.WriteInt(-1); return; }
                    System.Collections.IList items = (System.Collections.IList)value;
                    writer.WriteInt(items.Count);
                    foreach (object item in items) Write(writer, element, item);
                };
            Type inner = Nullable.GetUnderlyingType(type);
            if (inner != null)
                return (writer, value) =>
                {
                    writer.WriteBool(value != null);
                    if (value != null) Write(writer, inner, value);
                };
            FieldInfo[] fields = FieldsOf(type);
            return (writer, value) =>
            {
                if (!type.IsValueType)
                {
                    writer.WriteBool(value != null);
                    if (value == null) return;
                }
                foreach (FieldInfo field in fields) Write(writer, field.FieldType, field.GetValue(value));
            };
        }

        static Func<NetworkReader, object> ReaderFor(Type type)
        {
            MethodInfo builtIn = typeof(NetworkReaderExtensions).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => !m.IsGenericMethod && m.Name.StartsWith("Read") && m.GetParameters().Length == 1
                                     && m.ReturnType == type);
            if (builtIn != null)
                return reader => builtIn.Invoke(null, new object[] { reader });
            if (type.IsEnum)
            {
                Type underlying = Enum.GetUnderlyingType(type);
                return reader => Enum.ToObject(type, Read(reader, underlying));
            }
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
                return reader => reader.ReadNetworkBehaviour() is NetworkBehaviour found && type.IsInstanceOfType(found) ? found : null;
            Type element = ElementOf(type);
            if (element != null)
                return reader =>
                {
                    int count = reader.ReadInt();
                    if (count < 0) return null;
                    System.Collections.IList items = type.IsArray
                        ? Array.CreateInstance(element, count)
                        : (System.Collections.IList)Activator.CreateInstance(type);
                    for (int i = 0; i < count; i++)
                    {
                        object item = Read(reader, element);
                        if (type.IsArray) items[i] = item; else items.Add(item);
                    }
                    return items;
                };
            Type inner = Nullable.GetUnderlyingType(type);
            if (inner != null)
                return reader => reader.ReadBool() ? Read(reader, inner) : null;
            FieldInfo[] fields = FieldsOf(type);
            return reader =>
            {
                if (!type.IsValueType && !reader.ReadBool()) return null;
                // A class with no parameterless constructor is created uninitialized, with no
                // constructor run, whereas Mirror's weaver refuses to generate a reader for such a
                // class.
                object value = type.IsValueType || type.GetConstructor(Type.EmptyTypes) == null
                    ? System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type)
                    : Activator.CreateInstance(type, true);
                foreach (FieldInfo field in fields) field.SetValue(value, Read(reader, field.FieldType));
                return value;
            };
        }

        static Type ElementOf(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        static FieldInfo[] FieldsOf(Type type) =>
            type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => !f.IsInitOnly && !f.IsNotSerialized)
                .OrderBy(f => f.MetadataToken)
                .ToArray();
    }
}
