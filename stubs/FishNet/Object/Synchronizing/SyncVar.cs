// Stand-in for FishNet.Object.Synchronizing.SyncVar<T> (FishNet networking; not FishNet's code).
using System;
using System.Collections.Generic;
using FishNet.Serializing;

namespace FishNet.Object.Synchronizing
{
    /// <summary>A value of a network behaviour that the server sends to the clients observing its object.</summary>
    internal interface ISyncVar
    {
        bool Dirty { get; set; }
        void Write(Writer writer);
        void Read(Reader reader);
    }

    /// <summary>A value field of a network behaviour. A change on the server is sent to the observing clients (int, uint, bool and float values).</summary>
    public class SyncVar<T> : ISyncVar
    {
        private T _value;
        private bool _dirty;

        public SyncVar()
        {
        }

        public SyncVar(T initialValue)
        {
            Value = initialValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _dirty = true;
            }
        }

        bool ISyncVar.Dirty
        {
            get => _dirty;
            set => _dirty = value;
        }

        void ISyncVar.Write(Writer writer)
        {
            switch (_value)
            {
                case int number: writer.WriteInt32Unpacked(number); break;
                case uint number: writer.WriteInt32Unpacked((int)number); break;
                case bool flag: writer.WriteUInt8Unpacked(flag ? (byte)1 : (byte)0); break;
                case float number: writer.WriteSingle(number); break;
                default: throw new NotSupportedException("SyncVar<" + typeof(T).Name + "> is not sent.");
            }
        }

        void ISyncVar.Read(Reader reader)
        {
            object value = typeof(T) == typeof(int) ? reader.ReadInt32Unpacked()
                : typeof(T) == typeof(uint) ? (uint)reader.ReadInt32Unpacked()
                : typeof(T) == typeof(bool) ? reader.ReadUInt8Unpacked() != 0
                : typeof(T) == typeof(float) ? (object)reader.ReadSingle()
                : throw new NotSupportedException("SyncVar<" + typeof(T).Name + "> is not read.");
            _value = (T)value;
        }
    }
}
