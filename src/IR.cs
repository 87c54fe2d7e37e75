/*
 * Turns objects into a flat byte layout by reflecting over their public writable properties, and
 * packs lists of byte blocks into length-prefixed buffers. Serialize first runs GetSize to get the
 * exact byte count, allocates once, then lets SerializeInit write into that buffer. Deserialize
 * reads the same layout back through DeserializeInit, so the three property walks must stay in
 * step, branch for branch. Numbers use the machine's byte order, strings and arrays carry a 4-byte
 * length prefix, and nested class values carry a 1-byte present flag. Pack and UnPack add per-item
 * length prefixes and an optional self-inverse byte shuffle, Reverse_v2.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.Serialization;
using System.Reflection;

namespace IRPack
{
    /// <summary>
    /// Every member is static; the only state the walks share is the running index passed by ref
    /// through the recursion.
    /// </summary>
    public class IR
    {
        /// <summary>
        /// Writes obj's properties into result starting at index and leaves index just past the
        /// last byte written, recursing into nested classes, structs and object arrays with the
        /// same index. result must be at least as long as GetSize reports, or a Slice or indexer
        /// throws. GetProperties also returns public static properties, so writable static ones are
        /// written too.
        /// </summary>
        private static void SerializeInit<T>(in T obj, Span<byte> result, ref int index)
        {
            var properties = obj.GetType().GetProperties();
            foreach (PropertyInfo p in properties)
            {
                // The same filter appears in GetSize and DeserializeInit: read-only properties,
                // IgnoreDataMember ones and those whose type is a non-public top-level type take
                // no bytes. Changing it in only one place shifts every later field.
                if (p.GetCustomAttribute(typeof(IgnoreDataMemberAttribute)) == null && p.CanWrite && !p.PropertyType.IsNotPublic)
                {
                    var tempType = p.PropertyType;

                    object? raw_value = p.GetValue(obj);
                    Span<byte> value_bytes = null;

                    // Fixed-size values become their machine-order bytes: an sbyte -1 becomes
                    // 0xFF, an enum becomes one byte (Convert.ToByte throws OverflowException
                    // outside 0..255), a decimal becomes the 16 bytes of its four GetBits ints,
                    // and DateTime and TimeSpan become their 8-byte Ticks, so DateTime.Kind is not
                    // kept.
                    if (tempType == typeof(byte) || tempType == typeof(sbyte)) { value_bytes = new byte[] { raw_value is sbyte sb ? (byte)sb : (byte)raw_value }; }
                    else if (p.PropertyType.IsEnum) { value_bytes = new byte[] { Convert.ToByte(raw_value) }; }
                    else if (tempType == typeof(bool)) { value_bytes = BitConverter.GetBytes((bool)raw_value); }
                    else if (tempType == typeof(char)) { value_bytes = BitConverter.GetBytes((char)raw_value); }
                    else if (tempType == typeof(short)) { value_bytes = BitConverter.GetBytes((short)raw_value); }
                    else if (tempType == typeof(ushort)) { value_bytes = BitConverter.GetBytes((ushort)raw_value); }
                    else if (tempType == typeof(int)) { value_bytes = BitConverter.GetBytes((int)raw_value); }
                    else if (tempType == typeof(uint)) { value_bytes = BitConverter.GetBytes((uint)raw_value); }
                    else if (tempType == typeof(long)) { value_bytes = BitConverter.GetBytes((long)raw_value); }
                    else if (tempType == typeof(ulong)) { value_bytes = BitConverter.GetBytes((ulong)raw_value); }
                    else if (tempType == typeof(decimal)) { value_bytes = MemoryMarshal.AsBytes(decimal.GetBits((decimal)raw_value).AsSpan()); }
                    else if (tempType == typeof(float)) { value_bytes = BitConverter.GetBytes((float)raw_value); }
                    else if (tempType == typeof(double)) { value_bytes = BitConverter.GetBytes((double)raw_value); }
                    else if (tempType == typeof(Guid)) { value_bytes = ((Guid)raw_value).ToByteArray(); }
                    else if (tempType == typeof(DateTime)) { value_bytes = BitConverter.GetBytes(((DateTime)raw_value).Ticks); }
                    else if (tempType == typeof(TimeSpan)) { value_bytes = BitConverter.GetBytes(((TimeSpan)raw_value).Ticks); }
                    else if (tempType == typeof(string))
                    {
                        // A string is a 4-byte UTF-8 byte count and then the bytes, so "ab" is 02
                        // 00 00 00 61 62 on a little-endian machine. A null string writes a count
                        // of 0, the same as an empty one. The count is written here and the bytes
                        // are appended after the branch chain.
                        if (raw_value is string s)
                        {
                            value_bytes = Encoding.UTF8.GetBytes(s);
                            BitConverter.GetBytes(value_bytes.Length).AsSpan().CopyTo(result.Slice(index));
                        }
                        else
                        {
                            BitConverter.GetBytes(0).AsSpan().CopyTo(result.Slice(index));
                        }
                        index += 4;
                    }
                    else if (tempType.IsArray)
                    {
                        // is_class marks arrays whose elements are written one by one. For those
                        // the prefix is the element count. For the primitive arrays it is the byte
                        // count, so int[]{1,2,3} gets a prefix of 12.
                        bool is_class = false;
                        if (raw_value != null)
                        {
                            // An sbyte[] passes the (byte[]) cast because the runtime lets
                            // same-size signed and unsigned integer arrays stand for each other;
                            // the short, int and long pairs below rely on the same rule.
                            // MemoryMarshal.AsBytes views the array's memory without copying it.
                            if (tempType == typeof(byte[]) || tempType == typeof(sbyte[])) { value_bytes = (byte[])raw_value; }
                            else if (tempType == typeof(char[])) { value_bytes = MemoryMarshal.AsBytes(((char[])raw_value).AsSpan()); }
                            else if (tempType == typeof(short[]) || tempType == typeof(ushort[])) { value_bytes = MemoryMarshal.AsBytes(((short[])raw_value).AsSpan()); }
                            else if (tempType == typeof(int[]) || tempType == typeof(uint[])) { value_bytes = MemoryMarshal.AsBytes(((int[])raw_value).AsSpan()); }
                            else if (tempType == typeof(long[]) || tempType == typeof(ulong[])) { value_bytes = MemoryMarshal.AsBytes(((long[])raw_value).AsSpan()); }
                            else if (tempType == typeof(float[])) { value_bytes = MemoryMarshal.AsBytes(((float[])raw_value).AsSpan()); }
                            else if (tempType == typeof(double[])) { value_bytes = MemoryMarshal.AsBytes(((double[])raw_value).AsSpan()); }
                            else if (tempType == typeof(Guid[])) { value_bytes = MemoryMarshal.AsBytes(((Guid[])raw_value).AsSpan()); }
                            else { is_class = true; BitConverter.GetBytes(((Array)raw_value).Length).AsSpan().CopyTo(result.Slice(index)); }
                            if (!is_class) { BitConverter.GetBytes(value_bytes.Length).AsSpan().CopyTo(result.Slice(index)); }
                        }
                        else
                        {
                            // A null array writes a count of 0, which DeserializeInit reads as
                            // leave-unset, so null and empty arrays look alike on the wire.
                            BitConverter.GetBytes(0).AsSpan().CopyTo(result.Slice(index));
                        }
                        index += 4;

                        if (is_class)
                        {
                            // Each element gets a 1-byte flag, 0 for null, followed by the
                            // element's own properties inline; GetSize counts the same 1 plus size
                            // per element.
                            foreach (var raw_value2 in (Array)raw_value)
                            {
                                result[index] = (byte)((raw_value2 != null) ? 1 : 0);
                                index += 1;
                                if (raw_value2 != null) { SerializeInit(raw_value2, result, ref index); }
                            }
                        }
                    }
                    else if (p.PropertyType.IsClass)
                    {
                        // A nested class is a presence flag and then its properties, with no
                        // length. The reader finds where it ends only by walking the same type.
                        result[index] = (byte)((raw_value != null) ? 1 : 0);
                        index += 1;
                        if (raw_value != null) { SerializeInit(raw_value, result, ref index); }
                    }
                    else if (p.PropertyType.IsValueType && !p.PropertyType.IsPrimitive)
                    {
                        // Non-primitive structs carry no flag since they cannot be null; their
                        // properties are written inline from the boxed value.
                        SerializeInit(raw_value, result, ref index);
                    }

                    // The payload is appended after the branch chain, so any length prefix written
                    // above comes first; for strings and arrays index already points past that
                    // prefix.
                    if (value_bytes != null)
                    {
                        value_bytes.CopyTo(result.Slice(index));
                        index += value_bytes.Length;
                    }
                }
            }
        }

        /// <summary>
        /// GetSize fixes the exact length first, which is why the buffer can start uninitialized;
        /// this holds only while GetSize and SerializeInit count the same bytes. For example, an
        /// object with an int and the string "ab" sizes to 4 + 4 + 2 = 10. obj must be non-null
        /// because GetType is called on it.
        /// </summary>
        public static byte[] Serialize<T>(in T obj)
        {
            int length = 0;
            int index = 0;
            GetSize(obj, ref length);
            byte[] result = GC.AllocateUninitializedArray<byte>(length);
            SerializeInit(obj, result, ref index);
            return result;
        }

        /// <summary>
        /// Fills r's properties from arr starting at index, in the order SerializeInit wrote them,
        /// and leaves index after the consumed bytes. r is a reference or a box, so a nested struct
        /// is changed in place through reflection. A read past the end of arr throws from
        /// MemoryMarshal.Read or Slice.
        /// </summary>
        private static void DeserializeInit(object r, ReadOnlySpan<byte> arr, ref int index)
        {
            var properties = r.GetType().GetProperties();
            foreach (PropertyInfo p in properties)
            {
                if (p.GetCustomAttribute(typeof(IgnoreDataMemberAttribute)) == null && p.CanWrite && !p.PropertyType.IsNotPublic)
                {
                    var tempType = p.PropertyType;
                    if (tempType == typeof(byte) || tempType == typeof(sbyte))
                    {
                        // Each branch boxes its own type, so an sbyte property receives an sbyte
                        // and a byte property a byte; SetValue rejects a boxed value of the other
                        // type.
                        p.SetValue(r, tempType == typeof(sbyte) ? (sbyte)arr[index] : arr[index]);
                        index += 1;
                    }
                    else if (p.PropertyType.IsEnum)
                    {
                        // Enum.ToObject rebuilds the enum from its single stored byte.
                        p.SetValue(r, Enum.ToObject(tempType, arr[index]));
                        index += 1;
                    }
                    else if (tempType == typeof(bool))
                    {
                        p.SetValue(r, MemoryMarshal.Read<bool>(arr.Slice(index)));
                        index += 1;
                    }
                    else if (tempType == typeof(char))
                    {
                        p.SetValue(r, MemoryMarshal.Read<char>(arr.Slice(index)));
                        index += 2;
                    }
                    else if (tempType == typeof(short))
                    {
                        p.SetValue(r, MemoryMarshal.Read<short>(arr.Slice(index)));
                        index += 2;
                    }
                    else if (tempType == typeof(ushort))
                    {
                        p.SetValue(r, MemoryMarshal.Read<ushort>(arr.Slice(index)));
                        index += 2;
                    }
                    else if (tempType == typeof(int))
                    {
                        p.SetValue(r, MemoryMarshal.Read<int>(arr.Slice(index)));
                        index += 4;
                    }
                    else if (tempType == typeof(uint))
                    {
                        p.SetValue(r, MemoryMarshal.Read<uint>(arr.Slice(index)));
                        index += 4;
                    }
                    else if (tempType == typeof(long))
                    {
                        p.SetValue(r, MemoryMarshal.Read<long>(arr.Slice(index)));
                        index += 8;
                    }
                    else if (tempType == typeof(ulong))
                    {
                        p.SetValue(r, MemoryMarshal.Read<ulong>(arr.Slice(index)));
                        index += 8;
                    }
                    else if (tempType == typeof(decimal))
                    {
                        // Rebuilds the decimal from the four ints GetBits produced; this
                        // constructor throws ArgumentException if the flags int is not valid.
                        p.SetValue(r, new decimal(MemoryMarshal.Cast<byte, int>(arr.Slice(index, 16))));
                        index += 16;
                    }
                    else if (tempType == typeof(float))
                    {
                        p.SetValue(r, MemoryMarshal.Read<float>(arr.Slice(index)));
                        index += 4;
                    }
                    else if (tempType == typeof(double))
                    {
                        p.SetValue(r, MemoryMarshal.Read<double>(arr.Slice(index)));
                        index += 8;
                    }
                    else if (tempType == typeof(DateTime))
                    {
                        // Only ticks were stored, so the result has DateTimeKind.Unspecified.
                        p.SetValue(r, new DateTime(MemoryMarshal.Read<long>(arr.Slice(index))));
                        index += 8;
                    }
                    else if (tempType == typeof(TimeSpan))
                    {
                        p.SetValue(r, TimeSpan.FromTicks(MemoryMarshal.Read<long>(arr.Slice(index))));
                        index += 8;
                    }
                    else if (tempType == typeof(Guid))
                    {
                        p.SetValue(r, MemoryMarshal.Read<Guid>(arr.Slice(index, 16)));
                        index += 16;
                    }
                    else if (tempType == typeof(string))
                    {
                        // A count of 0 or less leaves the property as the new object set it, which
                        // is how both null and "" come back.
                        int arr_len = MemoryMarshal.Read<int>(arr.Slice(index));
                        index += 4;
                        if (arr_len > 0)
                        {
                            p.SetValue(r, Encoding.UTF8.GetString(arr.Slice(index, arr_len)));
                            index += arr_len;
                        }
                    }
                    else if (tempType.IsArray)
                    {
                        int arr_len = MemoryMarshal.Read<int>(arr.Slice(index));
                        index += 4;
                        // For byte-counted arrays this is an exact bound. For object arrays it
                        // holds because each element needs at least its flag byte. Either way it
                        // stops a bad count from allocating a huge array.
                        if (arr_len > arr.Length - index) { throw new ArgumentOutOfRangeException(nameof(arr)); }
                        if (arr_len > 0)
                        {
                            bool is_class = false;
                            Span<byte> array = null;
                            // The element count is the byte count divided by the element size, so
                            // a prefix of 12 for int[] gives 3 ints. The array is assigned to the
                            // property first and filled through its byte view after the branch
                            // chain.
                            if (tempType == typeof(byte[]) || tempType == typeof(sbyte[])) { byte[] a = GC.AllocateUninitializedArray<byte>(arr_len); p.SetValue(r, a); array = a; }
                            else if (tempType == typeof(char[])) { char[] a = GC.AllocateUninitializedArray<char>(arr_len / 2); p.SetValue(r, a); array = MemoryMarshal.AsBytes(a.AsSpan()); }
                            else if (tempType == typeof(short[]) || tempType == typeof(ushort[])) { short[] a = GC.AllocateUninitializedArray<short>(arr_len / 2); p.SetValue(r, a); array = MemoryMarshal.AsBytes(a.AsSpan()); }
                            else if (tempType == typeof(int[]) || tempType == typeof(uint[])) { int[] a = GC.AllocateUninitializedArray<int>(arr_len / 4); p.SetValue(r, a); array = MemoryMarshal.AsBytes(a.AsSpan()); }
                            else if (tempType == typeof(long[]) || tempType == typeof(ulong[])) { long[] a = GC.AllocateUninitializedArray<long>(arr_len / 8); p.SetValue(r, a); array = MemoryMarshal.AsBytes(a.AsSpan()); }
                            else if (tempType == typeof(float[])) { float[] a = GC.AllocateUninitializedArray<float>(arr_len / 4); p.SetValue(r, a); array = MemoryMarshal.AsBytes(a.AsSpan()); }
                            else if (tempType == typeof(double[])) { double[] a = GC.AllocateUninitializedArray<double>(arr_len / 8); p.SetValue(r, a); array = MemoryMarshal.AsBytes(a.AsSpan()); }
                            else if (tempType == typeof(Guid[])) { Guid[] a = GC.AllocateUninitializedArray<Guid>(arr_len / 16); p.SetValue(r, a); array = MemoryMarshal.AsBytes(a.AsSpan()); }
                            else
                            {
                                is_class = true;
                                // Here arr_len is the element count. Slots with flag 0 stay null;
                                // the others get a fresh instance of the element type, which needs
                                // a parameterless constructor.
                                var tmp_arr = Array.CreateInstance(p.PropertyType.GetElementType(), arr_len);
                                p.SetValue(r, tmp_arr);
                                for (int i = 0; i < arr_len; i++)
                                {
                                    byte flag = arr[index];
                                    index += 1;
                                    if (flag != 0)
                                    {
                                        var obj2 = Activator.CreateInstance(p.PropertyType.GetElementType());
                                        DeserializeInit(obj2, arr, ref index);
                                        tmp_arr.SetValue(obj2, i);
                                    }
                                }
                            }
                            if (!is_class)
                            {
                                // Copies the raw bytes straight into the new array's memory, in
                                // machine byte order.
                                arr.Slice(index, arr_len).CopyTo(array);
                                index += arr_len;
                            }
                        }
                    }
                    else if (p.PropertyType.IsClass)
                    {
                        byte flag = arr[index];
                        index += 1;
                        if (flag != 0)
                        {
                            // The nested object can be assigned before it is filled because it is
                            // a reference, so the property sees the filled object.
                            object? obj2 = Activator.CreateInstance(p.PropertyType);
                            p.SetValue(r, obj2);
                            DeserializeInit(obj2, arr, ref index);
                        }
                    }
                    else if (p.PropertyType.IsValueType && !p.PropertyType.IsPrimitive)
                    {
                        // The struct is filled while boxed and assigned afterwards. Assigning
                        // first would store a copy of the default value and lose the fields set
                        // later.
                        var obj2 = Activator.CreateInstance(p.PropertyType);
                        DeserializeInit(obj2, arr, ref index);
                        p.SetValue(r, obj2);
                    }
                }
            }
        }

        /// <summary>
        /// T needs a public parameterless constructor. Bytes left over after the walk are ignored.
        /// </summary>
        public static T Deserialize<T>(ReadOnlySpan<byte> arr) where T : new()
        {
            int index = 0;
            object r = new T();
            DeserializeInit(r, arr, ref index);
            return (T)r;
        }

        /// <summary>
        /// Adds to sum the byte count SerializeInit will write for obj, branch for branch: fixed
        /// sizes by type, 4 for each string or array prefix even when null, 1 flag per nested class
        /// or array element plus its own size, and struct sizes inline.
        /// </summary>
        private static void GetSize(object obj, ref int sum)
        {
            var properties = obj.GetType().GetProperties();
            foreach (PropertyInfo p in properties)
            {
                if (p.GetCustomAttribute(typeof(IgnoreDataMemberAttribute)) == null && p.CanWrite && !p.PropertyType.IsNotPublic)
                {
                    var tempType = p.PropertyType;
                    if (tempType == typeof(byte) || tempType == typeof(sbyte) || tempType == typeof(bool) || p.PropertyType.IsEnum) { sum += 1; }
                    else if (tempType == typeof(short) || tempType == typeof(ushort) || tempType == typeof(char)) { sum += 2; }
                    else if (tempType == typeof(int) || tempType == typeof(uint) || tempType == typeof(float)) { sum += 4; }
                    else if (tempType == typeof(long) || tempType == typeof(ulong) || tempType == typeof(DateTime) || tempType == typeof(TimeSpan) || tempType == typeof(double)) { sum += 8; }
                    else if (tempType == typeof(Guid) || tempType == typeof(decimal)) { sum += 16; }
                    else if (tempType == typeof(string)) { if (p.GetValue(obj) is string s) { sum += Encoding.UTF8.GetByteCount(s); } sum += 4; }
                    else if (tempType.IsArray)
                    {
                        // A null array adds only the 4-byte prefix counted below.
                        var array = p.GetValue(obj);
                        if (array != null)
                        {
                            if (tempType == typeof(byte[]) || tempType == typeof(sbyte[])) { sum += ((byte[])array).Length; }
                            else if (tempType == typeof(char[])) { sum += ((char[])array).Length * 2; }
                            else if (tempType == typeof(short[]) || tempType == typeof(ushort[])) { sum += ((short[])array).Length * 2; }
                            else if (tempType == typeof(int[]) || tempType == typeof(uint[])) { sum += ((int[])array).Length * 4; }
                            else if (tempType == typeof(long[]) || tempType == typeof(ulong[])) { sum += ((long[])array).Length * 8; }
                            else if (tempType == typeof(float[])) { sum += ((float[])array).Length * 4; }
                            else if (tempType == typeof(double[])) { sum += ((double[])array).Length * 8; }
                            else if (tempType == typeof(Guid[])) { sum += ((Guid[])array).Length * 16; }
                            else
                            {
                                foreach (var obj2 in (Array)array)
                                {
                                    sum += 1;
                                    if (obj2 != null) { GetSize(obj2, ref sum); }
                                }
                            }
                        }
                        sum += 4;
                    }
                    else if (p.PropertyType.IsClass)
                    {
                        var tmp_value = p.GetValue(obj);
                        sum += 1;
                        if (tmp_value != null) { GetSize(tmp_value, ref sum); }
                    }
                    else if (p.PropertyType.IsValueType && !p.PropertyType.IsPrimitive)
                    {
                        GetSize(p.GetValue(obj), ref sum);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps the first half with the second half byte for byte while subtracting 128 from each
        /// byte, wrapping mod 256. Subtracting 128 twice is a full wrap, so running it twice
        /// restores the input; that is how Pack and UnPack undo each other. For example, 01 02 03
        /// 04 becomes 83 84 81 82 and then 01 02 03 04 again. In an odd length the last byte is
        /// left alone.
        /// </summary>
        public static void Reverse_v2(Span<byte> arr)
        {
            int len = arr.Length / 2;
            for (int i = 0; i < len; i++)
            {
                byte tmp = arr[i];
                // The byte cast wraps the result, so 0x03 - 128 = -125 is stored as 0x83.
                arr[i] = (byte)(arr[len + i] - 128);
                arr[len + i] = (byte)(tmp - 128);
            }
        }

        /// <summary>
        /// Does the same half swap without the shift and is also its own inverse; 01 02 03 04 05
        /// becomes 03 04 01 02 05.
        /// </summary>
        public static void Reverse(Span<byte> arr)
        {
            int len = arr.Length / 2;
            for (int i = 0; i < len; i++)
            {
                byte tmp = arr[i];
                arr[i] = arr[len + i];
                arr[len + i] = tmp;
            }
        }

        /// <summary>
        /// 高级打包，把 List<byte[]> 打包成 byte[]
        /// </summary>
        public static byte[] Pack(List<byte[]> _list, bool encrypt = true)
        {
            // A null or empty list yields null rather than an empty array. Each item becomes a
            // 4-byte length in machine order followed by its bytes, so items of 3 and 0 bytes give
            // 4 + 3 + 4 = 11 bytes.
            if (_list == null || _list.Count == 0) { return null; }

            // Summing all sizes first allows one allocation; a null item throws
            // NullReferenceException here.
            var len = _list.Count * 4;
            foreach (var item in _list)
            {
                len += item.Length;
            }
            var data = GC.AllocateUninitializedArray<byte>(len);
            Span<byte> data_span = data;
            int index = 0;

            foreach (var item in _list)
            {
                Span<byte> item_span = item;
                BitConverter.GetBytes(item_span.Length).CopyTo(data_span.Slice(index));
                index += 4;
                item_span.CopyTo(data_span.Slice(index));
                // Shuffles the copy inside data, not the caller's arrays, and never the length
                // prefix.
                if (encrypt) { Reverse_v2(data_span.Slice(index, item_span.Length)); }
                index += item_span.Length;
            }

            return data;
        }

        /// <summary>
        /// 高级解包，把 byte[] 解包为 List<byte[]>
        /// </summary>
        public static List<byte[]> UnPack(Span<byte> _pack, bool decrypt = true)
        {
            // A null byte[] converts to an empty span, so it fails both tests and returns null.
            // Under 5 bytes there is no room for a prefix and one byte, so a pack of a single
            // empty item also returns null.
            if (_pack == null || _pack.Length < 5) { return null; }

            List<byte[]> list = new List<byte[]>();
            var len = _pack.Length;
            int index = 0;

            while (index < len)
            {
                // MemoryMarshal.Read throws if fewer than 4 bytes remain. The check below rejects
                // negative or overlong lengths before anything is allocated.
                int item_len = MemoryMarshal.Read<int>(_pack.Slice(index));
                index += 4;
                if (item_len < 0 || item_len > len - index) { throw new ArgumentOutOfRangeException(nameof(_pack)); }
                var item = GC.AllocateUninitializedArray<byte>(item_len);
                _pack.Slice(index, item_len).CopyTo(item);
                index += item_len;
                // The copy is decoded, so _pack stays as received.
                if (decrypt) { Reverse_v2(item); }
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// 高级解包，把 Memory<byte> 解包为 List<Memory<byte>>
        /// </summary>
        public static List<Memory<byte>> UnPackWithoutCopy(Memory<byte> _pack, bool decrypt = true)
        {
            // Items are slices of _pack, not copies. With decrypt they are unshuffled in place, so
            // _pack itself changes, and a second call on the same buffer would shuffle them back.
            if (_pack.Length < 5) { return null; }

            List<Memory<byte>> list = new List<Memory<byte>>();
            var len = _pack.Length;
            int index = 0;

            while (index < len)
            {
                int item_len = MemoryMarshal.Read<int>(_pack.Slice(index).Span);
                index += 4;
                if (item_len < 0 || item_len > len - index) { throw new ArgumentOutOfRangeException(nameof(_pack)); }
                Memory<byte> item = _pack.Slice(index, item_len);
                index += item_len;
                if (decrypt) { Reverse_v2(item.Span); }
                list.Add(item);
            }

            return list;
        }
    }
}
