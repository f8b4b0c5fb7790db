internal static partial class StringResolver
{
    private static int cachedKey;

    private static StringResolver.BinaryStreamReader reader;

    /// <summary>
    /// Id-to-string table shared by all callers; Resolve reads it and calls ResolveCore while
    /// holding a lock on this same object.
    /// </summary>
    private static StringResolver.StringTable cache;

    /// <summary>
    /// Receives the value the static constructor computes, which differs by the caller branch taken
    /// there.
    /// </summary>
    private static int callerChecksum;

    private static byte[] publicKeyToken;

    /// <summary>
    /// Set bits record which kind of caller the static constructor found; exactly one of its
    /// branches adds a bit.
    /// </summary>
    private static StringResolver.ResolverFlags flags;

    private static int state;

    private static byte[] sharedKey;

    private static short keyLength;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static StringResolver()
    {
        int value;
        int seedA = -922985348;
        int depth;
        int seedB = 262510500 + seedA;
        // Capacity 28 is doubled to 56 by the constructor and rounded up to a power of two, so the
        // table starts with 64 slots.
        cache = new StringResolver.StringTable(28);
        depth = 2;
        System.Diagnostics.StackFrame frame;
        // Skips the two innermost frames; depth is then reset to 0, so GetFrame(0) is the first
        // frame past them and frameIndex keeps that 0 for IsFrameworkCaller.
        System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(depth, false);
        depth -= 2;
        frame = trace.GetFrame(depth);
        System.Type callerType;
        System.Reflection.MethodBase method;
        int frameIndex = depth;
        // The value starts from a fixed mix of the two seeds; each branch below XORs in its own
        // constant, so the final sum depends on which path ran and on whether a frame existed.
        value = -~~-~-~-~(-210083629 - seedA - seedB) ^ -~-~~-(-~-~~(seedA + 1827142082 ^ seedB));
        method = frame != null ? frame.GetMethod() : null;
        if (frame != null)
        {
            value ^= -~-~~-~-~-~((219916386 ^ seedA) - seedB);
        }
        callerType = method != null ? method.DeclaringType : null;
        // A method declared on RuntimeMethodHandle marks the caller as reflection-based.
        if (callerType == typeof(System.RuntimeMethodHandle))
        {
            value ^= (262511243 + seedA ^ seedB) + depth;
            flags = StringResolver.ResolverFlags.ReflectionCaller | flags;
        }
        else if (callerType == null)
        {
            // Reached when there is no frame, no method, or a method without a declaring type; the
            // assembly of the next frame out then decides between a known and an unknown caller.
            if (IsFrameworkCaller(trace, frameIndex))
            {
                flags = StringResolver.ResolverFlags.KnownCaller | flags;
                value ^= ~-(-~~-~-~-~((seedA ^ -274599548) + seedB)) - depth;
            }
            else
            {
                value ^= -~-~~-(-~~(-262473753 - seedA ^ seedB));
                flags |= StringResolver.ResolverFlags.UnknownCaller;
            }
        }
        else
        {
            flags = StringResolver.ResolverFlags.KnownCaller | flags;
            value ^= ~-~-~-(-~~-~((274582084 ^ seedA) - seedB)) - depth;
        }
        callerChecksum += value;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static string Resolve(int id)
    {
        string value;
        lock (cache)
        {
            value = cache.Find(id);
            if (value != null)
            {
                return value;
            }
            return ResolveCore(id, true);
        }
    }

    /// <summary>
    /// Falls back to parsing FullName when GetName throws, so an exception from GetName does not
    /// reach the caller.
    /// </summary>
    private static System.Reflection.AssemblyName GetAssemblyName(System.Reflection.Assembly assembly)
    {
        try
        {
            return assembly.GetName();
        }
        catch
        {
            return new System.Reflection.AssemblyName(assembly.FullName);
        }
    }

    /// <summary>
    /// Turns an empty token into null, so callers test only for null to mean the assembly has no
    /// public key token.
    /// </summary>
    private static byte[] GetPublicKeyToken(System.Reflection.AssemblyName name)
    {
        byte[] token = name.GetPublicKeyToken();
        if (token != null && token.Length == 0)
        {
            token = null;
        }
        return token;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool IsFrameworkCaller(System.Diagnostics.StackTrace trace, int frameIndex)
    {
        System.Diagnostics.StackFrame frame = trace.GetFrame(frameIndex + 1);
        System.Reflection.Assembly assembly = frame != null ? frame.GetMethod()?.DeclaringType?.Assembly : null;
        if (assembly != null)
        {
            System.Reflection.AssemblyName name = GetAssemblyName(assembly);
            byte[] token = GetPublicKeyToken(name);
            if (token != null && token.Length == 8 && token[0] == 183 && token[7] == 137)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Int-keyed hash table with open addressing and linear probing; the slot count stays a power
    /// of two so hash &amp; (length - 1) picks the home slot, and a slot with a null value counts
    /// as empty.
    /// </summary>
    internal sealed class StringTable
    {
        private StringResolver.StringTable.StringEntry[] entries;

        private int count;

        public StringTable()
        {
            entries = new StringResolver.StringTable.StringEntry[16];
        }

        /// <summary>
        /// Doubles the requested capacity and rounds up to a power of two of at least 16, e.g. 28
        /// becomes 56, then 64 slots. If the doubled capacity is negative, or size overflows to a
        /// negative value while shifting, the table falls back to 16 slots.
        /// </summary>
        public StringTable(int capacity)
        {
            int size = 16;
            capacity <<= 1;
            for (; size < capacity && size > 0; size <<= 1)
            {
            }
            if (size < 0)
            {
                size = 16;
            }
            entries = new StringResolver.StringTable.StringEntry[size];
        }

        public int GetCount()
        {
            return count;
        }

        /// <summary>
        /// Doubles the slot array and reinserts each non-empty entry using its stored hash and the
        /// same probing; count is recomputed from the entries moved. If doubling overflows, the
        /// table keeps its current size.
        /// </summary>
        private void Grow()
        {
            int index;
            int i;
            int newLength;
            StringResolver.StringTable.StringEntry[] newEntries;
            StringResolver.StringTable.StringEntry[] oldEntries = entries;
            int newCount;
            int oldLength = oldEntries.Length;
            newLength = oldLength * 2;
            if (newLength <= 0)
            {
                return;
            }
            newEntries = new StringResolver.StringTable.StringEntry[newLength];
            newCount = 0;
            for (i = 0; i < oldLength; i++)
            {
                string value = oldEntries[i].value;
                if (value != null)
                {
                    int hash = oldEntries[i].hash;
                    // The stored hash is reused, so strings are not hashed again; the larger mask
                    // simply takes one more low bit of it.
                    index = hash & newLength - 1;
                    while (true)
                    {
                        if (newEntries[index].value == null)
                        {
                            newEntries[index].value = value;
                            newEntries[index].hash = hash;
                            newCount++;
                            break;
                        }
                        index++;
                        if (index >= newLength)
                        {
                            index = 0;
                        }
                    }
                }
            }
            entries = newEntries;
            count = newCount;
        }

        /// <summary>
        /// Probes from the home slot until it meets the same hash or an empty slot, returning null
        /// on a miss; the loop ends because Store grows the table before more than half its slots
        /// are used.
        /// </summary>
        public string Find(int hash)
        {
            StringResolver.StringTable.StringEntry[] table = entries;
            int length = table.Length;
            int index = hash & length - 1;
            string result = null;
            while (true)
            {
                if (table[index].hash == hash)
                {
                    result = table[index].value;
                    break;
                }
                if (table[index].value == null)
                {
                    break;
                }
                index++;
                if (index >= length)
                {
                    index = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Overwrites the value when the hash is already present; otherwise fills the first empty
        /// slot and grows once count exceeds half the slot count, e.g. with 64 slots the 33rd
        /// distinct hash triggers Grow.
        /// </summary>
        public void Store(int hash, string value)
        {
            int index;
            StringResolver.StringTable.StringEntry[] table = entries;
            int length = table.Length;
            bool isEmpty;
            int threshold = length >> 1;
            index = hash & length - 1;
            while (true)
            {
                int existingHash = table[index].hash;
                isEmpty = table[index].value == null;
                // The non-short-circuit | evaluates both tests; either a matching key or an empty
                // slot ends the probe.
                if (existingHash == hash | isEmpty)
                {
                    table[index].value = value;
                    if (isEmpty)
                    {
                        table[index].hash = hash;
                        count++;
                        if (count > threshold)
                        {
                            Grow();
                        }
                        return;
                    }
                    return;
                }
                index++;
                if (index >= length)
                {
                    index = 0;
                }
            }
        }

        internal struct StringEntry
        {
            public int hash;

            public string value;
        }
    }

    /// <summary>
    /// Little-endian reader over a stream, using a 4-byte scratch buffer for fixed-size reads.
    /// </summary>
    private sealed class BinaryStreamReader
    {
        private System.IO.Stream stream;

        private byte[] buffer;

        public BinaryStreamReader(System.IO.Stream stream)
        {
            this.stream = stream;
            buffer = new byte[4];
        }

        public System.IO.Stream BaseStream()
        {
            return stream;
        }

        public short ReadInt16()
        {
            FillBuffer(2);
            // Assembles the bytes low first: bytes 0x34 then 0x12 give 0x1234.
            return (short)(buffer[0] | buffer[1] << 8);
        }

        public int ReadInt32()
        {
            FillBuffer(4);
            return buffer[0] | buffer[1] << 8 | buffer[2] << 16 | buffer[3] << 24;
        }

        private void ThrowEndOfStream()
        {
            throw new System.IO.EndOfStreamException();
        }

        /// <summary>
        /// Reads exactly count bytes, at most 4 because that is the buffer size, looping over
        /// partial reads and throwing EndOfStreamException if the stream ends first; a one-byte
        /// read uses ReadByte instead.
        /// </summary>
        private void FillBuffer(int count)
        {
            int offset = 0;
            int read = 0;
            if (count == 1)
            {
                read = stream.ReadByte();
                if (read == -1)
                {
                    ThrowEndOfStream();
                }
                buffer[0] = (byte)read;
                return;
            }
            do
            {
                read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    ThrowEndOfStream();
                }
                offset += read;
            }
            while (offset < count);
        }

        /// <summary>
        /// Clears the fields before closing, so a second Close does nothing and later reads fail
        /// instead of using a closed stream.
        /// </summary>
        public void Close()
        {
            System.IO.Stream current = stream;
            stream = null;
            if (current != null)
            {
                current.Close();
            }
            buffer = null;
        }

        /// <summary>
        /// Unlike FillBuffer, stops quietly at end of stream and returns a shorter array holding
        /// only the bytes read; a negative count throws ArgumentOutOfRangeException.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            if (count < 0)
            {
                throw new System.ArgumentOutOfRangeException();
            }
            byte[] result = new byte[count];
            int total = 0;
            do
            {
                // count is reduced after each read, so it always holds the number of bytes still
                // wanted at offset total.
                int read = stream.Read(result, total, count);
                if (read == 0)
                {
                    break;
                }
                total += read;
                count -= read;
            }
            while (count > 0);
            if (total != result.Length)
            {
                byte[] trimmed = new byte[total];
                System.Buffer.BlockCopy(result, 0, trimmed, 0, total);
                result = trimmed;
            }
            return result;
        }
    }
}
