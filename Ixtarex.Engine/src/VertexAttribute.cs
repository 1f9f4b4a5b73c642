/*
 * Field attributes that tag each member of a vertex struct with its semantic, which
 * VertexDescriptor.FromType reads through reflection to build a layout. The indexed kinds compute
 * their VertexAttributes value by adding the index to the first member of their range, and they
 * reject indices past the end of that range.
 */
using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Base for all vertex semantics; it rejects Unknown, so each tagged field carries a concrete
    /// semantic.
    /// </summary>
    public class VertexAttribute : Attribute
    {
        public VertexAttribute(VertexAttributes attribute)
        {
            if (attribute == VertexAttributes.Unknown)
                throw new Exception("Invalid attribute in vertex definition.");
            Attribute = attribute;
        }

        public VertexAttributes Attribute{ get; private set;}
    }

    /// <summary>
    /// Each subclass allows one attribute per field, which FromType relies on when it reads a
    /// single attribute from each field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class VertexPositionAttribute : VertexAttribute
    {
        public VertexPositionAttribute()
        : base(VertexAttributes.Position)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class VertexTextureAttribute : VertexAttribute
    {
        /// <summary>
        /// The base constructor runs before the range test, so the value is computed first and
        /// checked afterwards. Index 2 gives TextureCoordinate0 + 2, and any index that maps past
        /// TextureCoordinate13 throws.
        /// </summary>
        public VertexTextureAttribute(int index)
            : base((VertexAttributes)((int)VertexAttributes.TextureCoordinate0 + index))
        {
            if (Attribute > VertexAttributes.TextureCoordinate13)
                throw new Exception("Invalid texture coordinate index in vertex definition.");
            Index = index;
        }

        public int Index{ get; private set;}
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class VertexColorAttribute : VertexAttribute
    {
        /// <summary>
        /// Index 0 yields PrimaryColor and index 1 the next enum value; indices above 1 throw.
        /// </summary>
        public VertexColorAttribute(int index = 0)
        : base((VertexAttributes)((int)VertexAttributes.PrimaryColor + index))
        {
            if (index > 1)
                throw new Exception("Invalid color index in vertex definition..");
            Index = index;
        }
        
        public int Index{ get; private set;}
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class VertexNormalAttribute : VertexAttribute
    {
        public VertexNormalAttribute()
            : base(VertexAttributes.Normal)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class VertexTangentAttribute : VertexAttribute
    {
        /// <summary>
        /// Indices 0 to 3 map onto Tangent0 and the three values after it; anything above 3 throws.
        /// </summary>
        public VertexTangentAttribute(int index = 0)
        : base((VertexAttributes)((int)VertexAttributes.Tangent0 + index))
        {
            if (index > 3)
                throw new Exception("Invalid tangent index in vertex definition.");
            Index = index;
        }
        
        public int Index{ get; private set;}
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class VertexBinormalAttribute : VertexAttribute
    {
        /// <summary>
        /// Same scheme as the tangents, starting at Binormal0.
        /// </summary>
        public VertexBinormalAttribute(int index = 0)
        : base((VertexAttributes)((int)VertexAttributes.Binormal0 + index))
        {
            if (index > 3)
                throw new Exception("Invalid binormal index in vertex definition.");
            Index = index;
        }
        
        public int Index{ get; private set;}
    }
}
