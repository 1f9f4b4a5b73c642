/*
 * Builds and caches a fixed-size layout description for a vertex struct by reflecting over its
 * fields. FromType requires every field to carry a VertexAttribute and to have a type listed in
 * valueDescriptors. It computes byte offsets as a running sum of field sizes in reflection order,
 * then sorts the fields by semantic and demands Position first. It then fills the parallel offset,
 * type and array-size tables and the semantic bitmasks. Results are stored per Type in a static
 * dictionary, so each type is reflected only once.
 */
using static glitch.video;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public struct VertexDescriptor
    {
        // Byte count of a vertex
        UInt32 VertexSize;

        /// <summary>
        /// Bit mask with bit n set for each semantic value n present, other than Position and the
        /// texture coordinates.
        /// </summary>
        UInt32 Attributes;
        /// <summary>
        /// Bit mask over every semantic present, including Position and the texture coordinates.
        /// </summary>
        UInt32 AllAttributes;

        /// <summary>
        /// Number of fields tagged with a texture coordinate semantic.
        /// </summary>
        UInt32 TextureCount;

        // Count of fields declared in a vertex
        UInt32 FieldCount;
        // Byte offsets of the identified fields from the start of the vertex
        unsafe fixed UInt32 FieldOffsets[32];

        // Data types of each field
        unsafe fixed UInt32 FieldTypes[32];

        // Array size for fields which are natively not arrays
        unsafe fixed UInt32 FieldArraySizes[32];

        static Dictionary<Type, VertexDescriptor> vertexDescriptors = new Dictionary<Type, VertexDescriptor>();
        /// <summary>
        /// Maps each supported field type to its component type and component count; Vector3 is
        /// three floats and Color32 four unsigned bytes. Field types missing here are rejected.
        /// </summary>
        static Dictionary<Type, VertexValueDescriptor> valueDescriptors = new Dictionary<Type, VertexValueDescriptor>
        {
            { typeof(byte),     new VertexValueDescriptor { ValueType = VertexAttributeTypes.UByte,  ArraySize = 1 } },
            { typeof(short),    new VertexValueDescriptor { ValueType = VertexAttributeTypes.Short,  ArraySize = 1 } },
            { typeof(ushort),   new VertexValueDescriptor { ValueType = VertexAttributeTypes.UShort, ArraySize = 1 } },
            { typeof(int),      new VertexValueDescriptor { ValueType = VertexAttributeTypes.Int,    ArraySize = 1 } },
            { typeof(uint),     new VertexValueDescriptor { ValueType = VertexAttributeTypes.UInt,   ArraySize = 1 } },
            { typeof(float),    new VertexValueDescriptor { ValueType = VertexAttributeTypes.Float,  ArraySize = 1 } },
            { typeof(Vector2),  new VertexValueDescriptor { ValueType = VertexAttributeTypes.Float,  ArraySize = 2 } },
            { typeof(Vector3),  new VertexValueDescriptor { ValueType = VertexAttributeTypes.Float,  ArraySize = 3 } },
            { typeof(Color32),  new VertexValueDescriptor { ValueType = VertexAttributeTypes.UByte,  ArraySize = 4 } },
        };
        
        public unsafe static VertexDescriptor FromType(Type type)
        {
            VertexDescriptor result;
            if (!vertexDescriptors.TryGetValue(type, out result))
            {
                result = new VertexDescriptor();
                // Both public and non-public instance fields are taken, so every field of the
                // struct must be tagged.
                var fields = type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (fields.Length == 0)
                    throw new Exception("Vertex definition can't be empty.");
                // Marshal.SizeOf(Type) does not accept generic types, so a boxed default instance
                // is measured instead.
                if (type.IsGenericType)
                    result.VertexSize = (UInt32)Marshal.SizeOf(Activator.CreateInstance(type));
                else
                    result.VertexSize = (uint)Marshal.SizeOf(type);
                result.FieldCount = (uint)fields.Length;
                var attributeFields = new List<Tuple<System.Reflection.FieldInfo, VertexAttribute, int>>();
                // Offsets are a plain running sum of marshalled field sizes in GetFields order; a
                // Vector3 field followed by a Vector2 field gives offsets 0 and 12 when Vector3
                // marshals to 12 bytes.
                int fieldOffset = 0;
                foreach (var field in fields)
                {
                    var attribute = (VertexAttribute)field.GetCustomAttributes(typeof(VertexAttribute), false).SingleOrDefault();
                    if (attribute == null)
                        throw new Exception("Missing field attribute declaration in vertex definition.");
                    attributeFields.Add(Tuple.Create(field, attribute, fieldOffset));
                    fieldOffset += Marshal.SizeOf(field.FieldType);
                }
                // Sorting by semantic value puts Position first when it is present, while each
                // field keeps the offset it got from declaration order.
                var orderedFields = attributeFields.OrderBy(t => t.Item2.Attribute).ToArray();
                if (orderedFields.First().Item2.Attribute != VertexAttributes.Position)
                    throw new Exception("Missing position semantic in vertex definition.");
                result.Attributes = 0;
                result.TextureCount = 0;
                int i = 0;
                foreach (var field in orderedFields)
                {
                    // i follows the sorted order, so the offset, type and array-size tables list
                    // fields by semantic, not by declaration.
                    result.FieldOffsets[i] = (UInt32)field.Item3;
                    // Texture coordinates are only counted, Position enters only AllAttributes,
                    // and any other semantic n sets bit 1 << n in Attributes.
                    if (field.Item2.Attribute >= VertexAttributes.TextureCoordinate0 && field.Item2.Attribute <= VertexAttributes.TextureCoordinate13)
                        result.TextureCount++;
                    else if (field.Item2.Attribute != VertexAttributes.Position)
                        result.Attributes |= (UInt32)1 << (int)field.Item2.Attribute;
                    result.AllAttributes |= (UInt32)1 << (int)field.Item2.Attribute;
                    VertexValueDescriptor vvd;
                    // An unsupported field type throws here, before the descriptor is cached.
                    if (!valueDescriptors.TryGetValue(field.Item1.FieldType, out vvd))
                        throw new Exception("Invalid field type in vertex definition.");
                    result.FieldTypes[i] = (UInt32)vvd.ValueType;
                    result.FieldArraySizes[i] = (UInt32)vvd.ArraySize;
                    i++;
                }
                // Cached only after every field has passed its checks; a type that threw is
                // reflected again on the next call.
                vertexDescriptors.Add(type, result);
            }
            return result;
        }
    }
}
