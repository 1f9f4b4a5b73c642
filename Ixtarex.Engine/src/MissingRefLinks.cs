using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixtarex;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Missing links are created when there's a reference that isn't found after all databinding loading is done in a template.
    /// They're added to the instance with exactly what information they have.
    /// These classes provide the info and methods to fix such invalid missing references, so the code executes as intended and broken references are fixed.
    /// </summary>
    public class MissingTemplateLink
    {
        public string ErroneousPath { get; private set; }
        public List<Tuple<Template, Template.TemplateRef>> MissingRefs { get; private set; }

        private MissingTemplateLink(string missingPath)
        {
            this.MissingRefs = new List<Tuple<Template, Template.TemplateRef>>();
            this.ErroneousPath = missingPath;
        }

        public static MissingTemplateLink CreateMissingTemplate(string missingPath, Template template,
            Template.TemplateRef missingtRef)
        {
            var missingLink = GetMissingTemplate(missingPath);
            if (template != null && missingtRef != null)
            {
                Tuple<Template, Template.TemplateRef> tuple = new Tuple<Template, Template.TemplateRef>(template, missingtRef);
                // Tuple compares its items by equality, so registering the same template and ref
                // pair twice adds it only once.
                if (!missingLink.MissingRefs.Contains(tuple))
                {
                    missingLink.MissingRefs.Add(tuple);
                }
            }
            return missingLink;
        }

        public static Dictionary<string, MissingTemplateLink> missingTemplates = new Dictionary<string, MissingTemplateLink>();

        public static void RemoveTemplate(Template template)
        {
            // Nothing is ever added to toRemove, so link entries stay in missingTemplates after
            // their refs are emptied.
            var toRemove = new List<string>();
            foreach (var kvp in missingTemplates)
            {
                kvp.Value.MissingRefs.RemoveAll(x => x.Item1 == template);
            }
            foreach (var id in toRemove)
            {
                missingTemplates.Remove(id);
            }
        }

        public static MissingTemplateLink GetMissingTemplate(string missingPath)
        {
            if (!missingTemplates.TryGetValue(missingPath, out var missingLink))
            {
                missingLink = new MissingTemplateLink(missingPath);
                missingTemplates[missingPath] = missingLink;
            }
            return missingLink;
        }

        /// <summary>
        /// Replaces the erroneous missing template path with the given path. This can affect more than this template!, so
        /// it's recommended to give the solveAll bool as true.
        /// </summary>
        /// <param name="newPathValue"> the path to replace the erroneous path with. </param>
        /// <param name="solveAll"> will fix all the links related to the missing template at once, if this is false then it
        /// will only fix the given template</param>
        public void Solve(string newPathValue, bool solveAll)
        {
            string erronousRelativePath = BaseTemplate.GetRelativePath(BaseTemplate.MakeCleanPathForTemplate(ErroneousPath));
            // Paths are matched with their surrounding quotes so that a path that merely contains
            // the erroneous one as a prefix is not rewritten.
            string erronousRelativePathInQuotes = "\"" + erronousRelativePath + "\"";
            string newRelativePath = BaseTemplate.GetRelativePath(BaseTemplate.MakeCleanPathForTemplate(newPathValue));
            string newRelativePathInQuotes = "\"" + newRelativePath + "\"";

            // In order for the correction to take effect everywhere, we need to locate all the templates that have the erroneous path
            // and change it to the correct one.
            if (solveAll)
            {
                ReplaceStringInAllTemplates(erronousRelativePathInQuotes, newRelativePathInQuotes);
            }
            else
            {
                // If we don't want to solve all, then we will only fix the template that has the missing templates
                // which can cause further inconsistency issues
                foreach (var templatesAndRefs in MissingRefs)
                {
                    ReplaceStringInTemplate(templatesAndRefs.Item1.FullPath, erronousRelativePathInQuotes,
                        newRelativePathInQuotes);
                }
            }
            // The cache lookup uses the relative path, while LoadedTemplates keys are cleaned
            // absolute paths.
            if (BaseTemplate.LoadedTemplates.TryGetValue(erronousRelativePath, out BaseTemplate erronousTemplate))
            {
                erronousTemplate.Remove(); // we need this because we edited the file, and we don't need its template anymore
            }
            // Need to reconstruct instances and ensure that their changes are kept.
            BaseTemplate temp = BaseTemplate.FromFile(newRelativePath);
            foreach (var link in MissingRefs)
            {
                // item2 is the reference of the missing template, we need to correct that reference
                link.Item2.Template = temp;
                link.Item2.TemplatePath = newRelativePath;
                // We also need to remove this missing template from the list of missing templates this template has which are correct now
                link.Item1.MissingTemplates.Remove(this);
            }

            RegenInstances();
        }

        public void RegenInstances()
        {
            // Several instances can share one root instance, and each root must be rebuilt only
            // once.
            var solvedInstances = new List<TemplateInstance>(); // to make sure no template instance is generated twice

            // It is not enough to just find TemplateInstances that use the missing temp, but all reachable instances from the game object root.
            // Otherwise, new references wont be resolved in the childs (because they're children of objects which used the main template (hierarchy, etc).
            var instancesThatNeedToBeRegenerated =
                MissingRefs.Select(x => x.Item1).SelectMany(x => x.TemplateInstances).ToList();
            
            foreach (var instance in instancesThatNeedToBeRegenerated)
            {
                // Regenerates from the outermost instance, so nested children pick up the new
                // references.
                var instanceToRegenerate = instance.RootObject != null ? instance.RootObject.TemplateInstance : instance;
                
                if (!solvedInstances.Contains(instanceToRegenerate))
                {
                    solvedInstances.Add(instanceToRegenerate);

                    var parentToRegenerate = instanceToRegenerate.RootObject != null
                        ? instanceToRegenerate.RootObject.Parent
                        : null;
                    // Root objects are only torn down when there is a parent to rebuild them under.
                    if (parentToRegenerate != null)
                    foreach (var rootObject in instanceToRegenerate.AllObjects// only root objects can have parents, other objects in the template are childs, and have no parents
                                                                               .Where(x =>
                                                                                   instanceToRegenerate
                                                                                       .IsTemplateRoot(
                                                                                           x))) 
                    {
                        // The object is detached before Destroy so that the parent survives and
                        // can receive the rebuilt copy.
                        rootObject.Parent = null;
                        rootObject.Destroy();
                    }

                    if (parentToRegenerate != null)
                    {
                        // Reloads the template file, which the rewrite above has already
                        // corrected, under the original parent.
                        parentToRegenerate.AddGameObjectFromFile(instanceToRegenerate.Template.FullPath);
                    }
                    else
                    {
                        throw new Exception("This code makes no sense so I guess it was never called");
                    }
                }
            }
        }

        /// <summary>
        /// Used for solving all missing templates at once.
        /// </summary>
        /// <param name="replacedString"></param>
        /// <param name="replacement"></param>
        public static void ReplaceStringInAllTemplates(string replacedString, string replacement)
        {
            List<string> templatesToOpen = new List<string>();
            foreach (string path in GameApplication.Instance.DataPaths)
            {
                foreach (string ext in new[] { ".template", ".scene" })
                {
                    // All .template and .scene files in every data path are scanned recursively
                    // and each one is rewritten, even when nothing in it matches.
                    templatesToOpen.AddRange(Directory.EnumerateFiles(path, "*" + ext, SearchOption.AllDirectories));
                }
            }
            foreach (var template in templatesToOpen)
            {
                ReplaceStringInTemplate(template, replacedString, replacement);
            }
        }

        /// <summary>
        /// Replace the erroneous string in the given file.
        /// </summary>
        ///
        /// <param name="filePath"> the path to the file</param>
        /// <param name="replacedString"> the string that will be replaced </param>
        /// <param name="replacement"> the string that will take the place of the replaced string(being null is also a valid value)</param>
        public static void ReplaceStringInTemplate(string filePath, string replacedString, string replacement)
        {
            // The whole file is read into memory before it is truncated, because the same path is
            // opened again for writing.
            List<string> newLines = new List<string>();
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (StreamReader sr = new StreamReader(fileStream))
            {
                // As long as there are lines, we could read some
                while (sr.Peek() >= 0)
                {
                    string line = sr.ReadLine();
                    newLines.Add(line.Replace(replacedString, replacement));
                }
            }
            // Now we need to delete the old file and replace it with the new one! 
            using (FileStream fileStream = new FileStream(filePath, FileMode.Truncate, FileAccess.Write))
            using (StreamWriter sw = new StreamWriter(fileStream))
            {
                foreach (var line in newLines)
                {
                    // WriteLine uses the platform newline, so line endings may change and a
                    // missing final newline gets added.
                    sw.WriteLine(line);
                }
            }
        }

    }

    public class MissingRefLink
    {

        public PathProperty Property { get; private set; }
        public object ContainingObject { get; private set; }
        public string OriginalLinkValue { get; private set; }
        public TemplateInstance Instance { get; private set; }

        public MissingRefLink(TemplateInstance instance, object obj, PathProperty prop, string value)
        {
            Instance = instance;
            Property = prop;
            OriginalLinkValue = value;
            ContainingObject = obj;
        }

        /// <summary>
        /// Solve the missing reference, by replacing it with the given value. the reference can be a Template or a RID, note that none of
        /// these checks are made inside this method (e.g the RID is valid). Be sure to check them yourself before solving.   
        /// </summary>
        /// <param name="value"> the value to replace the current missing reference, can be even null</param>
        public void Solve(object value)
        {
            // this way, no new missing links are created when do the following operations
            Instance.SolvingMissingLinks = true;

            // Replace the missing reference with the given value, and update the instance + template with the new values. 
            if (ContainingObject is GameObject)
            {
                GameObject gameObject = ContainingObject as GameObject;
                gameObject.SetValue(this.Property, value);
                Instance.ApplyToTemplate(gameObject, this.Property);
                // save will properly set the model bag path to the bdaes.
                (Instance.Template as Template).Save(Instance.Template.FullPath);
            }
            else if (ContainingObject is Component)
            {
                Component component = ContainingObject as Component;
                component.SetValue(this.Property, value);
                Instance.ApplyToTemplate(component, this.Property);
                // save will properly set the model bag path to the bdaes.
                (Instance.Template as Template).Save(Instance.Template.FullPath);
            }

            // Removing the link and clearing SolvingMissingLinks re-enables missing link tracking.
            // If the value is neither a GameObject nor a Component, only this step runs.
            if (Instance != null)
            {
                // remove the missing link from this instance, and allows the creation of missing link again
                Instance.RemoveMissingLink(this);
                Instance.SolvingMissingLinks = false;
            }
        }
    }
}
