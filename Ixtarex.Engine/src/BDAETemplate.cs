/*
 * Loads a template backed by a .bdae file and caches it in the shared LoadedTemplates table under
 * its cleaned path, so later calls with that path reuse the cached entry. A missing file is cached
 * as null. FromFile reads the sealed, low-detail and category flags from the file's properties.
 * Create picks the full or "_LD" file according to performance profile settings, builds the scene
 * node, and fills a TemplateInstance. The instance's object and component refs come from the
 * cached hierarchy template when there is one, or else from each object's current setter values.
 * BDAELinkCreator turns property values that point at game objects or components into name-based
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Template that reads from a .bdae. Behaves similarly to a template except it never changes (nothing can be altered by any object),
    /// so it saves memory by sharing all its references (all objects point to within the bdae). 
    /// </summary>
    public class BDAETemplate : BaseTemplate
    {
        #region Properties

        public string Path { get; private set; }

        public int CategoryHash { get; private set; }

        public bool DontLoadInLowDetail { get; protected set; }

        public string LowDetailPath
        {
            get
            {
                // Builds the low-detail sibling path, e.g. "Models/Rock.bdae" becomes
                // "Models/Rock_LD.bdae".
                string folderPath = System.IO.Path.GetDirectoryName(Path);
                string fileName = System.IO.Path.GetFileNameWithoutExtension(Path);
                string extension = System.IO.Path.GetExtension(Path);

                return System.IO.Path.Combine(folderPath, fileName + "_LD" + extension);
            }
        }
        #endregion

        private BDAETemplate()
        {
            Modifiable = false;
            MissingTemplates = new List<MissingTemplateLink>();
        }

        public static BDAETemplate FromFile(string path, bool useLayers = false)
        {
            // The lookup key is the cleaned path. A null cached for a missing file comes back as
            // null through the cast at the end.
            if (!LoadedTemplates.TryGetValue(MakeCleanPathForTemplate(path), out var t))
            {
                BDAETemplate bdaeTmp = new BDAETemplate()
                {
                    Path = path
                };

                using (TalrolinXtraData data = TalrolinXtraData.FromFile(path))
                {
                    bdaeTmp.Sealed = data.GetPropertyAsBool("sealed");
                    bdaeTmp.DontLoadInLowDetail = data.GetPropertyAsBool("dontLoadInLowDetail");
                    // The category string lives in native memory, so it is copied into a managed
                    // string and then freed. Only its hash is kept, for matching against the
                    // low-detail category list in Create.
                    var nativeStr = data.GetPropertyAsNativeString("bdaeCategory");
                    var category = MoreMarshal.NativeStringToString(nativeStr);
                    MoreMarshal.DestroyNativeString(nativeStr);
                    bdaeTmp.CategoryHash = category.GetHashCode();
                }

                // In the editor, instances are always created unsealed, whatever the file says.
                if (MainLoop.IsEditor)
                {
                    bdaeTmp.Sealed = false;
                }

                var fullPath = GameApplication.GetAbsolutePath(path);

                // For a missing file, a null entry is recorded under the absolute path and the
                // caller gets null.
                if (!TalrolinStream.Exists(path))
                {
                    AddTemplateAsLoadedFromPath(fullPath, null);
                    return null;
                }

                // The hierarchy template is only attached if it was already loaded; nothing is
                // loaded here.
                fullPath = GetHierarchyPath(fullPath);
                if (LoadedTemplates.TryGetValue(MakeCleanPathForTemplate(fullPath), out var baseT))
                {
                    bdaeTmp.hierarchyTemplate = baseT as Template;
                }
                t = bdaeTmp;
                AddTemplateAsLoadedFromPath(path, bdaeTmp);
            }
            return t as BDAETemplate;
        }

        public static class BDAELinkCreator
        {
            public static void ConvertValueToRidDel(Template.SerializedProperty prop)
            {
                // A null value becomes an empty string, and the type checks below then see that
                // string and leave it alone.
                if (prop.PropertyValue == null)
                {
                    prop.SetValue("");
                }
                if (prop.PropertyValue is GameObject)
                {
                    prop.SetValue((prop.PropertyValue as GameObject).Name);
                }
                else if (prop.PropertyValue is Component)
                {
                    Component c = (prop.PropertyValue as Component);
                    GameObject g = c.GameObject;
                    // A component becomes "ObjectName-TypeName", e.g. "Door-Collider".
                    prop.SetValue(g.Name + "-" + c.GetType().Name);
                }
            }
        }

        /// <summary>
        /// The object is expensive, as all the references will need to be loaded. As well as the BDAE, which includes its heavy geometric data (many MBs).
        /// </summary>
        public override IEnumerable<GameObject> Create(Scene scene, GameObject parent, bool headless,
            out Dictionary<string, GameObject> gameObjectsById, out Dictionary<string, Component> componentsById,
            out Dictionary<string, BaseTemplate> templateById, out List<GameObject> givenGameObjects,
            out TemplateInstance instance, IProgress<float> progress = null)
        {
            GameObject p = null;
            // Headless creation builds nothing and returns empty outputs with a null instance.
            if (headless)
            {
                gameObjectsById = new Dictionary<string, GameObject>();
                componentsById = new Dictionary<string, Component>();
                templateById = new Dictionary<string, BaseTemplate>();
                givenGameObjects = new List<GameObject>();
                instance = null;
                return Enumerable.Empty<GameObject>();
            }
            else
            {
                string pathToLoad = Path;
                // Low detail applies if the global profile flag is set, or if one entry of the
                // semicolon list has the same hash as this template's category. For
                // "trees;;rocks", the empty entry is skipped and "trees" and "rocks" are compared.
                bool lowDetail = PerformanceProfileManager.IsEntryExist("lowDetailBdae") &&
                                 PerformanceProfileManager.GetBool("lowDetailBdae");
                if (!lowDetail && PerformanceProfileManager.IsEntryExist("lowDetailCategories"))
                {
                    var cats = PerformanceProfileManager.GetString("lowDetailCategories");
                    var catsSplit = cats.Split(';');
                    lowDetail = catsSplit.Any(x => !String.IsNullOrEmpty(x) && x.GetHashCode() == CategoryHash);
                }

                // Any path containing this fixed name is always loaded in low detail.
                if(Path.Contains("VanguardSiege_Clouds_FX_00"))
                {
                    lowDetail = true;
                }

                if (lowDetail)
                {
                    // Templates flagged this way are skipped entirely in low detail and give the
                    // same empty result as headless creation.
                    if (DontLoadInLowDetail)
                    {
                        gameObjectsById = new Dictionary<string, GameObject>();
                        componentsById = new Dictionary<string, Component>();
                        templateById = new Dictionary<string, BaseTemplate>();
                        givenGameObjects = new List<GameObject>();
                        instance = null;
                        return Enumerable.Empty<GameObject>();
                    }
                    string lowDetailPath = LowDetailPath;
                    // If no "_LD" file exists, the full file is loaded, but the low-detail flag is
                    // still passed to the loader.
                    if (TalrolinStream.Exists(lowDetailPath))
                    {
                        pathToLoad = lowDetailPath;
                    }
                }
                
                IntPtr p1 = GameObject.LoadBDAE(pathToLoad, lowDetail);
                p = GameObject.CreateFromSceneNode(scene, p1, parent, Sealed);
                // Strips "_LD" from the root's name so it matches the full-detail file's naming.
                // Every occurrence of "_LD" in the name is removed.
                if (pathToLoad == LowDetailPath)
                {
                    p.Name = p.Name.Replace("_LD", "");
                }
            }

            gameObjectsById = new Dictionary<string, GameObject>();
            componentsById = new Dictionary<string, Component>();
            templateById = new Dictionary<string, BaseTemplate>();

            // This executes when the BDAE contains a Template with a reference of a game object or component.
            if (hierarchyTemplate != null)
            {
                // With a hierarchy template, only children whose name matches a GameObjectRef Rid
                // are registered.
                givenGameObjects = p.AllChildren.Where(x => hierarchyTemplate.GameObjects.Any(y => y.Rid == x.Name))
                    .ToList(); // all the game objects given by this bdae and that have serialized properties
            }
            else
            {
                givenGameObjects = p.AllChildren.ToList(); // all the game objects given by this bdae.
            }
            instance = new TemplateInstance(this); // Create the partial template with its GameObjects, Components and refs (does NOT include default properties of GABs or Scripts).

            IEnumerable<BasePropertySetter> goSetters = Template.GetValidSetters(typeof(GameObject));

            foreach (var go in givenGameObjects)
            {
                // Object names serve as ids, so a second object with the same name overwrites the
                // first in the dictionary.
                string goId = go.Name;
                gameObjectsById[goId] = go;
                if (hierarchyTemplate != null)
                {
                    var gameObjectRef = hierarchyTemplate.GameObjects.FirstOrDefault(x => x.Rid == goId);
                    // The last argument marks the root object created from the bdae.
                    instance.AddGameObjectFromRef(go, gameObjectRef, go == p);
                }
                else // create the ref using the game object properties
                {
                    Template.GameObjectRef gameObjectRef = new Template.GameObjectRef();
                    gameObjectRef.Rid = goId;
                    gameObjectRef.Properties = new List<Template.SerializedProperty>();

                    // Without a hierarchy template, the ref is a snapshot of each valid GameObject
                    // setter's current value, with object references turned into name ids.
                    foreach (var property in goSetters)
                    {
                        Template.SerializedProperty p1 = new Template.SerializedProperty(property, property.SetterType);
                        p1.SetValue(property.GetValue(go), BDAELinkCreator.ConvertValueToRidDel);
                        gameObjectRef.Properties.Add(p1);
                    }
                    instance.AddGameObjectFromRef(go, gameObjectRef, go == p);
                }
                foreach (Component component in go.Components)
                {
                    // The component id joins the object name and the unqualified type name with no
                    // separator, e.g. "Door" plus "Collider" gives "DoorCollider". This differs
                    // from the "-" form produced by BDAELinkCreator.
                    string componentId = goId + component.GetType().ToString().Split('.').Last();
                    componentsById[componentId] = component;

                    if (hierarchyTemplate != null)
                    {
                        var componentRef = hierarchyTemplate.Components.FirstOrDefault(x => x.Rid == componentId);
                        // Components with no matching ref in the hierarchy template are left out
                        // of the instance.
                        if (componentRef != null)
                        {
                            instance.AddComponentFromRef(component, componentRef);
                        }
                    }
                    else
                    {
                        Template.ComponentRef componentRef = new Template.ComponentRef();
                        componentRef.Rid = componentId;
                        componentRef.ComponentType = component.GetType();
                        componentRef.Properties = new List<Template.SerializedProperty>();
                        foreach (var property in Template.GetValidSetters(componentRef.ComponentType))
                        {
                            Template.SerializedProperty p1 =
                                new Template.SerializedProperty(property, property.SetterType);
                            p1.SetValue(property.GetValue(component), BDAELinkCreator.ConvertValueToRidDel);
                            componentRef.Properties.Add(p1);
                        }
                        instance.AddComponentFromRef(component, componentRef);
                    }
                }
            }
            // Only the root is returned. Its children are reached through it.
            return new GameObject[] { p };
        }

        /// <summary>
        /// BDAETemplates are not editable. Need to request the hierarchy template instead.
        /// </summary>
        public override Template GetTemplateFromBase()
        {
            // Building the hierarchy template runs Create into the hierarchy scene, so the
            // main-loop requirement of GetHierarchyTemplate applies here too.
            return GetHierarchyTemplate();     
        }
    }
}
