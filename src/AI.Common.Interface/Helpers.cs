/*
 * Holds small shared helpers: log lines to standard error, Json.NET (de)serialization, and raw
 * number I/O on a stream. The serializer uses one static settings object. Its resolver picks a
 * constructor for types that have no parameterless constructor, and it writes type names where the
 * runtime type differs from the declared one. AIStreamWriter and AIStreamReader write and read
 * bare 4-byte values with no tags. A reader must therefore request the same sequence of ints and
 * floats that the writer produced.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AI.Common.Interface
{
    /// <summary>
    /// The arguments of a log event.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public EnumLogType LogType { get; }

        public string[] Messages { get; }

        public LogEventArgs(EnumLogType type, params string[] messages)
        {
            LogType = type;
            // The messages array is stored as given, not copied.
            Messages = messages;
        }
    }

    /// <summary>
    /// Writes log lines to the standard error stream.
    /// </summary>
    public static class LogHelper
    {
        public static void InfoLog(params string[] messages)
        {
            Write("INFO", messages);
        }

        public static void WarnLog(params string[] messages)
        {
            Write("WARN", messages);
        }

        public static void ErrorLog(params string[] messages)
        {
            Write("ERROR", messages);
        }

        private static void Write(string level, string[] messages)
        {
            // Local time with milliseconds, then the level, then all messages joined by single
            // spaces.
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + string.Join(" ", messages));
        }
    }

    /// <summary>
    /// JSON (de)serialization of [DataContract] classes.
    /// A class without a parameterless constructor is built through the public constructor
    /// whose parameters all name serialized members.
    /// </summary>
    public static class SerializeDeserializeHelper
    {
        private class ConstructorMatchingResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                // Json.NET's own choice is kept when it found a default constructor or already
                // chose a parameterized one.
                if (contract.DefaultCreator != null || contract.CreatorParameters.Count > 0)
                {
                    return contract;
                }
                // Only constructors whose every parameter matches a serialized property by closest
                // (case-insensitive) name qualify, and the longest wins. Example: with (left, top)
                // and (left, top, width, height) both matching, the 4-parameter one is used. Ties
                // keep GetConstructors order, because OrderByDescending is stable.
                var ctor = objectType.GetConstructors()
                    .Where(c => c.GetParameters().All(p => contract.Properties.GetClosestMatchProperty(p.Name) != null))
                    .OrderByDescending(c => c.GetParameters().Length)
                    .FirstOrDefault();
                if (ctor != null)
                {
                    // The ctor receives the values in the order of the CreatorParameters added
                    // below.
                    contract.OverrideCreator = args => ctor.Invoke(args);
                    foreach (var parameter in CreateConstructorParameters(ctor, contract.Properties))
                    {
                        contract.CreatorParameters.Add(parameter);
                    }
                }
                return contract;
            }
        }

        /// <summary>
        /// With TypeNameHandling.Auto, "$type" is written only where an object's runtime type
        /// differs from its declared type, such as a Rect held in an IGeometry member.
        /// </summary>
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new ConstructorMatchingResolver(),
            TypeNameHandling = TypeNameHandling.Auto
        };

        public static string SerializeToJsonString<T>(T obj)
        {
            // Passing typeof(T) makes Auto compare the root object against T, so a derived root
            // gets its type name.
            return JsonConvert.SerializeObject(obj, typeof(T), _settings);
        }

        public static T DeserializeJsonResult<T>(string str)
        {
            return JsonConvert.DeserializeObject<T>(str, _settings);
        }
    }

    /// <summary>
    /// Writes numbers straight through to a stream (little endian).
    /// </summary>
    public class AIStreamWriter
    {
        private readonly Stream _stream;

        public AIStreamWriter(Stream stream)
        {
            _stream = stream;
        }

        public void WriteInt(int value)
        {
            // Writes 4 bytes with no type marker or length prefix.
            _stream.Write(BitConverter.GetBytes(value));
        }

        public void WriteFloat(float value)
        {
            _stream.Write(BitConverter.GetBytes(value));
        }
    }

    /// <summary>
    /// Reads the numbers an <see cref="AIStreamWriter"/> wrote.
    /// </summary>
    public class AIStreamReader
    {
        private readonly Stream _stream;

        public AIStreamReader(Stream stream)
        {
            _stream = stream;
        }

        public int ReadInt()
        {
            return BitConverter.ToInt32(ReadBytes(sizeof(int)));
        }

        public float ReadFloat()
        {
            return BitConverter.ToSingle(ReadBytes(sizeof(float)));
        }

        private byte[] ReadBytes(int count)
        {
            var bytes = new byte[count];
            // ReadExactly throws EndOfStreamException when the stream ends before count bytes are
            // read.
            _stream.ReadExactly(bytes);
            return bytes;
        }
    }
}
