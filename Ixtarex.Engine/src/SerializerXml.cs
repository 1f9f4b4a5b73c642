/*
 * Reads template data from XML and writes it back, in two separate modes that share the same value
 * format. For reading, InitializeDeserializerFromNamedStreams must run first: it merges every
 * stream into one reader. The Deserialize* methods then query that reader and turn each element
 * into a GameObjectRef, ComponentRef or TemplateRef made of SerializedProperty values. For
 * writing, InitializeSerializerFromStreamGetter creates a writer, and the Serialize* calls build
 * XElements and hand them to it by layer. FinishSerialization then flushes every document to a
 * stream from the getter. DeserializeValue and SerializeValue mirror each other branch by branch,
 * so a change to one value layout has to be made in both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.IO;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// An XML implementation of the serializer. Templates are composed of multiple files.
    /// Each serializer file can contain objects from different layers.
    /// </summary>
    public class SerializerXml : Serializer
    {
        /// <summary>
        // Used for deserialization.
        /// </summary>
        private IEnumerable<Tuple<string, Stream>> streams;
        /// <summary>
        /// Filled by XmlReaderHandler.MergeDocuments from all named streams; every Deserialize*
        /// query reads from it, so it stays null until InitializeDeserializerFromNamedStreams has
        /// run.
        /// </summary>
        private XmlReadTemplateFormat reader;

        /// <summary>
        /// Holds the template passed to InitializeSerializerFromStreamGetter.
        /// </summary>
        private Template baseTemplateRef;

        /// <summary>
        /// Starts as Deserializing; each initializer overwrites it with its own mode.
        /// </summary>
        private SerializationMode mode = SerializationMode.Deserializing;


        /// <summary>
        /// Stream names (Item1) are kept in the streams field but are not used to load the
        /// documents; only each stream's content (Item2) is parsed.
        /// </summary>
        public override void InitializeDeserializerFromNamedStreams(IEnumerable<Tuple<string, Stream>> namedStreams)
        {
            this.streams = namedStreams;
            mode = SerializationMode.Deserializing;

            // Each XDocument.Load reads its stream when the query is enumerated, so every stream
            // must still be open and positioned at its XML content, and a stream holding malformed
            // XML makes Load throw.
            XmlReaderHandler.MergeDocuments(
                from x in namedStreams select XDocument.Load(x.Item2),
                out this.reader);
        }

        /// <summary>
        /// The query is deferred: nothing is parsed until the caller enumerates it, and each
        /// enumeration builds fresh GameObjectRef objects.
        /// </summary>
        public override IEnumerable<Template.GameObjectRef> DeserializeGameObjects()
        {
            return from x in this.reader.GameObjects() select DeserializeGameObject(x);
        }

        /// <summary>
        /// The Rid attribute is required; without it, Attribute returns null and reading Value
        /// throws. Each child element name is looked up as a property setter on GameObject, and its
        /// content is converted by DeserializeValue to the setter's type. For example, a child for
        /// a Vector2 property with x="1.5" y="2" becomes Vector2(1.5, 2).
        /// </summary>
        private Template.GameObjectRef DeserializeGameObject(XElement element)
        {
            Template.GameObjectRef goRef = new Template.GameObjectRef();
            goRef.Rid = element.Attribute("Rid").Value;

            goRef.Properties = new List<Template.SerializedProperty>();

            // Properties are added in child-element order; children whose name matches no setter
            // are skipped without error.
            foreach (XElement el in element.Elements())
            {
                string elementType = el.Name.ToString();
                BasePropertySetter prop = EvenMoreType.GetPropertySetter(typeof(GameObject), elementType);

                if (prop != null)
                {
                    Template.SerializedProperty serializedProp = new Template.SerializedProperty(prop, prop.SetterType);
                    serializedProp.SetValue(DeserializeValue(el, prop.SetterType));
                    goRef.Properties.Add(serializedProp);
                }
            }

            return goRef;
        }

        public override IEnumerable<Template.ComponentRef> DeserializeComponents()
        {
            // DeserializeComponent returns null when the element name resolves to no component
            // type, and the where clause drops those, so unknown component elements vanish
            // silently.
            return from x in this.reader.Components() select DeserializeComponent(x) into res where res != null select res;
        }

        /// <summary>
        /// The element name must be a type name that ComponentAssemblies can resolve;
        /// SerializeComponent writes ComponentType.Name for exactly this lookup. The Rid is read
        /// before the type check, so a missing Rid throws even for an unknown type.
        /// </summary>
        private Template.ComponentRef DeserializeComponent(XElement element)
        {
            Template.ComponentRef cRef = new Template.ComponentRef();
            cRef.Rid = element.Attribute("Rid").Value;
            cRef.ComponentType = ComponentAssemblies.GetComponentType(element.Name.ToString());

            if (cRef.ComponentType != null)
            {
                cRef.Properties = new List<Template.SerializedProperty>();

                foreach (XElement el in element.Elements())
                {
                    string elementType = el.Name.ToString();
                    BasePropertySetter prop = EvenMoreType.GetPropertySetter(cRef.ComponentType, elementType);

                    if (prop != null)
                    {
                        Template.SerializedProperty serializedProp = new Template.SerializedProperty(prop, prop.SetterType);
                        serializedProp.SetValue(DeserializeValue(el, prop.SetterType));
                        cRef.Properties.Add(serializedProp);
                    }
                }
                return cRef;
            }

            return null;
        }

        /// <summary>
        /// An iterator: each TemplateRef, including its file load and override lookups, is built
        /// only when the caller advances to it.
        /// </summary>
        public override IEnumerable<Template.TemplateRef> DeserializeTemplateRefs()
        {
            foreach (XElement element in this.reader.Templates())
            {
                Template.TemplateRef tRef = new Template.TemplateRef();
                tRef.Rid = element.Attribute("Rid").Value;
                // The Base attribute is required and holds the path passed to
                // BaseTemplate.FromFile, so each template instance loads its base template while
                // it is being enumerated.
                tRef.TemplatePath = element.Attribute("Base").Value;
                BaseTemplate template = BaseTemplate.FromFile(tRef.TemplatePath);
                tRef.Template = template;
                
                tRef.GameObjectOverrides = new List<Template.GameObjectRef>();
                tRef.ComponentOverrides = new List<Template.ComponentRef>();

                // Overrides are found by the instance's Rid, which ties them to this template
                // reference.
                tRef.GameObjectOverrides.AddRange(from x in this.reader.GameObjectsOverride(tRef.Rid) select DeserializeGameObject(x));
                // Unlike DeserializeComponents, this query does not filter out the nulls returned
                // for unresolved component types, so ComponentOverrides can hold null entries.
                tRef.ComponentOverrides.AddRange(from x in this.reader.ComponentsOverride(tRef.Rid) select DeserializeComponent(x));

                yield return tRef;

            }
        }

        /// <summary>
        /// Chooses the conversion by comparing valueType against the type constants on Template.
        /// Scalars come from element text, and vectors, colors and quaternions come from
        /// attributes. Range, list, dictionary and plain class types do not return a built object;
        /// they return an IEnumerable of SerializedProperty, which SetValue receives. The
        /// exact-type checks come first and the plain-class fallback comes last, so a new special
        /// type must be added before the else branch. Numbers are parsed with the invariant
        /// culture, so "1.5" reads as one and a half on any machine locale.
        /// </summary>
        public object DeserializeValue(XElement element, Type valueType)
        {
            if (valueType == Template.intType)
            {
                // For example, "42" becomes 42; non-numeric text throws FormatException.
                return Int32.Parse(element.GetValue(), System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (valueType == Template.floatType)
            {
                return float.Parse(element.GetValue(), System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (valueType == Template.boolType)
            {
                // Boolean.Parse accepts "True" or "false" in any letter case, which matches the
                // "True"/"False" that SerializeValue writes; "1" throws.
                return Boolean.Parse(element.GetValue());
            }
            else if (valueType == Template.charType)
            {
                char val;
                // TryParse needs exactly one character; for empty or longer text, val stays '\0'
                // and that is returned without error.
                Char.TryParse(element.GetValue(), out val);
                return val;
            }
            else if (valueType == Template.stringType)
            {
                return element.GetValue();
            }
            else if (valueType == Template.fixType)
            {
                // The text is parsed as a float and then cast to Fix, so the value passes through
                // float precision first; the fixed vector branches below parse with Fix.Parse
                // directly.
                return (Fix)(float.Parse(element.GetValue(), System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.vector2Type)
            {
                // Both x and y attributes are required; a missing one makes Attribute return null
                // and reading Value throws.
                return new Vector2(float.Parse(element.Attribute("x").Value, System.Globalization.CultureInfo.InvariantCulture), float.Parse(element.Attribute("y").Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.vector3Type)
            {
                return new Vector3(float.Parse(element.Attribute("x").Value, System.Globalization.CultureInfo.InvariantCulture), float.Parse(element.Attribute("y").Value, System.Globalization.CultureInfo.InvariantCulture), float.Parse(element.Attribute("z").Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.colorType)
            {
                return new Color(float.Parse(element.Attribute("r").Value, System.Globalization.CultureInfo.InvariantCulture), 
                    float.Parse(element.Attribute("g").Value, System.Globalization.CultureInfo.InvariantCulture), 
                    float.Parse(element.Attribute("b").Value, System.Globalization.CultureInfo.InvariantCulture), 
                    float.Parse(element.Attribute("a").Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.quaternionType)
            {
                // Components are passed to FromBaseValues in x, y, z, w order, the same attributes
                // SerializeValue writes for a Quaternion.
                return Quaternion.FromBaseValues(float.Parse(element.Attribute("x").Value, System.Globalization.CultureInfo.InvariantCulture), 
                    float.Parse(element.Attribute("y").Value, System.Globalization.CultureInfo.InvariantCulture), 
                    float.Parse(element.Attribute("z").Value, System.Globalization.CultureInfo.InvariantCulture), 
                    float.Parse(element.Attribute("w").Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.angleType)
            {
                // The text is in radians, matching the Radians value SerializeValue writes.
                return Angle.FromRadians(float.Parse(element.GetValue(), System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.timeType)
            {
                // Time is read as float milliseconds, so "16.5" is accepted here.
                return Time.FromMilliseconds(float.Parse(element.GetValue(), System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.constantTimeType)
            {
                // ConstantTime uses integer milliseconds: "16" works, but "16.5" makes
                // Convert.ToInt32 throw FormatException.
                return ConstantTime.FromMilliseconds(Convert.ToInt32(element.GetValue(), System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.dateTimeType)
            {
                // The long comes from DateTime.ToBinary on write, which also encodes the
                // DateTime's Kind, so FromBinary restores both.
                return DateTime.FromBinary(long.Parse(element.GetValue(), System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.fixedVector2Type)
            {
                return new FixedVector2(Fix.Parse(element.Attribute("x").Value, System.Globalization.CultureInfo.InvariantCulture), Fix.Parse(element.Attribute("y").Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.fixedVector3Type)
            {
                return new FixedVector3(Fix.Parse(element.Attribute("x").Value, System.Globalization.CultureInfo.InvariantCulture), Fix.Parse(element.Attribute("y").Value, System.Globalization.CultureInfo.InvariantCulture), Fix.Parse(element.Attribute("z").Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType == Template.fixedQuaternionType)
            {
                return FixedQuaternion.FromBaseValues(Fix.Parse(element.Attribute("x").Value, System.Globalization.CultureInfo.InvariantCulture), Fix.Parse(element.Attribute("y").Value, System.Globalization.CultureInfo.InvariantCulture), Fix.Parse(element.Attribute("z").Value, System.Globalization.CultureInfo.InvariantCulture), Fix.Parse(element.Attribute("w").Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == Template.rangeType)
            {
                    Type innerType = valueType.GetGenericArguments()[0];

                    Template.SerializedProperty minProp = new Template.SerializedProperty(new RangeSetter(innerType, RangeSetter.RangeProperty.Min), innerType);
                    minProp.SetValue(DeserializeValue(element.Element("min"), innerType));

                    Template.SerializedProperty maxProp = new Template.SerializedProperty(new RangeSetter(innerType, RangeSetter.RangeProperty.Max), innerType);
                    maxProp.SetValue(DeserializeValue(element.Element("max"), innerType));

                    return (new Template.SerializedProperty[] { minProp, maxProp }).AsEnumerable();
            }
            else if (valueType.IsEnum)
            {
                // Enum.Parse reads the member name that SerializeValue writes, is case-sensitive,
                // and also accepts numeric text.
                return Enum.Parse(valueType, element.GetValue());
            }
            else if (valueType.IsArray)
            {
                // Arrays are not read back: the property gets null, which pairs with the empty
                // element SerializeValue writes for arrays.
                return null;
            }
            else if (MoreReflection.ImplementsInterface(valueType, Template.genericListType))
            {
                List<Template.SerializedProperty> props = new List<Template.SerializedProperty>();
                Type elementType = valueType.GetGenericArguments()[0];

                // The index counts from 0 in document order and is given to each
                // ListPropertySetter; for example, three ListElement children produce setters for
                // indices 0, 1 and 2.
                int index = 0;
                foreach (XElement el in element.Elements("ListElement"))
                {
                    Template.SerializedProperty prop = new Template.SerializedProperty(new ListPropertySetter(index, elementType), elementType);
                    prop.SetValue(DeserializeValue(el, elementType));

                    props.Add(prop);

                    index++;
                }

                return props.AsEnumerable();
            }
            else if (MoreReflection.ImplementsInterface(valueType, Template.genericDictType))
            {
                List<Template.SerializedProperty> props = new List<Template.SerializedProperty>();
                Type keyType = valueType.GetGenericArguments()[0];
                Type valueInnerType = valueType.GetGenericArguments()[1];

                foreach (XElement keyValuePair in element.Elements("KeyValuePair"))
                {
                    // FirstOrDefault takes the first Key and first Value child of each pair; any
                    // extra ones are ignored.
                    XElement keyElement = keyValuePair.Elements("Key").FirstOrDefault();
                    XElement valElement = keyValuePair.Elements("Value").FirstOrDefault();

                    Template.SerializedProperty dictKeyProp = new Template.SerializedProperty(new DictionaryKeySetter(null, keyType), keyType);
                    dictKeyProp.SetValue(DeserializeValue(keyElement, keyType));
                    props.Add(dictKeyProp);

                    Template.SerializedProperty dictValueProp = new Template.SerializedProperty(new DictionaryHandlerValueSetter(null, valueInnerType), valueInnerType);
                    dictValueProp.SetValue(DeserializeValue(valElement, valueInnerType));
                    props.Add(dictValueProp);
                }

                return props.AsEnumerable();
            }
            else if (MoreReflection.ImplementsInterface(valueType, Template.genericResourceType))
            {
                // A resource property keeps only its text; nothing is loaded here.
                return element.GetValue();
            }
            else if (MoreReflection.InheritsFrom(valueType, Template.gameObjectType) ||
                MoreReflection.InheritsFrom(valueType, Template.componentType))
            {
                // GameObject and Component references are kept as their text string, the same form
                // SerializeValue writes when the value is a string.
                return element.GetValue();
            }
            else
            {
                //handle regular complex object (a seriallized class) and recursively define its properties from xml
                var validProperties = Template.GetValidSetters(valueType).ToList();
                List<Template.SerializedProperty> serializedProperties = new List<Template.SerializedProperty>();

                foreach (XElement el in element.Elements())
                {
                    BasePropertySetter prop = validProperties.Where(x => x.Name == el.Name).FirstOrDefault();

                    if (prop != null)
                    {
                        Template.SerializedProperty serializedProp = new Template.SerializedProperty(prop, prop.SetterType);
                        serializedProp.SetValue(DeserializeValue(el, prop.SetterType));

                        serializedProperties.Add(serializedProp);
                    }
                }
                return serializedProperties.AsEnumerable();
            }
        }



        /// <summary>
        // Used for serialization.
        /// </summary>
        private Template.StreamGetter streamGetter;

        /// <summary>
        /// Collects the serialized elements grouped by layer until FinishSerialization asks it for
        /// the finished documents.
        /// </summary>
        private XmlWriterHandler writer;

        /// <summary>
        /// Must run before any Serialize* call, because that is where the writer is created.
        /// Calling it again replaces the writer, and everything collected so far is dropped.
        /// settings.UseLayer is handed to the writer, which decides how layers map to documents.
        /// </summary>
        public override void InitializeSerializerFromStreamGetter(Template baseTemplate, Template.StreamGetter streamGetter, Template.SerializerSettings settings)
        {
            mode = SerializationMode.Serializing;
            this.baseTemplateRef = baseTemplate;

            this.streamGetter = streamGetter;
            this.writer = new XmlWriterHandler(settings.UseLayer);
        }

        public override void SerializeGameObject(Template.GameObjectRef goRef, string goLayer)
        {
            // The element is always named GameObject, carries the Rid as an attribute, and has one
            // child per property, in property order.
            XElement goElement = new XElement("GameObject");
            goElement.SetAttributeValue("Rid", goRef.Rid);

            foreach (Template.SerializedProperty prop in goRef.Properties)
            {
                goElement.Add(SerializeProperty(prop));
            }

            this.writer.AddGameObject(goLayer, goElement);
            
        }

        public override void SerializeComponent(Template.ComponentRef cRef, string cLayer)
        {
            // The element is named with the component type's short Name, which
            // DeserializeComponent resolves back through ComponentAssemblies; a null ComponentType
            // throws here.
            XElement cElement = new XElement(cRef.ComponentType.Name);
            cElement.SetAttributeValue("Rid", cRef.Rid);
            

            foreach (Template.SerializedProperty prop in cRef.Properties)
            {
                cElement.Add(SerializeProperty(prop));
            }

            this.writer.AddComponent(cLayer, cElement);
        }

        public override void SerializeTemplateRef(Template.TemplateRef tRef)
        {
            // Only the instance itself is recorded, under the empty layer name; its overrides are
            // written by separate SerializeGameObjectOverride and SerializeComponentOverride
            // calls.
            this.writer.AddEmptyInstance("", tRef);
        }

        /// <summary>
        /// Builds the same element shape as SerializeGameObject, but passes tRef to the writer,
        /// which files it with the overrides of that template instance.
        /// </summary>
        public override void SerializeGameObjectOverride(Template.GameObjectRef goRef, Template.TemplateRef tRef, string goLayer)
        {
            XElement goOverrideElement = new XElement("GameObject");
            goOverrideElement.SetAttributeValue("Rid", goRef.Rid);

            foreach (Template.SerializedProperty prop in goRef.Properties)
            {
                goOverrideElement.Add(SerializeProperty(prop, tRef));
            }

            this.writer.AddGameObjectOverride(goLayer, goOverrideElement, tRef);
        }

        /// <summary>
        /// Builds the same element as SerializeComponent, but registers it with the writer as an
        /// override of the given template instance.
        /// </summary>
        public override void SerializeComponentOverride(Template.ComponentRef cRef, Template.TemplateRef tRef, string cLayer)
        {
            XElement cOverrideElement = new XElement(cRef.ComponentType.Name);
            cOverrideElement.SetAttributeValue("Rid", cRef.Rid);
            

            foreach (Template.SerializedProperty prop in cRef.Properties)
            {
                cOverrideElement.Add(SerializeProperty(prop, tRef));
            }

            this.writer.AddComponentOverride(cLayer, cOverrideElement, tRef);
        }


        /// <summary>
        /// Call this after all Serialize* calls. Each named document is written to the stream that
        /// streamGetter returns for its name, as indented UTF-8 XML.
        /// </summary>
        public override void FinishSerialization()
        {
            List<Tuple<string, XDocument>> namedDocuments = this.writer.GetDocuments();

            var xwSettings = new System.Xml.XmlWriterSettings()
            {
                Encoding = Encoding.UTF8,
                Indent = true
            };

            foreach (var item in namedDocuments)
            {
                System.IO.Stream stream = this.streamGetter(item.Item1);
                System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(stream, xwSettings);
                item.Item2.WriteTo(xw);
                // Closing the XmlWriter flushes the XML into the stream. Because
                // XmlWriterSettings.CloseOutput defaults to false, the stream stays open.
                xw.Close();
                // Rewinds the stream so the caller can read the document from its start; this
                // requires a seekable stream, and setting Position on a non-seekable one throws
                // NotSupportedException.
                stream.Position = 0;
            }
        }

        /// <summary>
        /// Serializes the value by its declared PropertyType, then names the element after the
        /// property, which is the name the read side looks up.
        /// </summary>
        public XElement SerializeProperty(Template.SerializedProperty prop, Template.TemplateRef tRef = null)
        {
            XElement xElementVal = SerializeValue(prop, prop.PropertyType, null);

            xElementVal.Name = prop.PropertyName;
            return xElementVal;
        }

        /// <summary>
        /// Returns an element whose Name each caller in this class overwrites after the call.
        /// Scalars become element text, and vectors, colors and quaternions become attributes.
        /// Range, list, dictionary and class values recurse through their sub-properties. A null
        /// prop or null value produces an element with no text or attributes.
        /// </summary>
        public XElement SerializeValue(Template.SerializedProperty prop, Type objType, Template.TemplateRef tRef = null)
        {
            XElement element = new XElement("RENAME");

            if (prop == null || prop.PropertyValue == null)
            {
                return element;
            }

            //simple property, just assign its value to the element
            if (objType == Template.intType ||
                objType == Template.floatType ||
                objType == Template.boolType ||
                objType == Template.charType ||
                objType == Template.stringType ||
                objType == Template.fixType)
            {
                // Convert.ToString with the invariant culture writes, for example, 1.5f as "1.5"
                // and true as "True", which the invariant parses in DeserializeValue read back.
                element.SetValue(Convert.ToString(prop.PropertyValue, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (objType == Template.vector2Type)
            {
                Vector2 val = (Vector2)prop.PropertyValue;
                // XML attributes format float values in a culture-independent way, so a comma
                // never appears as the decimal separator.
                element.SetAttributeValue("x", val.X);
                element.SetAttributeValue("y", val.Y);
            }
            else if (objType == Template.vector3Type)
            {
                Vector3 val = (Vector3)prop.PropertyValue;
                element.SetAttributeValue("x", val.X);
                element.SetAttributeValue("y", val.Y);
                element.SetAttributeValue("z", val.Z);
            }
            else if (objType == Template.quaternionType)
            {
                Quaternion val = (Quaternion)prop.PropertyValue;
                element.SetAttributeValue("x", val.X);
                element.SetAttributeValue("y", val.Y);
                element.SetAttributeValue("z", val.Z);
                element.SetAttributeValue("w", val.W);
            }
            else if (objType == Template.colorType)
            {
                Color val = (Color)prop.PropertyValue;
                element.SetAttributeValue("r", val.R);
                element.SetAttributeValue("g", val.G);
                element.SetAttributeValue("b", val.B);
                element.SetAttributeValue("a", val.A);
            }
            else if (objType == Template.angleType)
            {
                Angle val = (Angle)prop.PropertyValue;
                element.SetValue(Convert.ToString(val.Radians, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (objType == Template.timeType)
            {
                Time val = (Time)prop.PropertyValue;
                element.SetValue(Convert.ToString(val.Milliseconds, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (objType == Template.constantTimeType)
            {
                ConstantTime val = (ConstantTime)prop.PropertyValue;
                // Written as plain integer text, which Convert.ToInt32 reads back on load.
                element.SetValue(val.Milliseconds.ToString());
            }
            else if (objType == Template.dateTimeType)
            {
                DateTime val = (DateTime)prop.PropertyValue;
                // ToBinary packs the ticks and the Kind into one long, for example a value whose
                // Kind is Utc keeps that Kind after FromBinary.
                element.SetValue(val.ToBinary().ToString());
            }
            else if (objType == Template.fixedVector2Type)
            {
                FixedVector2 val = (FixedVector2)prop.PropertyValue;
                element.SetAttributeValue("x", val.X);
                element.SetAttributeValue("y", val.Y);
            }
            else if (objType == Template.fixedVector3Type)
            {
                FixedVector3 val = (FixedVector3)prop.PropertyValue;
                element.SetAttributeValue("x", val.X);
                element.SetAttributeValue("y", val.Y);
                element.SetAttributeValue("z", val.Z);
            }
            else if (objType == Template.fixedQuaternionType)
            {
                FixedQuaternion val = (FixedQuaternion)prop.PropertyValue;
                element.SetAttributeValue("x", val.X);
                element.SetAttributeValue("y", val.Y);
                element.SetAttributeValue("z", val.Z);
                element.SetAttributeValue("w", val.W);
            }
            else if (objType.IsGenericType && objType.GetGenericTypeDefinition() == Template.rangeType)
            {
                Type innerType = objType.GetGenericArguments()[0];

                // The Min and Max sub-properties are serialized with the Range's inner type and
                // named min and max, the children that DeserializeValue reads.
                XElement minElement = SerializeValue(prop.GetSubProperty("Min"), innerType, tRef);
                minElement.Name = "min";

                XElement maxElement = SerializeValue(prop.GetSubProperty("Max"), innerType, tRef);
                maxElement.Name = "max";

                element.Add(minElement, maxElement);
            }
            else if (objType.IsEnum)
            {
                // XElement.SetValue writes an enum as its member name, for example Red, and a
                // flags combination as names separated by ", "; Enum.Parse accepts both forms.
                element.SetValue(prop.PropertyValue);
            }
            else if (objType.IsArray)
            {
                // Arrays produce an empty element, and DeserializeValue returns null for them.
                return element;
            }

                //handle collections
            else if (MoreReflection.ImplementsInterface(objType, Template.genericListType))
            {
                Type innerType = objType.GetGenericArguments()[0];
                // Each child element takes the sub-property's own PropertyName, and
                // DeserializeValue reads back only children named ListElement.
                foreach (Template.SerializedProperty serializedValInList in prop.GetSubProperties("ListElement"))
                {
                    XElement serList = SerializeValue(serializedValInList, serializedValInList.PropertyType, tRef);
                    serList.Name = serializedValInList.PropertyName;
                    element.Add(serList);
                }
                return element;
            }
            else if (MoreReflection.ImplementsInterface(objType, Template.genericDictType))
            {
                Type keyType = objType.GetGenericArguments()[0];
                Type valType = objType.GetGenericArguments()[1];

                // Values are fetched through a separate enumerator so that each key's loop
                // iteration can take the matching value.
                var propValEnum = prop.GetSubProperties("DictValue").GetEnumerator();

                // Keys and values are stored in the same order, so both sequences are walked side by side.
                foreach (Template.SerializedProperty serializedKeyInDict in prop.GetSubProperties("DictKey"))
                {
                    propValEnum.MoveNext();

                    // Each entry becomes a KeyValuePair element with Key and Value children, the
                    // exact layout DeserializeValue looks for.
                    XElement keyVal = new XElement("KeyValuePair");

                    XElement serKeyInDict = SerializeValue(serializedKeyInDict, keyType, tRef);
                    XElement serValueInDict = SerializeValue(propValEnum.Current, valType, tRef);

                    serKeyInDict.Name = "Key";
                    serValueInDict.Name = "Value";

                    keyVal.Add(serKeyInDict);
                    keyVal.Add(serValueInDict);
                    element.Add(keyVal);
                }

                return element;
            }
                //handle resource
            else if (MoreReflection.ImplementsInterface(objType, Template.genericResourceType))
            {
                element.SetValue(prop.PropertyValue as String);
                return element;
            }
                // handle serializable GameObject or Component
            else if (MoreReflection.InheritsFrom(objType, Template.gameObjectType) ||
                MoreReflection.InheritsFrom(objType, Template.componentType))
            {
                // Only a string value is written; a reference held in any other form leaves the
                // element empty.
                if (prop.PropertyValue != null && prop.PropertyValue is String)
                {
                    element.SetValue(prop.PropertyValue as String);
                }
                return element;
            }
                //handle regular complex object (a seriallized class) and recursively define its properties from xml
            else
            {
                // Each sub-property recurses with its own type and is named after its property,
                // and those names must match setter names from Template.GetValidSetters when read
                // back.
                foreach (Template.SerializedProperty subProp in prop.GetSubProperties())
                {
                    //define same way as start of this method
                    XElement xsubElement = SerializeValue(subProp, subProp.PropertyType, tRef);
                    xsubElement.Name = subProp.PropertyName;
                    element.Add(xsubElement);
                }

                return element;
            }

            // Scalar, vector, quaternion, color, time, range and enum branches fall through to
            // this return after filling the element.
            return element;
        }

    }
}
