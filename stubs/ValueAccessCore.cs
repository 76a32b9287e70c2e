// Working replacement for the native value access core (CmnDSValueAccessCore): the precision timer,
// the diagnostic output and the address and value of a model variable. Not the original core.
using System;
using System.Diagnostics;
using torneTec.Common.DataTypes;

namespace torneTec.CmnDSValueAccessCore
{
    /// <summary>High resolution time in 100 ns ticks, on the scale of DateTime ticks.</summary>
    public class CPrecisionTimer
    {
        private static readonly long startTicks = DateTime.Now.Ticks;
        private static readonly Stopwatch watch = Stopwatch.StartNew();

        public long NowHighResTicks()
        {
            return startTicks + (long)(watch.ElapsedTicks * (10000000.0 / Stopwatch.Frequency));
        }

        public long SecondsToTicks(double seconds)
        {
            return (long)(seconds * 10000000.0);
        }

        public double TicksToSeconds(long ticks)
        {
            return ticks / 10000000.0;
        }
    }

    public interface IErrorLogger
    {
        void LogError(string component, string errorText, long componentInternalErrorCode);

        void Startup();

        void Shutdown();
    }

    /// <summary>Every message goes to the diagnostic trace; messages with a code other than -1 also go to the error logger.</summary>
    public static class DiagnosticOutput
    {
        private static IErrorLogger errorLogger;

        public static void SetErrorLogger(IErrorLogger logger)
        {
            errorLogger = logger;
        }

        public static void DiagnosticMessage(string component, string text, long code)
        {
            Trace.WriteLine("[" + component + "] " + text + (code == -1 ? "" : " (" + code + ")"));
            IErrorLogger logger = errorLogger;
            if (code != -1 && logger != null)
            {
                logger.LogError(component, text, code);
            }
        }
    }

    public interface IVariableAddrInfo
    {
        string PlatformName { get; set; }
        string BoardName { get; set; }
        bool Valid { get; set; }
        uint AddressU32 { get; set; }
        uint Offset0U32 { get; set; }
        uint Offset1U32 { get; set; }
        uint Offset2U32 { get; set; }
        ushort DereferenceDepthU16 { get; set; }
        ulong ValueU64 { get; set; }
        long ValueS64 { get; set; }
        double ValueDbl { get; set; }

        bool setType(BaseType type);
        bool setPtrTypeFromBaseType(BaseType type);
        BaseType getType();
        bool isSupportedUnsignedIntType(BaseType type);
        bool isSupportedSignedIntType(BaseType type);
        bool isSupportedFloatType(BaseType type);
        bool equalTypeAndValue(IVariableAddrInfo other, double tolerance);
        void copyFrom(IVariableAddrInfo source);
    }

    /// <summary>
    /// Where a variable lies on a board (address, offsets, dereference depth), its type and its last value.
    /// The value is held in the field that suits the type: unsigned, signed or floating point.
    /// </summary>
    public class DSCVariableAddrInfo : IVariableAddrInfo
    {
        private BaseType type = BaseType.Unknown;

        /// <summary>Until a variable is resolved, its board is the platform itself (bus monitoring platforms).</summary>
        public DSCVariableAddrInfo(string platformName)
        {
            PlatformName = platformName;
            BoardName = platformName;
        }

        public string PlatformName { get; set; }
        public string BoardName { get; set; }
        public bool Valid { get; set; }
        public uint AddressU32 { get; set; }
        public uint Offset0U32 { get; set; }
        public uint Offset1U32 { get; set; }
        public uint Offset2U32 { get; set; }
        public ushort DereferenceDepthU16 { get; set; }
        public ulong ValueU64 { get; set; }
        public long ValueS64 { get; set; }
        public double ValueDbl { get; set; }

        public bool setType(BaseType type)
        {
            if (SizeOf(type) == 0)
            {
                return false;
            }
            this.type = type;
            return true;
        }

        /// <summary>The variable holds a pointer to a value of the type; the dereference depth says how often to follow it.</summary>
        public bool setPtrTypeFromBaseType(BaseType type)
        {
            return setType(type);
        }

        public BaseType getType()
        {
            return type;
        }

        public bool isSupportedUnsignedIntType(BaseType type)
        {
            return type == BaseType.UInt8 || type == BaseType.UInt16 || type == BaseType.UInt32 || type == BaseType.UInt64 || type == BaseType.Bool;
        }

        public bool isSupportedSignedIntType(BaseType type)
        {
            return type == BaseType.Int8 || type == BaseType.Int16 || type == BaseType.Int32 || type == BaseType.Int64;
        }

        public bool isSupportedFloatType(BaseType type)
        {
            return type == BaseType.Float32 || type == BaseType.Float64;
        }

        public bool equalTypeAndValue(IVariableAddrInfo other, double tolerance)
        {
            if (other == null || other.getType() != type)
            {
                return false;
            }
            if (isSupportedUnsignedIntType(type))
            {
                return ValueU64 == other.ValueU64;
            }
            if (isSupportedSignedIntType(type))
            {
                return ValueS64 == other.ValueS64;
            }
            return Math.Abs(ValueDbl - other.ValueDbl) <= tolerance;
        }

        public void copyFrom(IVariableAddrInfo source)
        {
            PlatformName = source.PlatformName;
            BoardName = source.BoardName;
            Valid = source.Valid;
            AddressU32 = source.AddressU32;
            Offset0U32 = source.Offset0U32;
            Offset1U32 = source.Offset1U32;
            Offset2U32 = source.Offset2U32;
            DereferenceDepthU16 = source.DereferenceDepthU16;
            ValueU64 = source.ValueU64;
            ValueS64 = source.ValueS64;
            ValueDbl = source.ValueDbl;
            type = source.getType();
        }

        /// <summary>Size in bytes of a value of the type, 0 when the type is not supported.</summary>
        public static int SizeOf(BaseType type)
        {
            switch (type)
            {
                case BaseType.Bool:
                case BaseType.Int8:
                case BaseType.UInt8:
                    return 1;
                case BaseType.Int16:
                case BaseType.UInt16:
                    return 2;
                case BaseType.Int32:
                case BaseType.UInt32:
                case BaseType.Float32:
                    return 4;
                case BaseType.Int64:
                case BaseType.UInt64:
                case BaseType.Float64:
                    return 8;
                default:
                    return 0;
            }
        }

        /// <summary>The value as the bytes the target holds (little endian).</summary>
        public byte[] ToBytes()
        {
            byte[] all;
            if (type == BaseType.Float32)
                all = BitConverter.GetBytes((float)ValueDbl);
            else if (type == BaseType.Float64)
                all = BitConverter.GetBytes(ValueDbl);
            else if (isSupportedSignedIntType(type))
                all = BitConverter.GetBytes(ValueS64);
            else
                all = BitConverter.GetBytes(ValueU64);
            byte[] bytes = new byte[SizeOf(type)];
            Array.Copy(all, bytes, bytes.Length);
            return bytes;
        }

        /// <summary>Takes the value from the bytes the target holds (little endian).</summary>
        public void FromBytes(byte[] bytes)
        {
            byte[] all = new byte[8];
            Array.Copy(bytes, all, bytes.Length);
            switch (type)
            {
                case BaseType.Float32: ValueDbl = BitConverter.ToSingle(all, 0); break;
                case BaseType.Float64: ValueDbl = BitConverter.ToDouble(all, 0); break;
                case BaseType.Int8: ValueS64 = (sbyte)all[0]; break;
                case BaseType.Int16: ValueS64 = BitConverter.ToInt16(all, 0); break;
                case BaseType.Int32: ValueS64 = BitConverter.ToInt32(all, 0); break;
                case BaseType.Int64: ValueS64 = BitConverter.ToInt64(all, 0); break;
                default: ValueU64 = BitConverter.ToUInt64(all, 0); break;
            }
        }
    }
}
