/*
 * Packs values into a byte buffer at bit granularity and reads them back, with a table of
 * Serializer objects keyed by type deciding how each value is encoded. A stream is either writing,
 * growing its own buffer from one byte, or reading, wrapping an array the caller supplies. Every
 * read and write shares one bit cursor, so values must be read back in exactly the order and with
 * the bit counts they were written. Each Write, Read or Peek call picks a serializer through
 * GetSerializer, which checks this stream's custom serializers before the static built-in table.
 * Fixed-width serializers go through ToByteArray, FromByteArray and the bit copier, while
 * composite ones override Write and Read to emit length prefixes, type tags and nested values by
 * calling back into the stream. Engine objects such as game objects, components and RPCs are
 * encoded by serializers that hold a Scene and turn references into network ids, either resolved
 * at once or kept as deferred references.
 */
namespace Ixtarex.Engine {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Reflection;

    /// <summary>
    /// Owns one buffer and one bit cursor, and the same instance is passed to every serializer
    /// call, so nested values continue at the cursor the previous value left.
    /// </summary>
    public class BitStream {
        #region Properties

        /// <summary>
        /// Backing bytes, filled from the least significant bit of each byte upward. In writing
        /// mode its length is capacity rather than content, and Pack trims it to the bits actually
        /// written.
        /// </summary>
        private byte[] streamBuffer;
        /// <summary>
        /// Cursor measured in bits, not bytes: the byte index is bufferPosition / 8 and the bit
        /// within that byte is bufferPosition % 8. Reads and writes keep it at or below
        /// streamBuffer.Length * 8.
        /// </summary>
        private int bufferPosition;

        /// <summary>
        /// true if we open stream in writting mode
        /// </summary>
        public bool IsWriting { get; private set; }
        /// <summary>
        /// Test if buffer is empty
        /// </summary>
        public bool Empty { get { return bufferPosition == 0; } }

        /// <summary>
        /// Per-stream serializers consulted before the built-in table. An entry here overrides the
        /// built-in one for the same type, and also covers subclasses reached through
        /// GetSerializer's walk up the base types.
        /// </summary>
        public Dictionary<Type, Serializer> CustomSerializers { get; private set; }

        #endregion //Properties

        #region Constructor

        /// <summary>
        /// Writing mode with its own empty custom table, so only built-in types can be written
        /// until serializers are added to CustomSerializers.
        /// </summary>
        public BitStream() {
            CustomSerializers = new Dictionary<Type, Serializer>();
            OpenStream();
        }
        /// <summary>
        /// Stores the caller's dictionary itself, so serializers added to it later are seen by this
        /// stream, and several streams can share one table.
        /// </summary>
        public BitStream(Dictionary<Type, Serializer> serializers) {
            this.CustomSerializers = serializers;
            OpenStream();
        }

        /// <summary>
        /// Reading mode over the caller's array, used in place. With no custom serializers only
        /// built-in types can be read.
        /// </summary>
        public BitStream(byte[] buffer) {
            CustomSerializers = new Dictionary<Type, Serializer>();
            OpenStream(buffer);
        }

        /// <summary>
        /// Constructor to open a BitStream on reading mode with pre-existing buffer
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="serializers"></param>
        public BitStream(byte[] buffer, Dictionary<Type, Serializer> serializers) {
            // Keeps the caller's dictionary reference, as the writing-mode overload does.
            CustomSerializers = serializers;
            OpenStream(buffer);
        }

        #endregion //Constructor

        #region Stream_Member_Function

        /// <summary>
        /// Switching to reading drops any earlier buffer and resets the cursor to bit 0 of the
        /// given array.
        /// </summary>
        public void OpenStream(byte[] buffer) {
            IsWriting = false;
            streamBuffer = buffer;
            bufferPosition = 0;
        }

        //open stream in writting mode
        public void OpenStream() {
            // A one-byte start. WriteBits grows it on demand, so the initial size only affects how
            // soon the first resize happens.
            streamBuffer = new byte[1];
            bufferPosition = 0;
            IsWriting = true;
        }

        /// <summary>
        /// Trims the buffer to the whole bytes that cover every written bit and returns that same
        /// array.
        /// </summary>
        public byte [] Pack() {
            // Rounds bits up to bytes: 13 bits written gives (13 + 7) / 8 = 2 bytes, with the top
            // three bits of the second byte left zero. Zero bits gives an empty array.
            Array.Resize( ref streamBuffer, (bufferPosition + 7)/8);
            return streamBuffer;
        }

        #endregion //Stream_Member_Function

        #region Input/Output

        #region Write

        /// <summary>
        /// Encodes with the serializer found for the given type rather than the value's runtime
        /// type, which lets a caller choose a base type's encoding.
        /// </summary>
        public void Write(object value, Type type) {
            GetSerializer(type).Write(this, value);
        }
        /// <summary>
        /// bits overrides the serializer's DefaultBitSize. For byte-array based serializers only
        /// the lowest bits of the BitConverter bytes are copied; an int written with 10 bits keeps
        /// bits 0 to 9 of its first two bytes.
        /// </summary>
        public void Write(object value, Type type, int bits) {
            GetSerializer(type).Write(this, value, bits);
        }

        /// <summary>
        /// Uses the runtime type, so a boxed enum goes through the int serializer, and a null value
        /// throws from GetType before any bits are written.
        /// </summary>
        public void Write(object value) {
            Write(value, value.GetType());
        }
        /// <summary>
        /// The width is not written to the stream, so the reader has to pass the same bit count.
        /// </summary>
        public void Write(object value, int bits) {
            Write(value, value.GetType(), bits);
        }

        #endregion

        #region Read

        /// <summary>
        /// Returns a boxed value; the serializer's Read advances the cursor by however many bits it
        /// consumed.
        /// </summary>
        public object Read(Type type) {
            return GetSerializer(type).Read(this, type);
        }
        /// <summary>
        /// bits must match the count the writer used. A fixed-width read fills a zeroed array
        /// MaxBitSize bits wide, so the unwritten high bits are zero: an int -1 written in 10 bits
        /// comes back as 1023.
        /// </summary>
        public object Read(Type type, int bits) {
            return GetSerializer(type).Read(this, type, bits);
        }

        /// <summary>
        /// Decodes at the cursor; the cursor stays put only for serializers that use the base
        /// PeekBits path.
        /// </summary>
        public object Peek(Type type) {
            return GetSerializer(type).Peek(this, type);
        }
        public object Peek(Type type, int bits) {
            return GetSerializer(type).Peek(this, type, bits);
        }

        /// <summary>
        /// Casts the boxed result to T; for a custom type this is whatever object the registered
        /// serializer's Read returns.
        /// </summary>
        public T Read<T>() {
            return (T)Read(typeof(T));
        }
        public T Read<T>(int bits) {
            return (T)Read(typeof(T), bits);
        }

        public T Peek<T>() {
            return (T)Peek(typeof(T));
        }
        public T Peek<T>(int bits) {
            return (T)Peek(typeof(T), bits);
        }

        #endregion

        #endregion //Input/Output

        #region Buffer_Member_Function

        /// <summary>
        /// Bit offset, not byte offset.
        /// </summary>
        private int Tell() {
            return bufferPosition;
        }

        /// <summary>
        /// Moves the cursor to an absolute bit offset with no bounds check; a later CanRead or
        /// CanWrite compares against the buffer length.
        /// </summary>
        private void Seek(int pos) {
            bufferPosition = pos;
        }

        /// <summary>
        /// Builds a byte mask of lenght consecutive one bits starting at bit begin. C# binds
        /// subtraction tighter than shift, so 0xff &gt;&gt; 8 - lenght means 0xff &gt;&gt; (8 -
        /// lenght): begin 2 and lenght 3 give 0x07 &lt;&lt; 2 = 0x1C. CopyBits only passes lenght
        /// from 1 to 8 with begin + lenght at most 8.
        /// </summary>
        private int GetMask(int begin, int lenght) {
            return ((0xff >> 8 - lenght) & 0xff) << begin;
        }

        /// <summary>
        /// Copies srcLen bits from src, starting at bit srcBegin of byte srcIndex, to dst, starting
        /// at bit dstBegin of byte dstIndex, least significant bit first. Bits are ORed in, so the
        /// destination range has to be zero beforehand; arrays from new and Array.Resize are
        /// zero-filled, and WriteBits only writes past the cursor.
        /// </summary>
        private void CopyBits(ref byte[] src, int srcIndex, int srcBegin, int srcLen, ref byte[] dst,
            int dstIndex, int dstBegin) {
            while (srcLen != 0) {
                // Each pass moves the largest run that stays inside one source byte and one
                // destination byte. With srcBegin 0, dstBegin 5 and srcLen 8, the first pass
                // copies min(8, 3, 8) = 3 bits into dst bits 5 to 7. The second copies the
                // remaining 5 bits, from src bits 3 to 7, into bits 0 to 4 of the next dst byte.
                int writtenLen = Math.Min(Math.Min(8 - srcBegin, 8 - dstBegin), srcLen);
                // Masks the run in the source byte, shifts it down to bit 0, then shifts it up to
                // the destination offset before ORing.
                dst[dstIndex] = (byte)(dst[dstIndex] | ((GetMask(srcBegin, writtenLen) & src[srcIndex]) >> srcBegin << dstBegin));
                srcLen -= writtenLen;
                // Carries whole bytes out of the bit offsets: when srcBegin reaches 8 the index
                // steps to the next byte and the offset wraps to 0. The destination offsets are
                // handled the same way below.
                srcBegin += writtenLen;
                srcIndex += srcBegin / 8;
                srcBegin %= 8;
                dstBegin += writtenLen;
                dstIndex += dstBegin / 8;
                dstBegin %= 8;
            }
        }

        /// <summary>
        /// Appends length bits from buffer at the cursor, first growing the backing array if they
        /// don't fit.
        /// </summary>
        private void WriteBits(byte[] buffer, int length) {
            if (!CanWrite(length)) { //resize stream
                // Grows once, to twice the old length plus the bytes needed. While the cursor is
                // within the buffer, that single step always fits: with a 1-byte buffer at bit 0
                // and a 32-bit write, bufferLength is 4 and the new size is (1 + 4) * 2 = 10
                // bytes.
                int bufferLength = (length + 7) / 8;
                Array.Resize<byte>(ref streamBuffer, (streamBuffer.Length + bufferLength) * 2);
            }

            // The destination byte and bit come from splitting the bit cursor; the cursor moves
            // only after the copy.
            CopyBits(ref buffer, 0, 0, length, ref streamBuffer, bufferPosition / 8, bufferPosition % 8);
            bufferPosition += length;
        }

        /// <summary>
        /// Decodes like PeekBits and then consumes the bits; a read out of range throws before the
        /// cursor changes.
        /// </summary>
        private byte[] ReadBits(int length, int bufferSize) {
            byte[] result = PeekBits(length, bufferSize);
            bufferPosition += length;
            return result;
        }

        /// <summary>
        /// length is how many bits to take from the stream, and bufferSize is the width of the
        /// result array in bits, usually the serializer's MaxBitSize so BitConverter gets a
        /// full-size array. A 1-bit bool read gets one byte; a 10-bit int read gets four bytes with
        /// the top 22 bits zero.
        /// </summary>
        private byte[] PeekBits(int length, int bufferSize) {
            // Throws EndOfStreamException instead of reading past the buffer, and also for a
            // negative length.
            if (!CanRead(length)) {
                throw new System.IO.EndOfStreamException();
            }
            // A fresh zeroed array, as CopyBits needs because it ORs bits in.
            byte[] newArr = new byte[(bufferSize + 7) / 8];
            CopyBits(ref streamBuffer, bufferPosition / 8, bufferPosition % 8, length, ref newArr, 0, 0);
            return newArr;
        }

        #endregion //Buffer

        #region checking

        /// <summary>
        /// Capacity check in bits against the allocated array, not against the data written so far.
        /// </summary>
        private bool CanWrite(int length) {
            return bufferPosition + length <= streamBuffer.Length * 8;
        }

        private bool CanRead(int length) {
            // Widened to long so a huge length can't overflow the sum and pass the check; negative
            // lengths are refused.
            return length >= 0 && (long)bufferPosition + length <= (long)streamBuffer.Length * 8;
        }

        /// <summary>
        /// Reads a 32-bit element count and rejects it, before any collection is allocated, when it
        /// is negative or when count items of at least itemBits bits each can't fit in the bits
        /// left. With 100 bits left and itemBits 8, a count of 20 needs 160 bits and throws
        /// EndOfStreamException.
        /// </summary>
        private int ReadCount(int itemBits) {
            int count = Read<int>();
            // The product is computed in long so a count near int.MaxValue can't wrap around to a
            // small number.
            if (count < 0 || (long)count * itemBits > (long)streamBuffer.Length * 8 - bufferPosition) {
                throw new System.IO.EndOfStreamException();
            }
            return count;
        }

        /// <summary>
        /// Only checks that DefaultBitSize bits remain; for length-prefixed types such as string
        /// that is the 16-bit default, not the size of the whole value.
        /// </summary>
        public bool CanRead<T>() {
            return CanRead(GetSerializer(typeof(T)).DefaultBitSize);
        }
        public bool CanRead(Type type) {
            return CanRead(GetSerializer(type).DefaultBitSize);
        }
        #endregion //checking

        #region Serializers

        #region Main_Serialiser

        /// <summary>
        /// Lookup order: this stream's custom table, the static built-in table, enums mapped to
        /// int, the base type chain, then the open generic definition. It returns null when nothing
        /// matches, and callers dereference the result at once, so an unsupported type ends in a
        /// NullReferenceException.
        /// </summary>
        private Serializer GetSerializer(Type type) {
            if (CustomSerializers.ContainsKey(type)) {
                return CustomSerializers[type];
            } else if (TypeSerializers.ContainsKey(type)) {
                return TypeSerializers[type];
            } else if (type.IsEnum) {
                // Checked before the base-type walk, which would otherwise reach System.Enum. Enum
                // values are therefore 32 bits on the wire, and Read(Type) returns them as boxed
                // int.
                return GetSerializer(typeof(int));
            } else if (type.BaseType != typeof(object)) {
                // Steps up one level and starts the whole lookup again, so a custom serializer
                // registered for a base class also covers its subclasses.
                return GetSerializer(type.BaseType);
            } else if (type.IsGenericType) {
                // Reached only by generic types whose base type is object. List<int> maps to the
                // List<> entry, and Dictionary<string, int> maps to Dictionary<,> the same way.
                return GetSerializer(type.GetGenericTypeDefinition());
            } else {
                return null;
            }
        }

        #endregion

        #region Base_Serialiser_Class

        /// <summary>
        /// Base for all encoders. Fixed-width types implement only ToByteArray and FromByteArray
        /// and inherit the bit copying. Composite types override Write and Read, call back into the
        /// stream for their parts, and return null from the two abstract methods.
        /// </summary>
        public abstract class Serializer {
            /// <summary>
            /// Bits written and read when the caller gives no width.
            /// </summary>
            public int DefaultBitSize;
            /// <summary>
            /// Width in bits of the array handed to FromByteArray, so explicit read widths have to
            /// stay at or below it.
            /// </summary>
            public int MaxBitSize;

            protected abstract byte[] ToByteArray(object value);
            protected abstract object FromByteArray(byte[] value);

            public Serializer(int defaultBitSize, int maxBitSize) {
                this.DefaultBitSize = defaultBitSize;
                this.MaxBitSize = maxBitSize;
            }

            public void Write(BitStream stream, object value) {
                Write(stream, value, DefaultBitSize);
            }

            /// <summary>
            /// Shared path for fixed-width types: the whole value is converted to bytes, and the
            /// first bits bits of that array are appended.
            /// </summary>
            public virtual void Write(BitStream stream, object value, int bits) {
                stream.WriteBits(ToByteArray(value), bits);
            }

            public object Read(BitStream stream, Type type) {
                return Read(stream, type, DefaultBitSize);
            }

            /// <summary>
            /// Reads bits bits into a zeroed array MaxBitSize bits wide and converts it back.
            /// </summary>
            public virtual object Read(BitStream stream, Type type, int bits) {
                return FromByteArray(stream.ReadBits(bits, MaxBitSize));
            }

            public object Peek(BitStream stream, Type type) {
                return Peek(stream, type, DefaultBitSize);
            }

            /// <summary>
            /// Same as Read, but through PeekBits, so the cursor does not move.
            /// </summary>
            public virtual object Peek(BitStream stream, Type type, int bits) {
                return FromByteArray(stream.PeekBits(bits, MaxBitSize));
            }
        }

        #endregion

        #region TypeSerializer_Dictionary

        /// <summary>
        /// Built-in encoders shared by every stream. Keys are exact types except Array,
        /// List&lt;&gt; and Dictionary&lt;,&gt;, which GetSerializer reaches through the base-type
        /// walk and generic type definitions.
        /// </summary>
        private static Dictionary<Type, Serializer> TypeSerializers
            = new Dictionary<Type, Serializer> {
                { typeof(bool),         new BoolSerializer() },
                { typeof(char),         new CharSerializer() },
                { typeof(int),          new IntSerializer() },
                { typeof(short),        new Int16Serializer() },
                { typeof(uint),         new UInt32Serializer() },
                { typeof(long),         new LongSerializer() },
                { typeof(float),        new FloatSerializer() },
                { typeof(double),       new DoubleSerializer() },
                { typeof(string),       new StringSerializer() },
                { typeof(Vector3),      new Vector3Serializer() },
                { typeof(Quaternion),   new QuaternionSerializer() },
                { typeof(byte[]),       new BinarySerializer() },
                { typeof(Array),        new ArraySerializer() },
                { typeof(List<>),       new ListSerializer() },
                { typeof(Dictionary<,>), new DictionarySerializer() },
                { typeof(DateTime),     new DateTimeSerializer() },
                { typeof(Type),         new TypeSerializer() },
            };

        #endregion

        #region Base_Serializers_Type

        private class BoolSerializer : Serializer {
            /// <summary>
            /// One bit by default. MaxBitSize is 8 because BitConverter.ToBoolean reads a whole
            /// byte, which is nonzero exactly when the written bit is 1.
            /// </summary>
            public BoolSerializer() : base(1, 8) { }
            public BoolSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return BitConverter.GetBytes((bool)value);
            }

            protected override object FromByteArray(byte[] value) {
                return BitConverter.ToBoolean(value, 0);
            }
        }

        private class CharSerializer : Serializer {
            /// <summary>
            /// A UTF-16 code unit, 16 bits.
            /// </summary>
            public CharSerializer() : base(16, 16) { }
            public CharSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return BitConverter.GetBytes((char)value);
            }

            protected override object FromByteArray(byte[] value) {
                return BitConverter.ToChar(value, 0);
            }
        }

        private class IntSerializer : Serializer {
            public IntSerializer() : base(32, 32) { }
            public IntSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return BitConverter.GetBytes((int)value);
            }

            protected override object FromByteArray(byte[] value) {
                return BitConverter.ToInt32(value, 0);
            }
        }

        private class Int16Serializer : Serializer {
            public Int16Serializer() : base(16, 16) { }
            public Int16Serializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return BitConverter.GetBytes((Int16)value);
            }

            protected override object FromByteArray(byte[] value) {
                return BitConverter.ToInt16(value, 0);
            }
        }

        private class UInt32Serializer : Serializer {
            public UInt32Serializer() : base(32, 32) { }
            public UInt32Serializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return BitConverter.GetBytes((UInt32)value);
            }

            protected override object FromByteArray(byte[] value) {
                return BitConverter.ToUInt32(value, 0);
            }
        }

        private class LongSerializer : Serializer {
            public LongSerializer() : base(64, 64) { }
            public LongSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return BitConverter.GetBytes((long)value);
            }

            protected override object FromByteArray(byte[] value) {
                return BitConverter.ToInt64(value, 0);
            }
        }

        private class FloatSerializer : Serializer {
            public FloatSerializer() : base(32, 32) { }
            public FloatSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return BitConverter.GetBytes((float)value);
            }

            protected override object FromByteArray(byte[] value) {
                return BitConverter.ToSingle(value, 0);
            }
        }

        private class DoubleSerializer : Serializer {
            public DoubleSerializer() : base(64, 64) { }
            public DoubleSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return BitConverter.GetBytes((double)value);
            }

            protected override object FromByteArray(byte[] value) {
                return BitConverter.ToDouble(value, 0);
            }
        }

        /// <summary>
        /// Length-prefixed raw bytes: a 32-bit byte count, then every byte as 8 bits. The length is
        /// unbounded, so the constructor widths play no part in encoding.
        /// </summary>
        private class BinarySerializer : Serializer {
            public BinarySerializer() : base(8, 8) { }
            public BinarySerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                byte[] array = (byte[])value;
                if (array == null) {
                    // A null array is written as a zero count, so it reads back as an empty array
                    // rather than null.
                    stream.Write(0);
                    return;
                }
                // stream.Write of an int goes through the int serializer and takes 32 bits.
                stream.Write(array.Length);
                stream.WriteBits(array, array.Length * 8);
            }

            public override object Read(BitStream stream, Type type, int bits) {
                // Each byte needs 8 bits, so a count above the remaining bits / 8 is rejected
                // before allocation.
                int length = stream.ReadCount(8);
                if (length == 0) {
                    return new byte[0];
                }
                // Returns the array ReadBits built, sized to exactly length bytes.
                return stream.ReadBits(length * 8, length * 8);
            }

            public override object Peek(BitStream stream, Type type, int bits) {
                return null;
            }
        }

        #endregion

        #region Data_Serializers_Type

        #region Array
        /// <summary>
        /// One-dimensional arrays: a 32-bit length and, for non-empty arrays, a type header
        /// followed by each element through its own serializer, so element encoding is recursive.
        /// </summary>
        private class ArraySerializer : Serializer {
            public ArraySerializer() : base(8, 8) { }
            public ArraySerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                Array array = (Array)value;

                if (array.Rank != 1) {
                    return;
                }

                stream.Write(array.Length);

                // sameTypesElem means every element has exactly the declared element type, so the
                // reader needs no tag. sameTypesArr means every element shares the runtime type of
                // the first, so one tag covers them all.
                bool sameTypesElem = true;
                bool sameTypesArr = true;

                Type elemType = value.GetType().GetElementType();

                if (array.Length != 0) {
                    // object[] { 1, 2 } has declared type object but runtime type int, so
                    // sameTypesElem becomes false while sameTypesArr stays true, and the header is
                    // false, true, then Type int once. object[] { 1, "a" } makes both false, and
                    // each element is preceded by its own type.
                    if (array.GetValue(0).GetType() != elemType) {
                        sameTypesElem = false;
                    }

                    elemType = array.GetValue(0).GetType();

                    // Compares against the first element's runtime type, which can differ from the
                    // declared type checked just above.
                    foreach (var o in array) {
                        if (o.GetType() != elemType) {
                            sameTypesArr = false;
                            sameTypesElem = false;
                            break;
                        }
                    }

                    // The header is written only for non-empty arrays; Read uses the same length
                    // check to decide whether to expect it.
                    stream.Write(sameTypesElem);

                    if (!sameTypesElem) {
                        stream.Write(sameTypesArr);

                        if (sameTypesArr) {
                            stream.Write(elemType);
                        }
                    }

                    // Each element is written with its runtime type's serializer, so the reader
                    // has to arrive at that same type: the declared element type, the single tag,
                    // or the per-element tag.
                    foreach (var elem in array) {
                        if (!sameTypesArr) {
                            stream.Write(elem.GetType());
                        }
                        stream.Write(elem);
                    }
                }
            }

            public override object Read(BitStream stream, Type type, int bits) {
                // Element sizes depend on their types, so one bit per item is the floor ReadCount
                // checks against.
                int length = stream.ReadCount(1);

                Type elemType = type.GetElementType();

                // The array is created with the declared element type taken from type. A type read
                // from the stream only decides which serializer decodes each element, and SetValue
                // needs the value to fit the declared type.
                Array array = Array.CreateInstance(elemType, length);

                bool sameTypesArr = true;

                if (length != 0) {
                    bool sameTypesElem = stream.Read<bool>();

                    if (!sameTypesElem) {
                        sameTypesArr = stream.Read<bool>();
                        if (sameTypesArr) {
                            elemType = stream.Read<Type>();
                        }
                    }


                    for (int i = 0; i < length; i++) {
                        if (!sameTypesArr) {
                            elemType = stream.Read<Type>();
                        }

                        array.SetValue(stream.Read(elemType), i);
                    }
                }

                return array;
            }

            public override object Peek(BitStream stream, Type type, int bits) {
                return null;
            }
        }
        #endregion

        #region List

        /// <summary>
        /// Same wire format as ArraySerializer, with the declared element type taken from the
        /// list's first generic argument.
        /// </summary>
        private class ListSerializer : Serializer {
            public ListSerializer() : base(8, 8) { }
            public ListSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                // Goes through the non-generic IList, so any List<T> works without knowing T at
                // compile time.
                System.Collections.IList list = (System.Collections.IList)value;
                stream.Write(list.Count);

                bool sameTypesElem = true;
                bool sameTypesList = true;

                Type elemType = value.GetType().GetGenericArguments()[0];

                if (list.Count != 0) {
                    if (list[0].GetType() != elemType) {
                        sameTypesElem = false;
                    }

                    elemType = list[0].GetType();

                    foreach (var o in list) {
                        if (o.GetType() != elemType) {
                            sameTypesList = false;
                            sameTypesElem = false;
                            break;
                        }
                    }

                    stream.Write(sameTypesElem);

                    if (!sameTypesElem) {
                        stream.Write(sameTypesList);

                        if (sameTypesList) {
                            stream.Write(elemType);
                        }
                    }

                    foreach (var elem in list) {
                        if (!sameTypesList) {
                            stream.Write(elem.GetType());
                        }
                        stream.Write(elem);
                    }
                }
            }

            public override object Read(BitStream stream, Type type, int bits) {
                int count = stream.ReadCount(1);

                // Creates the requested closed list type through its parameterless constructor;
                // items are appended in stream order.
                System.Collections.IList list = Activator.CreateInstance(type) as System.Collections.IList;

                bool sameTypesList = true;

                Type elemType = type.GetGenericArguments()[0];

                if (count != 0) {
                    bool sameTypesElem = stream.Read<bool>();

                    if (!sameTypesElem) {
                        sameTypesList = stream.Read<bool>();
                        if (sameTypesList) {
                            elemType = stream.Read<Type>();
                        }
                    }

                    for (int i = 0; i < count; ++i) {
                        if (!sameTypesList) {
                            elemType = stream.Read<Type>();
                        }

                        list.Add(stream.Read(elemType));
                    }
                }

                return list;
            }

            public override object Peek(BitStream stream, Type type, int bits) {
                return null;
            }
        }

        #endregion

        #region Dictionary

        /// <summary>
        /// Each entry is written as key, presence flag, optional type tag and value, after a header
        /// like ArraySerializer's but computed over the values only. Keys carry no tag and are read
        /// with the declared key type.
        /// </summary>
        private class DictionarySerializer : Serializer {
            public DictionarySerializer() : base(8, 8) { }
            public DictionarySerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                System.Collections.IDictionary dict = value as System.Collections.IDictionary;

                stream.Write(dict.Count);

                if (dict.Count != 0) {
                    bool sameTypesElem = true;
                    bool sameTypesDict = true;

                    var enumerator = dict.Values.GetEnumerator();
                    enumerator.MoveNext();
                    // A null first value falls back to the declared value type, so nulls never
                    // decide the common type.
                    Type elemType = enumerator.Current != null ? enumerator.Current.GetType() : value.GetType().GetGenericArguments()[1];

                    if (elemType != value.GetType().GetGenericArguments()[1]) {
                        sameTypesElem = false;
                    }

                    // Null values are left out of the comparison; the false presence flag written
                    // below marks them instead.
                    foreach (var o in dict.Values) {
                        if (o != null && o.GetType() != elemType) {
                            sameTypesDict = false;
                            sameTypesElem = false;
                            break;
                        }
                    }

                    // For Dictionary<string, object> { "a": 5, "b": null }, the first value is int
                    // rather than object, so the header is false, true, Type int. The entries then
                    // follow as "a", true, 5 and "b", false.
                    stream.Write(sameTypesElem);

                    if (!sameTypesElem) {
                        stream.Write(sameTypesDict);

                        if (sameTypesDict) {
                            stream.Write(elemType);
                        }
                    }

                    // Keys are written with their runtime type's serializer while Read uses the
                    // declared key type, so both have to pick the same encoding.
                    foreach (var key in dict.Keys) {
                        stream.Write(key);

                        var elem = dict[key];

                        if (elem == null) {
                            stream.Write(false);
                        } else {
                            stream.Write(true);

                            if (!sameTypesDict) {
                                stream.Write(dict[key].GetType());
                            }

                            stream.Write(dict[key]);
                        }
                    }
                }
            }

            public override object Read(BitStream stream, Type type, int bits) {
                int count = stream.ReadCount(1);

                // Needs a closed dictionary type with a parameterless constructor. Entries are
                // added with Add, which throws if the stream holds the same key twice.
                System.Collections.IDictionary dict = Activator.CreateInstance(type) as System.Collections.IDictionary;

                Type keyType = type.GetGenericArguments()[0];
                Type elemType = type.GetGenericArguments()[1];

                if (count != 0) {
                    bool sameTypesDict = true;
                    bool sameTypesElem = stream.Read<bool>();

                    if (!sameTypesElem) {
                        sameTypesDict = stream.Read<bool>();
                        if (sameTypesDict) {
                            elemType = stream.Read<Type>();
                        }
                    }

                    for (int i = 0; i < count; ++i) {
                        Object key = stream.Read(keyType);
                        // Presence flag: when it is false, the entry gets a null value and nothing
                        // more is read for it.
                        bool keyHaveData = stream.Read<bool>();
                        Object data = null;

                        if (keyHaveData) {
                            if (!sameTypesDict) {
                                elemType = stream.Read<Type>();
                            }

                            data = stream.Read(elemType);
                        }

                        dict.Add(key, data);
                    }
                }

                return dict;
            }

            public override object Peek(BitStream stream, Type type, int bits) {
                return null;
            }
        }

        #endregion

        #region Type_Serializer

        /// <summary>
        /// Types travel as their ToString text through the string serializer. Reading passes that
        /// text to ComponentAssemblies.GetComponentType, so writer and reader have to agree on that
        /// naming.
        /// </summary>
        private class TypeSerializer : Serializer {
            public TypeSerializer() : base(8, 8) { }
            public TypeSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                // For System.Int32 this writes "System.Int32": a 32-bit byte count followed by 24
                // bytes of UTF-16.
                stream.Write(value.ToString());
            }

            public override object Read(BitStream stream, Type type, int bits) {
                return ComponentAssemblies.GetComponentType(stream.Read<string>());
            }

            public override object Peek(BitStream stream, Type type, int bits) {
                return null;
            }
        }

        #endregion

        #endregion

        #region Simple_Serializers_Type

        /// <summary>
        /// DateTime travels as the 64-bit value from ToBinary, which FromBinary turns back into the
        /// same ticks and Kind. It is always 64 bits, whatever the bits argument.
        /// </summary>
        private class DateTimeSerializer : Serializer {
            public DateTimeSerializer() : base(64, 64) { }
            public DateTimeSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                var date = (DateTime)value;
                stream.Write(date.ToBinary());
            }

            public override object Read(BitStream stream, Type type, int bits) {
                var binaryTime = stream.Read<long>();
                return DateTime.FromBinary(binaryTime);
            }

            public override object Peek(BitStream stream, Type type, int bits) {
                return null;
            }
        }

        /// <summary>
        /// Three floats in X, Y, Z order, each given a third of the bit budget, so the default 96
        /// gives 32 each. Integer division drops any remainder: 100 bits writes 33 per axis, 99 in
        /// total.
        /// </summary>
        private class Vector3Serializer : Serializer {
            public Vector3Serializer() : base(96, 96) { }
            public Vector3Serializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                var vector = (Vector3) value;
                stream.Write(vector.X, bits/3);
                stream.Write(vector.Y, bits / 3);
                stream.Write(vector.Z, bits / 3);
            }

            public override object Read(BitStream stream, Type type, int bits) {
                // Starts from Vector3.Zero and overwrites each component in the order the writer
                // used.
                Vector3 value = Vector3.Zero;
                value.X = stream.Read<float>(bits / 3);
                value.Y = stream.Read<float>(bits / 3);
                value.Z = stream.Read<float>(bits / 3);
                return value;
            }

            public override object Peek(BitStream stream, Type type, int bits) {
                return null;
            }
        }

        /// <summary>
        /// Strings are a 32-bit byte count followed by their UTF-16 little-endian bytes from
        /// Encoding.Unicode. "ab" becomes 4 bytes, so 32 + 32 bits in total.
        /// </summary>
        private class StringSerializer : Serializer {
            public StringSerializer() : base(16, 16) { }
            public StringSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                var str = (string)value;

                if (str == null) {
                    // null is sent as length 0, the same as an empty string, and Read returns
                    // string.Empty for it.
                    stream.Write(0);
                    return;
                }

                var strBytes = Encoding.Unicode.GetBytes(str);
                stream.Write(strBytes.Length);
                stream.WriteBits(strBytes, strBytes.Length * 8);
            }

            public override object Read(BitStream stream, Type type, int bits) {
                // At least 8 bits per byte have to remain for the count to be accepted.
                int length = stream.ReadCount(8);

                if (length == 0) {
                    return string.Empty;
                }

                var strBytes = stream.ReadBits(length * 8, length * 8);
                return new string(Encoding.Unicode.GetChars(strBytes));
            }

            public override object Peek(BitStream stream, Type type, int bits) {
                return null;
            }
        }

        /// <summary>
        /// Four floats in W, X, Y, Z order, each given a quarter of the bit budget: 128 / 4 = 32.
        /// </summary>
        private class QuaternionSerializer : Serializer {
            public QuaternionSerializer() : base(128, 128) { }
            public QuaternionSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                var q = (Quaternion) value;
                stream.Write(q.W, bits/4);
                stream.Write(q.X, bits / 4);
                stream.Write(q.Y, bits / 4);
                stream.Write(q.Z, bits / 4);
            }

            public override object Read(BitStream stream, Type type, int bits) {
                // Each component read overwrites the Identity start value, in the order the writer
                // used.
                Quaternion q = Quaternion.Identity;
                q.W = stream.Read<float>(bits / 4);
                q.X = stream.Read<float>(bits / 4);
                q.Y = stream.Read<float>(bits / 4);
                q.Z = stream.Read<float>(bits / 4);
                return q;
            }
        }

        #endregion

        #region Box_Serialiser_Type

        /// <summary>
        /// Encodes a GameObject as its network id and decodes it by looking the id up in the
        /// Scene's synchronization state. It is not in the built-in table, so a stream uses it only
        /// when it is placed in CustomSerializers.
        /// </summary>
        public class GameObjectSerializer : Serializer {
            private Scene Scene;
            public GameObjectSerializer(Scene scene)
                : base(32, 32) {
                Scene = scene;
            }
            public GameObjectSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                // bits sets the width of the id, and the reader has to use the same width.
                stream.Write(((GameObject)value).GetNetworkId(), bits);
            }

            public override object Read(BitStream stream, Type type, int bits) {
                int id = stream.Read<int>(bits);
                // The lookup happens at read time, so the result depends on which objects the
                // scene knows at that moment.
                return Scene.Synchronization.GetGameObjectByNetworkId(id);
            }
        }

        /// <summary>
        /// Same wire format as GameObjectSerializer, a bare id, so data written from a GameObject
        /// can be read back as an UnresolvedGameObject and looked up later through Resolve.
        /// </summary>
        public class UnresolvedGameObjectSerializer : Serializer {
            private Scene Scene;
            public UnresolvedGameObjectSerializer(Scene scene)
                : base(32, 32) {
                Scene = scene;
            }
            public UnresolvedGameObjectSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                var reference = (UnresolvedGameObject)value;
                stream.Write(reference.ID, bits);
            }

            public override object Read(BitStream stream, Type type, int bits) {
                int id = stream.Read<int>(bits);
                return new UnresolvedGameObject(Scene, id);
            }
        }

        /// <summary>
        /// A component reference is its owner, its runtime type and its index among that owner's
        /// instances. The owner and the Type go through whatever serializers this stream resolves
        /// for GameObject and Type.
        /// </summary>
        public class ComponentSerializer : Serializer {
            public ComponentSerializer() : base(32, 32) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                Component component = (Component)value;
                GameObject go = component.GameObject;
                stream.Write(go);
                stream.Write(component.GetType());
                stream.Write(go.GetComponentInstanceIndex(component));
            }

            public override object Read(BitStream stream, Type type, int bits) {
                // Fields are read in the exact order Write emits them.
                GameObject go = stream.Read<GameObject>();
                Type componentType = stream.Read<Type>();
                int instance = stream.Read<int>();

                return go.GetComponentInstanceAt(componentType, instance);
            }
        }

        #endregion

        #region Complex_Serialize_Type

        /// <summary>
        /// Writes each public property that has a public getter and no DoNotSerializeAttribute, one
        /// after another, with no names or count on the wire. Reading creates a new instance and
        /// fills the same properties in the same order, so both sides have to see the same property
        /// list in the same order.
        /// </summary>
        public class PublicPropertiesObjectSerializer : Serializer {
            public PublicPropertiesObjectSerializer() : base(32, 32) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                foreach (var property in value.GetType().GetProperties()) {
                    var indexedParams = property.GetIndexParameters();
                    var getMethod = property.GetGetMethod();
                    DoNotSerializeAttribute dontSerAtt = property.GetCustomAttributes(true).OfType<DoNotSerializeAttribute>().FirstOrDefault();

                    if (getMethod != null && dontSerAtt == null) {
                        if (indexedParams.Length == 0) {
                            // The value's runtime type chooses the serializer.
                            stream.Write(property.GetValue(value));
                        } else {
                            // For an indexer, one value is written per index parameter, passing 0,
                            // 1 and so on as a single index argument.
                            for (int i = 0; i < indexedParams.Length; ++i) {
                                stream.Write(property.GetValue(value, new object[] { i }));
                            }
                        }
                    }
                }
            }

            public override object Read(BitStream stream, Type type, int bits) {
                // Needs a public parameterless constructor on type.
                object component = Activator.CreateInstance(type);
                foreach (var property in component.GetType().GetProperties()) {
                    System.Reflection.ParameterInfo[] indexedParams = property.GetIndexParameters();
                    System.Reflection.MethodInfo getter = property.GetGetMethod();
                    DoNotSerializeAttribute dontSerAtt = property.GetCustomAttributes(true).OfType<DoNotSerializeAttribute>().FirstOrDefault();

                    if (getter != null && dontSerAtt == null) {
                        if (indexedParams.Length == 0) {
                            object current = property.GetValue(component);
                            // Picks the serializer from the runtime type of the property's initial
                            // value, or the declared type when that value is null. The writer used
                            // the runtime type of the written value, so the two match when the new
                            // instance already holds a value of that type.
                            Type propertyType = current != null ? current.GetType() : property.PropertyType;
                            object data = stream.Read(propertyType);
                            // The value is read even when the property can't be set, so the cursor
                            // stays aligned with the next property.
                            if (property.CanWrite)
                                property.SetValue(component, data);
                        } else {
                            for (int i = 0; i < indexedParams.Length; ++i) {
                                Type propertyType = property.GetValue(component, new object[] { i }).GetType();
                                object data = stream.Read(propertyType);
                                property.SetValue(component, data, new object[] { i });
                            }
                        }
                    }
                }

                return component;
            }
        }

        /// <summary>
        /// Mirrors UnresolvedComponent: the owner reference, the component type, then a 32-bit id,
        /// written and read in that order.
        /// </summary>
        public class UnresolvedComponentSerializer : Serializer {
            public UnresolvedComponentSerializer() : base(32, 32) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                var reference = (UnresolvedComponent)value;
                stream.Write(reference.Owner);
                stream.Write(reference.ComponentType);
                stream.Write(reference.ID);
            }

            public override object Read(BitStream stream, Type type, int bits) {
                var ownerRef = stream.Read<UnresolvedGameObject>();
                Type componentType = stream.Read<Type>();
                int componentOffset = stream.Read<int>();
                return new UnresolvedComponent(ownerRef, componentType, componentOffset);
            }
        }

        #endregion

        #region RPC_Serializer_Type
        /// <summary>
        /// An RPC call travels as its name, a flag telling DefenderRPC from RPC, the target
        /// component reference, then the arguments with no count. The reader derives the argument
        /// list from the method that Scene.Synchronization.GetRPC returns for the name and
        /// component type.
        /// </summary>
        public class RPCSerializer : Serializer {
            Scene Scene;

            public RPCSerializer(Scene scene) : base(32, 32) {
                Scene = scene;
            }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                RPC rpc = (RPC)value;

                stream.Write(rpc.Name);
                stream.Write(rpc is DefenderRPC);
                stream.Write(rpc.UnresolvedComponent);
                var methodInfo = Scene.Synchronization.GetRPC(rpc.Name, rpc.ComponentType);                

                var argsList = rpc.UnresolvedArgs.ToList();
                for (int i = 0; i < argsList.Count(); i++) {
                    // Parameters declared as object get a Type tag first, because the reader can't
                    // learn the argument's type from the method signature.
                    if (methodInfo.GetParameters()[i].ParameterType == typeof(Object))
                        stream.Write(argsList[i].GetType());
                    stream.Write(argsList[i]);
                }

            }

            public override object Read(BitStream stream, Type type, int bits) {
                var name = stream.Read<string>();
                var isDefender = stream.Read<bool>();
                var componentRef = stream.Read<UnresolvedComponent>();

                MethodInfo methodInfo = Scene.Synchronization.GetRPC(name, componentRef.ComponentType);

                var argsList = new List<object>();

                // RPCContext parameters are skipped, so they take no bits on the wire.
                foreach (var item in methodInfo.GetParameters()) {
                    if (item.ParameterType == typeof(RPCContext))
                        continue;

                    var argType = item.ParameterType;

                    if (item.ParameterType == typeof(Object))
                        argType = stream.Read<Type>();

                    // Component and GameObject parameters are read as the unresolved struct types,
                    // leaving the lookup for later.
                    var unresolved = BitStream.GetUnresolvedReferenceType(argType) ?? argType;

                    // Enum arguments are read as int, matching how GetSerializer writes enums, so
                    // they arrive as boxed int.
                    if (unresolved.IsEnum)
                        unresolved = typeof(int);

                    argsList.Add(stream.Read(unresolved));
                }

                // Recreates the subclass the writer flagged.
                if (isDefender)
                    return new DefenderRPC(name, componentRef, argsList.ToArray());
                else
                    return new RPC(name, componentRef, argsList.ToArray());
            }
        }
        #endregion

        #region Frame_Serializer_Type

        /// <summary>
        /// A frame is its id, a 32-bit command count and that many RPCs, each written through
        /// whatever serializer the stream resolves for the command's runtime type.
        /// </summary>
        public class FrameSerializer : Serializer {
            public FrameSerializer() : base(32, 32) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                var frame = (CommanderComponent.Frame)value;

                stream.Write(frame.FrameId);
                stream.Write(frame.Commands.Count);

                foreach (var rpc in frame.Commands) {
                    stream.Write(rpc);
                }
            }

            public override object Read(BitStream stream, Type type, int bits) {
                int frameId = stream.Read<int>();
                CommanderComponent.Frame frame = new CommanderComponent.Frame(frameId);

                int commandsCount = stream.Read<int>();

                // Commands are enqueued in stream order, so queue order matches the order the
                // writer enumerated them in.
                while (commandsCount > 0) {
                    frame.Commands.Enqueue(stream.Read<RPC>());
                    --commandsCount;
                }

                return frame;
            }
        }

        /// <summary>
        /// Writes OriginalCommands instead of Commands, in the same format. Reading uses the
        /// inherited Read, so the commands come back in Commands.
        /// </summary>
        public class FailedFrameSerializer : FrameSerializer {
            public FailedFrameSerializer() : base() { }

            public override void Write(BitStream stream, object value, int bits) {
                var frame = (CommanderComponent.Frame)value;

                stream.Write(frame.FrameId);
                stream.Write(frame.OriginalCommands.Count);

                foreach (var rpc in frame.OriginalCommands) {
                    stream.Write(rpc);
                }
            }
        }

        #endregion

        #region Server_Data_Serializer_Type

        /// <summary>
        /// A ServerData value travels as its ID at the given width and is rebuilt against this
        /// serializer's Scene.
        /// </summary>
        public class ServerDataSerializer : Serializer {
            private Scene Scene;

            public ServerDataSerializer(Scene scene)
                : base(32, 32) {
                Scene = scene;
            }
            public ServerDataSerializer(int defaultBitSize, int maxBitSize) : base(defaultBitSize, maxBitSize) { }

            protected override byte[] ToByteArray(object value) {
                return null;
            }

            protected override object FromByteArray(byte[] value) {
                return null;
            }

            public override void Write(BitStream stream, object value, int bits) {
                stream.Write(((ServerData)value).ID, bits);
            }

            public override object Read(BitStream stream, Type type, int bits) {
                int serverId = stream.Read<int>(bits);
                return new ServerData(Scene, serverId);
            }
        }

        #endregion

        #region Unresolved_Type

        /// <summary>
        /// Identifies a component by owner reference, component type and ID, so it can be stored
        /// and sent without holding the component itself; Resolve looks the component up on demand.
        /// </summary>
        public struct UnresolvedComponent : IUnresolvedReference {
            public int ID;
            public Type ComponentType;
            public UnresolvedGameObject Owner;

            public UnresolvedComponent(Component component) {
                Owner = new UnresolvedGameObject(component.GameObject);
                ComponentType = component.GetType();
                // ID is the component's network id, which Resolve later passes to
                // GetComponentInstanceAt.
                ID = component.GetNetworkId();
            }

            public UnresolvedComponent(UnresolvedGameObject owner, Type componentType, int id) {
                Owner = owner;
                ComponentType = componentType;
                ID = id;
            }

            /// <summary>
            /// Returns null when the owner can't be found; otherwise it returns the owner's
            /// GetComponentInstanceAt result.
            /// </summary>
            public object Resolve() {
                GameObject go = (GameObject)Owner.Resolve();
                if (go == null){
                    return null;
                }
                return go.GetComponentInstanceAt(ComponentType, ID);
            }
        }

        /// <summary>
        /// Captures the scene and network id of a GameObject. Resolve looks the id up each time it
        /// is called, so the result reflects the scene's current state.
        /// </summary>
        public struct UnresolvedGameObject : IUnresolvedReference {
            private Scene Scene;
            public int ID;

            public UnresolvedGameObject(GameObject go) {
                Scene = go.Scene;
                ID = go.GetNetworkId();
            }

            public UnresolvedGameObject(Scene scene, int id) {
                ID = id;
                Scene = scene;
            }

            public object Resolve() {
                return Scene.Synchronization.GetGameObjectByNetworkId(ID);
            }
        }

        #endregion

        #region Type_Reference

        /// <summary>
        /// Maps exactly Component and GameObject to their unresolved structs by equality, so
        /// subclasses are returned unchanged, as is every other type.
        /// </summary>
        public static Type GetUnresolvedReferenceType(Type type) {
            if (type == typeof(Component))
                return typeof(BitStream.UnresolvedComponent);
            else if (type == typeof(GameObject))
                return typeof(BitStream.UnresolvedGameObject);
            else
                return type;
        }

        public static Type GetUnresolvedReferenceType<T>() {
            return GetUnresolvedReferenceType(typeof(T));
        }

        #endregion

        #region Unresolved_reference

        /// <summary>
        /// A deferred reference that produces the live object when Resolve is called.
        /// </summary>
        public interface IUnresolvedReference {
            object Resolve();
        }

        #endregion

        #endregion //Serializers
    }
}
