// Stand-in for UnityEngine.Networking (UNet HLAPI), written from this plugin's calls.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public bool IsEmpty() => Value == 0;
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
    }

    public class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();

        public byte[] ToArray() => stream.ToArray();

        public void Write(byte value) => stream.WriteByte(value);
        public void Write(sbyte value) => stream.WriteByte((byte)value);
        public void Write(bool value) => stream.WriteByte(value ? (byte)1 : (byte)0);
        public void Write(short value) => WriteLittleEndian((ushort)value, 2);
        public void Write(ushort value) => WriteLittleEndian(value, 2);
        public void Write(int value) => WriteLittleEndian((uint)value, 4);
        public void Write(uint value) => WriteLittleEndian(value, 4);
        public void Write(long value) => WriteLittleEndian((ulong)value, 8);
        public void Write(ulong value) => WriteLittleEndian(value, 8);
        public void Write(char value) => WriteLittleEndian(value, 2);
        public void Write(float value) => Write(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));
        public void Write(double value) => Write((ulong)BitConverter.DoubleToInt64Bits(value));
        public void Write(string value)
        {
            // Length goes first as a packed integer here; UNet writes it as a 2-byte ushort and
            // throws on strings that are too long, so the bytes differ from UNet's.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            WritePackedUInt32((uint)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }
        public void Write(Vector2 value) { Write(value.x); Write(value.y); }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Color value) { Write(value.r); Write(value.g); Write(value.b); Write(value.a); }
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(NetworkIdentity value) => Write(value ? value.netId : default);
        public void Write(GameObject value)
        {
            NetworkIdentity identity = value ? value.GetComponent<NetworkIdentity>() : null;
            Write(identity ? identity.netId : default);
        }
        public void Write(MessageBase message) => message.Serialize(this);

        public void WritePackedUInt32(uint value) => WritePackedUInt64(value);
        /// <summary>
        /// Seven bits per byte, lowest first, with the high bit set while more follow: 300 gives
        /// 0xAC then 0x02. UNet uses a different scheme, where values up to 240 fit in one byte, so
        /// packed bytes differ.
        /// </summary>
        public void WritePackedUInt64(ulong value)
        {
            do
            {
                byte next = (byte)(value & 0x7F);
                value >>= 7;
                stream.WriteByte(value != 0 ? (byte)(next | 0x80) : next);
            } while (value != 0);
        }

        /// <summary>
        /// A null buffer is written as a size of 0 with no bytes; the size is packed here, where
        /// UNet writes a 2-byte ushort.
        /// </summary>
        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            if (buffer == null) count = 0;
            WritePackedUInt32((uint)count);
            if (count > 0) stream.Write(buffer, 0, count);
        }

        private void WriteLittleEndian(ulong value, int size)
        {
            for (int i = 0; i < size; i++) stream.WriteByte((byte)(value >> (8 * i)));
        }
    }

    public class NetworkReader
    {
        private readonly byte[] buffer;

        public NetworkReader(byte[] buffer) { this.buffer = buffer ?? Array.Empty<byte>(); }

        public int Position { get; set; }

        public byte ReadByte()
        {
            if (Position >= buffer.Length) throw new IndexOutOfRangeException("NetworkReader: read past the end of the message");
            return buffer[Position++];
        }
        public sbyte ReadSByte() => (sbyte)ReadByte();
        public bool ReadBoolean() => ReadByte() != 0;
        public short ReadInt16() => (short)ReadLittleEndian(2);
        public ushort ReadUInt16() => (ushort)ReadLittleEndian(2);
        public int ReadInt32() => (int)ReadLittleEndian(4);
        public uint ReadUInt32() => (uint)ReadLittleEndian(4);
        public long ReadInt64() => (long)ReadLittleEndian(8);
        public ulong ReadUInt64() => ReadLittleEndian(8);
        public char ReadChar() => (char)ReadLittleEndian(2);
        public float ReadSingle() => BitConverter.ToSingle(BitConverter.GetBytes(ReadUInt32()), 0);
        public double ReadDouble() => BitConverter.Int64BitsToDouble(ReadInt64());
        /// <summary>
        /// Reads the packed length that Write(string) puts first, so it cannot read strings written
        /// by UNet's ushort-length format.
        /// </summary>
        public string ReadString() => Encoding.UTF8.GetString(ReadBytes((int)ReadPackedUInt32()));
        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public GameObject ReadGameObject()
        {
            NetworkInstanceId id = ReadNetworkId();
            if (id.IsEmpty()) return null;
            return NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
        }
        public NetworkIdentity ReadNetworkIdentity()
        {
            GameObject gameObject = ReadGameObject();
            return gameObject ? gameObject.GetComponent<NetworkIdentity>() : null;
        }
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            TMsg message = new TMsg();
            message.Deserialize(this);
            return message;
        }

        public uint ReadPackedUInt32()
        {
            ulong value = ReadPackedUInt64();
            if (value > uint.MaxValue) throw new IndexOutOfRangeException("NetworkReader: packed UInt32 out of range");
            return (uint)value;
        }
        public ulong ReadPackedUInt64()
        {
            ulong value = 0;
            for (int shift = 0; shift < 70; shift += 7)
            {
                byte next = ReadByte();
                value |= (ulong)(next & 0x7F) << shift;
                if ((next & 0x80) == 0) return value;
            }
            throw new IndexOutOfRangeException("NetworkReader: packed integer too long");
        }

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || Position + count > buffer.Length) throw new IndexOutOfRangeException("NetworkReader: read past the end of the message");
            byte[] result = new byte[count];
            Array.Copy(buffer, Position, result, 0, count);
            Position += count;
            return result;
        }
        public byte[] ReadBytesAndSize()
        {
            uint count = ReadPackedUInt32();
            return count > int.MaxValue ? throw new IndexOutOfRangeException("NetworkReader: read past the end of the message") : ReadBytes((int)count);
        }

        private ulong ReadLittleEndian(int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++) value |= (ulong)ReadByte() << (8 * i);
            return value;
        }
    }
}
