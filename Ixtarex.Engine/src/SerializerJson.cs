using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Ixtarex.Util;
using Ixtarex.Sequences;
using JsonFx.Json;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Serializer using the JSON format. Potentially useful for prefabs.
	/// </summary>
	public class SerializerJson : Serializer
	{
        /// <summary>
        /// Settings for the serializer that contain info on how to write the template.
        /// </summary>
        public class JsonSerializerSettings : Template.SerializerSettings, IJsonSerializerSettings
        {
            JsonWriterSettings writerSettings;

            /// <summary>
            /// Uses the caller's JsonFx writer settings as given.
            /// </summary>
            public JsonSerializerSettings(bool useLayer, JsonFx.Json.JsonWriterSettings writerSettings) : base(useLayer, Template.TemplateSavingFormat.Json)
            {
                this.writerSettings = writerSettings;
            }

            /// <summary>
            /// The default settings produce pretty-printed JSON with two-space indents and "\n"
            /// line endings, whatever the platform.
            /// </summary>
            public JsonSerializerSettings(bool useLayer) : base(useLayer, Template.TemplateSavingFormat.Json)
            {
                writerSettings = new JsonWriterSettings();
                writerSettings.PrettyPrint = true;
                writerSettings.Tab = "  ";
                writerSettings.NewLine = "\n";
            }

            public JsonWriterSettings JsonWriterSettings { get { return writerSettings; } }
        }

        public interface IJsonSerializerSettings
        {
            JsonWriterSettings JsonWriterSettings { get; }
        }

        private IEnumerable<Tuple<string, Stream>> streams;
        private JsonReadTemplateFormat reader;
        private Template baseTemplateRef;
        private Template.StreamGetter streamGetter;
        private JsonWriterHandler writer;
        private Template.SerializerSettings settings;

        Serializer.SerializationMode mode = Serializer.SerializationMode.Deserializing;

        List<Template.GameObjectRef> goRefs = new List<Template.GameObjectRef>();
        List<Template.ComponentRef> cRefs = new List<Template.ComponentRef>();
        List<Template.TemplateRef> tRefs = new List<Template.TemplateRef>();

        /// <summary>
        /// Initializes the deserializer from named streams.
        /// </summary>
        /// <param name="namedStreams"></param>
		public override void InitializeDeserializerFromNamedStreams(IEnumerable<Tuple<string, System.IO.Stream>> namedStreams)
		{
            streams = namedStreams;
            mode = SerializationMode.Deserializing;

            JsonReaderSettings settings = new JsonReaderSettings();
            // All named streams are merged into one reader before any reference is built, so a
            // template spread over several layer files is read as a single document. Each stream
            // must hold a JSON object at its root; anything else becomes null under the cast.
            JsonReaderHandler.MergeDocuments(namedStreams.Select(x => new JsonFx.Json.JsonReader(x.Item2, settings).Deserialize() as Dictionary<string, object>), out reader);

            // Every reference is read here, at initialization. The Deserialize* methods then only
            // hand back the lists built by this call.
            Read();
		}

        private void Read()
        {
            // The lists are replaced rather than cleared, so lists returned by an earlier
            // deserialization are left untouched.
            tRefs = new List<Template.TemplateRef>();
            goRefs = new List<Template.GameObjectRef>();
            cRefs = new List<Template.ComponentRef>();

            Template.TemplateRef tRef;
            // Template instances are read first. ReadTRef loads each base template from disk and
            // collects its overrides by Rid, so their game object and component overrides never
            // reach the top-level lists.
            foreach(Dictionary<string, object> tref in reader.Templates())
            {
                tRef = ReadTRef(tref);
                if(tRef != null)
                {
                    tRefs.Add(tRef);
                }
            }

            Template.GameObjectRef goRef;
            foreach(Dictionary<string, object> goref in reader.GameObjects())
            {
                goRef = ReadGORef(goref);
                if(goRef != null)
                {
                    goRefs.Add(goRef);
                }
            }

            Template.ComponentRef cRef;
            foreach(Dictionary<string, object> cref in reader.Components())
            {
                cRef = ReadCRef(cref);
                if (cRef != null)
                {
                    cRefs.Add(cRef);
                }
            }
        }

        private Template.TemplateRef ReadTRef(Dictionary<string, object> dicRef)
        {
            if (dicRef != null)
            {
                Template.TemplateRef tRef = new Template.TemplateRef();

                tRef.Rid = dicRef["Rid"] as string;

                //parse base template tref
                tRef.TemplatePath = dicRef["Base"] as string;
                // The base template is loaded from the path stored under "Base". A missing "Base"
                // key throws KeyNotFoundException, and the same holds for a missing "Rid".
                BaseTemplate baseTemplate = BaseTemplate.FromFile(tRef.TemplatePath, null);
                tRef.Template = baseTemplate;
                Template.GameObjectRef goRef;
                tRef.GameObjectOverrides = new List<Template.GameObjectRef>();

                foreach (Dictionary<string, object> goOverrideDic in reader.GameObjectsOverride(tRef.Rid))
                {
                    goRef = ReadGORef(goOverrideDic);
                    if (goRef != null)
                    {
                        tRef.GameObjectOverrides.Add(goRef);
                    }
                }

                Template.ComponentRef cRef;
                tRef.ComponentOverrides = new List<Template.ComponentRef>();
                foreach (Dictionary<string, object> cOverrideDic in reader.ComponentsOverride(tRef.Rid))
                {
                    cRef = ReadCRef(cOverrideDic);
                    if (cRef != null)
                    {
                        tRef.ComponentOverrides.Add(cRef);
                    }
                }

                return tRef;
            }

            return null;
        }

        private Template.GameObjectRef ReadGORef(Dictionary<string, object> goDic)
        {
            if (goDic != null)
            {
                Template.GameObjectRef goRef = new Template.GameObjectRef();

                goRef.Rid = goDic["Rid"] as string;
                goRef.Properties = new List<Template.SerializedProperty>();
                Template.SerializedProperty prop;
                BasePropertySetter setter;

                // Keys with no matching property setter on GameObject are dropped without notice,
                // so renaming a property makes its old saved values disappear on load.
                foreach (KeyValuePair<string, object> propertyKVP in goDic.Where(x => x.Key != "Rid"))
                {
                    setter = EvenMoreType.GetPropertySetter(typeof(GameObject), propertyKVP.Key);
                    if (setter != null)
                    {
                        prop = new Template.SerializedProperty(setter, setter.SetterType);
                        prop.SetValue(ReadValue(propertyKVP.Value, setter.SetterType), null);
                        goRef.Properties.Add(prop);
                    }
                }

                return goRef;
            }

            return null;
        }

        private Template.ComponentRef ReadCRef(Dictionary<string, object> cDic)
        {
            if (cDic != null)
            {
                Template.ComponentRef cRef = new Template.ComponentRef();

                cRef.Rid = cDic["Rid"] as string;
                string componentTypeName = cDic["ComponentType"] as string;

                // If the type name cannot be resolved, the whole component record is dropped (null
                // is returned) rather than only its properties.
                cRef.ComponentType = ComponentAssemblies.GetComponentType(componentTypeName);

                if (cRef.ComponentType != null)
                {
                    cRef.Properties = new List<Template.SerializedProperty>();
                    BasePropertySetter setter;
                    Template.SerializedProperty prop;

                    // "Rid" and "ComponentType" are bookkeeping keys written by
                    // SerializeComponent. Every other key is treated as a property name of the
                    // component type.
                    foreach (KeyValuePair<string, object> propertyKVP in cDic.Where(x => x.Key != "Rid" && x.Key != "ComponentType"))
                    {
                        setter = EvenMoreType.GetPropertySetter(cRef.ComponentType, propertyKVP.Key);
                        if (setter != null)
                        {
                            prop = new Template.SerializedProperty(setter, setter.SetterType);
                            prop.SetValue(ReadValue(propertyKVP.Value, setter.SetterType), null);
                            cRef.Properties.Add(prop);
                        }
                    }

                    return cRef;
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a JSON value back into a value of valueType. Composite types such as ranges,
        /// lists, dictionaries and plain objects are not built here. They come back as a sequence
        /// of SerializedProperty that the caller's setters apply. Game object and component
        /// references come back as their Rid string, to be resolved later.
        /// </summary>
        public object ReadValue(object o, Type valueType)
        {
            if (valueType == Template.intType)
            {
                return Convert.ToInt32(o, CultureInfo.InvariantCulture);
            }
            else if (valueType == Template.floatType)
            {
                return Convert.ToSingle(o, CultureInfo.InvariantCulture);
            }
            else if (valueType == Template.boolType)
            {
                return Convert.ToBoolean(o, CultureInfo.InvariantCulture);
            }
            else if (valueType == Template.charType)
            {
                return Convert.ToChar(o, CultureInfo.InvariantCulture);
            }
            else if (valueType == Template.stringType)
            {
                return o as string;
            }
            else if (valueType == Template.fixType)
            {
                // The value is stored as a float in JSON and cast to Fix, so precision is limited
                // to float. This matches ConvertProperty, which writes (float) of the Fix.
                return (Fix)Convert.ToSingle(o, CultureInfo.InvariantCulture);
            }
            else if (valueType == Template.vector2Type)
            {
                Dictionary<string, object> dic = o as Dictionary<string, object>;
                return new Vector2((float)ReadValue(dic["x"], Template.floatType), (float)ReadValue(dic["y"], Template.floatType));
            }
            else if (valueType == Template.vector3Type)
            {
                Dictionary<string, object> dic = o as Dictionary<string, object>;
                return new Vector3((float)ReadValue(dic["x"], Template.floatType), (float)ReadValue(dic["y"], Template.floatType), (float)ReadValue(dic["z"], Template.floatType));
            }
            else if (valueType == Template.colorType)
            {
                Dictionary<string, object> dic = o as Dictionary<string, object>;
                return new Color((float)ReadValue(dic["r"], Template.floatType), (float)ReadValue(dic["g"], Template.floatType), (float)ReadValue(dic["b"], Template.floatType), (float)ReadValue(dic["a"], Template.floatType));
            }
            else if (valueType == Template.quaternionType)
            {
                Dictionary<string, object> dic = o as Dictionary<string, object>;
                return Quaternion.FromBaseValues((float)ReadValue(dic["x"], Template.floatType), (float)ReadValue(dic["y"], Template.floatType), (float)ReadValue(dic["z"], Template.floatType), (float)ReadValue(dic["w"], Template.floatType));
            }
            else if (valueType == Template.angleType)
            {
                // Angles are stored in radians. For example, 3.14159 reads back as half a turn.
                return Angle.FromRadians(Convert.ToSingle(o, CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.timeType)
            {
                // Time is stored as float milliseconds, while ConstantTime below uses whole
                // milliseconds. For example, 1500 means 1.5 seconds.
                return Time.FromMilliseconds(Convert.ToSingle(o, CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.constantTimeType)
            {
                return ConstantTime.FromMilliseconds(Convert.ToInt32(o, CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.dateTimeType)
            {
                DateTime date;
                // The text is parsed with the invariant culture and adjusted to UTC, to match the
                // "yyyy-MM-dd HH:mm:ssZ" form written by ConvertProperty. Text that cannot be
                // parsed, or a non-string value, yields DateTime.MinValue rather than throwing.
                if (DateTime.TryParse(o as string, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal, out date))
                {
                    return date;
                }
                return DateTime.MinValue;
            }
            else if (valueType == Template.fixedVector2Type)
            {
                Dictionary<string, object> dic = o as Dictionary<string, object>;
                return new FixedVector2((Fix)ReadValue(dic["x"], Template.fixType), (Fix)ReadValue(dic["y"], Template.fixType));
            }
            else if (valueType == Template.fixedVector3Type)
            {
                Dictionary<string, object> dic = o as Dictionary<string, object>;
                return new FixedVector3((Fix)ReadValue(dic["x"], Template.fixType), (Fix)ReadValue(dic["y"], Template.fixType), (Fix)ReadValue(dic["z"], Template.fixType));
            }
            else if (valueType == Template.fixedQuaternionType)
            {
                Dictionary<string, object> dic = o as Dictionary<string, object>;
                return FixedQuaternion.FromBaseValues((Fix)ReadValue(dic["x"], Template.fixType), (Fix)ReadValue(dic["y"], Template.fixType), (Fix)ReadValue(dic["z"], Template.fixType), (Fix)ReadValue(dic["w"], Template.fixType));
            }
            else if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == Template.rangeType)
            {
                Type subType = valueType.GetGenericArguments()[0];

                Dictionary<string, object> dic = o as Dictionary<string, object>;
                Template.SerializedProperty min, max;
                min = new Template.SerializedProperty(new RangeSetter(subType, RangeSetter.RangeProperty.Min), subType);
                min.SetValue(ReadValue(dic["min"], subType), null);
                max = new Template.SerializedProperty(new RangeSetter(subType, RangeSetter.RangeProperty.Max), subType);
                max.SetValue(ReadValue(dic["max"], subType), null);

                // A range is returned as two sub-properties, Min and Max. Their setters apply them
                // to the range instance, and their order matches the "min" and "max" keys.
                return new Template.SerializedProperty[] { min, max }.AsEnumerable();
            }
            else if (valueType.IsEnum)
            {
                // Enums are stored by name, which ConvertProperty writes with ToString, so
                // renaming an enum member breaks old files. A null value throws.
                return Enum.Parse(valueType, o as string);
            }
            else if (valueType == Template.curveType)
            {
                Dictionary<string, object> dicCurve = o as Dictionary<string, object>;
                if (dicCurve != null)
                {
                    Curve curve = new Curve();
                    curve.BeforeWrapMode = (CurveWrapMode)ReadValue(dicCurve["beforeWrap"], typeof(CurveWrapMode));
                    curve.AfterWrapMode = (CurveWrapMode)ReadValue(dicCurve["afterWrap"], typeof(CurveWrapMode));
                    // Curve keys must arrive as a JSON array. A missing or non-array "keys" value
                    // makes keys null, and the foreach then throws.
                    Array keys = dicCurve["keys"] as Array;
                    foreach (object k in keys)
                    {
                        Dictionary<string, object> dicKey = k as Dictionary<string, object>;
                        CurveKey ck = new CurveKey()
                        {
                            Value = new Vector2((float)ReadValue(dicKey["x"], Template.floatType), (float)ReadValue(dicKey["y"], Template.floatType)),
                            Interpolation = (CurveInterpolation)ReadValue(dicKey["interpolation"], typeof(CurveInterpolation))
                        };
                        curve.Add(ck);
                    }
                    return curve;
                }
                return null;
            }

            // Arrays are not supported. They are written as "" and read back as null.
            if (valueType.IsArray)
            {
                return null;
            }
            else
            {
                // The list branch is checked before the dictionary, resource and object branches.
                // The order matters if a type implements more than one of these interfaces.
                if (MoreReflection.ImplementsInterface(valueType, Template.genericListType))
                {
                    // for now, all we do is deserialize back as an array
                    Array arr = o as Array;
                    if (arr != null)
                    {
                        List<Template.SerializedProperty> elements = new List<Template.SerializedProperty>();
                        Type actualType = valueType.GetGenericArguments()[0];
                        int idx = 0;
                        Type innerType;
						foreach (object elemObj in arr)
						{
                            innerType = actualType;
                            // An element carrying "__ObjectType" is read as that concrete type
                            // rather than the declared element type. This lets a list hold
                            // subclasses.
                            if (elemObj is Dictionary<string, object> && (elemObj as Dictionary<string, object>).ContainsKey("__ObjectType"))
                            {
                                innerType = ComponentAssemblies.GetComponentType(((Dictionary<string, object>)elemObj)["__ObjectType"].ToString());
                            }

                            // The running index gives each element's position. A null element
                            // still takes an index, so positions stay aligned with the JSON array.
                            Template.SerializedProperty prop = new Template.SerializedProperty(new ListPropertySetter(idx, innerType), innerType);
                            prop.SetValue(ReadValue(elemObj, innerType), null);
                            elements.Add(prop);
                            idx++;
                        }


                        return elements.AsEnumerable();
                    }

                    return null;
                }
                else if (MoreReflection.ImplementsInterface(valueType, Template.genericDictType))
                {
                    IDictionary dic = o as IDictionary;
                    if (dic != null)
                    {
                        List<Template.SerializedProperty> elements = new List<Template.SerializedProperty>();
                        Type keyType = valueType.GetGenericArguments()[0];
                        Type valueType2 = valueType.GetGenericArguments()[1];

                        // Each entry adds two properties in turn, key then value. The output list
                        // therefore alternates key, value, key, value. JSON object keys arrive as
                        // strings, and ReadValue converts them to keyType.
                        foreach(object key in dic.Keys)
                        {
                            object valueObj = dic[key];
                            Type actualValueType = valueType2;
                            if (valueObj is Dictionary<string, object> && (valueObj as Dictionary<string, object>).ContainsKey("__ObjectType"))
                            {
                                actualValueType = ComponentAssemblies.GetComponentType(((Dictionary<string, object>)valueObj)["__ObjectType"].ToString());
                            }

                            Template.SerializedProperty keyProp = new Template.SerializedProperty(new DictionaryKeySetter(null, keyType), keyType);
                            keyProp.SetValue(ReadValue(key, keyType), null);
                            elements.Add(keyProp);

                            Template.SerializedProperty valueProp = new Template.SerializedProperty(new DictionaryHandlerValueSetter(null, actualValueType), actualValueType);
                            valueProp.SetValue(ReadValue(valueObj, actualValueType), null);
                            elements.Add(valueProp);
                        }


                        return elements.AsEnumerable();
                    }
                    return null;
                }
                else if(MoreReflection.ImplementsInterface(valueType, Template.genericResourceType))
                {
                    // A resource is stored as its path string and instantiated right away from
                    // that string.
                    return ResourceLoader.Instanciate(valueType, o as string);
                }
                else if (MoreReflection.InheritsFrom(valueType, Template.gameObjectType) || MoreReflection.InheritsFrom(valueType, Template.componentType))
                {
                    // plain object - serialized as a guid string, but deserialized lazily. we'll collect them back to replace later
                    return o as string;
                }
                else
                {
                    // Any other type is read as a nested object whose keys name its settable
                    // members. Keys without a matching setter are skipped.
                    Dictionary<string, object> dic = o as Dictionary<string, object>;
                    if (dic != null)
                    {
                        if (dic.ContainsKey("__ObjectType"))
                        {
                            // polymorphism with the precise type
                            valueType = ComponentAssemblies.GetComponentType(dic["__ObjectType"].ToString());
                        }
                        List<BasePropertySetter> setters = Template.GetValidSetters(valueType).ToList();
                        List<Template.SerializedProperty> properties = new List<Template.SerializedProperty>();
                        foreach (KeyValuePair<string, object> kvp in dic)
                        {
                            BasePropertySetter subSetter = setters.FirstOrDefault(x => x.Name == kvp.Key);
                            if (subSetter != null)
                            {
                                Type subType = subSetter.SetterType;
                                Dictionary<string, object> innerDic = kvp.Value as Dictionary<string, object>;
                                // A nested value may carry its own concrete type, which overrides
                                // the declared type of the member.
                                if (innerDic != null && innerDic.ContainsKey("__ObjectType"))
                                {
                                    subType = ComponentAssemblies.GetComponentType(innerDic["__ObjectType"].ToString());
                                }
                                Template.SerializedProperty prop = new Template.SerializedProperty(subSetter, subType);
                                prop.SetValue(ReadValue(kvp.Value, subType), null);
                                properties.Add(prop);
                            }
                        }

                        return properties.AsEnumerable();
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Deserializes a list of <see cref="T:Template.GameObjectRef"/>.
        /// Guaranteed:
        /// - This method can only be called once.
        /// - It only includes records which either:
        ///   - are overrides have a parent in the base template.
        ///   - are part of the base template.
        ///   - have a parent GameObject.
        /// </summary>
        /// <returns>The game object references.</returns>
		public override IEnumerable<Template.GameObjectRef> DeserializeGameObjects()
		{
            return goRefs;
		}

        /// <summary>
        /// Deserializes a list of <see cref="T:Template.ComponentRef"/>.
        /// Guaranteed:
        /// - This method can only be called once.
        /// - It only includes records which either:
        ///   - are overrides have a parent in the base template.
        ///   - are part of the base template.
        ///   - have a parent GameObject.
        /// </summary>
        /// <returns>The component references.</returns>
		public override IEnumerable<Template.ComponentRef> DeserializeComponents()
		{
            return cRefs;
		}


        /// <summary>
        /// Deserializes a list of <see cref="T:Template.TemplateRef"/>.
        /// Guaranteed:
        /// - This method can only be called once.
        /// - It only includes records which either:
        ///   - are overrides have a parent in the base template.
        ///   - are part of the base template.
        ///   - have a parent GameObject.
        /// </summary>
        /// <returns>The template references.</returns>
		public override IEnumerable<Template.TemplateRef> DeserializeTemplateRefs()
		{
            return tRefs;
		}

        /// <summary>
        /// Initializes the serializer with a stream getter instance that, given a stable layer id, will return a writable stream. These streams will be flushed and closed when FinishSerialization is called by the template.
        /// </summary>
        /// <param name="baseTemplate">The base template.</param>
        /// <param name="streamGetter">A stream getter instance.</param>
        /// <param name="settings">The settings.</param>
		public override void InitializeSerializerFromStreamGetter(Template baseTemplate, Template.StreamGetter streamGetter, Template.SerializerSettings settings)
		{
		    mode = Serializer.SerializationMode.Serializing;
            baseTemplateRef = baseTemplate;
            this.streamGetter = streamGetter;
            // The writer groups records by layer id. With UseLayer off, FinishSerialization writes
            // every document it produces.
            writer = new JsonWriterHandler(settings.UseLayer);
            this.settings = settings;
		}

        /// <summary>
        /// Serializes a GameObjectRef. It always refers to a GameObject that is being added to the base template.
        /// Guaranteed:
        /// - This object is not an override of another.
        /// - No other GameObjectRef with the same Rid has been serialized for the same layer, unless the second one is exactly equal.
        /// - The parent layers are possibly defined in base and should only contain Rids that serialized by this serializer to the same layer.
        /// </summary>
        /// <param name="goRef">Serialized GameObjectRef, already tagged with the parent layer id.</param>
        /// <param name="goLayer">The id of the layer this GameObject will be written to.</param>
		public override void SerializeGameObject(Template.GameObjectRef goRef, string goLayer)
		{
            Dictionary<string, object> gameObjectDic = new Dictionary<string, object>();
            gameObjectDic["Rid"] = goRef.Rid;
            foreach (Template.SerializedProperty property in goRef.Properties)
            {
                // The declared member type drives the conversion, rather than the runtime type of
                // the value. A property name that does not exist on GameObject makes
                // GetBaseProperty's result unusable here.
                gameObjectDic[property.PropertyName] = ConvertProperty(property, MoreReflection.GetBaseProperty(typeof(GameObject), property.PropertyName).FieldOrPropertyType);
            }

            writer.AddGameObject(goLayer, gameObjectDic);
		}

        /// <summary>
        /// Serializes a ComponentRef. It always refers to a Component that is being added to the base template.
        /// Guaranteed:
        /// - This object is not an override of another.
        /// - No other ComponentRef with the same Rid has been serialized for the same layer, unless the second one is exactly equal.
        /// - The parent layers are defined in base.
        /// </summary>
        /// <param name="cRef">Serialized ComponentRef, already tagged with the parent layer id.</param>
        /// <param name="cLayer">The id of the layer this Component will be written to.</param>
		public override void SerializeComponent(Template.ComponentRef cRef, string cLayer)
		{
            Dictionary<string, object> componentDic = new Dictionary<string, object>();
            componentDic["Rid"] = cRef.Rid;
            // Only the short type Name is written. Reading it back relies on
            // ComponentAssemblies.GetComponentType resolving that name, so two component types
            // sharing a Name cannot be told apart.
            componentDic["ComponentType"] = cRef.ComponentType.Name;
            foreach (Template.SerializedProperty property in cRef.Properties)
            {
                componentDic[property.PropertyName] = ConvertProperty(property, MoreReflection.GetBaseProperty(cRef.ComponentType, property.PropertyName).FieldOrPropertyType);
            }

            writer.AddComponent(cLayer, componentDic);
		}

        /// <summary>
        /// Serializes a TemplateRef. It always refers to a TemplateRef that is overriding a Template in base, or directly a BaseTemplate.
        /// Guaranteed:
        /// - No other TemplateRef with the same Rid has been serialized for the same layer, unless the second one is exactly equal.
        /// - The parent layer id is "" (root). This is the top level layer, and will be composed after all other layers are in place.
        /// </summary>
        /// <param name="tRef">Serialized TemplateRef.</param>
		public override void SerializeTemplateRef(Template.TemplateRef tRef)
		{
            // Only the instance is recorded here, under the root layer "". Its overrides are added
            // by the two override methods.
            writer.AddEmptyInstance("", tRef);
		}

        /// <summary>
        /// Serializes a GameObjectRef override. The referred GameObject is guaranteed to be defined in the base template.
        /// Guaranteed:
        /// - No other GameObjectOverride with the same Rid has been serialized for the same layer, unless the second one is exactly equal.
        /// - No other GameObjectOverride with the same Rid has been serialized for the same TemplateRef, unless the second one is exactly equal.
        /// - The TemplateRef passed was already serialized.
        /// - The TemplateRef overrides the base template where the GameObject with the passed Rid is defined.
        /// - The parent layers are defined in base.
        /// </summary>
        /// <param name="goRef">Serialized GameObjectRef, already tagged with the parent layer id.</param>
        /// <param name="tRef">The TemplateRef that applies the GameObject override.</param>
        /// <param name="goLayer">The id of the layer this GameObject will be written to.</param>
		public override void SerializeGameObjectOverride(Template.GameObjectRef goRef, Template.TemplateRef tRef, string goLayer)
		{
            Dictionary<string, object> gameObjectDic = new Dictionary<string, object>();
            gameObjectDic["Rid"] = goRef.Rid;
            foreach (Template.SerializedProperty property in goRef.Properties)
            {
                // Here tRef is passed to the conversion, unlike in SerializeComponentOverride.
                gameObjectDic[property.PropertyName] = ConvertProperty(property, MoreReflection.GetBaseProperty(typeof(GameObject), property.PropertyName).FieldOrPropertyType, tRef);
            }

            writer.AddGameObjectOverride(goLayer, gameObjectDic, tRef);
		}

        /// <summary>
        /// Serializes a ComponentRef override. The referred Component is guaranteed to be defined in the base template.
        /// Guaranteed:
        /// - No other ComponentOverride with the same Rid has been serialized for the same layer, unless the second one is exactly equal.
        /// - No other ComponentOverride with the same Rid has been serialized for the same TemplateRef, unless the second one is exactly equal.
        /// - The TemplateRef passed was already serialized.
        /// - The TemplateRef overrides the base template where the Component with the passed Rid is defined.
        /// - The parent layers are defined in base.
        /// The logic of computing the last override (defining the "final" object instance) will be performed externally.
        /// </summary>
        /// <param name="cRef">Serialized ComponentRef, already tagged with the parent layer id.</param>
        /// <param name="tRef">The TemplateRef that applies the Component override.</param>
        /// <param name="cLayer">The id of the layer this Component will be written to.</param>
		public override void SerializeComponentOverride(Template.ComponentRef cRef, Template.TemplateRef tRef, string cLayer)
		{
            Dictionary<string, object> componentDic = new Dictionary<string, object>();
            componentDic["Rid"] = cRef.Rid;
            componentDic["ComponentType"] = cRef.ComponentType.Name;
            foreach (Template.SerializedProperty property in cRef.Properties)
            {
                componentDic[property.PropertyName] = ConvertProperty(property, MoreReflection.GetBaseProperty(cRef.ComponentType, property.PropertyName).FieldOrPropertyType);
            }

            writer.AddComponentOverride(cLayer, componentDic, tRef);
		}

        /// <summary>
        /// This method is called after all the objects are serialized. Implementations should make the streamGetter instance dispose all streams. All serializers must also call this method at the end of their serialization of a single file unit.
        /// </summary>
		public override void FinishSerialization()
		{
            // Each document pairs a layer id with its JSON root. With layers enabled, only the
            // layers that the settings keep are written; the rest are never requested from the
            // stream getter.
            List<Tuple<string, Dictionary<string, object>>> docs = writer.GetDocuments();
            Stream stream;
            JsonWriter jsWriter;
            foreach (Tuple<string, Dictionary<string, object>> doc in docs)
            {
                if (!settings.UseLayer || settings.ShouldKeepLayer(doc.Item1))
                {
                    stream = streamGetter(doc.Item1);
                    // settings must implement IJsonSerializerSettings, as JsonSerializerSettings
                    // does. Otherwise the cast yields null and this line throws.
                    jsWriter = new JsonWriter(stream, (settings as IJsonSerializerSettings).JsonWriterSettings);
                    jsWriter.Write(doc.Item2);
                    // The writer is flushed but not closed, so the stream stays open for its
                    // owner. Its position is then rewound to 0 so the owner can read what was just
                    // written.
                    jsWriter.TextWriter.Flush();
                    stream.Position = 0;
                }
            }
		}

        /// <summary>
        /// Converts a serialized property into a JSON-ready value: a primitive, a string, a list or
        /// a dictionary. A null property or null value is written as "", and so is any type that no
        /// branch handles. tRef is only passed on to nested conversions; no branch reads it
        /// directly.
        /// </summary>
        object ConvertProperty(Template.SerializedProperty prop, Type objType, Template.TemplateRef tRef = null)
        {
            if (prop == null || prop.PropertyValue == null)
            {
                return "";
            }

            if (objType == Template.intType || objType == Template.floatType || objType == Template.boolType || objType == Template.charType || objType == Template.stringType)
            {
                return prop.PropertyValue;
            }
            else if(objType == Template.fixType)
            {
                // Fix is written as a float, so it round-trips through ReadValue's
                // (Fix)Convert.ToSingle at float precision.
                return (float)(Fix)prop.PropertyValue;
            }
            else if (objType == Template.vector2Type)
            {
                Vector2 vec2 = (Vector2)prop.PropertyValue;
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic["x"] = vec2.X;
                dic["y"] = vec2.Y;
                return dic;
            }
            else if (objType == Template.vector3Type)
            {
                Vector3 vec3 = (Vector3)prop.PropertyValue;
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic["x"] = vec3.X;
                dic["y"] = vec3.Y;
                dic["z"] = vec3.Z;
                return dic;
            }
            else if (objType == Template.quaternionType)
            {
                Quaternion q = (Quaternion)prop.PropertyValue;
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic["x"] = q.X;
                dic["y"] = q.Y;
                dic["z"] = q.Z;
                dic["w"] = q.W;
                return dic;
            }
            else if (objType == Template.colorType)
            {
                Color c = (Color)prop.PropertyValue;
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic["r"] = c.R;
                dic["g"] = c.G;
                dic["b"] = c.B;
                dic["a"] = c.A;
                return dic;
            }
            else if (objType == Template.angleType)
            {
                return ((Angle)prop.PropertyValue).Radians;
            }
            else if (objType == Template.timeType)
            {
                return ((Time)prop.PropertyValue).Milliseconds;
            }
            else if (objType == Template.constantTimeType)
            {
                return ((ConstantTime)prop.PropertyValue).Milliseconds;
            }
            else if (objType == Template.dateTimeType)
            {
                
                // The Z is a literal character and no UTC conversion happens here, so a local time
                // is labelled as UTC. For example, 2000-01-02 03:04:05 is written as "2000-01-02
                // 03:04:05Z".
                return ((DateTime)prop.PropertyValue).ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture.DateTimeFormat);
            }
            else if (objType == Template.curveType)
            {
                Curve curve = prop.PropertyValue as Curve;
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic["beforeWrap"] = curve.BeforeWrapMode.ToString();
                dic["afterWrap"] = curve.AfterWrapMode.ToString();
                List<object> keys = new List<object>();
                foreach (CurveKey kvp in curve.Keys)
                {
                    CurveKey key = kvp;
                    Dictionary<string, object> keyDic = new Dictionary<string, object>();
                    keyDic["x"] = key.Value.X;
                    keyDic["y"] = key.Value.Y;
                    keyDic["interpolation"] = key.Interpolation.ToString();
                    keys.Add(keyDic);
                }
                dic["keys"] = keys;
                return dic;
            }
            else if (objType == Template.fixedVector2Type)
            {
                FixedVector2 vec2 = (FixedVector2)prop.PropertyValue;
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic["x"] = (float)vec2.X;
                dic["y"] = (float)vec2.Y;
                return dic;
            }
            else if (objType == Template.fixedVector3Type)
            {
                FixedVector3 vec3 = (FixedVector3)prop.PropertyValue;
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic["x"] = (float)vec3.X;
                dic["y"] = (float)vec3.Y;
                dic["z"] = (float)vec3.Z;
                return dic;
            }
            else if (objType == Template.fixedQuaternionType)
            {
                FixedQuaternion q = (FixedQuaternion)prop.PropertyValue;
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic["x"] = (float)q.X;
                dic["y"] = (float)q.Y;
                dic["z"] = (float)q.Z;
                dic["w"] = (float)q.W;
                return dic;
            }
            else if (objType.IsGenericType && objType.GetGenericTypeDefinition() == Template.rangeType)
            {
                Type subType = objType.GetGenericArguments()[0];
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic["min"] = ConvertProperty(prop.GetSubProperty("Min"), subType, tRef);
                dic["max"] = ConvertProperty(prop.GetSubProperty("Max"), subType, tRef);
                return dic;
            }
            else if(objType.IsEnum)
            {
                return prop.PropertyValue.ToString();
            }

            if (objType.IsArray)
            {
                return "";
            }
            else
            {
                if(MoreReflection.ImplementsInterface(objType, Template.genericListType))
                {
                    // for now, all we do is serialize back as an array
                    Type elementType = objType.GetGenericArguments()[0];
                    List<object> output = new List<object>();
                    foreach(Template.SerializedProperty subProp in prop.GetSubProperties("ListElement"))
                    {
                        output.Add(ConvertProperty(subProp, elementType, tRef));
                    }
                    return output;
                }
                else if (MoreReflection.ImplementsInterface(objType, Template.genericDictType))
                {
                    // for the dictionary, we don't need to serialize back the key type since it's stated in the elements
                    Type keyType = objType.GetGenericArguments()[0];
                    Type valueType = objType.GetGenericArguments()[1];
                    Dictionary<object, object> output = new Dictionary<object, object>();
                    IEnumerable<Template.SerializedProperty> keysProps = prop.GetSubProperties("DictKey");
                    IEnumerable<Template.SerializedProperty> valuesProps = prop.GetSubProperties("DictValue");
                    object convertedKey, convertedValue;
                    // Keys and values are paired by position through Zip. Any extra keys or values
                    // in the longer sequence are dropped. A repeated converted key keeps the last
                    // value.
                    foreach(Tuple<Template.SerializedProperty, Template.SerializedProperty> pair in keysProps.Zip(valuesProps, (x, y) => new Tuple<Template.SerializedProperty, Template.SerializedProperty>(x, y)))
                    {
                        convertedKey = ConvertProperty(pair.Item1, keyType, tRef);
                        convertedValue = ConvertProperty(pair.Item2, valueType, tRef);
                        output[convertedKey] = convertedValue;
                    }
                    return output;
                }
                else if(MoreReflection.ImplementsInterface(objType, Template.genericResourceType))
                {
                    // resource - serialized as a resource URI string
                    return prop.PropertyValue as string;
                }
                else if (MoreReflection.InheritsFrom(objType, Template.gameObjectType) || MoreReflection.InheritsFrom(objType, Template.componentType))
                {
                    // plain object - already serialized as a string Rid ref.
                    if (prop.PropertyValue is string)
                    {
                        return prop.PropertyValue as string;
                    }
                }
                else
                {
                    Dictionary<string, object> dic = new Dictionary<string, object>();

                    // Nested objects write only the member names and values. Unlike the reader, no
                    // "__ObjectType" is written here, so a subtype is read back as the declared
                    // type.
                    foreach (Template.SerializedProperty subProp in prop.GetSubProperties())
                    {
                        object subObj = ConvertProperty(subProp, subProp.PropertyType, tRef);

                        dic.Add(subProp.PropertyName, subObj);
                    }

                    return dic;
                }

                return "";
            }
        }
    }
}
