/*
 * Builds, reads and merges XML template documents whose "Template" root holds an "Instances" list
 * of "TemplateRef" elements, a "GameObjects" list and a "Components" list. XmlWriteTemplateFormat
 * assembles such a document in memory and indexes each TemplateRef by its Rid, along with its
 * GameObjectsOverride and ComponentsOverride containers. XmlReadTemplateFormat indexes an existing
 * document the same way and hands out element sequences. MergeDocuments replays every input
 * document into one writer and wraps the result in a reader. XmlWriterHandler keeps one writer per
 * layer name, and sends everything to the "" writer when layers are off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Xml;
using System.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Holds state shared by reading and writing: the document, its three top-level section
    /// elements, and three maps that share the same Rid keys.
    /// </summary>
    internal class XmlTemplateFormat
    {
        protected XDocument document;

        protected XElement gameObjects;
        protected XElement components;
        protected XElement instanceBase;

        /// <summary>
        /// These map a Rid to its TemplateRef element and to that element's override containers.
        /// When reading, a container entry is null if the TemplateRef lacks that child. When
        /// writing, a container stays detached until its first override is added.
        /// </summary>
        protected Dictionary<string, XElement> instances;
        protected Dictionary<string, XElement> instancesGOs;
        protected Dictionary<string, XElement> instancesCs;
    }

    internal class XmlReadTemplateFormat : XmlTemplateFormat
    {
        /// <summary>
        /// The dictionaries must exist before InitializeDocument fills them.
        /// </summary>
        public XmlReadTemplateFormat(XDocument document)
        {
            this.document = document;
            instances = new Dictionary<string, XElement>();
            instancesGOs = new Dictionary<string, XElement>();
            instancesCs = new Dictionary<string, XElement>();
            InitializeDocument();
        }

        /// <summary>
        /// Wraps the writer's own XDocument instance. The Rid maps are built once here, so
        /// instances the writer adds later are not indexed by this reader.
        /// </summary>
        public XmlReadTemplateFormat(XmlWriteTemplateFormat format)
            : this(format.Document)
        {
        }

        /// <summary>
        /// If the root is not named "Template", nothing is assigned: the section fields stay null
        /// and the maps stay empty.
        /// </summary>
        private void InitializeDocument()
        {
            XElement el;
            string tempRid;
            if (document.Root.Name == "Template")
            {
                el = document.Root;
                instanceBase = el.Element("Instances");
                gameObjects = el.Element("GameObjects");
                components = el.Element("Components");

                foreach (var temp in instanceBase.Elements("TemplateRef"))
                {
                    tempRid = temp.Attribute("Rid").Value;
                    // A repeated Rid overwrites the earlier entry in all three maps, so the last
                    // TemplateRef with that Rid wins.
                    instances[tempRid] = temp;
                    instancesGOs[tempRid] = temp.Element("GameObjectsOverride");
                    instancesCs[tempRid] = temp.Element("ComponentsOverride");
                }
            }
        }

        /// <summary>
        /// Returns one TemplateRef per distinct Rid, taken from the map rather than from document
        /// order.
        /// </summary>
        public IEnumerable<XElement> Templates()
        {
            return instances.Values;
        }

        /// <summary>
        /// An unknown Rid, or a TemplateRef without this container, gives an empty sequence instead
        /// of null. Only children named GameObject are returned.
        /// </summary>
        public IEnumerable<XElement> GameObjectsOverride(string rid)
        {
            XElement ov;
            if (instancesGOs.TryGetValue(rid, out ov) && ov != null)
            {
                return ov.Elements("GameObject");
            }
            else
            {
                return Enumerable.Empty<XElement>();
            }
        }

        /// <summary>
        /// Unlike GameObjectsOverride, this returns every child element, whatever its name.
        /// </summary>
        public IEnumerable<XElement> ComponentsOverride(string rid)
        {
            XElement ov;
            if (instancesCs.TryGetValue(rid, out ov) && ov != null)
            {
                return ov.Elements();
            }
            else
            {
                return Enumerable.Empty<XElement>();
            }
        }

        /// <summary>
        /// Only GameObject-named children are returned, while Components() returns every child
        /// element.
        /// </summary>
        public IEnumerable<XElement> GameObjects()
        {
            return gameObjects.Elements("GameObject");
        }

        public IEnumerable<XElement> Components()
        {
            return components.Elements();
        }
    }

    internal class XmlWriteTemplateFormat : XmlTemplateFormat
    {
        /// <summary>
        /// Creates the skeleton Template root with Instances, GameObjects and Components children,
        /// in that order, so later adds only append to existing sections.
        /// </summary>
        public XmlWriteTemplateFormat()
        {
            document = new XDocument();
            XElement root = new XElement("Template");
            instanceBase = new XElement("Instances");
            gameObjects = new XElement("GameObjects");
            components = new XElement("Components");
            instances = new Dictionary<string, XElement>();
            instancesGOs = new Dictionary<string, XElement>();
            instancesCs = new Dictionary<string, XElement>();

            root.Add(instanceBase, gameObjects, components);
            document.Add(root);
        }

        public XDocument Document
        {
            get { return document; }
        }

        public void AddGameObject(XElement go)
        {
            gameObjects.Add(go);
        }

        public void AddComponent(XElement c)
        {
            components.Add(c);
        }

        /// <summary>
        /// Calling this again with a known Rid does nothing, even if the path differs, and the path
        /// is not checked in that case. A new Rid with a null or empty path throws XmlException
        /// before anything is added. The override containers are created detached, so an instance
        /// without overrides is written as a bare TemplateRef carrying only Base and Rid.
        /// </summary>
        public void AddInstance(string rid, string path)
        {
            if (!instances.ContainsKey(rid))
            {
                XElement temp = new XElement("TemplateRef");
                if (string.IsNullOrEmpty(path))
                {
                    throw new XmlException("Invalid base path when trying to serialize template ref!");
                }
                temp.SetAttributeValue("Base", path);
                temp.SetAttributeValue("Rid", rid);

                XElement goOV = new XElement("GameObjectsOverride");
                XElement cOV = new XElement("ComponentsOverride");

                instanceBase.Add(temp);
                instances[rid] = temp;
                instancesGOs[rid] = goOV;
                instancesCs[rid] = cOV;
            }
        }

        /// <summary>
        /// The path matters only when the Rid is new. For example, the first override for Rid "a"
        /// creates the TemplateRef and adds the element to the detached container. Parent is then
        /// null, so the container is attached. A second override finds Parent set and only appends.
        /// </summary>
        public void AddGameObjectOverride(XElement go, string rid, string path)
        {
            if (!instances.ContainsKey(rid))
            {
                AddInstance(rid, path);
            }
            instancesGOs[rid].Add(go);
            if (instancesGOs[rid].Parent == null)
            {
                instances[rid].Add(instancesGOs[rid]);
            }
        }

        /// <summary>
        /// Containers are attached in the order of their first override, so ComponentsOverride can
        /// come before GameObjectsOverride inside a TemplateRef.
        /// </summary>
        public void AddComponentOverride(XElement c, string rid, string path)
        {
            if (!instances.ContainsKey(rid))
            {
                AddInstance(rid, path);
            }
            instancesCs[rid].Add(c);
            if (instancesCs[rid].Parent == null)
            {
                instances[rid].Add(instancesCs[rid]);
            }
        }
    }

    internal static class XmlReaderHandler
    {
        /// <summary>
        /// Convenience overload that discards the reader built over the merged result.
        /// </summary>
        public static XDocument MergeDocuments(IEnumerable<XDocument> documents)
        {
            XmlReadTemplateFormat f;
            return MergeDocuments(documents, out f);
        }

        /// <summary>
        /// Inputs are replayed in order. Documents whose root is not "Template" are skipped. When
        /// the same Rid appears in several documents, it merges into one TemplateRef that keeps the
        /// first Base seen, and the overrides from every document are appended to it.
        /// </summary>
        public static XDocument MergeDocuments(IEnumerable<XDocument> documents, out XmlReadTemplateFormat format)
        {
            XmlWriteTemplateFormat merge = new XmlWriteTemplateFormat();
            foreach (var doc in documents)
            {
                XElement root = doc.Elements("Template").FirstOrDefault();
                if (root != null)
                {
                    XElement instances = root.Elements("Instances").FirstOrDefault();
                    if (instances != null)
                    {
                        string rid;
                        string tBase;
                        foreach (var instance in instances.Elements("TemplateRef"))
                        {
                            rid = instance.Attribute("Rid").Value;
                            tBase = instance.Attribute("Base").Value;

                            // Called before the overrides so that a TemplateRef with no overrides
                            // still appears in the merge. After this, the tBase passed to the
                            // override calls is ignored because the Rid already exists.
                            merge.AddInstance(rid, tBase);

                            XElement goOV = instance.Elements("GameObjectsOverride").FirstOrDefault();
                            if (goOV != null)
                            {
                                // These elements still belong to their source document. LINQ to
                                // XML adds a clone of parented content, so the input documents are
                                // left unchanged.
                                foreach (XElement go in goOV.Elements("GameObject"))
                                {
                                    merge.AddGameObjectOverride(go, rid, tBase);
                                }
                            }

                            XElement cOV = instance.Elements("ComponentsOverride").FirstOrDefault();
                            if (cOV != null)
                            {
                                foreach (XElement c in cOV.Elements())
                                {
                                    merge.AddComponentOverride(c, rid, tBase);
                                }
                            }
                        }
                    }

                    XElement gos = root.Elements("GameObjects").FirstOrDefault();
                    if (gos != null)
                    {
                        foreach (var go in gos.Elements("GameObject"))
                        {
                            merge.AddGameObject(go);
                        }                        
                    }

                    XElement comps = root.Elements("Components").FirstOrDefault();
                    if (comps != null)
                    {
                        foreach (var c in comps.Elements())
                        {
                            merge.AddComponent(c);
                        }
                    }
                }
            }
            // The reader indexes the finished merge, giving callers Rid-based access to it.
            format = new XmlReadTemplateFormat(merge);
            return merge.Document;
        }
    }

    internal class XmlWriterHandler
    {
        /// <summary>
        /// Writers keyed by layer name. The "" writer is created in the constructor, so
        /// GetDocuments returns at least one entry even when nothing was added.
        /// </summary>
        private Dictionary<string, XmlWriteTemplateFormat> writers;
        private bool useLayers;

        public XmlWriterHandler(bool layers)
        {
            writers = new Dictionary<string, XmlWriteTemplateFormat>();
            writers.Add("", new XmlWriteTemplateFormat());
            useLayers = layers;
        }

        /// <summary>
        /// Each tuple pairs a layer name with that writer's live document, not a copy.
        /// </summary>
        public List<Tuple<string, XDocument>> GetDocuments()
        {
            List<Tuple<string, XDocument>> ret = new List<Tuple<string, XDocument>>();
            foreach (var val in writers)
            {
                ret.Add(new Tuple<string, XDocument>(val.Key, val.Value.Document));
            }
            return ret;
        }

        public void AddGameObject(string layer, XElement element)
        {
            // A null layer maps to "". When layers are off, every name collapses to "", so for
            // example "fx" content lands in the default document.
            layer = layer ?? "";
            layer = useLayers ? layer : "";
            if (!writers.ContainsKey(layer))
            {
                writers[layer] = new XmlWriteTemplateFormat();
            }
            writers[layer].AddGameObject(element);
        }

        public void AddComponent(string layer, XElement element)
        {
            layer = layer ?? "";
            layer = useLayers ? layer : "";
            if (!writers.ContainsKey(layer))
            {
                writers[layer] = new XmlWriteTemplateFormat();
            }
            writers[layer].AddComponent(element);
        }

        /// <summary>
        /// The override is filed under the given layer's writer, using the reference's Rid. The
        /// template's RelativePath is used only if that writer has not seen the Rid before.
        /// </summary>
        public void AddGameObjectOverride(string previousLayer, XElement element, Template.TemplateRef tRef)
        {
            previousLayer = previousLayer ?? "";
            previousLayer = useLayers ? previousLayer : "";
            if (!writers.ContainsKey(previousLayer))
            {
                writers[previousLayer] = new XmlWriteTemplateFormat();
            }
            writers[previousLayer].AddGameObjectOverride(element, tRef.Rid, tRef.Template.RelativePath);
        }

        public void AddComponentOverride(string previousLayer, XElement element, Template.TemplateRef tRef)
        {
            previousLayer = previousLayer ?? "";
            previousLayer = useLayers ? previousLayer : "";
            if (!writers.ContainsKey(previousLayer))
            {
                writers[previousLayer] = new XmlWriteTemplateFormat();
            }
            writers[previousLayer].AddComponentOverride(element, tRef.Rid, tRef.Template.RelativePath);
        }

        /// <summary>
        /// Records an instance with no overrides. TemplatePath is preferred, falling back to the
        /// template's RelativePath when it is null or empty. If both are empty and the Rid is new,
        /// AddInstance throws XmlException.
        /// </summary>
        public void AddEmptyInstance(string layer, Template.TemplateRef tRef)
        {
            layer = layer ?? "";
            layer = useLayers ? layer : "";
            if (!writers.ContainsKey(layer))
            {
                writers[layer] = new XmlWriteTemplateFormat();
            }
            string path = tRef.TemplatePath;
            if (path == null || path == "")
            {
                path = tRef.Template.RelativePath;
            }
            writers[layer].AddInstance(tRef.Rid, path);
        }

    }
}
