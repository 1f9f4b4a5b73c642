/*
 * Describes a path of accessor steps from a root object down to one value, and reads or writes
 * that value through the path. A PathProperty holds an ordered array of BasePropertySetter steps.
 * TraverseObject feeds the root through every step except the last, using GetValue, and the last
 * step then reads or writes on the object that walk reached. Each setter subclass handles one kind
 * of step: a reflected field or property, a list index, a dictionary entry, a Range Min or Max
 * field, or a fixed value. The dictionary key and value setters can share a DictionaryKVPHandler,
 * so that a key and a value written separately are added to the dictionary as one entry.
 */
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Engine
{
    public class PathProperty
    {
        /// <summary>
        /// Copies the sequence into an array, so later changes to the source enumerable do not
        /// alter the path. baseType is the type of the root object later passed to GetValue and
        /// SetValue.
        /// </summary>
        public PathProperty(IEnumerable<BasePropertySetter> properties, Type baseType)
        {
            this.properties = properties.ToArray();
            ContainerType = baseType;
        }
        /// <summary>
        /// Two paths are equal when they hold the same number of setters and each pair at the same
        /// position is equal under that setter's own Equals. Only the setters are compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null && obj is PathProperty)
            {
                PathProperty propPath = (obj as PathProperty);
                if (properties.Length == propPath.properties.Length)
                {
                    return properties.Zip(propPath.properties, (x, y) => new Tuple<BasePropertySetter, BasePropertySetter>(x, y)).All(x => x.Item1.Equals(x.Item2));
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Starts from the hash of ContainerType, adds the hash of each setter and caches the total
        /// in hashCode on first use. The private setter array is only assigned in the constructor,
        /// so the cache is never recomputed. The sum wraps on overflow in an unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            if (!hashCode.HasValue)
            {
                hashCode = ContainerType.GetHashCode();
                for (int i = 0; i < properties.Length; ++i)
                {
                    hashCode += properties[i].GetHashCode();
                }
            }
            return hashCode.Value;
        }

        public Type ContainerType { get; private set; }
        /// <summary>
        /// Type of the object that directly holds the last step. It is the SetterType of the
        /// next-to-last setter, or ContainerType when the path has one step or none. For steps [a,
        /// b, c] it is b.SetterType.
        /// </summary>
        public Type LastContainerType
        {
            get
            {
                if(properties.Length <= 1)
                {
                    return ContainerType;
                }
                return properties[properties.Length - 2].SetterType;
            }
        }
        /// <summary>
        /// Type of the value at the end of the path, taken from the last setter.
        /// </summary>
        public Type ObjectType
        {
            get
            {
                return LastObjectSetter.SetterType;
            }
        }
        /// <summary>
        /// Indexes the last array slot, so on an empty path this and ObjectType throw
        /// IndexOutOfRangeException.
        /// </summary>
        public BasePropertySetter LastObjectSetter
        {
            get
            {
                return properties[properties.Length - 1];
            }
        }
        /// <summary>
        /// Walks to the object that holds the last step and reads that step from it. Returns null
        /// when the walk produced no setter or no holder, for example on an empty path, or when an
        /// intermediate PropertySetter met a null container and passed null down.
        /// </summary>
        public object GetValue(object container)
        {
            BasePropertySetter finalInfo;
            object objCont;
            TraverseObject(container, out finalInfo, out objCont);
            if(finalInfo != null && objCont != null)
            {
               return finalInfo.GetValue(objCont);
            }
            return null;
        }
        /// <summary>
        /// Uses the same walk as GetValue, then writes value through the last step. The write is
        /// silently skipped when the holder or the setter could not be reached.
        /// </summary>
        public void SetValue(object container, object value)
        {
            BasePropertySetter finalInfo;
            object objCont;
            TraverseObject(container, out finalInfo, out objCont);
            if (finalInfo != null && objCont != null)
            {
                finalInfo.SetValue(objCont, value);
            }
        }
        /// <summary>
        /// Builds the path left after dropping the first numPropToSkip steps, rooted at the type
        /// produced by the last dropped step. With steps [a, b, c] and the default of 1 it returns
        /// [b, c] with ContainerType a.SetterType; with 2 it returns [c] rooted at b.SetterType.
        /// First throws once numPropToSkip - 1 reaches the step count.
        /// </summary>
        public PathProperty GetAdvancedProperty(int numPropToSkip = 1)
        {
            return new PathProperty(properties.Skip(numPropToSkip), properties.Skip(numPropToSkip - 1).First().SetterType);
        }
        /// <summary>
        /// Public entry that walks the whole array. info receives the last setter and
        /// directContainer receives the object that setter should act on.
        /// </summary>
        public void TraverseObject(object container, out BasePropertySetter info, out object directContainer)
        {
            TraverseObject(properties, 0, properties.Length, container, out info, out directContainer);
        }
        /// <summary>
        /// Recursive walk over the slice of length steps that starts at startIndex. While more than
        /// one step remains, it reads the current step from container and recurses on the result
        /// with one step fewer. When one step remains, that step and the current container become
        /// the outputs. For [a, b, c] from root r: a.GetValue(r) gives x, b.GetValue(x) gives y,
        /// and the outputs are c and y. A length of 0 or a null step leaves both outputs null.
        /// </summary>
        private void TraverseObject(BasePropertySetter[] path, int startIndex, int length, object container, out BasePropertySetter info, out object directContainer)
        {
            info = null;
            directContainer = null;
            if(length == 1)
            {
                info = path[startIndex];
                directContainer = container;
            }
            else if(length > 1)
            {
                BasePropertySetter cur = path[startIndex];
                if(cur != null)
                {
                    object next = cur.GetValue(container);
                    TraverseObject(path, startIndex + 1, length - 1, next, out info, out directContainer);
                }
            }
        }

        public IEnumerable<BasePropertySetter> Properties
        {
            get
            {
                return properties;
            }
        }
        /// <summary>
        /// First step of the path, or null when there is none.
        /// </summary>
        public BasePropertySetter Property
        {
            get
            {
                if(properties == null || properties.Length <= 0)
                {
                    return null;
                }
                return properties[0];
            }
        }
        private BasePropertySetter[] properties;

        private int? hashCode = null;
    }

    /// <summary>
    /// Base step whose behaviour is empty: reads return null, writes do nothing, and it has no
    /// attributes and no name. It does not override Equals, so it and any subclass that also does
    /// not override Equals, such as CustomPropertySetter, compare by reference inside
    /// PathProperty.Equals.
    /// </summary>
    public class BasePropertySetter
    {
        public virtual object GetValue(object container)
        {
            return null;
        }
        public virtual void SetValue(object container, object value)
        {
        }
        public virtual Type SetterType
        {
            get { return null; }
        }
        public virtual T GetCustomAttribute<T>() where T : Attribute
        {
            return null;
        }
        public virtual T[] GetCustomAttributes<T>() where T : Attribute
        {
            return new T[0];
        }
        public virtual string Name
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Step that returns the value given at construction whatever the container is. Writes are
    /// discarded.
    /// </summary>
    public class CustomPropertySetter : BasePropertySetter
    {
        private Type type;
        private object value;
        private string name;
        public CustomPropertySetter(string name, object value, Type type)
        {
            this.type = type;
            this.name = name;
            this.value = value;
        }
        public override object GetValue(object container)
        {
            return value;
        }
        public override void SetValue(object container, object value)
        {
        }
        public override Type SetterType
        {
            get { return type; }
        }
        public override string Name
        {
            get { return name; }
        }
    }

    /// <summary>
    /// Step that reads or writes one index of a non-generic IList; any other container gives null,
    /// or the write is skipped. The index goes to the list's indexer unchanged, so the list decides
    /// what happens when it is out of range. Equality and hash depend on the index and the element
    /// type.
    /// </summary>
    public class ListPropertySetter : BasePropertySetter
    {
        private int index;
        private Type type;
        public ListPropertySetter(int index, Type type)
        {
            this.index = index;
            this.type = type;
        }
        public override object GetValue(object container)
        {
            System.Collections.IList list = container as System.Collections.IList;
            if(list != null)
            {
                return list[index];
            }
            return null;
        }
        public override void SetValue(object container, object value)
        {
            System.Collections.IList list = container as System.Collections.IList;
            if (list != null)
            {
                list[index] = value;
            }
        }
        public override Type SetterType
        {
            get { return type; }
        }
        public override bool Equals(object obj)
        {
            if (obj != null && obj is ListPropertySetter)
            {
                ListPropertySetter c = obj as ListPropertySetter;
                return index == c.index && type.Equals(c.type);
            }
            return false;
        }
        public override int GetHashCode()
        {
            return type.GetHashCode() + index.GetHashCode();
        }
        public override string Name
        {
            get
            {
                return "ListElement";
            }
        }
    }

    /// <summary>
    /// Step backed by a FieldOrPropertyInfo. A null container gives null or a skipped write.
    /// Otherwise the access, the type, the name, the attributes, equality and hash are all
    /// delegated to info.
    /// </summary>
    public class PropertySetter : BasePropertySetter
    {
        private FieldOrPropertyInfo info;
        public PropertySetter(FieldOrPropertyInfo info)
        {
            this.info = info;
        }
        public override object GetValue(object container)
        {
            if(container != null)
            {
                return info.GetValue(container);
            }
            return null;
        }
        public override void SetValue(object container, object value)
        {
            if(container != null)
            {
                info.SetValue(container, value);
            }
        }
        public override Type SetterType
        {
            get { return info.FieldOrPropertyType; }
        }
        public override T GetCustomAttribute<T>()
        {
            return info.GetCustomAttribute<T>();
        }
        public override T[] GetCustomAttributes<T>()
        {
            return info.GetCustomAttributes<T>();
        }
        public override string Name
        {
            get
            {
                return info.Name;
            }
        }
        public override bool Equals(object obj)
        {
            if (obj != null && obj is PropertySetter)
            {
                PropertySetter c = obj as PropertySetter;
                return info.Equals(c.info);
            }
            return false;
        }
        public override int GetHashCode()
        {
            return info.GetHashCode();
        }
    }


    /// <summary>
    /// Holds one pending key/value pair that two setters fill in separately. Each side has its own
    /// set flag, so a side explicitly set to null still counts as set, while a side that was never
    /// set reads as null. Once both sides are set and the key is not null, CheckAgainstDict adds
    /// the pair and clears both sides, ready for the next pair.
    /// </summary>
    public class DictionaryKVPHandler
    {
        public DictionaryKVPHandler()
        {
            keySet = false;
            valueSet = false;
            key = null;
            value = null;
        }
        public object Key
        {
            get
            {
                if(!keySet)
                {
                    return null;
                }
                return key;
            }
            set
            {
                key = value;
                keySet = true;
            }
        }
        public object Value
        {
            get
            {
                if (!valueSet)
                {
                    return null;
                }
                return value;
            }
            set
            {
                this.value = value;
                valueSet = true;
            }
        }
        /// <summary>
        /// Uses IDictionary.Add rather than the indexer, so with the usual implementations such as
        /// Dictionary and Hashtable, a key already present makes the call throw and the pair stays
        /// pending. With only one side set, a null key or a null dictionary, nothing happens.
        /// </summary>
        public void CheckAgainstDict(System.Collections.IDictionary dict)
        {
            if(keySet && valueSet && key != null && dict != null)
            {
                dict.Add(key, value);
                keySet = false;
                valueSet = false;
                key = null;
                value = null;
            }
        }
        bool keySet;
        bool valueSet;
        object key;
        object value;
        public System.Collections.IDictionary Dict;
    }
    /// <summary>
    /// Key half of a dictionary entry that is written through a DictionaryKVPHandler. Writing the
    /// key stores it in the handler and then tries to commit the pair to the container, so the
    /// entry is added by whichever of the key write and the value write comes second. Reads return
    /// the pending key held by the handler, not anything stored in the dictionary.
    /// </summary>
    public class DictionaryKeySetter : BasePropertySetter
    {
        public DictionaryKeySetter(Type type, object value) : this(new DictionaryKVPHandler(), type, value)
        {
        }
        /// <summary>
        /// Pre-fills the handler's value side, so a single later key write is enough to add the
        /// entry.
        /// </summary>
        public DictionaryKeySetter(DictionaryKVPHandler handler, Type type, object value) : this(handler, type)
        {
            this.value = value;
            if(handler != null)
            {
                handler.Value = value;
            }
        }
        public DictionaryKeySetter(DictionaryKVPHandler handler, Type type)
        {
            this.handler = handler;
            this.type = type;
        }
        public override object GetValue(object container)
        {
            if(container != null)
            {
                return handler.Key;
            }
            return null;
        }
        public override void SetValue(object container, object value)
        {
            if(container != null)
            {
                handler.Key = value;
                handler.CheckAgainstDict(container as System.Collections.IDictionary);
            }
        }
        public override string Name
        {
            get
            {
                return "DictKey";
            }
        }
        public override Type SetterType
        {
            get { return type; }
        }
        public override int GetHashCode()
        {
            return type.GetHashCode() + (value != null ? value.GetHashCode() : 0);
        }
        /// <summary>
        /// The types must match. A null value on this instance matches any value on the other
        /// instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null && obj is DictionaryKeySetter)
            {
                DictionaryKeySetter c = obj as DictionaryKeySetter;
                return type.Equals(c.type) && (value == null || value.Equals(c.value));
            }
            return false;
        }
        DictionaryKVPHandler handler;
        Type type;
        object value;
    }
    /// <summary>
    /// Mirror of DictionaryKeySetter for the value side: a write sets the handler's value and tries
    /// to commit, a read returns the pending value, and the constructor that takes a key pre-fills
    /// the handler's key side.
    /// </summary>
    public class DictionaryHandlerValueSetter : BasePropertySetter
    {
        public DictionaryHandlerValueSetter(Type type, object key) : this(new DictionaryKVPHandler(), type, key)
        {
        }
        public DictionaryHandlerValueSetter(DictionaryKVPHandler handler, Type type, object key) : this(handler, type)
        {
            this.key = key;
            if(handler != null)
            {
                handler.Key = key;
            }
        }
        public DictionaryHandlerValueSetter(DictionaryKVPHandler handler, Type type)
        {
            this.handler = handler;
            this.type = type;
        }
        public override object GetValue(object container)
        {
            if (container != null)
            {
                return handler.Value;
            }
            return null;
        }
        public override void SetValue(object container, object value)
        {
            if(container != null)
            {
                handler.Value = value;
                handler.CheckAgainstDict(container as System.Collections.IDictionary);
            }
        }
        public override string Name
        {
            get
            {
                return "DictValue";
            }
        }
        public override Type SetterType
        {
            get { return type; }
        }
        public override int GetHashCode()
        {
            return type.GetHashCode() + (key != null ? key.GetHashCode() : 0);
        }
        /// <summary>
        /// The types must match. A null key on this instance matches any key on the other instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null && obj is DictionaryHandlerValueSetter)
            {
                DictionaryHandlerValueSetter c = obj as DictionaryHandlerValueSetter;
                return type.Equals(c.type) && (key == null || key.Equals(c.key));
            }
            return false;
        }
        DictionaryKVPHandler handler;
        Type type;
        object key;
    }
    /// <summary>
    /// Step that reads or writes the entry under a fixed key through the indexer of a non-generic
    /// IDictionary, so a write adds the key or replaces its value. Equals and GetHashCode call
    /// methods on key directly, so the key must not be null.
    /// </summary>
    public class DictionaryValueSetter : BasePropertySetter
    {
        public DictionaryValueSetter(object key, Type type)
        {
            this.key = key;
            this.type = type;
        }
        public override object GetValue(object container)
        {
            if(container != null && container is System.Collections.IDictionary)
            {
                return (container as System.Collections.IDictionary)[key];
            }
            return null;
        }
        public override void SetValue(object container, object value)
        {
            if(container != null && container is System.Collections.IDictionary)
            {
                (container as System.Collections.IDictionary)[key] = value;
            }
        }
        public object Key
        {
            get
            {
                return key;
            }
        }
        public override Type SetterType
        {
            get { return type; }
        }
        public override bool Equals(object obj)
        {
            if (obj != null && obj is DictionaryValueSetter)
            {
                DictionaryValueSetter c = obj as DictionaryValueSetter;
                return key.Equals(c.key) && type.Equals(c.type);
            }
            return false;
        }
        public override int GetHashCode()
        {
            return type.GetHashCode() + key.GetHashCode();
        }
        private object key;
        private Type type;
    }
    /// <summary>
    /// Step for the Min or Max field of a Range instance. The static FieldInfo array is filled from
    /// the open generic type on first construction and indexed by the enum value. Only the field
    /// name is taken from it: each access looks the field up again on the container's runtime type,
    /// because a FieldInfo of an open generic type cannot read or write a closed instance.
    /// SetterType is the genericType passed in.
    /// </summary>
    public class RangeSetter : BasePropertySetter
    {
        public enum RangeProperty
        {
            Min,
            Max
        }
        public RangeSetter(Type genericType, RangeProperty info)
        {
            property = info;
            this.genericType = genericType;
            if (fields == null)
            {
                fields = new System.Reflection.FieldInfo[2];
                fields[(int)RangeProperty.Min] = typeof(Range<>).GetField("Min");
                fields[(int)RangeProperty.Max] = typeof(Range<>).GetField("Max");
            }
        }
        public override object GetValue(object container)
        {
            if (container != null)
            {
                return container.GetType().GetField(fields[(int)property].Name).GetValue(container);
            }
            return null;
        }
        public override void SetValue(object container, object value)
        {
            if (container != null)
            {
                container.GetType().GetField(fields[(int)property].Name).SetValue(container, value);
            }
        }
        public override Type SetterType
        {
            get { return genericType; }
        }
        /// <summary>
        /// Either "Min" or "Max", taken from the enum member name.
        /// </summary>
        public override string Name
        {
            get { return property.ToString(); }
        }
        public override bool Equals(object obj)
        {
            if (obj != null && obj is RangeSetter)
            {
                RangeSetter c = obj as RangeSetter;
                return genericType.Equals(c.genericType) && (property == c.property);
            }
            return false;
        }
        public override int GetHashCode()
        {
            return genericType.GetHashCode() + property.GetHashCode();
        }
        RangeProperty property;
        Type genericType;
        static System.Reflection.FieldInfo[] fields;
    }
}
