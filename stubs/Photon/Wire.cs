// Stand-in for the Photon PUN 2 client's transport, written for this project: one TCP connection to
// the game server stand-in carrying newline-delimited JSON, read on a background thread.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using UnityEngine;
using Photon.Realtime;

namespace Photon.Pun
{
    /// <summary>Message encoding: numbers, bools, strings, vectors and quaternions as arrays, arrays.</summary>
    static class Wire
    {
        public static string Message(string type, params (string key, object value)[] fields)
        {
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartObject();
                w.WriteString("t", type);
                foreach (var (key, value) in fields) { w.WritePropertyName(key); Write(w, value); }
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        static void Write(Utf8JsonWriter w, object value)
        {
            switch (value)
            {
                case null: w.WriteNullValue(); break;
                case bool b: w.WriteBooleanValue(b); break;
                case string s: w.WriteStringValue(s); break;
                case float f when float.IsFinite(f): w.WriteNumberValue(f); break;
                case double d when double.IsFinite(d): w.WriteNumberValue(d); break;
                // Non-finite floats go as strings because JSON has no NaN or infinity, and Read
                // parses them back; Photon's binary serialization carries such values as they are.
                case float or double: w.WriteStringValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)); break;
                case Enum: w.WriteNumberValue(Convert.ToInt64(value)); break;
                case byte or sbyte or short or ushort or int or uint or long: w.WriteNumberValue(Convert.ToInt64(value)); break;
                case Vector2 v: Write(w, new[] { v.x, v.y }); break;
                case Vector3 v: Write(w, new[] { v.x, v.y, v.z }); break;
                case Quaternion q: Write(w, new[] { q.x, q.y, q.z, q.w }); break;
                case IEnumerable items:
                    w.WriteStartArray();
                    foreach (var item in items) Write(w, item);
                    w.WriteEndArray();
                    break;
                default: throw new ArgumentException($"Photon cannot send a value of type {value.GetType().Name}.");
            }
        }

        /// <summary>Converts a received value back to the type a method parameter asks for.</summary>
        public static object Read(JsonElement e, Type type)
        {
            if (e.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(int)) return e.GetInt32();
            if (type == typeof(byte)) return e.GetByte();
            if (type == typeof(short)) return e.GetInt16();
            if (type == typeof(long)) return e.GetInt64();
            if (type == typeof(bool)) return e.GetBoolean();
            if (type == typeof(string)) return e.GetString();
            if (type == typeof(float)) return e.ValueKind == JsonValueKind.String ? float.Parse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture) : e.GetSingle();
            if (type == typeof(double)) return e.ValueKind == JsonValueKind.String ? double.Parse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture) : e.GetDouble();
            if (type.IsEnum) return Enum.ToObject(type, e.GetInt64());
            if (type == typeof(Vector2)) return new Vector2(F(e[0]), F(e[1]));
            if (type == typeof(Vector3)) return new Vector3(F(e[0]), F(e[1]), F(e[2]));
            if (type == typeof(Quaternion)) return new Quaternion(F(e[0]), F(e[1]), F(e[2]), F(e[3]));
            if (type.IsArray)
            {
                var array = Array.CreateInstance(type.GetElementType(), e.GetArrayLength());
                for (int i = 0; i < array.Length; i++) array.SetValue(Read(e[i], type.GetElementType()), i);
                return array;
            }
            // For an object parameter, a whole number that fits becomes an int and any other
            // number a float, so Vector3(1, 2.5, 0) arrives as an object[] of 1, 2.5f and 0, and a
            // non-finite float arrives as a string; PUN delivers the type that was sent.
            if (type == typeof(object))
                return e.ValueKind switch
                {
                    JsonValueKind.Number => e.TryGetInt32(out int n) ? n : e.GetSingle(),
                    JsonValueKind.String => e.GetString(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => Read(e, typeof(object[])),
                };
            throw new ArgumentException($"Photon cannot receive a value of type {type.Name}.");
        }

        static float F(JsonElement e) => (float)Read(e, typeof(float));
    }

    /// <summary>One connection to the game server. Everything it receives, and its end, is queued for the
    /// main thread.</summary>
    sealed class Connection
    {
        readonly ConcurrentQueue<(Connection, JsonElement)> inbox;
        readonly object sendLock = new();
        TcpClient tcp;
        StreamWriter writer;
        public volatile bool Closed;

        public Connection(ConcurrentQueue<(Connection, JsonElement)> inbox) { this.inbox = inbox; }

        public void Start(string address) => new Thread(() => Run(address)) { IsBackground = true, Name = "Photon" }.Start();

        void Run(string address)
        {
            StreamReader reader;
            try
            {
                int colon = address.LastIndexOf(':');
                string host = colon < 0 ? address : address.Substring(0, colon);
                int port = colon < 0 ? 5055 : int.Parse(address.Substring(colon + 1));
                tcp = new TcpClient { NoDelay = true };
                if (!tcp.ConnectAsync(host, port).Wait(5000)) throw new TimeoutException();
                var stream = tcp.GetStream();
                reader = new StreamReader(stream, new UTF8Encoding(false));
                lock (sendLock) writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" };
                Send(Wire.Message("hello"));
                tcp.ReceiveTimeout = 5000;
                string first = reader.ReadLine();
                if (first == null || Parse(first).GetProperty("t").GetString() != "welcome") throw new IOException("no answer");
                tcp.ReceiveTimeout = 0;
            }
            catch (Exception)
            {
                End(DisconnectCause.ExceptionOnConnect);
                return;
            }
            Post(Wire.Message("_connected"));
            var cause = DisconnectCause.DisconnectByServerLogic;
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null) Post(line);
            }
            catch (Exception) { cause = Closed ? DisconnectCause.DisconnectByClientLogic : DisconnectCause.Exception; }
            End(cause);
        }

        void End(DisconnectCause cause)
        {
            Closed = true;
            try { tcp?.Close(); } catch (Exception) { }
            Post(Wire.Message("_disconnected", ("cause", (int)cause)));
        }

        void Post(string line)
        {
            try { inbox.Enqueue((this, Parse(line))); }
            catch (JsonException) { }
        }

        static JsonElement Parse(string line)
        {
            using var doc = JsonDocument.Parse(line);
            return doc.RootElement.Clone();
        }

        public void Send(string line)
        {
            lock (sendLock)
            {
                if (writer == null || Closed) return;
                try { writer.Write(line + "\n"); writer.Flush(); }
                catch (Exception) { }
            }
        }
    }
}
