/*
 * Tracks one placed copy of a template: which game objects and components came from it, the dotted
 * rid each is known by at this level, and which property values are overridden here. Instances
 * nest. Embedding a sub-instance through AddTemplateFromRef re-registers its objects here with the
 * sub-instance's rid put in front. Lookups such as GetTemplateValue, GetTemplateProperty or
 * IsStaticNode then walk down the chain of sub-instances to the level where an object is local.
 * ApplyToTemplate writes scene edits back into the template, AutoDiff marks properties that differ
 * from it as overridden, and the Break methods release objects and then clear and unregister the
 * instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Logs;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// One placed copy of a BaseTemplate. It stays registered with that template until
    /// ClearTemplateInfos unregisters it and sets Template to null. After that, any method that
    /// reads Template or indexes the maps no longer has data to work with.
    /// </summary>
    public class TemplateInstance
    {
        public BaseTemplate Template { get; private set; }
        /// <summary>
        /// Every game object this instance owns, both its own and those brought in by embedded
        /// sub-instances. The info's Instance is null for objects local to this template. Otherwise
        /// it is the directly embedded sub-instance that supplied the object.
        /// </summary>
        private Dictionary<GameObject, GameObjectInfos> ObjectRefs { get; set; }
        /// <summary>
        /// Same bookkeeping as ObjectRefs, for components.
        /// </summary>
        private Dictionary<Component, ComponentInfos> ComponentRefs { get; set; }
        /// <summary>
        /// Maps each directly embedded sub-instance to its reference in this template. That
        /// reference's Rid is the first dotted segment of the rids of every object the sub-instance
        /// supplied.
        /// </summary>
        private Dictionary<TemplateInstance, Template.TemplateRef> TemplateRefs { get; set; }

        /// <summary>
        /// Unresolved references recorded on this level only. MissingRefs also yields those of
        /// sub-instances, but ContainsMissingRefs and PropertyIsMissingLink read just this list.
        /// </summary>
        private List<MissingRefLink> missingRefs = new List<MissingRefLink>();

        /// <summary>
        /// Static cache of one default-constructed object per type, shared by all instances.
        /// ObtainDefaultValue reads default property values from it. Game object and component
        /// types are cached as null, so their defaults are null.
        /// </summary>
        private static Dictionary<Type, object> defaultObjects = new Dictionary<Type, object>();
    
        /// <summary>
        /// Static cache of the single-setter property paths per type, filled lazily by
        /// GetValidProperties and read by AutoDiffInstance.
        /// </summary>
        private static Dictionary<Type, List<PathProperty>> validProperties =
            new Dictionary<Type, List<PathProperty>>();

        /// <summary>
        /// Set by an enclosing instance when it breaks with saveIds, to the rid this instance had
        /// inside that enclosing template.
        /// </summary>
        internal string OldTemplateRid = null;

    
        /// <summary>
        /// Registers itself with the template straight away, so the template knows of the instance
        /// even before any object has been added.
        /// </summary>
        public TemplateInstance(BaseTemplate originalTemplate)
        {
            Template = originalTemplate;
            Template.RegisterInstance(this);
            ObjectRefs = new Dictionary<GameObject, GameObjectInfos>();
            ComponentRefs = new Dictionary<Component, ComponentInfos>();
            TemplateRefs = new Dictionary<TemplateInstance, Template.TemplateRef>();
       }
    
        /// <summary>
        /// Objects whose info has no sub-instance, meaning they are defined directly by this
        /// template and not inherited through an embedded instance.
        /// </summary>
        public IEnumerable<GameObject> LocalObjects { get { return ObjectRefs.Where(x => x.Value.Instance == null).Select(x => x.Key); } }
        public IEnumerable<Component> LocalComponents { get { return ComponentRefs.Where(x => x.Value.Instance == null).Select(x => x.Key); } }

        /// <summary>
        /// Includes objects supplied by sub-instances, since AddTemplateFromRef copies them into
        /// ObjectRefs.
        /// </summary>
        public IEnumerable<GameObject> AllObjects { get { return ObjectRefs.Keys; } }
        public IEnumerable<Component> AllComponents { get { return ComponentRefs.Keys; } }

        /// <summary>
        /// Returns only the set recorded at this level. Properties overridden in a sub-instance are
        /// not included; GetTemplateGlobalProperties combines all levels. An unregistered object
        /// yields an empty sequence.
        /// </summary>
        public IEnumerable<PathProperty> GetLocalOverridenProperties(GameObject go)
        {
            GameObjectInfos o;
            if (ObjectRefs.TryGetValue(go, out o))
            {
                return o.OverridenValues;
            }

            return Enumerable.Empty<PathProperty>();
        }

        public IEnumerable<PathProperty> GetLocalOverridenProperties(Component c)
        {
            ComponentInfos o;
            if (ComponentRefs.TryGetValue(c, out o))
            {
                return o.OverridenValues;
            }

            return Enumerable.Empty<PathProperty>();
        }

        /// <summary>
        /// Returns the dotted rid relative to this instance, for example "3.7" for object "7" of
        /// the sub-instance with rid "3". Returns an empty string when the object is not registered
        /// here.
        /// </summary>
        public string GetRid(GameObject go)
        {
            GameObjectInfos o;
            if (ObjectRefs.TryGetValue(go, out o))
            {
                return o.RidFromThisTemplate;
            }

            return "";
        }

        public string GetRid(Component c)
        {
            ComponentInfos o;
            if (ComponentRefs.TryGetValue(c, out o))
            {
                return o.RidFromThisTemplate;
            }

            return "";
        }

        /// <summary>
        /// Returns the ref held in the template where the object is local. AddTemplateFromRef
        /// copies the sub-instance's ref unchanged, so for inherited objects this is not a ref of
        /// this template.
        /// </summary>
        public Template.GameObjectRef GetRef(GameObject go)
        {
            GameObjectInfos o;
            if (ObjectRefs.TryGetValue(go, out o))
            {
                return o.Ref;
            }

            return null;
        }

        public Template.ComponentRef GetRef(Component c)
        {
            ComponentInfos o;
            if (ComponentRefs.TryGetValue(c, out o))
            {
                return o.Ref;
            }

            return null;
        }

        public Template.TemplateRef GetRef(TemplateInstance i)
        {
            Template.TemplateRef o;
            if (TemplateRefs.TryGetValue(i, out o))
            {
                return o;
            }

            return null;
        }

        /// <summary>
        /// Resolves a dotted rid through nested sub-instances. For example, "3.2" finds the
        /// sub-instance with rid "3", then its sub-instance with rid "2".
        /// </summary>
        public TemplateInstance GetSubInstanceByRid(string rid)
        {
            string[] splitRid = rid.Split('.');
            return GetSubInstanceByRid(splitRid);
        }

        public TemplateInstance GetSubInstanceByRid(string[] rid)
        {
            string localRid = rid[0];
            // Only directly embedded sub-instances are searched at each step. FirstOrDefault on a
            // dictionary yields a default pair, whose Key is null, when nothing matches.
            TemplateInstance found = TemplateRefs.FirstOrDefault(X => X.Value.Rid == localRid).Key;
            // Stops descending as soon as a segment is not found, so an unknown rid at any depth
            // returns null.
            if (rid.Length > 1 && found != null)
            {
                found = found.GetSubInstanceByRid(rid.Skip(1).ToArray());
            }

            return found;
        }

        /// <summary>
        /// Returns only the immediate supplier: one level down, not the instance where the object
        /// is finally local. That deeper instance is what GetSourceInstance finds.
        /// </summary>
        public TemplateInstance GetSubInstance(GameObject go)
        {
            GameObjectInfos o;
            if (ObjectRefs.TryGetValue(go, out o))
            {
                return o.Instance;
            }

            return null;
        }

        /// <summary>
        /// Follows the Instance chain down to the instance where the object is local. For an object
        /// brought in two levels deep, the outer instance asks the middle one, which asks the inner
        /// one, which returns itself. Returns null if the object is not registered here.
        /// </summary>
        public TemplateInstance GetSourceInstance(GameObject go)
        {
            GameObjectInfos info;
            if (this.ObjectRefs.TryGetValue(go, out info))
            {
                if (info.Instance != null)
                {
                    return info.Instance.GetSourceInstance(go);
                }
                else
                {
                    return this;
                }
            }

            return null;
        }

        /// <summary>
        /// Answered by the source instance, the one where the object is local. The object counts
        /// only if that instance's template is a BDAETemplate and the object is flagged as its
        /// root.
        /// </summary>
        public bool IsRootOfBdae(GameObject go)
        {
            GameObjectInfos info;
            if (this.ObjectRefs.TryGetValue(go, out info))
            {
                if (info.Instance != null)
                {
                    return info.Instance.IsRootOfBdae(go);
                }
                else
                {
                    return this.Template is BDAETemplate && info.IsRoot;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the source instance's template is a BDAETemplate, whichever level the question
        /// starts from.
        /// </summary>
        public bool IsFromBdae(GameObject go)
        {
            GameObjectInfos info;
            if (this.ObjectRefs.TryGetValue(go, out info))
            {
                if (info.Instance != null)
                {
                    return info.Instance.IsFromBdae(go);
                }
                else
                {
                    return this.Template is BDAETemplate;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the object was supplied by an embedded sub-instance rather than defined by
        /// this template itself.
        /// </summary>
        public bool IsPartOfSubInstance(GameObject go)
        {
            GameObjectInfos info;
            if (this.ObjectRefs.TryGetValue(go, out info))
            {
                return (info.Instance != null);
            }
            else
            {
                return false;
            }
        }

        public bool IsPartOfSubInstance(Component c)
        {
            ComponentInfos info;
            if (this.ComponentRefs.TryGetValue(c, out info))
            {
                return (info.Instance != null);
            }
            else
            {
                return false;
            }
        }

        public TemplateInstance GetSubInstance(Component c)
        {
            ComponentInfos o;
            if (ComponentRefs.TryGetValue(c, out o))
            {
                return o.Instance;
            }

            return null;
        }

        /// <summary>
        /// Returns the same set as GetLocalOverridenProperties: the properties overridden at this
        /// level only.
        /// </summary>
        public IEnumerable<PathProperty> GetTemplateLocalProperties(GameObject go)
        {
            GameObjectInfos o;
            if (ObjectRefs.TryGetValue(go, out o))
            {
                return o.OverridenValues;
            }

            return Enumerable.Empty<PathProperty>();
        }

        public IEnumerable<PathProperty> GetTemplateLocalProperties(Component c)
        {
            ComponentInfos o;
            if (ComponentRefs.TryGetValue(c, out o))
            {
                return o.OverridenValues;
            }

            return Enumerable.Empty<PathProperty>();
        }
        /// <summary>
        /// The object must be registered here, since the indexer throws for an unknown key. The
        /// result unions the overridden sets of every level from the source instance up to this
        /// one, removing duplicates.
        /// </summary>
        public IEnumerable<PathProperty> GetTemplateGlobalProperties(GameObject go)
        {
            var parentProps = (ObjectRefs[go].Instance != null) ? ObjectRefs[go].Instance.GetTemplateGlobalProperties(go) : Enumerable.Empty<PathProperty>();
            var localProps = GetTemplateLocalProperties(go);
            return parentProps.Union(localProps);
        }

        public IEnumerable<PathProperty> GetTemplateGlobalProperties(Component c)
        {
            var parentProps = (ComponentRefs[c].Instance != null) ? ComponentRefs[c].Instance.GetTemplateGlobalProperties(c) : Enumerable.Empty<PathProperty>();
            var localProps = GetTemplateLocalProperties(c);
            return parentProps.Union(localProps);
        }

        /// <summary>
        /// A second registration of the same object is ignored, so the first ref and root flag
        /// stay. The object is also marked as belonging to this instance.
        /// </summary>
        public void AddGameObjectFromRef(GameObject go, Template.GameObjectRef goRef, bool isRoot)
        {
            if (!ObjectRefs.ContainsKey(go))
            {
                ObjectRefs[go] = new GameObjectInfos(goRef, null, goRef.Rid, isRoot);
                go.TemplateInstance = this;
            }
        }

        public void SetGameObjectAsRoot(GameObject go, bool isRoot)
        {
            GameObjectInfos o;
            if (ObjectRefs.TryGetValue(go, out o))
            {
                o.IsRoot = isRoot;
            }
        }

        /// <summary>
        /// Duplicate registrations are ignored, and the component is marked as belonging to this
        /// instance.
        /// </summary>
        public void AddComponentFromRef(Component c, Template.ComponentRef cRef)
        {
            if (!ComponentRefs.ContainsKey(c))
            {
                ComponentRefs[c] = new ComponentInfos(cRef, null, cRef.Rid);
                c.TemplateInstance = this;
            }
        }

        /// <summary>
        /// Embeds an instance as a sub-instance. Each of its objects and components is
        /// re-registered here with the sub-instance's rid put in front: object "7" of sub-instance
        /// "3" becomes "3.7", and one already known as "2.7" becomes "3.2.7". Ownership moves to
        /// this instance, so the sub-instance is no longer top-level. The sub-instance's own maps
        /// are left as they were, which lets lookups recurse into it.
        /// </summary>
        public void AddTemplateFromRef(TemplateInstance t, Template.TemplateRef tRef)
        {
            if (!TemplateRefs.ContainsKey(t))
            {
                TemplateRefs[t] = tRef;
                foreach (GameObject go in t.AllObjects)
                {
                    go.TemplateInstance = this;
                    // Keeps the sub-instance's ref and root flag, but starts with an empty
                    // overridden set at this level.
                    ObjectRefs[go] = new GameObjectInfos(t.ObjectRefs[go].Ref, t, tRef.Rid + "." + t.ObjectRefs[go].RidFromThisTemplate, t.ObjectRefs[go].IsRoot);
                }
                foreach (Component c in t.AllComponents)
                {
                    c.TemplateInstance = this;
                    ComponentRefs[c] = new ComponentInfos(t.ComponentRefs[c].Ref, t, tRef.Rid + "." + t.ComponentRefs[c].RidFromThisTemplate);
                }
            }
        }


        /// <summary>
        /// Records the override at this level only if the object is registered here. The value
        /// itself is written in either case.
        /// </summary>
        internal void OverrideProperty(GameObject go, PathProperty path, object value)
        {
            GameObjectInfos o;
            if (ObjectRefs.TryGetValue(go, out o))
            {
                HashSet<PathProperty> properties = o.OverridenValues;
                AddOverridenValueFromProperty(path, ref properties);
            }
            path.SetValue(go, value);
        }

        internal void OverrideProperty(Component c, PathProperty path, object value)
        {
            ComponentInfos o;
            if (ComponentRefs.TryGetValue(c, out o))
            {
                HashSet<PathProperty> properties = o.OverridenValues;
                AddOverridenValueFromProperty(path, ref properties);
            }
            path.SetValue(c, value);
        }

        /// <summary>
        /// Adds the path unless its last setter is marked DoNotSerialize. For each
        /// PropagateSerialization attribute on that setter, it also adds a sibling path: the same
        /// path with the last setter replaced by the named property of the last container type. For
        /// example, a path A.B whose setter names C also records A.C. Names that do not resolve to
        /// a setter are skipped.
        /// </summary>
        public static void AddOverridenValueFromProperty(PathProperty path, ref HashSet<PathProperty> properties)
        {
            List<PathProperty> allProps = new List<PathProperty>();
            if (path.LastObjectSetter.GetCustomAttribute<DoNotSerializeAttribute>() == null)
            {
                allProps.Add(path);
            }
            foreach (var propAttr in path.LastObjectSetter.GetCustomAttributes<PropagateSerializationAttribute>())
            {
                var propSetter = EvenMoreType.GetPropertySetter(path.LastContainerType, propAttr.PropertyName);
                if (propSetter != null)
                {
                    var newProps = path.Properties.Take(path.Properties.Count() - 1).Concat(Enumerable.Repeat(propSetter, 1));
                    allProps.Add(new PathProperty(newProps, path.ContainerType));
                }
            }
            foreach (var prop in allProps)
            {
                properties.Add(prop);
            }
        }

        /// <summary>
        /// Removes the path from the object's own overridden set, dropping the set to null once it
        /// is empty, and then writes back the value the template gives for that path. Nothing
        /// happens when the object is not registered here.
        /// </summary>
        public void ResetPropertyToDefault(GameObject go, PathProperty path)
        {
            GameObjectInfos o;
            if (ObjectRefs.TryGetValue(go, out o))
            {
                if (go .OverridenValues != null)
                {
                    go.OverridenValues.Remove( path);
                    if (go.OverridenValues.Count == 0)
                    {
                        go.OverridenValues = null;
                    }
                }
                path.SetValue(go, GetTemplateValue(go, path));
            }
        }
        public void ResetPropertyToDefault(Component c, PathProperty path)
        {
            ComponentInfos o;
            if (ComponentRefs.TryGetValue( c, out o))
            {
                if (c.OverridenValues != null)
                {
                    c.OverridenValues.Remove( path);
                    if ( c.OverridenValues.Count == 0)
                    {
                        c.OverridenValues = null;
                    }
                }
                path.SetValue(c, GetTemplateValue(c, path));
            }
        }

        /// <summary>
        /// The object must be registered here. For a local object, the value comes from the
        /// serialized property of the same name in its ref, then from the base of the template
        /// hierarchy, and otherwise from a default-constructed object. For an inherited object, an
        /// override stored on this template's sub-instance ref takes precedence, and otherwise the
        /// sub-instance is asked recursively.
        /// </summary>
        public object GetTemplateValue(GameObject go, PathProperty path)
        {
            if (ObjectRefs[go].Instance == null)
            {
                // Properties are matched by the name of the path's Property only, not by the full
                // path.
                var inTemplateProp = ObjectRefs[go].Ref.Properties.FirstOrDefault(x => x.PropertyName == path.Property.Name);
                if(inTemplateProp == null && Template.GetHierarchyTemplate() != null)
                {
                    // When the base template supplies the fallback, First requires a property of
                    // that name to exist on the base game object ref.
                    var prop = Template.GetHierarchyTemplate().FindBaseGameObjectRef(ObjectRefs[go].RidFromThisTemplate).Properties.First(x => x.PropertyName == path.Property.Name);
                    inTemplateProp = prop;
                }
                
                if (inTemplateProp != null)
                {
                    var linkSolver = new TemplateInstanceLinkSolver(this) {BaseObjectType = typeof(GameObject)};
                    // While deserializing, every object reference met inside the value is reported
                    // to the solver as a rid link. The links are resolved only once the value
                    // exists.
                    var value = inTemplateProp.GetValue(linkSolver.ConvertRidToValueDel, typeof(GameObject));
                    // A non-null value is a container whose inner references get patched. A null
                    // value means the property itself is a single reference, which SolveUniqueLink
                    // resolves from the first recorded link.
                    if (value != null)
                    {
                        linkSolver.BaseObject = value;
                        linkSolver.Solve();
                    }
                    else
                    {
                        value = linkSolver.SolveUniqueLink();
                    }
                    
                    return value;
                }
                return ObtainDefaultValue(typeof(GameObject), path);
            }
            else
            {
                string currentRid = ObjectRefs[go].RidFromThisTemplate;
                Template.TemplateRef tRef = TemplateRefs[ObjectRefs[go].Instance];
                // Strips the sub-instance's rid so the rid is relative to that sub-instance. For
                // example, "3.7" with sub-instance rid "3" becomes "7", which is the form used to
                // look up overrides stored on the TemplateRef.
                if (currentRid.StartsWith(tRef.Rid))
                {
                    currentRid = currentRid.Split(new[] {'.'}, 2)[1];
                }
                object overridenValue;
                // An override saved in this template for the sub-instance's object takes
                // precedence over the sub-instance's own template value.
                if (Template.GetTemplateFromBase().TryGetOverridenGameObjectValue(currentRid, path, tRef, out overridenValue))
                {
                    return overridenValue;
                }

                return ObjectRefs[go].Instance.GetTemplateValue(go, path);
            }
        }

        /// <summary>
        /// Same resolution as the game object overload, except that the component's runtime type is
        /// used to deserialize the stored value and to build the default.
        /// </summary>
        public object GetTemplateValue(Component c, PathProperty path)
        {
            if (ComponentRefs[c].Instance == null)
            {
                var inTemplateProp = ComponentRefs[c].Ref.Properties.FirstOrDefault(x => x.PropertyName == path.Property.Name);
                if (inTemplateProp == null && Template.GetHierarchyTemplate() != null)
                {
                    var prop = Template.GetHierarchyTemplate().FindBaseComponentRef(ComponentRefs[c].RidFromThisTemplate).Properties.First(x => x.PropertyName == path.Property.Name);
                    inTemplateProp = prop;
                }
                
                if (inTemplateProp != null)
                {
                    var linkSolver = new TemplateInstanceLinkSolver(this) {BaseObjectType = c.GetType()};
                    var value = inTemplateProp.GetValue(linkSolver.ConvertRidToValueDel, c.GetType());
                    if (value != null)
                    {
                        linkSolver.BaseObject = value;
                        linkSolver.Solve();
                    }
                    else
                    {
                        value = linkSolver.SolveUniqueLink();
                    }
                    
                    return value;
                }
                return ObtainDefaultValue(c.GetType(), path);
            }
            else
            {
                string currentRid = ComponentRefs[c].RidFromThisTemplate;
                Template.TemplateRef tRef = TemplateRefs[ComponentRefs[c].Instance];
                if (currentRid.StartsWith(tRef.Rid))
                {
                    currentRid = currentRid.Split(new[] {'.'}, 2)[1];
                }
                object overridenValue;
                if (Template.GetTemplateFromBase().TryGetOverridenComponentValue(currentRid, path, tRef, out overridenValue))
                {
                    return overridenValue;
                }

                return ComponentRefs[c].Instance.GetTemplateValue(c, path);
            }
        }

        /// <summary>
        /// Builds at most one default object per type, caching it in the shared static dictionary.
        /// Game object and component types are never instantiated; their cache entry is null, so
        /// any path on them defaults to null.
        /// </summary>
        private object ObtainDefaultValue(Type type, PathProperty path)
        {
            object defaultObj;
            if (!defaultObjects.TryGetValue(type, out defaultObj))
            {
                if (MoreReflection.InheritsFrom(type, Ixtarex.Engine.Template.gameObjectType) || MoreReflection.InheritsFrom(type, Ixtarex.Engine.Template.componentType))
                {
                    defaultObj = null;
                }
                else
                {
                    defaultObj = SuperActivator.CreateInstance(type);
                }

                defaultObjects[type] = defaultObj;
            }

            if (defaultObj == null)
            {
                return null;
            }

            return path.GetValue(defaultObj);
        }

        /// <summary>
        /// Same lookup order as GetTemplateValue, but returns the serialized form without
        /// deserializing it. AutoDiffInstance uses this to compare a live value with the template's
        /// stored one.
        /// </summary>
        public Template.SerializedProperty GetTemplateProperty(GameObject go, PathProperty path)
        {
            if (ObjectRefs[go].Instance == null)
            {
                var inTemplateProp = ObjectRefs[go].Ref.Properties.FirstOrDefault(x => x.PropertyName == path.Property.Name);
                if (inTemplateProp == null && Template.GetHierarchyTemplate() != null)
                {
                    Template.GameObjectRef goRef = Template.GetHierarchyTemplate().FindBaseGameObjectRef(ObjectRefs[go].RidFromThisTemplate);
                    var baseProp = goRef.Properties.First(x => x.PropertyName == path.Property.Name);
                    inTemplateProp = baseProp;
                }
                
                if (inTemplateProp != null)
                {
                    return inTemplateProp;
                }
                else
                {
                    return ObtainDefaultProperty(typeof(GameObject), path);
                }
            }
            else
            {
                string currentRid = ObjectRefs[go].RidFromThisTemplate;
                Template.TemplateRef tRef = TemplateRefs[ObjectRefs[go].Instance];
                // Strips the prefix only when there is a dot and the first segment equals the
                // sub-instance's rid exactly. The value-returning lookup above only checks whether
                // the string starts with that rid.
                string[] ridSplitByDot = currentRid.Split(new[] {'.'}, 2);
                if (ridSplitByDot.Length > 1 && ridSplitByDot[0] == tRef.Rid)
                {
                    currentRid = ridSplitByDot[1];
                }
                
                Template.SerializedProperty property;
                if (!Template.GetTemplateFromBase().TryGetOverridenGameObjectProperty(currentRid, path, tRef, out property))
                {
                    // A property taken from the sub-instance is adjusted by
                    // PropagateTemplatePrefix with the sub-instance's rid before it is returned.
                    property = ObjectRefs[go].Instance.GetTemplateProperty(go, path).PropagateTemplatePrefix(tRef.Rid);
                }

                return property;
            }
        }

        /// <summary>
        /// Serializes the default value for the path. Any game object or component references found
        /// in it are replaced by rids relative to this instance; unknown ones become an empty
        /// string.
        /// </summary>
        private Template.SerializedProperty ObtainDefaultProperty(Type type, PathProperty path)
        {
            var solver = new TemplateInstanceLinkCreator(this);
            var prop = new Template.SerializedProperty(path.LastObjectSetter, path.LastObjectSetter.SetterType, null, ObtainDefaultValue(type, path), solver.ConvertValueToRidDel);
            // Must run after the SerializedProperty is built, because the property's constructor
            // is what reports the values to convert through the callback.
            solver.Solve();

            return prop;
        }

        public Template.SerializedProperty GetTemplateProperty(Component c, PathProperty path)
        {
            Template.SerializedProperty prop;

            if (ComponentRefs[c].Instance == null)
            {
                var inTemplateProp = ComponentRefs[c].Ref.Properties.FirstOrDefault(x => x.PropertyName == path.Property.Name);
                if (inTemplateProp == null && Template.GetHierarchyTemplate() != null)
                {
                    var baseProp = Template.GetHierarchyTemplate().FindBaseComponentRef(ComponentRefs[c].RidFromThisTemplate).Properties.First(x => x.PropertyName == path.Property.Name);
                    inTemplateProp = baseProp;
                }
                
                if (inTemplateProp != null)
                {
                    return inTemplateProp;
                }
                else
                {
                    return ObtainDefaultProperty(c.GetType(), path);
                }
            }
            else
            {
                string currentRid = ComponentRefs[c].RidFromThisTemplate;
                Template.TemplateRef tRef = TemplateRefs[ComponentRefs[c].Instance];
                string[] ridSplitByDot = currentRid.Split(new[] {'.'}, 2);
                if (ridSplitByDot.Length > 1 && ridSplitByDot[0] == tRef.Rid)
                {
                    currentRid = ridSplitByDot[1];
                }
                if (!Template.GetTemplateFromBase().TryGetOverridenComponentProperty(currentRid, path, tRef, out prop))
                {
                    prop = ComponentRefs[c].Instance.GetTemplateProperty(c, path).PropagateTemplatePrefix(tRef.Rid);
                }

                return prop;
            }
        }

        private object ExtractValue(object value, Type valueType)
        {
            if (MoreReflection.InheritsFrom(valueType, Ixtarex.Engine.Template.gameObjectType) ||
                MoreReflection.InheritsFrom(valueType, Ixtarex.Engine.Template.componentType))
            {
                if (value != null && value is string)
                {
                    if (MoreReflection.InheritsFrom(valueType, Ixtarex.Engine.Template.gameObjectType))
                    {
                        var go = ObjectRefs.FirstOrDefault(x => x.Value.RidFromThisTemplate == (value as string));
                        if (go.Key == null)
                        {
                            return null;
                        }
                        return go.Key;
                    }
                    else
                    {
                        var c = ComponentRefs.FirstOrDefault(x => x.Value.RidFromThisTemplate == (value as string));
                        if (c.Key == null)
                        {
                            return null;
                        }
                        return c.Key;
                    }
                }
                else if (value != null && value is GameObject)
                {
                    var gameObject = value as GameObject;
                    if (ObjectRefs.ContainsKey(gameObject))
                    {
                        return gameObject;
                    }
                    else
                    {
                        var rid = gameObject.TemplateInstance.GetRid(gameObject);
                        var go = ObjectRefs.FirstOrDefault(x => x.Value.RidFromThisTemplate == rid);
                        return go.Key;
                    }
                }
                else if (value != null && value is Component)
                {
                    var component = value as Component;
                    if (ComponentRefs.ContainsKey(component))
                    {
                        return component;
                    }
                    else
                    {
                        var rid = component.TemplateInstance.GetRid(component);
                        var c = ComponentRefs.Where(x => x.Value.RidFromThisTemplate == rid).Select(x => x.Key).FirstOrDefault();
                        return c;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Instances of BDAETemplate cannot be broken. Their objects also count as static nodes.
        /// </summary>
        public bool Breakable
        {
            get { return !(this.Template is BDAETemplate); }
        }

        /// <summary>
        /// Public form that discards the set of instances that take over the objects.
        /// </summary>
        public void BreakTopLevelTemplate(bool saveIds = false)
        {
            HashSet<TemplateInstance> hash;
            BreakTopLevelTemplate(out hash, saveIds);
        }

        /// <summary>
        /// Does nothing for a non-breakable instance. Otherwise every object goes back to the
        /// sub-instance that supplied it, and local objects are left with no instance. The
        /// overrides recorded at this level are copied onto each object's own set so they are kept.
        /// The instances that took over are returned and may include null; BreakAllTemplates relies
        /// on that set.
        /// </summary>
        private void BreakTopLevelTemplate(out HashSet<TemplateInstance> newTopLevelInstances, bool saveIds = false)
        {
            newTopLevelInstances = new HashSet<TemplateInstance>();
            if (!Breakable)
            {
                return;
            }

            ////first we change the template chain of each object in it so that it only points to it's source instance
            foreach (var goTuple in this.ObjectRefs)
            {
                var go = goTuple.Key;
                var goInfo = goTuple.Value;

                // For a local object Instance is null, so the object ends up belonging to no
                // template.
                go.TemplateInstance = goInfo.Instance;
                if (saveIds)
                {
                    // Saves the rid from the object's ref, not the dotted rid it had at this
                    // level.
                    go.OldTemplateRid = goInfo.Ref.Rid;
                }
                newTopLevelInstances.Add(go.TemplateInstance);

                ////we add the properties set in this template to the list
                foreach (var prop in goInfo.OverridenValues)
                {
                    if (go.OverridenValues == null)
                    {
                        go.OverridenValues = new HashSet<PathProperty>();
                    }
                    go.OverridenValues.Add(prop);
                }
            }
            foreach (var cTuple in this.ComponentRefs)
            {

                var c = cTuple.Key;
                var cInfo = cTuple.Value;

                c.TemplateInstance = cInfo.Instance;
                if (saveIds)
                {
                    c.OldTemplateRid = cInfo.Ref.Rid;
                }

                newTopLevelInstances.Add(c.TemplateInstance);

                if (cInfo.OverridenValues != null)
                {
                    foreach (var prop in cInfo.OverridenValues)
                    {
                        if (c.OverridenValues == null)
                        {
                            c.OverridenValues = new HashSet<PathProperty>();
                        }
                        c.OverridenValues.Add(prop);
                    }
                }
            }
            ////at last, we can clear all lists to remove all references to any of this code
            if (saveIds)
            {
                foreach (var tRefTuple in TemplateRefs)
                {
                    tRefTuple.Key.OldTemplateRid = tRefTuple.Value.Rid;
                }
            }
            // Has to come last, because the loops above read ObjectRefs, ComponentRefs and
            // TemplateRefs.
            ClearTemplateInfos();
        }
        
        /// <summary>
        /// Empties every map, unregisters from the template and sets Template to null. Anything
        /// that reads Template afterwards will find nothing.
        /// </summary>
        private void ClearTemplateInfos()
        {
            this.ComponentRefs.Clear();
            this.missingRefs.Clear();
            this.ObjectRefs.Clear();
            this.TemplateRefs.Clear();
            this.Template.UnregisterInstance(this);
            this.Template = null;
        }

        //Breaks all instances down to this and it's contained objects, and hopefully the garbage collector can release this.
        internal void ForceBreakTopLevelTemplate()
        {
            // A breakable instance breaks normally, so sub-instances survive as new top-level
            // instances.
            if (Breakable)
            {
                this.BreakTopLevelTemplate();
            }
            else
            {
                // A non-breakable instance detaches all its objects, then force-breaks each
                // embedded instance in turn, before clearing itself.
                foreach (var goTuple in this.ObjectRefs)
                {
                    var go = goTuple.Key;
                    go.TemplateInstance = null;
                }
                foreach (var cTuple in this.ComponentRefs)
                {
                    var c = cTuple.Key;
                    c.TemplateInstance = null;
                }
                foreach (var tRefTuple in this.TemplateRefs)
                {
                    tRefTuple.Key.ForceBreakTopLevelTemplate();
                }
                this.ClearTemplateInfos();
            }
        }

        //this is called when this template's source is unloaded or completely deleted, and thus has to be completely lost. This is the harsh alternative
        internal void ForceBreakAllTemplates()
        {
            // Detaches every object at this level and then repeats the same thing through every
            // embedded instance, so no instance in the tree keeps any object.
            foreach (var goTuple in this.ObjectRefs)
            {
                var go = goTuple.Key;
                go.TemplateInstance = null;
            }
            foreach (var cTuple in this.ComponentRefs)
            {
                var c = cTuple.Key;
                c.TemplateInstance = null;
            }
            foreach (var tRefTuple in this.TemplateRefs)
            {
                tRefTuple.Key.ForceBreakAllTemplates();
            }
            this.ClearTemplateInfos();
        }

        /// <summary>
        /// Looks up game objects first, then components. The rid returned is the dotted rid
        /// relative to this instance.
        /// </summary>
        public bool TryFindRid(object obj, out string rid)
        {
            GameObject go = obj as GameObject;
            GameObjectInfos goInfo;
            if(go != null && this.ObjectRefs.TryGetValue(go, out goInfo))
            {
                rid = goInfo.RidFromThisTemplate;
                return true;
            }
            Component c = obj as Component;
            ComponentInfos cInfo;
            if(c != null && this.ComponentRefs.TryGetValue(c, out cInfo))
            {
                rid = cInfo.RidFromThisTemplate;
                return true;
            }
            rid = null;
            return false;
        }

        /// <summary>
        /// Writes scene changes back into the template in a fixed order. First it pulls out
        /// sub-instances whose objects were removed and deletes removed local objects. Then it
        /// embeds instances that new objects already belong to and adds the remaining new objects
        /// and components. Last it saves queued property overrides. It returns null when cancelled.
        /// New objects from other instances have their overrides appended to the caller's
        /// goToModify and cToModify lists, so those lists must be non-null in that case.
        /// </summary>
        public Template ApplyToTemplate(List<KeyValuePair<GameObject, PathProperty>> goToModify, List<KeyValuePair<Component, PathProperty>> cToModify, 
            List<GameObject> newGos = null, List<Component> newComponents = null, 
            List<GameObject> removedGos = null, List<Component> removedComponents = null)
        {
            /**
            * 
            * Part 1 - We change all the references as needed
            * 
            **/
            //If this template can't be modified or has missing refs, we cancel the operation
            if (!this.Template.Modifiable || (this.ContainsMissingRefs && !this.SolvingMissingLinks))
            {
                return null;
            }

            // Each affected sub-instance is listed once, even when several of its objects are
            // removed.
            List<TemplateInstance> removableInstances = new List<TemplateInstance>();

            ////We first remove all objects from the created objects list that are part of a template
            if(removedGos != null)
            {
                List<GameObject> bufferRemovedGos = new List<GameObject>();
                foreach(var go in removedGos)
                {
                    // Local objects can be deleted one by one. An object that came from a
                    // sub-instance instead causes that whole sub-instance to be removed. Every
                    // removed object must be registered here, since the indexer throws otherwise.
                    if(this.LocalObjects.Contains(go))
                    {
                        bufferRemovedGos.Add(go);
                    }
                    else if(!removableInstances.Contains(this.ObjectRefs[go].Instance))
                    {
                        removableInstances.Add(this.ObjectRefs[go].Instance);
                    }
                }
                removedGos = bufferRemovedGos;
            }
            if(removedComponents != null)
            {
                List<Component> bufferRemovedComponents = new List<Component>();
                foreach(var c in removedComponents)
                {
                    if(this.LocalComponents.Contains(c))
                    {
                        bufferRemovedComponents.Add(c);
                    }
                    else if(!removableInstances.Contains(this.ComponentRefs[c].Instance))
                    {
                        removableInstances.Add(this.ComponentRefs[c].Instance);
                    }
                }
                removedComponents = bufferRemovedComponents;
            }

            ////we add all templates that are not linked to a new node
            List<TemplateInstance> newInstances = new List<TemplateInstance>();

            if (newGos != null)
            {
                List<GameObject> bufferNewGos = new List<GameObject>();
                foreach (var go in newGos)
                {
                    // An object that already belongs to another instance is not added by itself;
                    // its whole instance is embedded instead. Its own overrides are queued so they
                    // get written once it has been embedded.
                    if (go.TemplateInstance != null && go.TemplateInstance != this)
                    {
                        if (!newInstances.Contains(go.TemplateInstance))
                        {
                            newInstances.Add(go.TemplateInstance);
                        }
                        if (go.OverridenValues != null)
                        {
                            foreach (var prop in go.OverridenValues)
                            {
                                goToModify.Add(new KeyValuePair<GameObject, PathProperty>(go, prop));
                            }
                        }
                    }
                    else
                    {
                        // Objects with no instance, or already owned by this one, go on to be
                        // added one by one.
                        bufferNewGos.Add(go);
                    }
                }
                newGos = bufferNewGos;
            }
            if (newComponents != null)
            {
                List<Component> bufferNewComponents = new List<Component>();
                foreach (var c in newComponents)
                {
                    if (c.TemplateInstance != null && c.TemplateInstance != this)
                    {
                        if (!newInstances.Contains(c.TemplateInstance))
                        {
                            newInstances.Add(c.TemplateInstance);
                        }
                        if (c.OverridenValues != null)
                        {
                            foreach (var prop in c.OverridenValues)
                            {
                                cToModify.Add(new KeyValuePair<Component, PathProperty>(c, prop));
                            }
                        }
                    }
                    else
                    {
                        bufferNewComponents.Add(c);
                    }
                }
                newComponents = bufferNewComponents;
            }

            foreach(TemplateInstance instance in removableInstances)
            {
                Template.TemplateRef tRef;
                // The sub-instance leaves this template, and its objects go back to it, so it
                // becomes top-level again and keeps its own contents.
                if (this.TemplateRefs.TryGetValue(instance, out tRef))
                {
                    this.TemplateRefs.Remove(instance);
                    ////the sub instance is added as a rootObject, so all it's children have to be restored to it's children state. Otherwise, the whole instance would be lost
                    foreach(var go in instance.AllObjects)
                    {
                        GameObjectInfos info;
                        if (this.ObjectRefs.TryGetValue(go, out info))
                        {
                            go.TemplateInstance = info.Instance;
                        }
                        this.ObjectRefs.Remove(go);
                    }
                    foreach(var c in instance.AllComponents)
                    {
                        ComponentInfos info;
                        if (this.ComponentRefs.TryGetValue(c, out info))
                        {
                            c.TemplateInstance = info.Instance;
                        }
                        this.ComponentRefs.Remove(c);
                    }
                    // Removes the sub-instance's reference from the template's data only after its
                    // objects have been handed back.
                    this.Template.GetTemplateFromBase().RemoveInstance(tRef);
                }
            }

            ////We then remove all objects that are not used anymore in this template
            if(removedGos != null)
            {
                foreach (GameObject go in removedGos)
                {
                    GameObjectInfos o;
                    // Only local objects are deleted here. Objects from sub-instances were handled
                    // by removing their whole sub-instance.
                    if (this.ObjectRefs.TryGetValue(go, out o) && o.Instance == null) ////this has to be broken down if this was part of a sub template
                    {
                        go.TemplateInstance = null;
                        this.ObjectRefs.Remove(go);
                        this.Template.GetTemplateFromBase().RemoveGameObject(o.Ref);
                    }
                }
            }
            if(removedComponents != null)
            {
                foreach (var c in removedComponents)
                {
                    ComponentInfos info;
                    if (this.ComponentRefs.TryGetValue(c, out info) && info.Instance == null) ////this has to be broken down if this was part of a sub template
                    {
                        c.TemplateInstance = null;
                        this.ComponentRefs.Remove(c);
                        this.Template.GetTemplateFromBase().RemoveComponent(info.Ref);
                    }
                }
            }

            ////we add them to this instance
            foreach (var i in newInstances)
            {
                // Embedding has to happen before any new object is added, so that references from
                // new objects into those instances can be resolved among the registered objects.
                Template.TemplateRef tRef = this.Template.GetTemplateFromBase().AddNewInstance(i);
                this.AddTemplateFromRef(i, tRef);
            }
            
            /**
            *
            * Part 2 - We finding pointers to new objects is done, we now can add all objects and their properties to the template
            *
            **/
            List<object> allObjects = new List<object>();
            // Lists every object that is registered or about to be added. It is passed with each
            // new object so the template has all of them available when it stores that object.
            allObjects = Enumerable.Empty<object>().Concat(this.AllObjects).Concat(this.AllComponents).ToList();
            if (newGos != null)
            {
                allObjects = Enumerable.Concat(allObjects, newGos).ToList();
            }
            if (newComponents != null)
            {
                allObjects = Enumerable.Concat(allObjects, newComponents).ToList();
            }
            if (newGos != null)
            {
                foreach (var go in newGos)
                {
                    // Computed on every iteration, so a new root chosen for one object is the one
                    // checked for the next.
                    GameObject rootGo = this.RootObject;
                    bool isRoot = false;
                    // A new object that appears among the current root's Parents takes over as
                    // root, and the old root loses its flag.
                    if (rootGo.Parents.Contains(go))
                    {
                        isRoot = true;
                        GameObjectInfos value = this.ObjectRefs[rootGo];
                        value.IsRoot = false;
                        this.ObjectRefs[rootGo] = value;
                    }
                    
                    this.AddGameObjectFromRef(go, this.Template.GetTemplateFromBase().AddNewGameObject(go, allObjects), isRoot);
                }
            }
            if (newComponents != null)
            {
                foreach (var c in newComponents)
                {
                    this.AddComponentFromRef(c, this.Template.GetTemplateFromBase().AddNewComponent(c, allObjects));
                }
            }

            if (goToModify != null)
            {
                foreach (KeyValuePair<GameObject, PathProperty> pair in goToModify)
                {
                    GameObject go = pair.Key;
                    PathProperty path = pair.Value;
                    GameObjectInfos goInfo;
                    // Saves only overrides of objects registered here that are still listed on the
                    // object's own set. Entries for objects outside this instance are skipped.
                    if (this.ObjectRefs.TryGetValue(go, out goInfo) && go.OverridenValues != null && go.OverridenValues.Contains(path))         ////in case go was not part of this template
                    {
                        // For an object from a sub-instance, the value is stored against that
                        // sub-instance's TemplateRef. A local object passes null.
                        bool valueSaved = this.Template.GetTemplateFromBase().ApplyNewGameObjectValue(goInfo.RidFromThisTemplate, path, goInfo.Instance == null ? null : TemplateRefs[goInfo.Instance], go);
                        ////when the object is changed, we only remove the overriden value
                        if (valueSaved)
                        {
                            // Once the template holds the value, the object matches it again, so
                            // the override is cleared.
                            go.OverridenValues.Remove(path);
                        }
                    }
                }
            }
            if (cToModify != null)
            {
                foreach (KeyValuePair<Component, PathProperty> pair in cToModify)
                {
                    Component c = pair.Key;
                    PathProperty path = pair.Value;
                    ComponentInfos cInfo;
                    if (this.ComponentRefs.TryGetValue(c, out cInfo) && c.OverridenValues != null && c.OverridenValues.Contains(path))         ////in case go was not part of this template
                    {
                        bool valueSaved = this.Template.GetTemplateFromBase().ApplyNewComponentValue(cInfo.RidFromThisTemplate, path, cInfo.Instance == null ? null : TemplateRefs[cInfo.Instance], c);
                        ////when the object is changed, we only remove the overriden value
                        if (valueSaved)
                        {
                            c.OverridenValues.Remove(path);
                        }
                    }
                }
            }
            // The as cast returns null when the template object is not a Template.
            return this.Template as Template;
        }

        //We apply all the overriden properties
        public Template ApplyToTemplate()
        {
            List<KeyValuePair<GameObject, PathProperty>> goToModify = new List<KeyValuePair<GameObject, PathProperty>>();
            List<KeyValuePair<Component, PathProperty>> cToModify = new List<KeyValuePair<Component, PathProperty>>();
            foreach (var valuePair in this.ObjectRefs)
            {
                if (valuePair.Key.OverridenValues != null)
                {
                    foreach (var property in valuePair.Key.OverridenValues)
                    {
                        goToModify.Add(new KeyValuePair<GameObject, PathProperty>(valuePair.Key, property));
                    }
                }
            }
        
            foreach (var valuePair in this.ComponentRefs)
            {
                if (valuePair.Key.OverridenValues != null)
                {
                    foreach (var property in valuePair.Key.OverridenValues)
                    {
                        cToModify.Add(new KeyValuePair<Component, PathProperty>(valuePair.Key, property));
                    }
                }
            }
        
            return ApplyToTemplate(goToModify, cToModify);
        }
        
        /// <summary>
        /// Sorts the given objects into overrides to save (already registered here) and new objects
        /// to add (not registered). With checkForRemoval, registered objects no longer connected to
        /// a scene root are removed.
        /// </summary>
        public Template ApplyToTemplate(IEnumerable<GameObject> objects, IEnumerable<Component> components = null, bool checkForRemoval = false)
        {
            List<KeyValuePair<GameObject, PathProperty>> goToModify = new List<KeyValuePair<GameObject, PathProperty>>();
            List<KeyValuePair<Component, PathProperty>> cToModify = new List<KeyValuePair<Component, PathProperty>>();

            List<GameObject> newGos = new List<GameObject>();
            List<Component> newComponents = new List<Component>();
            
            List<GameObject> removedGos = new List<GameObject>();
            List<Component> removedComponents = new List<Component>();
            
            if (objects != null)
            {
                // An object is kept only if it can be saved and every one of its Parents that is
                // also in the given set can be saved.
                foreach (GameObject go in objects.Where(Y => Y.CanSave && Y.Parents.Where(x => objects.Contains(x)).All(x => x.CanSave)))
                {
                    GameObjectInfos o;
                    if (this.ObjectRefs.TryGetValue(go, out o))
                    {
                        if (go.OverridenValues != null)
                        {
                            foreach (var prop in go.OverridenValues)
                            {
                                goToModify.Add(new KeyValuePair<GameObject, PathProperty>(go, prop));
                            }
                        }
                    }
                    else
                    {
                        newGos.Add(go);
                    }
                }
            }
            if (components != null)
            {
                // A component is judged by its game object. With no objects given, its Parents
                // check is empty and so passes, leaving only the game object's own CanSave.
                foreach (Component c in components.Where(x => (x.GameObject.CanSave && x.GameObject.Parents.Where(y => objects != null && objects.Contains(y)).All(z => z.CanSave))))
                {
                    ComponentInfos ci;
                    if (this.ComponentRefs.TryGetValue(c, out ci))
                    {
                        if (c.OverridenValues != null)
                        {
                            foreach (var prop in c.OverridenValues)
                            {
                                cToModify.Add(new KeyValuePair<Component, PathProperty>(c, prop));
                            }
                        }
                    }
                    else
                    {
                        newComponents.Add(c);
                    }
                }
            }
            if (checkForRemoval)
            {
                // Only saveable objects are removed, and components only when they still have a
                // saveable game object.
                removedGos.AddRange(this.AllObjects.Where(x => !this.IsConnected(x) && x.CanSave));
                removedComponents.AddRange(this.AllComponents.Where(x => !this.IsConnected(x) && x.GameObject != null && x.GameObject.CanSave));
            }
            
            return ApplyToTemplate(goToModify, cToModify, newGos, newComponents, removedGos, removedComponents);
        }

        /// <summary>
        /// Walks upward from the object. It is connected if it reaches its scene's root and every
        /// parent along the way still lists the child. An object with no parent that is not a scene
        /// root counts as disconnected.
        /// </summary>
        private bool IsConnected(GameObject go)
        {
            if (go.Scene != null && go == go.Scene.Root)
            {
                return true;
            }
            else if (go.Parent == null)
            {
                return false;
            }
            else
            {
                return go.Parent.Children.Contains(go) && IsConnected(go.Parent);
            }
        }

        /// <summary>
        /// A component with no game object counts as connected, so it is never queued for removal.
        /// </summary>
        private bool IsConnected(Component c)
        {
            if (c.GameObject == null)
            {
                return true;
            }
            return c.GameObject.Components.Contains(c) && IsConnected(c.GameObject);
        }

        public Template ApplyToTemplate(GameObject gameObject)
        {
            return ApplyToTemplate(Enumerable.Repeat(gameObject, 1));
        }
        
        /// <summary>
        /// Saves one property, but only if the object is registered here and that property is in
        /// the object's own overridden set; otherwise returns null without touching the template.
        /// </summary>
        public Template ApplyToTemplate(GameObject go, PathProperty property)
        {
            GameObjectInfos o;
            if (this.ObjectRefs.TryGetValue(go, out o) && go.OverridenValues != null && go.OverridenValues.Contains(property))
            {
                var list = new List<KeyValuePair<GameObject, PathProperty>>();
                list.Add(new KeyValuePair<GameObject, PathProperty>(go, property));
                return ApplyToTemplate(list, null);
            }
            return null;
        }

        /// <summary>
        /// Passes no objects, so the component filter skips the Parents check.
        /// </summary>
        public Template ApplyToTemplate(Component component)
        {
            return ApplyToTemplate(null, Enumerable.Repeat(component, 1));
        }
        
        public Template ApplyToTemplate(Component c, PathProperty property)
        {
            ComponentInfos o;
            if (this.ComponentRefs.TryGetValue(c, out o) && c.OverridenValues != null && c.OverridenValues.Contains(property))
            {
                var list = new List<KeyValuePair<Component, PathProperty>>();
                list.Add(new KeyValuePair<Component, PathProperty>(c, property));
                return ApplyToTemplate(null, list);
            }
            return null;
        }

        /// <summary>
        /// Breaks this instance, then every instance that took over its objects, until none are
        /// left. Each instance leaves the set once broken, so the loop ends when none remain.
        /// </summary>
        public void BreakAllTemplates()
        {
            HashSet<TemplateInstance> allLoadedTemplates = new HashSet<TemplateInstance>();
            allLoadedTemplates.Add(this);
            while (allLoadedTemplates.Count > 0)
            {
                HashSet<TemplateInstance> newTopLevelInstances;
                TemplateInstance current = allLoadedTemplates.First();
                allLoadedTemplates.Remove(current);
                current.BreakTopLevelTemplate(out newTopLevelInstances);
                // Local objects report no sub-instance, so null is removed from the set before it
                // is added to the work set.
                newTopLevelInstances.Remove(null);
                allLoadedTemplates.UnionWith(newTopLevelInstances);
            }
        }

        /// <summary>
        /// Checks the root flag only at this level. IsAnyTemplateRoot also looks through the
        /// sub-instance chain.
        /// </summary>
        public bool IsTemplateRoot(GameObject go)
        {
            GameObjectInfos o;
            return this.ObjectRefs.TryGetValue(go, out o) && o.IsRoot;
        }

        /// <summary>
        /// True when the object is flagged as root here or at any deeper level it came from.
        /// </summary>
        public bool IsAnyTemplateRoot(GameObject go)
        {
            GameObjectInfos o;
            if (this.ObjectRefs.TryGetValue(go, out o))
            {
                if (o.IsRoot)
                {
                    return true;
                }
                else if(o.Instance != null)
                {
                    return o.Instance.IsAnyTemplateRoot(go);
                }
            }
            return false;
        }

        /// <summary>
        /// Determined by the source instance: an object is static when the template it is local to
        /// is not breakable.
        /// </summary>
        public bool IsStaticNode(GameObject go)
        {
            GameObjectInfos o;
            if (this.ObjectRefs.TryGetValue(go, out o))
            {
                if (o.Instance != null)
                {
                    return o.Instance.IsStaticNode(go);
                }
                else
                {
                    return !this.Breakable;
                }
            }
            return false;
        }

        public bool IsStaticNode(Component c)
        {
            ComponentInfos ci;
            if (this.ComponentRefs.TryGetValue(c, out ci))
            {
                if (ci.Instance != null)
                {
                    return ci.Instance.IsStaticNode(c);
                }
                else
                {
                    return !this.Breakable;
                }
            }
            return false;
        }

        /// <summary>
        /// The first object flagged as root, in dictionary order, or null when none is flagged.
        /// </summary>
        public GameObject RootObject
        {
            get
            {
                return (from go in ObjectRefs
                        where go.Value.IsRoot == true
                        select go.Key).FirstOrDefault();
            }
        }

        /// <summary>
        /// Adds to the set recorded at this level, not to the object's own overridden set.
        /// </summary>
        public void SetAsOverriden(GameObject go, PathProperty path)
        {
            GameObjectInfos o;
            if (this.ObjectRefs.TryGetValue(go, out o))
            {
                o.OverridenValues.Add(path);
            }
        }

        public void SetAsOverriden(Component c, PathProperty path)
        {
            ComponentInfos o;
            if (this.ComponentRefs.TryGetValue(c, out o))
            {
                o.OverridenValues.Add(path);
            }
        }

        /// <summary>
        /// Different instances of the same template share a path, so Distinct leaves one entry for
        /// each template file.
        /// </summary>
        public IEnumerable<string> GetAllPathDependencies()
        {
            return GetAllInstanceDependencies().Select(x => x.Template.FullPath).Distinct();
        }

        /// <summary>
        /// Lazily yields this instance first, followed by every embedded instance, depth first.
        /// </summary>
        public IEnumerable<TemplateInstance> GetAllInstanceDependencies()
        {
            yield return this;

            foreach (TemplateInstance instance in this.TemplateRefs.Keys)
            {
                foreach (TemplateInstance instance2 in instance.GetAllInstanceDependencies())
                {
                    yield return instance2;
                }
            }
        }


        /// <summary>
        /// Yields the links of all sub-instances, depth first, before this level's own links.
        /// </summary>
        public IEnumerable<MissingRefLink> MissingRefs
        {
            get
            {
                foreach (TemplateInstance instance in this.TemplateRefs.Keys)
                {
                    foreach (MissingRefLink linkInstance in instance.MissingRefs)
                    {
                        yield return linkInstance;
                    }
                }

                foreach (MissingRefLink link in missingRefs)
                {
                    yield return link;
                }
            }
        }

        /// <summary>
        /// Skips this level's template once Template has been cleared by a break.
        /// </summary>
        public IEnumerable<MissingTemplateLink> MissingTemplates
        {
            get
            {
                foreach (TemplateInstance instance in this.TemplateRefs.Keys)
                {
                    foreach (MissingTemplateLink linkInstance in instance.MissingTemplates)
                    {
                        yield return linkInstance;
                    }
                }

                if(this.Template != null)
                {
                    foreach(MissingTemplateLink link in this.Template.MissingTemplates)
                    {
                        yield return link;
                    }
                }
            }
        }

        public void AddMissingLink(MissingRefLink missingLink)
        {
            missingRefs.Add(missingLink);
        }
        public void RemoveMissingLink(MissingRefLink missingLink)
        {
            missingRefs.Remove(missingLink);
        }

        /// <summary>
        /// Reads only this level's list, so ApplyToTemplate's cancel check ignores links held in
        /// sub-instances.
        /// </summary>
        public bool ContainsMissingRefs
        {
            get
            {
                return missingRefs.Any();
            }
        }
        
        public bool ContainsMissingTemplates
        {
            get
            {
                return MissingTemplates.Any();
            }
        }
        
        public bool ContainsMissingLinks
        {
            get { return ContainsMissingRefs || ContainsMissingTemplates; }
        }

        /// <summary>
        /// When true, ApplyToTemplate goes ahead even though missing refs are recorded.
        /// </summary>
        internal bool SolvingMissingLinks { get; set; }

        public IEnumerable<TemplateInstance> ContainedInstances { get { return this.TemplateRefs.Keys; } }

        /// <summary>
        /// Yields the chain from this instance down to the one where the object is local. The
        /// sequence is empty when the object is not registered here.
        /// </summary>
        public IEnumerable<TemplateInstance> GetInstanceList(GameObject go)
        {
            GameObjectInfos info;
            if (this.ObjectRefs.TryGetValue(go, out info))
            {
                yield return this;
                if (info.Instance != null)
                {
                    foreach (TemplateInstance instance in info.Instance.GetInstanceList(go))
                    {
                        yield return instance;
                    }
                }
            }
        }
        public IEnumerable<TemplateInstance> GetInstanceList(Component c)
        {
            ComponentInfos info;
            if (this.ComponentRefs.TryGetValue(c, out info))
            {
                yield return this;
                if (info.Instance != null)
                {
                    foreach (TemplateInstance instance in info.Instance.GetInstanceList(c))
                    {
                        yield return instance;
                    }
                }
            }
        }

        /// <summary>
        /// Per-object data for one instance level. Instance is the directly embedded sub-instance
        /// that supplied the object, or null if the object is local. RidFromThisTemplate is the
        /// dotted rid at this level.
        /// </summary>
        class GameObjectInfos
        {
            public GameObjectInfos(Template.GameObjectRef goRef, TemplateInstance instance, string rid, bool isRoot)
            {
                this.Ref = goRef;
                this.Instance = instance;
                // Starts empty, never null, so overrides can be added without a check.
                this.OverridenValues = new HashSet<PathProperty>();
                this.RidFromThisTemplate = rid;
                this.IsRoot = isRoot;
            }

            public Template.GameObjectRef Ref { get; private set; }
            public string RidFromThisTemplate { get; private set; }
            public TemplateInstance Instance { get; private set; }

            public HashSet<PathProperty> OverridenValues { get; set; }

            public bool IsRoot { get; set; }
        }
        
        class ComponentInfos
        {
            public ComponentInfos(Template.ComponentRef cRef, TemplateInstance instance, string rid)
            {
                this.Ref = cRef;
                this.Instance = instance;
                this.OverridenValues = new HashSet<PathProperty>();
                this.RidFromThisTemplate = rid;
            }

            public Template.ComponentRef Ref { get; private set; }
            public string RidFromThisTemplate { get; private set; }
            public TemplateInstance Instance { get; private set; }
            
            public HashSet<PathProperty> OverridenValues { get; set; }
        }

        /// <summary>
        /// Turns rids stored in a serialized value back into live objects of the instance.
        /// References are collected through ConvertRidToValueDel while deserializing, then assigned
        /// by Solve or SolveUniqueLink.
        /// </summary>
        public class TemplateInstanceLinkSolver
        {
            private TemplateInstance instance;

            public TemplateInstanceLinkSolver(TemplateInstance instance)
            {
                this.instance = instance;
            }

            public object BaseObject { get; set; }
            public Type BaseObjectType { get; set; }

            List<Template.ObjectLinkRef> Links = new List<Template.ObjectLinkRef>();

            /// <summary>
            /// Called for each reference met while deserializing. The setters stack is reversed so
            /// the path runs from the outermost property inward.
            /// </summary>
            public void ConvertRidToValueDel(string linkPath, Stack<BasePropertySetter> setters)
            {
                Template.ObjectLinkRef newRef = new Template.ObjectLinkRef();
                newRef.LinkPath = linkPath;
                if (BaseObject != null)
                {
                    newRef.LinkObject = BaseObject;
                    newRef.LinkProperty = new PathProperty(setters.Reverse(), BaseObject.GetType());
                }
                else
                {
                    newRef.LinkObject = null;
                    // With no base object yet, the path is built against BaseObjectType without
                    // its first setter. Solve later applies it to the BaseObject assigned after
                    // deserialization.
                    newRef.LinkProperty = new PathProperty(setters.Reverse().Skip(1), BaseObjectType);
                }
                Links.Add(newRef);
            }

            /// <summary>
            /// Each link's rid is looked up among game objects first, then components. An unmatched
            /// rid assigns null. Links are cleared afterwards so the solver can be reused.
            /// </summary>
            public void Solve()
            {

                foreach (Template.ObjectLinkRef olRef in Links)
                {
                    object obj = Enumerable.Select(Enumerable.Where(this.instance.ObjectRefs, x => x.Value.RidFromThisTemplate == olRef.LinkPath), x => x.Key).FirstOrDefault();
                    if (obj == null)
                    {
                        obj = Enumerable.Select(Enumerable.Where(this.instance.ComponentRefs, x => x.Value.RidFromThisTemplate == olRef.LinkPath), x => x.Key).FirstOrDefault();
                    }
                    if (olRef.LinkObject != null)
                    {
                        olRef.LinkProperty.SetValue(olRef.LinkObject, obj);
                    }
                    else if (this.BaseObject != null)
                    {
                        olRef.LinkProperty.SetValue(this.BaseObject, obj);
                    }
                }
                Links.Clear();
            }

            /// <summary>
            /// Resolves and consumes only the first recorded link. This is used when the property's
            /// whole value is a single reference.
            /// </summary>
            public object SolveUniqueLink()
            {
                Template.ObjectLinkRef olRef = Links.FirstOrDefault();
                if (olRef != null)
                {
                    object obj = this.instance.ObjectRefs.Where(x => x.Value.RidFromThisTemplate == olRef.LinkPath).Select(x => x.Key).FirstOrDefault();
                    if (obj == null)
                    {
                        obj = this.instance.ComponentRefs.Where(x => x.Value.RidFromThisTemplate == olRef.LinkPath).Select(x => x.Key).FirstOrDefault();
                    }
                    
                    Links.RemoveAt(0);
                    return obj;
                }

                return null;
            }
        }
        
        /// <summary>
        /// Collects serialized properties through ConvertValueToRidDel while they are built, then
        /// Solve replaces each value with the rid of the referenced object in the instance. The
        /// tRef in force at collection time is the one used to strip the prefix.
        /// </summary>
        public class TemplateInstanceLinkCreator
        {        
            private TemplateInstance instance;
            public Template.TemplateRef tRef { get; set; }

            List<Tuple<Template.SerializedProperty, Template.TemplateRef>> properties = new List<Tuple<Template.SerializedProperty, Template.TemplateRef>>();

            public TemplateInstanceLinkCreator(TemplateInstance instance)
            {
                this.instance = instance;
                this.tRef = null;
            }
            
            public void ConvertValueToRidDel(Template.SerializedProperty prop)
            {
                properties.Add(new Tuple<Template.SerializedProperty, Template.TemplateRef>(prop, tRef));
            }

            public void Solve()
            {
                foreach (Tuple<Template.SerializedProperty, Template.TemplateRef>  tuple in properties)
                {
                    tuple.Item1.SetValue(ConvertValueToRid(tuple.Item1.PropertyValue, tuple.Item2), null);
                }
            }

            /// <summary>
            /// Objects not registered in the instance, and values that are not objects at all,
            /// become an empty string. With tRef "3", the rid "3.7" becomes "7".
            /// </summary>
            private string ConvertValueToRid(object value, Template.TemplateRef tRef)
            {
                string s = null;
                if (value is GameObject)
                {
                    GameObjectInfos o;
                    if (instance.ObjectRefs.TryGetValue(value as GameObject, out o))
                    {
                        s = o.RidFromThisTemplate;
                    }
                }
                else if (value is Component)
                {
                    ComponentInfos o;
                    if (instance.ComponentRefs.TryGetValue(value as Component, out o))
                    {
                        s = o.RidFromThisTemplate;
                    }
                }      

                if (s != null && tRef != null && s.StartsWith(tRef.Rid))
                {
                    s = s.Split(new[] {'.'}, 2)[1];
                }
                return s ?? "";
            }
        }

        /// <summary>
        /// Groups the given objects and components by the instance that currently owns them,
        /// skipping any with none, and runs AutoDiffInstance once per instance. In headless mode,
        /// objects flagged IsFromBdae are skipped. Components are kept only if their type carries
        /// KeepInHeadlessModeAttribute.
        /// </summary>
        public static void AutoDiff(List<GameObject> objects, List<Component> components, bool headless = false)
        {
            Dictionary<TemplateInstance, Tuple<List<GameObject>, List<Component>>> instanceToContents = new Dictionary<TemplateInstance, Tuple<List<GameObject>, List<Component>>>();
            
            var headlessObjects = headless ? objects.Where(x => !x.IsFromBdae) : objects;
            foreach (GameObject go in headlessObjects)
            {
                if (go.TemplateInstance != null)
                {
                    if (!instanceToContents.ContainsKey(go.TemplateInstance))
                    {
                        instanceToContents[go.TemplateInstance] = new Tuple<List<GameObject>, List<Component>>(new List<GameObject>(), new List<Component>());

                    }
                    
                    instanceToContents[go.TemplateInstance].Item1.Add(go);
                }
            }

            var headlessComponents = headless ? components.Where(x => x.GetType().GetCustomAttributes(true).OfType<KeepInHeadlessModeAttribute>().Any()) : components;
            foreach (Component c in headlessComponents)
            {
                if (c.TemplateInstance != null)
                {
                    if (!instanceToContents.ContainsKey(c.TemplateInstance))
                    {
                        instanceToContents[c.TemplateInstance] = new Tuple<List<GameObject>, List<Component>>(new List<GameObject>(), new List<Component>());
                    }

                    instanceToContents[c.TemplateInstance].Item2.Add(c);
                }
            }

            foreach (var keyValuePair in instanceToContents)
            {
                keyValuePair.Key.AutoDiffInstance(keyValuePair.Value.Item1, keyValuePair.Value.Item2, headless);
            }
        }

        private static List<PathProperty> GetValidProperties(Type type)
        {
            List<PathProperty> properties;
            if (!validProperties.TryGetValue(type, out properties))
            {
                // Each valid setter becomes a path of length one on the type, so nested properties
                // are compared only as a whole.
                properties = Ixtarex.Engine.Template.GetValidSetters(type).Select(x => new PathProperty(Enumerable.Repeat(x, 1), type)).ToList();
                validProperties[type] = properties;
            }
            return properties;
        }

        /// <summary>
        /// For every property path not already overridden, not ignored by the object and not
        /// covering a missing link, the live value is serialized with references turned into rids.
        /// It is compared with the template's serialized property and marked overridden on the
        /// object when they differ.
        /// </summary>
        private void AutoDiffInstance(IEnumerable<GameObject> objects, IEnumerable<Component> components, bool headless)
        {
            List<PathProperty> goProperties = GetValidProperties(typeof(GameObject));
            var headlessObjects = headless ? objects.Where(x => !x.IsFromBdae) : objects;

            foreach (GameObject go in headlessObjects)
            {
                foreach (PathProperty path in goProperties)
                {
                    if ((go.OverridenValues == null || !go.OverridenValues.Contains(path)) && !go.IgnoresAutoDiff(path) && !PropertyIsMissingLink(go, path))
                    {
                        TemplateInstanceLinkCreator solver = new TemplateInstanceLinkCreator(this);
                        // The property's constructor reports reference values to the link creator,
                        // and Solve turns them into rids. The live value is then in the same form
                        // as the template's stored property.
                        var instanceValue = new Template.SerializedProperty(path.LastObjectSetter, path.LastObjectSetter.SetterType, null, path.GetValue(go), solver.ConvertValueToRidDel);
                        solver.Solve();
                        var templateValue = this.GetTemplateProperty(go, path);

                        if (!templateValue.Equals(instanceValue))
                        {
                            go.SetAsOverriden(path);
                        }
                    }
                }
            }
            
            var headlessComponents = headless ? components.Where(x => x.GetType().GetCustomAttributes(true).OfType<KeepInHeadlessModeAttribute>().Any()) : components;

            foreach (Component c in headlessComponents)
            {
                List<PathProperty> cProperties = GetValidProperties(c.GetType());

                foreach (PathProperty path in cProperties)
                {
                    if ((c.OverridenValues == null || !c.OverridenValues.Contains(path)) && !c.IgnoresAutoDiff(path) && !PropertyIsMissingLink(c, path))
                    {
                        TemplateInstanceLinkCreator solver = new TemplateInstanceLinkCreator(this);
                        var instanceValue = new Template.SerializedProperty(path.LastObjectSetter, path.LastObjectSetter.SetterType, null, path.GetValue(c), solver.ConvertValueToRidDel);
                        solver.Solve();
                        var templateValue = this.GetTemplateProperty(c, path);

                        if (!templateValue.Equals(instanceValue))
                        {
                            c.SetAsOverriden(path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the given path is a prefix of a missing link recorded on this level for the
        /// same object. For example, a path [A] matches a missing link on [A, B], but [A, C] does
        /// not. A null object never matches.
        /// </summary>
        public bool PropertyIsMissingLink(object baseObj, PathProperty path)
        {
            if (baseObj == null)
            {
                return false;
            }
            BasePropertySetter[] pathSetters = path.Properties.ToArray();
            foreach (MissingRefLink missingLink in missingRefs.Where(x => baseObj == x.ContainingObject))
            {
                BasePropertySetter[] missingPathSetters = missingLink.Property.Properties.ToArray();
                if (missingPathSetters.Length >= pathSetters.Length)
                {
                    bool isMissingLink = true;
                    for (int i = 0; i < pathSetters.Length; i++)
                    {
                        if (!pathSetters[i].Equals(missingPathSetters[i]))
                        {
                            isMissingLink = false;
                            break;
                        }
                    }
                    if (isMissingLink)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Compares every registered object and component, including those from sub-instances,
        /// against this instance's template.
        /// </summary>
        public void AutoDiffInstance(bool headless = false)
        {
            AutoDiffInstance(this.AllObjects, this.AllComponents, headless);
        }
    }
}
