using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Base class for Templates.
    /// Additional info:
    /// Template and BDAETemplate extends it.
    /// BDAETemplate is used as a template-like object, although it isn't a template. It's used for static meshes,
    /// and so editing it is impossible (but applying the changes of a less performing object instance child of it, with the engine
    /// or via the editor, is possible by generating the temporary hierarchy template, which reflects the base object structure).
    /// </summary>
    public abstract class BaseTemplate
    {
        protected BaseTemplate()
        {
            
        }

        /// <summary> Contains all the instances of this template, regardless of their current scene (Main or Hierarchy) or the type of the instance (including BDAE). </summary>
        protected List<TemplateInstance> allInstances = new List<TemplateInstance>();
        /// <summary>
        /// Template generated from objects (that don't contain the information related to serialized references) and from the BDAE xml (reference information included).
        /// NOT the root template as in the .template root (but is the same if the template has no base).
        /// Gets the hierarchy from file or create it from this instance.
        /// </summary>
        protected Template hierarchyTemplate;

        /// <summary>
        /// Cache of loaded templates keyed by the cleaned absolute path from
        /// MakeCleanPathForTemplate. A null value means the path was looked up and the file did not
        /// exist, so lookups must use TryGetValue and not treat a hit as a usable template.
        /// </summary>
        internal static Dictionary<string, BaseTemplate> LoadedTemplates = new Dictionary<string, BaseTemplate>();

        /// <summary>
        /// Fills every out dictionary even when nothing is created. Callers read givenGameObjects
        /// and instance right after, and instance can be null when no objects are produced.
        /// </summary>
        public abstract IEnumerable<GameObject> Create(Scene scene, GameObject parent, bool headless,
            out Dictionary<string, GameObject> gameObjectsById, out Dictionary<string, Component> componentsById,
            out Dictionary<string, BaseTemplate> templateById, out List<GameObject> givenGameObjects,
            out TemplateInstance instance, IProgress<float> progress = null);

        public abstract Template GetTemplateFromBase();

        /// <summary>
        /// Detaches this template from every shared registry. The hierarchy template is removed
        /// first because it is cached by its own path and would otherwise stay in LoadedTemplates.
        /// </summary>
        public virtual void Remove()
        {
            if (hierarchyTemplate != null)
            {
                hierarchyTemplate.Remove();
                hierarchyTemplate = null;
            }

            // Only templates that were registered through a path have an entry to drop. A template
            // built in memory keeps FullPath null and skips this step.
            if (FullPath != null)
            {
                RemoveTemplatePath(FullPath);
            }

            var thisIsATemplate = this as Template;
            if(thisIsATemplate != null)
                MissingTemplateLink.RemoveTemplate(thisIsATemplate);
        }
        
        public static void RemoveAll()
        {
            // Iterates over a copy because each Remove deletes its own entry from LoadedTemplates,
            // which would invalidate a live enumerator. Null entries left by missing files are
            // skipped.
            foreach (var t in LoadedTemplates.Values.ToArray())
            {
                t?.Remove();
            }

            LoadedTemplates.Clear();
        }
        
        /// <summary>
        /// Create template from .template or .bdae.
        /// </summary>
        public static BaseTemplate FromFile(string path, Template.DeSerializerSettings settings = null)
        {
            // With no settings given, the defaults are (true, false). BDAE files ignore the
            // settings because they have no serialized template format.
            settings = settings ?? new Template.DeSerializerSettings(true, false);

            // The extension match ignores case, so ".BDAE" also goes to the mesh loader. Any other
            // extension, including ".scene", is read as a template.
            string extension = Path.GetExtension(path).ToLower();
            switch (extension)
            {
                case ".bdae":
                    return BDAETemplate.FromFile(path);
                default:
                    return Template.FromFile(path, settings);
            }
        }

        public static BaseTemplate FromStream(Stream stream)
        {
            return Template.FromStream(stream);
        }

        /// <summary>
        /// Must be called from main loop.
        /// </summary>
        public Template GetHierarchyTemplate()
        {
            // Built lazily and cached. Creating it instantiates the whole template into the
            // hierarchy scene, which is expensive and must run on the main loop.
            if (hierarchyTemplate == null)
            {
                List<GameObject> givenGameobjects;
                Create(GameApplication.Instance.HierarchyTemplateScene,
                    null,
                    GameApplication.Instance.Scene.Headless,
                    out Dictionary<string, GameObject> gameObjectsById,
                    out Dictionary<string, Component> componentsById,
                    out Dictionary<string, BaseTemplate> templateById,
                    out givenGameobjects, // The purpose of these objects is to indicate which game objects came from bdaes.
                    out TemplateInstance instance);
                // The hierarchy is taken from the instance before its objects are destroyed, so
                // every object and reference must still be alive at this point.
                hierarchyTemplate = Template.GenerateHierarchyFromObjects(instance);


                // Only the given objects are destroyed. For a BDAE with a hierarchy template this
                // is the subset named in that hierarchy, so other objects created in the hierarchy
                // scene stay there.
                foreach (var go in givenGameobjects)
                    go.Destroy();
                //done! We created a template with all the game objects + the references and components of the bdaes. Now it's typically used for editing and generating templates.
            }
            return hierarchyTemplate;
        }
        
        /// <summary>
        /// Creates all the game objects from this template into the given scene.
        /// </summary>
        internal IEnumerable<GameObject> Create(Scene scene, GameObject parent, IProgress<float> progress = null)
        {
            var headless = scene.Headless;
            return Create(scene, parent, headless, progress);
        }

        internal IEnumerable<GameObject> Create(Scene scene, GameObject parent, bool headless, IProgress<float> progress = null)
        {
            return Create(scene, parent, headless, out var gameObjectsById, out var componentsById, out var templateById, out var givenGameObjects, out var instance, progress);
        }
        
        /// <summary>
        /// Full Path of the template
        /// </summary>
        public string FullPath
        {
            get
            {
                return fullPath;
            }
            set
            {
                // Skips the relative path lookup when the value is unchanged. Setting null or ""
                // makes RelativePath "", which keeps ToString from returning null.
                if (fullPath == value)
                    return;

                fullPath = value;
                relativePath = String.IsNullOrEmpty(fullPath)
                    ? ""
                    : GameApplication.GetRelativeToDataPath(fullPath);
            }
        }

        private string fullPath;

        /// <summary>
        /// Path of the template, relative to data path (i.e \Template\MyTemplate.template)
        /// </summary>
        public string RelativePath => relativePath;

        private string relativePath;


        public static string GetRelativePath(string path)
        {
            return GameApplication.GetRelativeToDataPath(path);
        }

        /// <summary>
        /// Path of the temporary hierarchy version. This path doesn't need to exist.
        /// </summary>
        public string GetHierarchyPath()
        {
            return GetHierarchyPath(FullPath);
        }

        /// <summary>
        /// Path of the temporary hierarchy version. This path doesn't need to exist.
        /// </summary>
        public static string GetHierarchyPath(string path)
        {
            // If this is already a hierarchy, return it.
            if (path.EndsWith(".hierarchy", StringComparison.Ordinal))
                return path;

            // The path is cleaned so that a path relative to the data folder and the same path
            // with a leading backslash both map to one hierarchy file. For example,
            // "\Template\A.template" becomes <Root>\Build\Temp\Hierarchy\Template\A.hierarchy.
            string cleanFullPath = MakeCleanPathForTemplate(path);
            string relativePath = GetRelativePath(cleanFullPath);
            return GameApplication.GetAbsolutePath(Path.ChangeExtension(
                Path.Combine(GameApplication.Instance.RootPath, "Build", "Temp", "Hierarchy", relativePath),
                ".hierarchy"));
        }

        public static void AddTemplateAsLoadedFromPath(string path, BaseTemplate template)
        {
            // The key is cleaned so that relative and absolute spellings of one file share one
            // cache entry. A null template is stored on purpose to remember a missing file.
            string cleanPath = MakeCleanPathForTemplate(path);
            if (template != null)
            {
                template.FullPath = cleanPath;
            }
            LoadedTemplates[cleanPath] = template;
        }

        private static void RemoveTemplatePath(string path)
        {
            path = MakeCleanPathForTemplate(path);
            LoadedTemplates.Remove(path);
        }

        
        public static string MakeCleanPathForTemplate(string path)
        {
            // Leading backslashes are trimmed first, so "\Template\X" counts as relative to the
            // data path and not as rooted at the drive.
            string cleanPath = path.TrimStart('\\');
            if (!Path.IsPathRooted(cleanPath))
            {
                cleanPath = GameApplication.GetAbsolutePath(cleanPath);
            }
            return cleanPath;
        }
        
        /// <summary>
        /// A sealed template is a template that creates instances as read-only objects.
        /// For example, props that are static shouldn't be sealed. This way, the external memory loads faster and the objects are much
        /// more efficient.
        /// </summary>
        public bool Sealed { get; protected set; } // They can't be modified, but templates can inherit from them and perform modifications on the new template (which create new resources that are non-sealed).

        /// <summary>
        /// If this template is modifiable. BDAE templates are not modifiable since they cannot be saved with our format.
        /// </summary>
        public bool Modifiable { get; protected set; }

        /// <summary>
        /// The dependencies this template currently has.
        /// </summary>
        public List<MissingTemplateLink> MissingTemplates { get; protected set; }

        public void RegisterInstance(TemplateInstance instance)
        {
            // Instances of other templates are ignored without an error. Adding an instance twice
            // stores it twice, because List.Add does not check for duplicates.
            if (instance.Template != this) // The instance must actually be an instance of this template.
                return;
            allInstances.Add(instance);
        }

        public void UnregisterInstance(TemplateInstance instance)
        {
            allInstances.Remove(instance);
        }

        public IEnumerable<TemplateInstance> TemplateInstances => allInstances;

        /// <summary> Returns all the dependencies of this template from files. </summary>
        public IEnumerable<string> GetTemplatePathDependencies()
        {
            return GetTemplateDependencies().Select(x => x.FullPath);
        }

        /// <summary>
        /// Returns a list of all the templates this template depend on indirectly.
        /// They are all loaded in memory (or they throw exceptions when trying to get the paths to them) in order to determine paths, so
        /// this is expensive somehow.
        /// </summary>
        public IEnumerable<BaseTemplate> GetTemplateDependencies()
        {
            // Distinct removes templates reached through more than one inheritance path. Overrides
            // may yield the same template several times.
            return ListDependencies().Distinct();
        }

        protected virtual IEnumerable<BaseTemplate> ListDependencies()
        {
            yield return this;
        }

        public override string ToString()
        {
            return RelativePath ?? "";
        }
    }
}
