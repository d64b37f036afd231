/*
 * Rejects any type outside a fixed set while the server's game data is deserialized: BindToType
 * resolves the requested name and throws unless Allowed accepts it, which stops the whole read.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

// Only game types, plain values and simple collections of them may appear in data from the server.
public sealed class GameDataBinder : SerializationBinder
{
    public override System.Type BindToType(string assemblyName, string typeName)
    {
        var type = System.Type.GetType(typeName + ", " + assemblyName);
        if (type == null || !Allowed(type))
            throw new SerializationException("Unexpected type in game data: " + typeName);
        return type;
    }

    static bool Allowed(System.Type t)
    {
        // Arrays and generic arguments are checked recursively, so List<Dictionary<string, int>>
        // passes while an array of a type from another assembly fails.
        if (t.IsArray) return Allowed(t.GetElementType());
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(System.DateTime)) return true;
        if (t.IsGenericType)
        {
            var def = t.GetGenericTypeDefinition();
            // Generic types deriving from EqualityComparer<> also pass here, as long as their type
            // arguments pass too.
            bool comparer = t.BaseType != null && t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == typeof(EqualityComparer<>);
            if (def != typeof(List<>) && def != typeof(HashSet<>) && def != typeof(Dictionary<,>) && def != typeof(KeyValuePair<,>) && def != typeof(System.Nullable<>) && !comparer)
                return false;
            foreach (var arg in t.GetGenericArguments())
                if (!Allowed(arg)) return false;
            return true;
        }
        return t.Assembly == typeof(GameDataBinder).Assembly;
    }
}
