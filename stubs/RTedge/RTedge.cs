// STAND-IN for the edge runtime's RTedge API (a host program that is not to be had here).
// It holds only the members that the service and its drivers call: a tag table with typed values
// and raw little-endian bytes, tag properties, datasets, the IN/OUT tag references with their
// ports, read from the plain text file named by the environment variable EDGE_CONFIG, and a
// console that sends typed commands to the service (see README.md).
//
// Configuration, one item a line ('#' starts a comment, '-' leaves a field empty):
//   service NAME
//   tag     NAME TYPE[:SIZE] [VALUE] [ADDRESS]        TYPE: BOOL SINT USINT INT UINT DINT UDINT REAL LREAL STRING
//   in      TAGNAME [OFFSET] [BITPOS] [VALID]         an IN tag reference and its port
//   out     TAGNAME [OFFSET] [BITPOS] [VALID]         an OUT tag reference and its port
//   dataset NAME MEMBERTAG...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RTedge
{
    public class EgHgTagRef
    {
        public string Name;
        public ushort Type;
        public ushort Size;
        public string Address;
        public IntPtr Entry;
        public object OldVal;
    }

    public class EgHgEdgeIOPort
    {
        public int Index;
        public uint Offset;
        public ushort BitUse;
        public ushort BitPos;
        public ushort MaxBit;
        public ushort IsValied;
    }

    public class EgDevDesc
    {
    }

    public class EGDEFINE
    {
        public enum egTagDataType { BOOL = 1, SINT = 2, USINT = 3, INT = 4, UINT = 5, DINT = 6, UDINT = 7, REAL = 10, LREAL = 11, STRING = 12 }
    }

    public static class egCommonFunc
    {
        /// <summary>
        /// Decodes a value of the given type from little-endian bytes at offset; null when the
        /// bytes are too few. A STRING ends at the first NUL.
        /// </summary>
        public static object GetTagAnyData(byte[] data, EGDEFINE.egTagDataType type, int offset)
        {
            try
            {
                switch (type)
                {
                    case EGDEFINE.egTagDataType.BOOL: return data[offset] != 0;
                    case EGDEFINE.egTagDataType.SINT: return (sbyte)data[offset];
                    case EGDEFINE.egTagDataType.USINT: return data[offset];
                    case EGDEFINE.egTagDataType.INT: return BitConverter.ToInt16(data, offset);
                    case EGDEFINE.egTagDataType.UINT: return BitConverter.ToUInt16(data, offset);
                    case EGDEFINE.egTagDataType.DINT: return BitConverter.ToInt32(data, offset);
                    case EGDEFINE.egTagDataType.UDINT: return BitConverter.ToUInt32(data, offset);
                    case EGDEFINE.egTagDataType.REAL: return BitConverter.ToSingle(data, offset);
                    case EGDEFINE.egTagDataType.LREAL: return BitConverter.ToDouble(data, offset);
                    case EGDEFINE.egTagDataType.STRING:
                        int end = Array.IndexOf(data, (byte)0, offset);
                        return Encoding.UTF8.GetString(data, offset, (end < 0 ? data.Length : end) - offset);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }

    public class edge_FW
    {
        public const string EG_LOG_OPE = "OPE";
        public const string EG_LOG_ERR = "ERR";
        public const string EG_LOG_DBG = "DBG";

        public const uint EG_RETURN_OK = 0;
        public const uint EG_RETURN_PARAMERTER_ERROR = 2;

        public const ushort EG_ITEM_BOOL = 1;
        public const ushort EG_ITEM_SINT = 2;
        public const ushort EG_ITEM_USINT = 3;
        public const ushort EG_ITEM_INT = 4;
        public const ushort EG_ITEM_UINT = 5;
        public const ushort EG_ITEM_DINT = 6;
        public const ushort EG_ITEM_UDINT = 7;
        public const ushort EG_ITEM_REAL = 10;
        public const ushort EG_ITEM_LREAL = 11;
        public const ushort EG_ITEM_STRING = 12;

        public string ServiceRealName;
        public List<EgHgTagRef> tagRef_IN_List = new List<EgHgTagRef>();
        public List<EgHgTagRef> tagRef_OUT_List = new List<EgHgTagRef>();
        public List<EgHgEdgeIOPort> tagRef_IN_IOPortList = new List<EgHgEdgeIOPort>();
        public List<EgHgEdgeIOPort> tagRef_OUT_IOPortList = new List<EgHgEdgeIOPort>();

        /// <summary>Writes a log line to standard error; the format is applied only when args are given.</summary>
        public void PrintLog(string mode, string format, params object[] args)
        {
            Console.Error.WriteLine(ServiceRealName + " : " + mode + " : " + (args.Length > 0 ? string.Format(format, args) : format));
        }
    }

    public class edge_API
    {
        public delegate int InstanceMessageHandler(string senderName, int messNo, byte[] paramArray);

        public struct EDGECONFIG
        {
            public InstanceMessageHandler mInstMessFunc;
        }

        public EDGECONFIG EDGE_CONFIG_DEFAULT { get { return new EDGECONFIG(); } }

        public edge_FW EGFW = new edge_FW();

        private const int EG_RETURN_NOTFOUND = 3;

        private class Tag
        {
            public string Name;
            public EGDEFINE.egTagDataType Type;
            public int Size;
            public string Address;
            public object Value;
            public IntPtr Entry;
        }

        private readonly object tagLock = new object();
        private readonly List<Tag> tagList = new List<Tag>();
        private readonly Dictionary<string, Tag> tagByName = new Dictionary<string, Tag>();
        private readonly Dictionary<string, List<Tag>> datasets = new Dictionary<string, List<Tag>>();
        private EDGECONFIG edgeConfig;

        /// <summary>
        /// Reads the configuration named by EDGE_CONFIG, then starts the console that reads commands
        /// from standard input. A missing or unreadable file gives a non-zero result.
        /// </summary>
        public int EgInit(EDGECONFIG config)
        {
            edgeConfig = config;
            string path = Environment.GetEnvironmentVariable("EDGE_CONFIG");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Console.Error.WriteLine("EDGE_CONFIG does not name a configuration file: " + path);
                return (int)edge_FW.EG_RETURN_PARAMERTER_ERROR;
            }
            try
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Split('#')[0].Trim();
                    if (line.Length > 0) ConfigLine(line.Split((char[])null, 5, StringSplitOptions.RemoveEmptyEntries));
                }
                SetMaxBit(EGFW.tagRef_IN_IOPortList);
                SetMaxBit(EGFW.tagRef_OUT_IOPortList);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("EDGE_CONFIG " + path + " : " + ex.Message);
                return (int)edge_FW.EG_RETURN_PARAMERTER_ERROR;
            }

            Thread console = new Thread(ReadConsole);
            console.IsBackground = true;
            console.Start();
            return 0;
        }

        private void ConfigLine(string[] f)
        {
            string Field(int i) { return (f.Length > i && f[i] != "-") ? f[i] : null; }

            switch (f[0])
            {
                case "service":
                    EGFW.ServiceRealName = f[1];
                    break;
                case "tag":
                    string[] type = f[2].Split(':');
                    Tag tag = CreateTag(f[1], (EGDEFINE.egTagDataType)Enum.Parse(typeof(EGDEFINE.egTagDataType), type[0], true), Field(4) ?? "");
                    if (type.Length > 1) tag.Size = int.Parse(type[1]);
                    if (Field(3) != null && (tag.Value = ToTagValue(tag, Field(3))) == null) throw new FormatException("bad value for " + f[1]);
                    break;
                case "in":
                case "out":
                    Tag refTag = tagByName[f[1]];
                    string bit = (f.Length > 3) ? f[3] : "-";
                    List<EgHgTagRef> refs = (f[0] == "in") ? EGFW.tagRef_IN_List : EGFW.tagRef_OUT_List;
                    (f[0] == "in" ? EGFW.tagRef_IN_IOPortList : EGFW.tagRef_OUT_IOPortList).Add(new EgHgEdgeIOPort
                    {
                        Index = refs.Count,
                        Offset = (f.Length > 2) ? uint.Parse(f[2]) : 0,
                        BitUse = (ushort)(bit == "-" ? 0 : 1),
                        BitPos = (ushort)(bit == "-" ? 0 : ushort.Parse(bit)),
                        IsValied = (ushort)(f.Length > 4 ? ushort.Parse(f[4]) : 0)
                    });
                    refs.Add(new EgHgTagRef { Name = refTag.Name, Type = (ushort)refTag.Type, Size = (ushort)refTag.Size, Address = refTag.Address, Entry = refTag.Entry });
                    break;
                case "dataset":
                    datasets[f[1]] = string.Join(" ", f.Skip(2)).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(n => tagByName[n]).ToList();
                    break;
                default:
                    throw new FormatException("unknown line: " + f[0]);
            }
        }

        // MaxBit is the highest bit position in use at the port's offset.
        private static void SetMaxBit(List<EgHgEdgeIOPort> ports)
        {
            foreach (EgHgEdgeIOPort p in ports.Where(p => p.BitUse > 0))
            {
                p.MaxBit = ports.Where(q => q.BitUse > 0 && q.Offset == p.Offset).Max(q => q.BitPos);
            }
        }

        private Tag CreateTag(string name, EGDEFINE.egTagDataType type, string address)
        {
            Tag tag = new Tag { Name = name, Type = type, Address = address, Entry = new IntPtr(tagList.Count + 1) };
            tag.Size = SizeOf(type);
            tag.Value = (type == EGDEFINE.egTagDataType.STRING) ? "" : Convert.ChangeType(0, ClrType(type));
            tagList.Add(tag);
            tagByName[name] = tag;
            return tag;
        }

        private static int SizeOf(EGDEFINE.egTagDataType type)
        {
            switch (type)
            {
                case EGDEFINE.egTagDataType.BOOL:
                case EGDEFINE.egTagDataType.SINT:
                case EGDEFINE.egTagDataType.USINT: return 1;
                case EGDEFINE.egTagDataType.INT:
                case EGDEFINE.egTagDataType.UINT: return 2;
                case EGDEFINE.egTagDataType.LREAL: return 8;
                case EGDEFINE.egTagDataType.STRING: return 32;
                default: return 4;
            }
        }

        private static Type ClrType(EGDEFINE.egTagDataType type)
        {
            switch (type)
            {
                case EGDEFINE.egTagDataType.BOOL: return typeof(bool);
                case EGDEFINE.egTagDataType.SINT: return typeof(sbyte);
                case EGDEFINE.egTagDataType.USINT: return typeof(byte);
                case EGDEFINE.egTagDataType.INT: return typeof(short);
                case EGDEFINE.egTagDataType.UINT: return typeof(ushort);
                case EGDEFINE.egTagDataType.DINT: return typeof(int);
                case EGDEFINE.egTagDataType.UDINT: return typeof(uint);
                case EGDEFINE.egTagDataType.REAL: return typeof(float);
                case EGDEFINE.egTagDataType.LREAL: return typeof(double);
                default: return typeof(string);
            }
        }

        /// <summary>
        /// Converts a written value to the tag's own type: bytes are decoded as GetTagAnyData does,
        /// text is parsed ("1"/"0" or "true"/"false" for BOOL), other values are converted. Null when
        /// the value does not fit.
        /// </summary>
        private static object ToTagValue(Tag tag, object value)
        {
            try
            {
                if (value is byte[] bytes) return egCommonFunc.GetTagAnyData(bytes, tag.Type, 0);
                if (tag.Type == EGDEFINE.egTagDataType.STRING) return value.ToString();
                if (value is string text)
                {
                    if (tag.Type == EGDEFINE.egTagDataType.BOOL && (text == "1" || text == "0")) return text == "1";
                    return Convert.ChangeType(text, ClrType(tag.Type), CultureInfo.InvariantCulture);
                }
                return Convert.ChangeType(value, ClrType(tag.Type), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] RawBytes(Tag tag)
        {
            switch (tag.Value)
            {
                case bool b: return new byte[] { (byte)(b ? 1 : 0) };
                case sbyte sb: return new byte[] { (byte)sb };
                case byte by: return new byte[] { by };
                case short s: return BitConverter.GetBytes(s);
                case ushort us: return BitConverter.GetBytes(us);
                case int i: return BitConverter.GetBytes(i);
                case uint ui: return BitConverter.GetBytes(ui);
                case float fl: return BitConverter.GetBytes(fl);
                case double d: return BitConverter.GetBytes(d);
                default:
                    byte[] text = new byte[tag.Size];
                    byte[] src = Encoding.UTF8.GetBytes((string)tag.Value);
                    Array.Copy(src, text, Math.Min(src.Length, text.Length));
                    return text;
            }
        }

        private Tag ByEntry(IntPtr entry)
        {
            long i = entry.ToInt64() - 1;
            return (i >= 0 && i < tagList.Count) ? tagList[(int)i] : null;
        }

        private Tag ByName(string name)
        {
            Tag tag;
            return (name != null && tagByName.TryGetValue(name, out tag)) ? tag : null;
        }

        private int Read(Tag tag, ref object value, bool raw)
        {
            lock (tagLock)
            {
                if (tag == null) return EG_RETURN_NOTFOUND;
                value = raw ? RawBytes(tag) : tag.Value;
                return 0;
            }
        }

        private int Write(Tag tag, object value)
        {
            lock (tagLock)
            {
                if (tag == null) return EG_RETURN_NOTFOUND;
                object typed = ToTagValue(tag, value);
                if (typed == null) return (int)edge_FW.EG_RETURN_PARAMERTER_ERROR;
                tag.Value = typed;
                return 0;
            }
        }

        private int Property(Tag tag, string property, ref object value)
        {
            if (tag == null) return EG_RETURN_NOTFOUND;
            switch (property)
            {
                case "Entry": value = tag.Entry; return 0;
                case "Address": value = tag.Address; return 0;
                case "Name": value = tag.Name; return 0;
                default: return (int)edge_FW.EG_RETURN_PARAMERTER_ERROR;
            }
        }

        public int EgTagRead(string name, ref object value, bool raw = false) { return Read(ByName(name), ref value, raw); }

        public int EgTagReadByEntry(IntPtr entry, ref object value, bool raw) { return Read(ByEntry(entry), ref value, raw); }

        public int EgTagWrite(string name, object value) { return Write(ByName(name), value); }

        public int EgTagWriteString(string name, string value) { return Write(ByName(name), value); }

        public int EgTagWriteByEntry(IntPtr entry, object value) { return Write(ByEntry(entry), value); }

        public int EgTagGetProperty(string name, string property, ref object value) { return Property(ByName(name), property, ref value); }

        public int EgTagGetPropertyByEntry(IntPtr entry, string property, ref object value) { return Property(ByEntry(entry), property, ref value); }

        /// <summary>Creates a tag of the given type code with its zero value; an existing tag is kept.</summary>
        public int EgTagCreateEx(string name, ushort type, string address, string value)
        {
            lock (tagLock)
            {
                if (ByName(name) != null) return 0;
                Tag tag = CreateTag(name, (EGDEFINE.egTagDataType)type, address);
                return (value.Length > 0) ? Write(tag, value) : 0;
            }
        }

        /// <summary>The sum of the member tags' sizes; 0 for an unknown dataset.</summary>
        public int EgDatasetGetSize(string name)
        {
            List<Tag> members;
            return datasets.TryGetValue(name, out members) ? members.Sum(m => m.Size) : 0;
        }

        /// <summary>Fills the member tags in order from the bytes.</summary>
        public int EgDatasetSetBinary(string name, byte[] data, uint size)
        {
            return Dataset(name, data, size, (m, offset) => m.Value = egCommonFunc.GetTagAnyData(data.Skip(offset).Take(m.Size).ToArray(), m.Type, 0));
        }

        /// <summary>Packs the member tags' raw bytes in order.</summary>
        public int EgDatasetGetBinary(string name, byte[] data, uint size)
        {
            return Dataset(name, data, size, (m, offset) => RawBytes(m).CopyTo(data, offset));
        }

        // Walks the dataset's members with their offsets, once the bytes are known to hold them all.
        private int Dataset(string name, byte[] data, uint size, Action<Tag, int> member)
        {
            List<Tag> members;
            if (!datasets.TryGetValue(name, out members)) return EG_RETURN_NOTFOUND;
            if (size < EgDatasetGetSize(name) || data.Length < size) return (int)edge_FW.EG_RETURN_PARAMERTER_ERROR;
            lock (tagLock)
            {
                int offset = 0;
                foreach (Tag m in members)
                {
                    member(m, offset);
                    offset += m.Size;
                }
            }
            return 0;
        }

        // The console: a number goes to the service's message handler as the runtime's controller
        // sends it; "get NAME", "set NAME VALUE" and "list" work on the tags.
        private void ReadConsole()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] f = line.Trim().Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
                object value = null;
                int messNo;
                if (f.Length == 0) continue;
                if (int.TryParse(f[0], out messNo) && edgeConfig.mInstMessFunc != null)
                    Console.WriteLine(messNo + " -> " + edgeConfig.mInstMessFunc("EG-Control", messNo, null));
                else if (f[0] == "get" && f.Length == 2)
                    Console.WriteLine(EgTagRead(f[1], ref value) == 0 ? f[1] + " = " + Text(value) : "no tag " + f[1]);
                else if (f[0] == "set" && f.Length == 3)
                    Console.WriteLine(f[1] + (EgTagWrite(f[1], f[2]) == 0 ? " set" : " not set"));
                else if (f[0] == "list")
                    lock (tagLock) foreach (Tag t in tagList) Console.WriteLine(t.Name + " " + t.Type + " = " + Text(t.Value));
                else
                    Console.WriteLine("commands: 101 102 103 104, get NAME, set NAME VALUE, list");
            }
        }

        private static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
