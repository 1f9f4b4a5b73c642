/*
 * Declares the operations a template serializer implements. One group reads named streams and
 * yields game object, component and template references. The other takes a base template, a stream
 * getter and settings, accepts layered elements and per-reference overrides, and has a finishing
 * step.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtarex.Engine
{
    public abstract class Serializer
    {
        #region public
        /// <summary>
        /// Names the two directions a serializer works in.
        /// </summary>
        public enum SerializationMode
        {
            Serializing, Deserializing
        }

        public abstract void InitializeDeserializerFromNamedStreams(IEnumerable<Tuple<string, Stream>> namedStreams);
        public abstract IEnumerable<Template.GameObjectRef> DeserializeGameObjects();
        public abstract IEnumerable<Template.ComponentRef> DeserializeComponents();
        public abstract IEnumerable<Template.TemplateRef> DeserializeTemplateRefs();

        public abstract void InitializeSerializerFromStreamGetter(Template baseTemplate, Template.StreamGetter streamGetter, Template.SerializerSettings settings);
        public abstract void SerializeGameObject(Template.GameObjectRef goRef, string goLayer);
        public abstract void SerializeComponent(Template.ComponentRef cRef, string cLayer);
        public abstract void SerializeTemplateRef(Template.TemplateRef tRef);
        /// <summary>
        /// Override methods take the TemplateRef being overridden along with the element and its
        /// layer.
        /// </summary>
        public abstract void SerializeGameObjectOverride(Template.GameObjectRef goRef, Template.TemplateRef tRef, string goLayer);
        public abstract void SerializeComponentOverride(Template.ComponentRef cRef, Template.TemplateRef tRef, string cLayer);
        public abstract void FinishSerialization();
        #endregion
    }
}
