// Stands in for Mirror's NetworkReaderExtensions: the Read methods of each built-in type, mirroring NetworkWriterExtensions.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Reads built-in types back in the order they were written, mostly as Mirror does.
    /// </summary>
    public static class NetworkReaderExtensions
    {
        public static byte ReadByte(this NetworkReader reader) => reader.Take(1)[0];
        public static sbyte ReadSByte(this NetworkReader reader) => (sbyte)reader.ReadByte();
        public static char ReadChar(this NetworkReader reader) => (char)reader.ReadUShort();
        public static bool ReadBool(this NetworkReader reader) => reader.ReadByte() != 0;
        public static short ReadShort(this NetworkReader reader) => BinaryPrimitives.ReadInt16LittleEndian(reader.Take(2));
        public static ushort ReadUShort(this NetworkReader reader) => BinaryPrimitives.ReadUInt16LittleEndian(reader.Take(2));
        public static int ReadInt(this NetworkReader reader) => BinaryPrimitives.ReadInt32LittleEndian(reader.Take(4));
        public static uint ReadUInt(this NetworkReader reader) => BinaryPrimitives.ReadUInt32LittleEndian(reader.Take(4));
        public static long ReadLong(this NetworkReader reader) => BinaryPrimitives.ReadInt64LittleEndian(reader.Take(8));
        public static ulong ReadULong(this NetworkReader reader) => BinaryPrimitives.ReadUInt64LittleEndian(reader.Take(8));
        public static float ReadFloat(this NetworkReader reader) => BinaryPrimitives.ReadSingleLittleEndian(reader.Take(4));
        public static double ReadDouble(this NetworkReader reader) => BinaryPrimitives.ReadDoubleLittleEndian(reader.Take(8));

        public static decimal ReadDecimal(this NetworkReader reader) =>
            new decimal(new[] { reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadInt() });

        static T? ReadNullable<T>(NetworkReader reader, Func<NetworkReader, T> read) where T : struct =>
            reader.ReadBool() ? read(reader) : default(T?);

        public static byte? ReadByteNullable(this NetworkReader reader) => ReadNullable(reader, ReadByte);
        public static sbyte? ReadSByteNullable(this NetworkReader reader) => ReadNullable(reader, ReadSByte);
        public static char? ReadCharNullable(this NetworkReader reader) => ReadNullable(reader, ReadChar);
        public static bool? ReadBoolNullable(this NetworkReader reader) => ReadNullable(reader, ReadBool);
        public static short? ReadShortNullable(this NetworkReader reader) => ReadNullable(reader, ReadShort);
        public static ushort? ReadUShortNullable(this NetworkReader reader) => ReadNullable(reader, ReadUShort);
        public static int? ReadIntNullable(this NetworkReader reader) => ReadNullable(reader, ReadInt);
        public static uint? ReadUIntNullable(this NetworkReader reader) => ReadNullable(reader, ReadUInt);
        public static long? ReadLongNullable(this NetworkReader reader) => ReadNullable(reader, ReadLong);
        public static ulong? ReadULongNullable(this NetworkReader reader) => ReadNullable(reader, ReadULong);
        public static float? ReadFloatNullable(this NetworkReader reader) => ReadNullable(reader, ReadFloat);
        public static double? ReadDoubleNullable(this NetworkReader reader) => ReadNullable(reader, ReadDouble);
        public static decimal? ReadDecimalNullable(this NetworkReader reader) => ReadNullable(reader, ReadDecimal);

        /// <summary>
        /// There is no length cap here, and Encoding.UTF8 replaces invalid bytes. Mirror instead
        /// throws on strings longer than NetworkWriter.MaxStringLength and on invalid UTF-8.
        /// </summary>
        public static string ReadString(this NetworkReader reader)
        {
            ushort size = reader.ReadUShort();
            return size == 0 ? null : Encoding.UTF8.GetString(reader.Take(size - 1));
        }

        public static byte[] ReadBytesAndSize(this NetworkReader reader)
        {
            uint size = reader.ReadUInt();
            return size == 0 ? null : reader.Take(checked((int)(size - 1))).ToArray();
        }

        public static ArraySegment<byte> ReadArraySegmentAndSize(this NetworkReader reader)
        {
            uint size = reader.ReadUInt();
            return size == 0 ? default : reader.ReadBytesSegment(checked((int)(size - 1)));
        }

        public static T[] ReadArray<T>(this NetworkReader reader)
        {
            int length = reader.ReadInt();
            if (length < 0) return null;
            if (length > reader.Remaining)
                throw new System.IO.EndOfStreamException($"Received array that is too large: {length}");
            T[] array = new T[length];
            for (int i = 0; i < length; i++) array[i] = reader.Read<T>();
            return array;
        }

        public static List<T> ReadList<T>(this NetworkReader reader)
        {
            T[] array = reader.ReadArray<T>();
            return array == null ? null : new List<T>(array);
        }

        public static Vector2 ReadVector2(this NetworkReader reader) => new Vector2(reader.ReadFloat(), reader.ReadFloat());
        public static Vector3 ReadVector3(this NetworkReader reader) => new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Vector4 ReadVector4(this NetworkReader reader) => new Vector4(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Vector2Int ReadVector2Int(this NetworkReader reader) => new Vector2Int(reader.ReadInt(), reader.ReadInt());
        public static Vector3Int ReadVector3Int(this NetworkReader reader) => new Vector3Int(reader.ReadInt(), reader.ReadInt(), reader.ReadInt());
        public static Color ReadColor(this NetworkReader reader) => new Color(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Color32 ReadColor32(this NetworkReader reader) => new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
        public static Quaternion ReadQuaternion(this NetworkReader reader) => new Quaternion(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Rect ReadRect(this NetworkReader reader) => new Rect(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Plane ReadPlane(this NetworkReader reader) => new Plane(reader.ReadVector3(), reader.ReadFloat());
        public static Ray ReadRay(this NetworkReader reader) => new Ray(reader.ReadVector3(), reader.ReadVector3());
        public static LayerMask ReadLayerMask(this NetworkReader reader) => new LayerMask { value = reader.ReadInt() };

        public static Matrix4x4 ReadMatrix4x4(this NetworkReader reader)
        {
            Matrix4x4 value = new Matrix4x4();
            for (int i = 0; i < 16; i++) value[i] = reader.ReadFloat();
            return value;
        }

        public static Vector2? ReadVector2Nullable(this NetworkReader reader) => ReadNullable(reader, ReadVector2);
        public static Vector3? ReadVector3Nullable(this NetworkReader reader) => ReadNullable(reader, ReadVector3);
        public static Vector4? ReadVector4Nullable(this NetworkReader reader) => ReadNullable(reader, ReadVector4);
        public static Vector2Int? ReadVector2IntNullable(this NetworkReader reader) => ReadNullable(reader, ReadVector2Int);
        public static Vector3Int? ReadVector3IntNullable(this NetworkReader reader) => ReadNullable(reader, ReadVector3Int);
        public static Color? ReadColorNullable(this NetworkReader reader) => ReadNullable(reader, ReadColor);
        public static Color32? ReadColor32Nullable(this NetworkReader reader) => ReadNullable(reader, ReadColor32);
        public static Quaternion? ReadQuaternionNullable(this NetworkReader reader) => ReadNullable(reader, ReadQuaternion);
        public static Rect? ReadRectNullable(this NetworkReader reader) => ReadNullable(reader, ReadRect);
        public static Plane? ReadPlaneNullable(this NetworkReader reader) => ReadNullable(reader, ReadPlane);
        public static Ray? ReadRayNullable(this NetworkReader reader) => ReadNullable(reader, ReadRay);
        public static LayerMask? ReadLayerMaskNullable(this NetworkReader reader) => ReadNullable(reader, ReadLayerMask);
        public static Matrix4x4? ReadMatrix4x4Nullable(this NetworkReader reader) => ReadNullable(reader, ReadMatrix4x4);

        public static Guid ReadGuid(this NetworkReader reader) => new Guid(reader.Take(16));
        public static Guid? ReadGuidNullable(this NetworkReader reader) => ReadNullable(reader, ReadGuid);

        /// <summary>
        /// This reads a long through DateTime.FromBinary, unlike Mirror, which reads a double OLE
        /// Automation date through DateTime.FromOADate.
        /// </summary>
        public static DateTime ReadDateTime(this NetworkReader reader) => DateTime.FromBinary(reader.ReadLong());
        public static DateTime? ReadDateTimeNullable(this NetworkReader reader) => ReadNullable(reader, ReadDateTime);

        public static Uri ReadUri(this NetworkReader reader)
        {
            string text = reader.ReadString();
            return string.IsNullOrWhiteSpace(text) ? null : new Uri(text);
        }

        /// <summary>Looks the netId up among the spawned objects of the side that reads.</summary>
        public static NetworkIdentity ReadNetworkIdentity(this NetworkReader reader)
        {
            uint netId = reader.ReadUInt();
            // The reader's onServer flag picks server or client objects here. Mirror looks among
            // the server's objects whenever the server is active, and among the client's
            // otherwise.
            return netId == 0 ? null : NetworkIdentity.Find(netId, reader.onServer);
        }

        public static NetworkBehaviour ReadNetworkBehaviour(this NetworkReader reader)
        {
            uint netId = reader.ReadUInt();
            if (netId == 0) return null;
            byte index = reader.ReadByte();
            NetworkIdentity identity = NetworkIdentity.Find(netId, reader.onServer);
            // An index past the component list gives null in this stub, whereas Mirror indexes
            // without a check and throws.
            return identity != null && index < identity.NetworkBehaviours.Length ? identity.NetworkBehaviours[index] : null;
        }

        public static NetworkBehaviourSyncVar ReadNetworkBehaviourSyncVar(this NetworkReader reader)
        {
            uint netId = reader.ReadUInt();
            byte index = netId != 0 ? reader.ReadByte() : (byte)0;
            return new NetworkBehaviourSyncVar(netId, index);
        }

        /// <summary>
        /// Here and in ReadGameObject, ?. bypasses Unity's overloaded null test, so a destroyed
        /// identity throws on access. Mirror compares with != null and returns null.
        /// </summary>
        public static Transform ReadTransform(this NetworkReader reader) => reader.ReadNetworkIdentity()?.transform;

        public static GameObject ReadGameObject(this NetworkReader reader) => reader.ReadNetworkIdentity()?.gameObject;

        public static Texture2D ReadTexture2D(this NetworkReader reader)
        {
            short width = reader.ReadShort();
            if (width < 0) return null;
            short height = reader.ReadShort();
            Texture2D texture = new Texture2D(width, height);
            texture.SetPixels32(reader.ReadArray<Color32>());
            texture.Apply();
            return texture;
        }

        public static Sprite ReadSprite(this NetworkReader reader)
        {
            Texture2D texture = reader.ReadTexture2D();
            return texture == null ? null : Sprite.Create(texture, reader.ReadRect(), reader.ReadVector2());
        }
    }
}
