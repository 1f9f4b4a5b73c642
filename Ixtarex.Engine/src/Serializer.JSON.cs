/*
 * Builds, reads and merges template documents held as dictionaries with three arrays: "Instances",
 * "GameObjects" and "Components". Each instance carries a "Rid", a "Base" path and its own
 * "GameObjectsOverride" and "ComponentsOverride" arrays. JsonWriteTemplateFormat grows these
 * arrays one entry at a time and stores each new array back into the document.
 * JsonReadTemplateFormat indexes an existing document by Rid. MergeDocuments replays several
 * documents through one writer and returns a reader over the result, while JsonWriterHandler keeps
 * one writer per layer name.
 */
using Tuple = System.Tuple;
using DocumentStream = System.Tuple<string, System.Collections.Generic.Dictionary<string, object>>;
using System.Collections.Generic;
using System.Linq;

using Struct = System.Collections.Generic.Dictionary<string, object>; // Template format struct type for internal document structure.

namespace Ixtarex.Engine
{
    /// <summary>
    /// State shared by the reader and writer; each subclass constructor fills every field before
    /// use.
    /// </summary>
    class JsonTemplateFormat
    {
        /// <summary>
        /// Root dictionary whose "Instances", "GameObjects" and "Components" entries are kept
        /// pointing at the arrays below.
        /// </summary>
        protected System.Collections.Generic.Dictionary<string    , object> document;
        protected System.Array                                       gameObjects;
        protected System.Array                                        components;
        protected System.Array                                      instanceBase;
        /// <summary>
        /// Instance dictionaries keyed by Rid; the two maps below hold each Rid's override arrays.
        /// </summary>
        protected System.Collections.Generic.Dictionary<string, Struct>   instances;
        protected System.Collections.Generic.Dictionary<string, System.Array> instancesGOs;
        protected System.Collections.Generic.Dictionary<string, System.Array> instancesCs;
        #region public
        public JsonTemplateFormat() {}
        #endregion
    }

    class JsonReadTemplateFormat : JsonTemplateFormat
    {
        /// <summary>
        /// The document must contain "Instances", "GameObjects" and "Components" keys, or the
        /// dictionary indexer in InitializeDocument throws.
        /// </summary>
        public JsonReadTemplateFormat(Struct document)
        {
            this.document = document;
            instances = new System.Collections.Generic.Dictionary<string, Struct>();
            instancesGOs = new System.Collections.Generic.Dictionary<string, System.Array>();
            instancesCs = new System.Collections.Generic.Dictionary<string, System.Array>();

            InitializeDocument();
        }

        /// <summary>
        /// Wraps the writer's own dictionary, not a copy. The arrays are captured now, so entries
        /// the writer adds later go into new arrays this reader never sees.
        /// </summary>
        public JsonReadTemplateFormat(JsonWriteTemplateFormat format) : this(format.Document) {}

        #region public
        public IEnumerable<Struct> Templates()
        {
            return instances.Values;
        }
        /// <summary>
        /// Returns an empty sequence when the Rid is unknown or its override value was not an
        /// array. Cast throws if an element is not a Dictionary&lt;string, object&gt;.
        /// </summary>
        public IEnumerable<Struct> GameObjectsOverride(string rid)
        {
            System.Array result;
            if (instancesGOs.TryGetValue(rid, out result) && result != null)
            {
                return result.Cast<Struct>();
            }
            return Enumerable.Empty<Struct>();
        }
        public IEnumerable<Struct> ComponentsOverride(string rid)
        {
            System.Array result;
            if (instancesCs.TryGetValue(rid, out result) && result != null)
            {
                return result.Cast<Struct>();
            }
            return Enumerable.Empty<Struct>();
        }
        /// <summary>
        /// Enumerates the array captured at construction, so it reflects the document as it was
        /// then.
        /// </summary>
        public IEnumerable<Struct> GameObjects()
        {
            return gameObjects.Cast<Struct>();
        }
        public IEnumerable<Struct> Components()
        {
            return components.Cast<Struct>();
        }
        #endregion
        #region private
        /// <summary>
        /// Every instance must have "Rid", "GameObjectsOverride" and "ComponentsOverride" keys. If
        /// a Rid repeats, the later instance replaces the earlier one in all three maps.
        /// </summary>
        void InitializeDocument()
        {
            instanceBase = document["Instances"] as System.Array;
            gameObjects = document["GameObjects"] as System.Array;
            components = document["Components"] as System.Array;
            foreach (var instance in instanceBase)
            {
                Struct template = instance as Struct;
                string rid = template["Rid"] as string;
                instances[rid] = template;
                instancesGOs[rid] = template["GameObjectsOverride"] as System.Array;
                instancesCs[rid] = template["ComponentsOverride"] as System.Array;
            }
        }
        #endregion
    }

    class JsonWriteTemplateFormat : JsonTemplateFormat
    {
        public JsonWriteTemplateFormat()
        {
            document = new Struct();
            // These are object[] arrays, which the 'as object[]' casts in the Add methods rely on.
            instanceBase = System.Array.CreateInstance(typeof(object), 0);
            gameObjects = System.Array.CreateInstance(typeof(object), 0);
            components = System.Array.CreateInstance(typeof(object), 0);
            instances = new System.Collections.Generic.Dictionary<string, Struct>();
            instancesGOs = new System.Collections.Generic.Dictionary<string, System.Array>();
            instancesCs = new System.Collections.Generic.Dictionary<string, System.Array>();

            document["Instances"] = instanceBase;
            document["GameObjects"] = gameObjects;
            document["Components"] = components;
        }

        public System.Collections.Generic.Dictionary<string, object> Document { get { return document; } }

        /// <summary>
        /// Array.Resize allocates a longer copy, so the new array must be written back to both the
        /// field and the document, or the document keeps the old one. With 2 entries the new length
        /// is 3 and go lands at index 2.
        /// </summary>
        public void AddGameObject(Struct go)
        {
            var list = gameObjects as object[];
            System.Array.Resize(ref list, gameObjects.Length + 1);
            list[list.Length - 1] = go;
            gameObjects = list;
            document["GameObjects"] = gameObjects;
        }
        public void AddComponent(Struct c)
        {
            var list = components as object[];
            System.Array.Resize(ref list, components.Length + 1);
            list[list.Length - 1] = c;
            components = list;
            document["Components"] = components;
        }
        /// <summary>
        /// Does nothing if the Rid already exists, so the first Base path registered for a Rid is
        /// kept. The path is only checked for a new Rid.
        /// </summary>
        public void AddInstance(string rid, string path)
        {
            if (!instances.ContainsKey(rid))
            {
                Struct instance = new Struct();

                if (string.IsNullOrEmpty(path))
                    throw new System.Exception("Invalid base path when trying to serialize template ref!");
                instance["Base"] = path;
                instance["Rid"] = rid;

                var list = instanceBase as object[];
                System.Array.Resize(ref list, list.Length + 1);
                list[list.Length - 1] = instance;
                instanceBase = list;
                document["Instances"] = instanceBase;

                instances[rid] = instance;

                // The instance dictionary and instancesGOs start out holding the same array. Each
                // override append replaces both references.
                instancesGOs[rid] = System.Array.CreateInstance(typeof(object), 0);
                instances[rid]["GameObjectsOverride"] = instancesGOs[rid];

                instancesCs[rid] = System.Array.CreateInstance(typeof(object), 0);
                instances[rid]["ComponentsOverride"] = instancesCs[rid];
            }
        }
        /// <summary>
        /// The path is only used when the Rid is new. The instance dictionary is updated again
        /// because Resize returned a new array.
        /// </summary>
        public void AddGameObjectOverride(Struct go, string rid, string path)
        {
            if (!instances.ContainsKey(rid))
            {
                AddInstance(rid, path);
            }

            var list = instancesGOs[rid] as object[];
            System.Array.Resize(ref list, list.Length + 1);
            list[list.Length - 1] = go;
            instancesGOs[rid] = list;

            instances[rid]["GameObjectsOverride"] = instancesGOs[rid];
        }
        /// <summary>
        /// Same steps as AddGameObjectOverride, applied to the component override array.
        /// </summary>
        public void AddComponentOverride(Struct c, string rid, string path)
        {
            if (!instances.ContainsKey(rid))
            {
                AddInstance(rid, path);
            }

            var list = instancesCs[rid] as object[];
            System.Array.Resize(ref list, list.Length + 1);
            list[list.Length - 1] = c;
            instancesCs[rid] = list;

            instances[rid]["ComponentsOverride"] = instancesCs[rid];
        }
    }

    static class JsonReaderHandler
    {
        public static Struct MergeDocuments(IEnumerable<Struct> documents)
        {
            JsonReadTemplateFormat format;
            return MergeDocuments(documents, out format);
        }
        /// <summary>
        /// Each document must contain the three keys, but a value that is not an array is skipped.
        /// When documents share a Rid, the first Base path wins and overrides are appended in
        /// document order. For example, one override for Rid r in the first document and two in the
        /// second give r three overrides.
        /// </summary>
        public static Struct MergeDocuments(IEnumerable<Struct> documents, out JsonReadTemplateFormat format)
        {
            var jsonWrite = new JsonWriteTemplateFormat();
            foreach (var doc in documents)
            {
                System.Array instances = doc["Instances"] as System.Array;
                if (instances != null)
                {
                    foreach (var instance in instances)
                    {
                        var str = instance as Struct;
                        string rid = str["Rid"] as string;
                        string bPath = str["Base"] as string;
                        // Registering the instance first validates its Base path even when it has
                        // no overrides, and lets the override calls find the Rid.
                        jsonWrite.AddInstance(rid, bPath);

                        System.Array GOs = str["GameObjectsOverride"] as System.Array;
                        if (GOs != null) foreach (var go in GOs)
                            jsonWrite.AddGameObjectOverride(go as Struct, rid, bPath);

                        System.Array Cs = str["ComponentsOverride"] as System.Array;
                        if (Cs != null) foreach (var c in Cs)
                            jsonWrite.AddComponentOverride(c as Struct, rid, bPath);
                    }
                }

                System.Array totalGO = doc["GameObjects"] as System.Array;
                if (totalGO != null)
                {
                    foreach (var go in totalGO)
                        jsonWrite.AddGameObject(go as Struct);
                }

                System.Array totalComp = doc["Components"] as System.Array;
                if (totalComp != null)
                {
                    foreach (var comp in totalComp)
                        jsonWrite.AddComponent(comp as Struct);
                }
            }
            // The reader is built only after every document has been added, so it captures the
            // final arrays.
            format = new JsonReadTemplateFormat(jsonWrite);
            return jsonWrite.Document;
        }
    }

    class JsonWriterHandler
    {
        /// <summary>
        /// Writers are keyed by layer name. The "" writer exists from construction, so GetDocuments
        /// includes it even when nothing was added there.
        /// </summary>
        System.Collections.Generic.Dictionary<string, JsonWriteTemplateFormat> writers;
        bool useLayers;
        public JsonWriterHandler(bool layers)
        {
            writers = new System.Collections.Generic.Dictionary<string, JsonWriteTemplateFormat>();
            writers.Add("", new JsonWriteTemplateFormat());
            useLayers = layers;
        }

        /// <summary>
        /// Each entry pairs a layer name with that writer's live document dictionary.
        /// </summary>
        public System.Collections.Generic.List<DocumentStream> GetDocuments()
        {
            var list = new List<DocumentStream>();
            foreach (var pair in writers)
            {
                list.Add(new DocumentStream(pair.Key, pair.Value.Document));
            }
            return list;
        }
        // GameObjects are restricted to the same layers as rest of the resources. Layer not in this case mean serializable layers in the inspector,
        // which are directories in JSON serialization.
        public void AddGameObject(string layer, Struct element)
        {
            // A null layer becomes "", and when layers are off every element goes into the ""
            // writer.
            layer = layer ?? "";
            layer = useLayers ? layer : "";
            if (!writers.ContainsKey(layer))
            {
                writers[layer] = new JsonWriteTemplateFormat();
            }
            writers[layer].AddGameObject(element);
        }
        public void AddComponent(string layer, Struct element)
        {
            layer = layer ?? "";
            layer = useLayers ? layer : "";
            if (!writers.ContainsKey(layer))
            {
                writers[layer] = new JsonWriteTemplateFormat();
            }
            writers[layer].AddComponent(element);
        }
        /// <summary>
        /// The override goes into the writer for previousLayer. The template's RelativePath becomes
        /// the Base only if that writer does not yet know the Rid.
        /// </summary>
        public void AddGameObjectOverride(string previousLayer, Struct element, Template.TemplateRef tRef)
        {
            previousLayer = previousLayer ?? "";
            previousLayer = useLayers ? previousLayer : "";
            if (!writers.ContainsKey(previousLayer))
            {
                writers[previousLayer] = new JsonWriteTemplateFormat();
            }
            writers[previousLayer].AddGameObjectOverride(element, tRef.Rid, tRef.Template.RelativePath);
        }
        public void AddComponentOverride(string previousLayer, Struct element, Template.TemplateRef tRef)
        {
            previousLayer = previousLayer ?? "";
            previousLayer = useLayers ? previousLayer : "";
            if (!writers.ContainsKey(previousLayer))
            {
                writers[previousLayer] = new JsonWriteTemplateFormat();
            }
            writers[previousLayer].AddComponentOverride(element, tRef.Rid, tRef.Template.RelativePath);
        }
        /// <summary>
        /// Writes an instance entry with no overrides. TemplatePath is preferred, and RelativePath
        /// is used when it is null or empty.
        /// </summary>
        public void AddEmptyInstance(string layer, Template.TemplateRef tRef)
        {
            layer = layer ?? "";
            layer = useLayers ? layer : "";
            if (!writers.ContainsKey(layer))
            {
                writers[layer] = new JsonWriteTemplateFormat();
            }

            string refPath = tRef.TemplatePath;
            if (refPath == null || refPath == "")
                refPath = tRef.Template.RelativePath;
            writers[layer].AddInstance(tRef.Rid, refPath);
        }
    }
}
