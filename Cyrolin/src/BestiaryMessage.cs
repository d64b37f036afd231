/*
 * Converts a bestiary payload (catalogue entries plus per-monster counters) to bytes with
 * BinaryFormatter and back. TryDeserialize reads through the nested binder, which resolves only
 * the listed bestiary types, primitives, strings and enums of this assembly, plus arrays and lists
 * of those. It then replaces null collections with empty ones and reports any failure as false
 * plus an error text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

[Serializable]
public class BestiaryMessage
{
    public const int CURRENT_VERSION = 3;
    public int Version = CURRENT_VERSION;
    public bool CountersOnly;

    /// <summary>
    /// OptionalField lets payloads without these arrays still deserialize; the fields are then left
    /// null.
    /// </summary>
    [OptionalField] public int[] TreasureLures;
    [OptionalField] public int[] TreasureMaterials;

    public List<BestiaryCatalogueEntry> Catalogue = new List<BestiaryCatalogueEntry>();
    public BestiaryData Counters = new BestiaryData();

    public static byte[] Serialize(BestiaryMessage message)
    {
        // A null message becomes an empty array, which TryDeserialize rejects as "empty payload",
        // so a null message never comes back as an instance.
        if (message == null) return Array.Empty<byte>();

        var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        using (var stream = new System.IO.MemoryStream())
        {
            formatter.Serialize(stream, message);
            return stream.ToArray();
        }
    }

    public static bool TryDeserialize(byte[] data, out BestiaryMessage message, out string error)
    {
        message = null;
        error = null;
        if (data == null || data.Length == 0)
        {
            error = "empty payload";
            return false;
        }

        try
        {
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            formatter.Binder = new PayloadBinder();
            using (var stream = new System.IO.MemoryStream(data))
                message = formatter.Deserialize(stream) as BestiaryMessage;

            if (message == null)
            {
                error = "unexpected payload type";
                return false;
            }

            // BinaryFormatter will happily hand back an instance whose collections are
            // null if the payload says so - a hostile or merely corrupt server message
            // must never reach the UI as one.
            if (message.Catalogue == null)
                message.Catalogue = new List<BestiaryCatalogueEntry>();
            if (message.Counters == null)
                message.Counters = new BestiaryData();
            if (message.Counters.Rows == null)
                message.Counters.Rows = new List<BestiaryMonsterRow>();

            return true;
        }
        catch (Exception ex)
        {
            // Binder rejections and malformed streams both end here; message is reset so no
            // failure path returns a partial object.
            error = ex.Message;
            message = null;
            return false;
        }
    }

    /// <summary>Only the game's own payload types, their lists and plain values may be
    /// rebuilt from the wire.</summary>
    sealed class PayloadBinder : SerializationBinder
    {
        static readonly HashSet<Type> PayloadTypes = new HashSet<Type>
        {
            typeof(BestiaryMessage),
            typeof(BestiaryData),
            typeof(BestiaryMonsterRow),
            typeof(BestiaryCatalogueEntry),
            typeof(BestiaryDropEntry),
        };
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Tries the assembly-qualified name first, then the bare name; a name that resolves
            // neither way is rejected like a disallowed type, and the throw aborts the whole
            // Deserialize call.
            Type type = Type.GetType(typeName + ", " + assemblyName, false) ?? Type.GetType(typeName, false);
            if (type == null || !IsAllowed(type))
                throw new SerializationException("type not allowed: " + typeName);
            return type;
        }

        static bool IsAllowed(Type type)
        {
            // The checks recurse through element and generic arguments: int[] passes via int,
            // List<BestiaryMonsterRow> passes via the set above, and a list of any type outside
            // the set fails.
            if (type.IsArray) return IsAllowed(type.GetElementType());
            if (type.IsPrimitive || type == typeof(string)) return true;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return IsAllowed(type.GetGenericArguments()[0]);
            // An enum passes only when it is declared in the same assembly as BestiaryMessage.
            if (type.IsEnum) return type.Assembly == typeof(BestiaryMessage).Assembly;
            return PayloadTypes.Contains(type);
        }
    }
}
