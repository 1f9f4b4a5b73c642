/*
 * Describes a hierarchy of game objects, components and nested template instances as rid-keyed
 * refs carrying serialized properties, and converts between that description, files and live
 * objects. Loading detects JSON or XML from the base stream, can merge layer files stored beside
 * it, and caches results in LoadedTemplates by cleaned path. Create builds nested instances, then
 * its own objects, then components; it records object references as deferred links, resolves them
 * once every rid is registered, then picks the roots. The reverse direction assigns rids first and
 * converts references afterwards through TemplateLinkSolver, and Serialize writes refs filtered by
 * a layer found by walking Parent chains.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using JsonFx.Json;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[FileName("Template", "*.template")]
	public class Template : BaseTemplate, IResource
	{
		/// <summary>
		/// Create spreads the range 0 to 0.7 across nested instances, then reports 0.8 after its
		/// own game objects and 0.9 after components. The last tenth is never reported here. With 4
		/// instances, each nested Create gets a child progress slice of 0.7 / 4 = 0.175.
		/// </summary>
		private const float progressAfterTemplateInstances = 0.7f;
		private const float progressAfterGameObjects = 0.8f;
		private const float progressAfterComponents = 0.9f;

		/// <summary>
		/// Loads through FromFile with the default settings (layers on, no forced reload) and
		/// returns the concrete Template behind the cached BaseTemplate.
		/// </summary>
		public static IResource LoadResource(string resourceName)
		{
			return FromFile(resourceName).GetTemplateFromBase();
		}

		public string ResourceName
		{
			get { return RelativePath; }
		}

		/// <summary>
		/// Loading and FromObjects use this constructor, so their templates are modifiable.
		/// GenerateHierarchyFromObjects uses the false overload.
		/// </summary>
		private Template()
			: this( true )
		{
		}

		/// <summary>
		/// Maps live objects to their rids while a hierarchy is being converted, so TryFindRid can
		/// turn object references into rid strings. InitializeFromHierarchy clears it on entry and
		/// again on exit, so it only holds data during one conversion.
		/// </summary>
		private Dictionary<object, string> mapObjectToRid = new Dictionary<object, string>();

		/// <summary>
		/// All four ref lists start empty. FromDeserializer appends to them rather than replacing
		/// them.
		/// </summary>
		private Template( bool modifiable )
		{
			Instances = new List<TemplateRef>();
			GameObjects = new List<GameObjectRef>();
			Components = new List<ComponentRef>();
			MissingTemplates = new List<MissingTemplateLink>();
			Modifiable = modifiable;
		}

		/// <summary>
		/// After the base removal, also destroys the root of the headless example instance if
		/// MakeExampleInstance created one, and drops the reference so a later MakeExampleInstance
		/// builds a fresh one.
		/// </summary>
		public override void Remove()
		{
			base.Remove();
			if ( exampleInstance != null )
			{
				if ( exampleInstance.RootObject != null )
				{
					exampleInstance.RootObject.Destroy();
				}
				exampleInstance = null;
			}
		}

		public override Template GetTemplateFromBase()
		{
			return this;
		}

		// quick load interface (use all settings by default)
		public static BaseTemplate FromFile(string path)
		{
			// Default settings: layers on and no forced reload, so a path that is already cached
			// is returned without touching the disk.
			return FromFile(path, new DeSerializerSettings(true, false));
		}

		/// <summary>
		/// Results are keyed by the cleaned path. ForceReload removes any cached entry first, so
		/// the ContainsKey check below misses and the file is parsed again.
		/// </summary>
		public static BaseTemplate FromFile(string path, DeSerializerSettings settings)
		{
			string cleanedId = MakeCleanPathForTemplate(path);
			if (settings.ForceReload)
			{
				BaseTemplate template;
				if (LoadedTemplates.TryGetValue(cleanedId, out template))
				{
					template.Remove();
				}
			}

			if (!LoadedTemplates.ContainsKey(cleanedId))
			{
				Template tempResult = null;

				// When the file doesn't exist, tempResult stays null, and that null is still
				// handed to AddTemplateAsLoadedFromPath before the lookup below.
				if (TalrolinStream.Exists(path))
				{
					if (settings.UseLayer)
					{
						// Layer files sit next to the base file with the layer name before the
						// extension. For "Levels/Foo.template" the search pattern is
						// "Foo.*.template" in "Levels". The base stream is always first and
						// carries the empty layer name that FromNamedStreams looks for.
						var allAssets = path;
						var folder = Path.GetDirectoryName(allAssets);
						var baseName = Path.GetFileNameWithoutExtension(allAssets);
						var extension = Path.GetExtension(allAssets);
						var assetsWithLayer = TalrolinStream.EnumerateFiles(folder, baseName + ".*" + extension, false);

						var streams = new List<Tuple<string, Stream>>();
						streams.Add(new Tuple<string, Stream>("", AssetStream.Open(path, false)));
						try
						{
							foreach (var layerFile in assetsWithLayer)
							{
								// The layer is the second-to-last dot segment of the file path:
								// "Levels/Foo.night.template" yields "night". Layers that the
								// settings filter rejects are never opened.
								var layer = layerFile.Split('.').Reverse().Skip(1).First();
								if (settings.ShouldLoadLayer(layer))
								{
									streams.Add(new Tuple<string, Stream>(layer, AssetStream.Open(layerFile, false)));
								}
							}
							// Caller-supplied NamedStreams are added after the file layers, so
							// they reach the deserializer last.
							foreach (var stream in settings.NamedStreams)
							{
								streams.Add(stream);
							}
							tempResult = FromNamedStreams(streams);
						}
						finally
						{
							// Every stream is closed here even when parsing throws. This includes
							// the ones passed in through settings.NamedStreams, so callers can't
							// reuse those streams afterwards.
							foreach (var stream in streams)
							{
								stream.Item2.Close();
							}
						}
					}
					else
					{
						// Without layers, the file is read directly from its absolute path as a
						// single base stream, and any layer files next to it are ignored.
						using (var fileStream = new FileStream(GameApplication.GetAbsolutePath(path), FileMode.Open, FileAccess.Read))
						{
							tempResult = FromStream(fileStream);
						}
					}
				}

				AddTemplateAsLoadedFromPath(path, tempResult);
			}

			return LoadedTemplates[cleanedId];
		}

		public static Template FromStream(Stream stream)
		{
			// A single stream becomes the base layer, named with the empty string.
			var tuple = Enumerable.Repeat(new Tuple<string, Stream>("", stream), 1);
			return FromNamedStreams(tuple);
		}

		public static Template FromNamedStreams(IEnumerable<Tuple<string, Stream>> namedStreams)
		{
			var result = new Template();
			// The stream named with the empty string is the base. One must be present, because
			// FirstOrDefault otherwise yields a null tuple and reading Item2 throws.
			var baseStream = namedStreams.FirstOrDefault(x => x.Item1 == "").Item2;

			var format = TemplateSavingFormat.Json;
			// The reader is left undisposed on purpose: disposing a StreamReader closes the stream
			// underneath it, and the deserializer still needs that stream.
			var reader = new StreamReader(baseStream);
			var firstLine = "";
			// The first line is peeked and the position restored, so the deserializer sees the
			// whole stream. On a stream that can't report or seek its position, the exception is
			// swallowed and the format stays the JSON default.
			try
			{
				var oldPos = baseStream.Position;
				firstLine = reader.ReadLine();
				baseStream.Seek(oldPos, SeekOrigin.Begin);
			}
			catch (Exception)
			{
			}
			firstLine = firstLine ?? "";
			// An XML declaration selects XML, and a leading "{" selects JSON. Any other first
			// line, including an empty stream, keeps JSON. For example, "<?xml version=\"1.0\"?>"
			// selects XML.
			if (firstLine.StartsWith("<?xml version="))
			{
				format = TemplateSavingFormat.Xml;
			}
			else if (firstLine.StartsWith("{"))
			{
				format = TemplateSavingFormat.Json;
			}

			Serializer deserializer = null;
			switch (format)
			{
			case TemplateSavingFormat.Xml:
				deserializer = new SerializerXml();
				break;
			case TemplateSavingFormat.Json:
				deserializer = new SerializerJson();
				break;
			}
			// The deserializer is handed every named stream, not just the base one, so it can
			// combine layers. FromDeserializer then reads template refs, game objects and
			// components in that order.
			deserializer.InitializeDeserializerFromNamedStreams(namedStreams);
			result.FromDeserializer(deserializer);

			return result;
		}

		/// <summary>
		/// Appends to the existing lists rather than replacing them.
		/// </summary>
		public void FromDeserializer(Serializer deserializer)
		{
			foreach (var tRef in deserializer.DeserializeTemplateRefs())
			{
				Instances.Add(tRef);
				// A ref whose template couldn't be loaded stays in Instances and is also recorded
				// as a MissingTemplateLink with its path. Create skips such refs.
				if (tRef.Template == null)
				{
					var chain = MissingTemplateLink.CreateMissingTemplate(tRef.TemplatePath, this, tRef);
					MissingTemplates.Add(chain);
				}
			}

			GameObjects.AddRange(deserializer.DeserializeGameObjects());

			Components.AddRange(deserializer.DeserializeComponents());
		}

		/// <summary>
		/// True only while the scene is loading this exact template with
		/// AutoBreakAllTemplateInstances set. In that case Create registers nothing in the new
		/// instance and breaks nested roots once their overrides have been applied.
		/// </summary>
		private bool ShouldAutoBreak(Scene scene)
		{
			return scene.AutoBreakAllTemplateInstances && scene.CurrentLoadingArguments != null && scene.CurrentLoadingArguments.Template == this;
		}

		public override IEnumerable<GameObject> Create(Scene scene, GameObject parent,
			bool headless,
			out Dictionary<string, GameObject> gameObjectsById,
			out Dictionary<string, Component> componentsById,
			out Dictionary<string, BaseTemplate> templateById,
			out List<GameObject> givenGameObjects,
			out TemplateInstance instance,
			IProgress<float> progress = null)
		{

			// Rid maps use local rids for this template's own objects, and "instanceRid.childRid"
			// for objects coming from nested instances. Create works in a fixed order: nested
			// instances, own game objects, own components, then link resolution, then root
			// selection. Reference-typed properties only receive their values in the link phase,
			// once every rid is known.
			instance = new TemplateInstance(this);
			gameObjectsById = new Dictionary<string, GameObject>();
			componentsById = new Dictionary<string, Component>();
			templateById = new Dictionary<string, BaseTemplate>();
			givenGameObjects = new List<GameObject>();
			var tLinkCreator = new TemplateLinkCreator();
			var listOfUnparentedGOs = new List<GameObject>();
			var missingComponents = new List<Component>();
			// The zero check avoids dividing by zero when there are no nested instances. In that
			// case progress jumps straight to 0.7.
			float progressPerInstance = Instances.Count > 0
				? (progressAfterTemplateInstances / Instances.Count)
				: 0;
			float sofarProgress = 0;

			foreach (var tRef in Instances)
			{
				if (tRef.Template != null)
				{
					var child = ChildProgress.FromParent(progress, sofarProgress, progressPerInstance);
					sofarProgress += progressPerInstance;
					// Only the first root returned by the nested Create is used as newParent. If
					// it has no TemplateInstance, it is queued as unparented so it can be attached
					// under this template's root at the end.
					var newParent = tRef.Template.Create(scene, parent, headless,
							out var localGos, out var localComps, out var localTemps,
							out var givenGos, out var subInstance,
							child)
						.FirstOrDefault();
					if (newParent != null && newParent.TemplateInstance == null)
					{
						listOfUnparentedGOs.Add(newParent);
					}
					if (subInstance != null)
					{
						if (!ShouldAutoBreak(scene))
						{
							instance.AddTemplateFromRef(subInstance, tRef);
						}
						// Nested keys get the instance rid as a prefix. With instance rid "lamp"
						// and nested rid "bulb", the key is "lamp.bulb", and "lamp" itself maps to
						// the nested template. An empty instance rid leaves the nested objects
						// unreachable by rid. Dictionary.Add throws on a repeated key, so rids
						// must be unique within a level.
						if (tRef.Rid != "")
						{
							foreach (var kv in localGos)
							{
								gameObjectsById.Add(tRef.Rid + "." + kv.Key, kv.Value);
							}
							foreach (var kv in localComps)
							{
								componentsById.Add(tRef.Rid + "." + kv.Key, kv.Value);
							}
							foreach (var kv in localTemps)
							{
								templateById.Add(tRef.Rid + "." + kv.Key, kv.Value);
							}
							templateById.Add(tRef.Rid, tRef.Template);
						}
						givenGameObjects.AddRange(givenGos);

						// Override rids are local to the nested template, so they are looked up in
						// the nested maps without a prefix.
						foreach (var goref in tRef.GameObjectOverrides)
						{
							GameObject goToModify;
							if (localGos.TryGetValue(goref.Rid, out goToModify))
							{
								foreach (var prop in goref.Properties)
								{
									var setter = EvenMoreType.GetPropertySetter(goToModify.GetType(), prop.PropertyName);
									if (setter != null)
									{
										tLinkCreator.CurrentLinkObject = goToModify;
										// GetValue returns null for GameObject or Component values
										// after queuing them as links. The type test below
										// therefore assigns only non-null values that fit the
										// setter, and leaves references to the link phase.
										var val = prop.GetValue(tLinkCreator.ConvertRidToValueDel, typeof(GameObject));
										if (!setter.SetterType.InheritsFrom(Template.gameObjectType) && !setter.SetterType.InheritsFrom(Template.componentType) &&
											setter.SetterType.IsInstanceOfType(val))
										{
											setter.SetValue(goToModify, val);
										}
										// The property is marked as overridden whether or not a
										// value was assigned just above, so reference overrides
										// are tracked too.
										instance.SetAsOverriden(goToModify, new PathProperty(Enumerable.Repeat(setter, 1), typeof(GameObject)));
									}
								}
							}
							else
							{
								// An override whose rid isn't among the nested objects is tried
								// against native scene nodes of a sealed nested template.
								OverrideSealedNativeProperties(newParent, goref);
							}
						}
						// Component overrides work like game object overrides, but an unknown rid
						// is simply skipped, with no native fallback.
						foreach (var compRef in tRef.ComponentOverrides)
						{
							Component compToModify;
							if (localComps.TryGetValue(compRef.Rid, out compToModify))
							{
								foreach (var prop in compRef.Properties)
								{
									var setter = EvenMoreType.GetPropertySetter(compToModify.GetType(), prop.PropertyName);
									if (setter != null)
									{
										tLinkCreator.CurrentLinkObject = compToModify;
										var val = prop.GetValue(tLinkCreator.ConvertRidToValueDel, compRef.ComponentType);
										if (!setter.SetterType.InheritsFrom(Template.gameObjectType) && !setter.SetterType.InheritsFrom(Template.componentType) &&
											setter.SetterType.IsInstanceOfType(val))
										{
											setter.SetValue(compToModify, val);
										}
										instance.SetAsOverriden(compToModify, new PathProperty(Enumerable.Repeat(setter, 1), compToModify.GetType()));
									}
								}
							}
						}

						// Breaking happens only after overrides are applied, so the broken objects
						// keep the overridden values.
						if (ShouldAutoBreak(scene) && newParent != null)
						{
							newParent.ForceBreakAllTemplates();
						}
					}
				}
			}

			if (progress != null)
			{
				progress.Report(progressAfterTemplateInstances);
			}

			// Each object is created under the creation parent with no name. Its stored Parent
			// property is a GameObject reference, so it becomes a link here and moves the object
			// only during link resolution.
			foreach (var goRef in GameObjects)
			{
				var options = (headless ? (CreateOptions.Headless | CreateOptions.LoadedFromTemplate) : (CreateOptions.LoadedFromTemplate));
				GameObject newGo = GameObject.Create(scene, null, parent, null, null, null, options);

				if (!ShouldAutoBreak(scene))
				{
					instance.AddGameObjectFromRef(newGo, goRef, false);
				}

				foreach (var prop in goRef.Properties)
				{
					var setter = EvenMoreType.GetPropertySetter(newGo.GetType(), prop.PropertyName);
					if (setter != null)
					{
						tLinkCreator.CurrentLinkObject = newGo;
						var val = prop.GetValue(tLinkCreator.ConvertRidToValueDel, typeof(GameObject));
						if (!setter.SetterType.InheritsFrom(Template.gameObjectType) && !setter.SetterType.InheritsFrom(Template.componentType) && setter.SetterType.IsInstanceOfType(val))
						{
							setter.SetValue(newGo, val);
						}
						instance.SetAsOverriden(newGo, new PathProperty(Enumerable.Repeat(setter, 1), newGo.GetType()));
					}
				}

				// Objects with an empty rid can't be the target of any link or component. A
				// repeated rid makes Add throw.
				if (goRef.Rid != "")
				{
					gameObjectsById.Add(goRef.Rid, newGo);
				}
				if (!ShouldAutoBreak(scene))
				{
					instance.AddGameObjectFromRef(newGo, goRef, false);
				}
				givenGameObjects.Add(newGo);
			}

			if (progress != null)
			{
				progress.Report(progressAfterGameObjects);
			}

			// Components with a null type (one that couldn't be resolved) are skipped. The owner
			// is found from the raw rid string in the "GameObject" property, which may be a
			// prefixed nested rid such as "lamp.bulb". Components whose owner isn't found, or that
			// AddComponent refuses, are never created.
			foreach (var cRef in Components)
			{
				if (cRef != null && cRef.ComponentType != null)
				{
					var goProp = cRef.Properties.FirstOrDefault(x => x.PropertyName == "GameObject");
					if (goProp != null)
					{
						GameObject compGo;
						gameObjectsById.TryGetValue(goProp.PropertyValue as string, out compGo);
						if (compGo != null)
						{
							var newComp = compGo.AddComponent(cRef.ComponentType, headless, null);
							if (newComp != null)
							{
								if (!ShouldAutoBreak(scene))
								{
									instance.AddComponentFromRef(newComp, cRef);
								}

								foreach (var prop in cRef.Properties)
								{
									// The path wraps the setter for the property name on the live
									// component's runtime type. Its "GameObject" property is a
									// reference, so it also becomes a link, and the owner is
									// assigned again in the link phase.
									var path = new PathProperty(Enumerable.Repeat(EvenMoreType.GetPropertySetter(newComp.GetType(), prop.PropertyName), 1), newComp.GetType());
									if (path != null)
									{
										tLinkCreator.CurrentLinkObject = newComp;
										var val = prop.GetValue(tLinkCreator.ConvertRidToValueDel, cRef.ComponentType);
										if (!path.ObjectType.InheritsFrom(Template.gameObjectType) && !path.ObjectType.InheritsFrom(Template.componentType) && path.ObjectType.IsInstanceOfType(val))
										{
											path.SetValue(newComp, val);
										}
									}
									if (path != null)
									{
										instance.SetAsOverriden(newComp, path);
									}
								}
								if (cRef.Rid != "")
								{
									componentsById.Add(cRef.Rid, newComp);
								}
								if (!ShouldAutoBreak(scene))
								{
									instance.AddComponentFromRef(newComp, cRef);
								}
							}
						}
					}
				}
			}

			if (progress != null)
			{
				progress.Report(progressAfterComponents);
			}

			// Links are resolved only now, when every object and component of this level exists.
			// Game objects are tried before components for the same rid. An empty LinkPath stands
			// for a stored null reference and leaves the property untouched.
			foreach (var link in tLinkCreator.CurrentLinksToSolve)
			{
				if (link.LinkPath != null && link.LinkPath != "")
				{
					object objectFound = null;
					GameObject tempGo;
					if (!gameObjectsById.TryGetValue(link.LinkPath, out tempGo))
					{
						Component tempComp;
						if (componentsById.TryGetValue(link.LinkPath, out tempComp))
						{
							objectFound = tempComp;
						}
					}
					else
					{
						objectFound = tempGo;
					}

					// An unresolved link is recorded on the instance as a MissingRefLink. A game
					// object whose Parent link failed is treated as unparented, so it still gets
					// attached under the chosen root.
					if (objectFound == null)
					{
						var newLink = new MissingRefLink(instance, link.LinkObject, link.LinkProperty, link.LinkPath);
						instance.AddMissingLink(newLink);

						if (link.LinkObject is GameObject)
						{
							var path = link.LinkProperty;
							if (path.Properties.Count() == 1 && path.Property.Name == "Parent")
							{
								listOfUnparentedGOs.Add(link.LinkObject as GameObject);
							}
						}
						else if (link.LinkObject is Component)
						{
							var path = link.LinkProperty;
							if (path.Properties.Count() == 1 && path.Property.Name == "GameObject")
							{
								missingComponents.Add(link.LinkObject as Component);
							}
						}
					}
					else
					{
						link.AssignObject(objectFound);
					}
				}
			}

			{
				// Roots are the created objects that sit directly under the creation parent and
				// weren't queued as unparented. Every object in the instance is then flagged as
				// root or not according to that set.
				var gosRoots = givenGameObjects.Where(X => X.Parent == parent && !listOfUnparentedGOs.Contains(X)).ToArray();

				foreach (GameObject go in instance.AllObjects)
				{
					instance.SetGameObjectAsRoot(go, gosRoots.Contains(go));
				}

				{
					// With no regular root but some unparented objects, the first unparented
					// object is flagged as a root.
					if (gosRoots.Count() == 0 && listOfUnparentedGOs.Count > 0)
					{
						instance.SetGameObjectAsRoot(listOfUnparentedGOs.FirstOrDefault(), true);
					}
				}

				{
					// A real root is preferred over a placeholder left by an earlier load. When
					// there is no root at all, a placeholder named "MISSING ROOT [REMOVE]" is
					// created under the creation parent, so callers always get at least one root.
					var rootObj = gosRoots.FirstOrDefault(x => !x.Name.StartsWith("MISSING ROOT [REMOVE]")) ?? gosRoots.FirstOrDefault();

					if (rootObj == null)
					{
						rootObj = GameObject.Create(scene, null, parent, "MISSING ROOT [REMOVE]");
						givenGameObjects.Add(rootObj);
						gosRoots = new[] { rootObj };
					}

					// With one root, unparented objects are reparented under it: roots {A} and
					// unparented {B, C} give B.Parent = C.Parent = A, and Create returns [A]. With
					// several roots, the unparented objects become extra roots: roots {A, D} and
					// unparented {B} return [A, D, B].
					if (gosRoots.Length <= 1)
					{
						foreach (var go in listOfUnparentedGOs)
						{
							go.Parent = rootObj;
						}
					}
					else
					{
						foreach (var go in listOfUnparentedGOs)
						{
							instance.SetGameObjectAsRoot(go, true);
						}
						gosRoots = gosRoots.Concat(listOfUnparentedGOs).ToArray();
					}

					// FinishCreate runs only on created objects that have a parent, and only after
					// links and reparenting, so it sees final references.
					foreach (var go in givenGameObjects.Where(o => o.Parent != null))
					{
						go.FinishCreate();
					}
					return gosRoots ?? Enumerable.Empty<GameObject>();
				}
			}
		}

		private void OverrideSealedNativeProperties(GameObject root, GameObjectRef goRef)
		{
			// Nothing happens unless the nested root exists and came from a template instance.
			if (root == null)
			{
				return;
			}
			var rootInstance = root.SourceTemplateInstance;
			if (rootInstance == null)
			{
				return;
			}

			TemplateInstance instance = null;
			string rid;

			// A dotted rid addresses a node inside a sub-instance: "lamp.bulb" looks up
			// sub-instance "lamp" and node "bulb", and "a.b.c" looks up "a.b" and "c". A rid with
			// no dot, or one starting with a dot, is looked up in the root's own instance.
			var lastDot = goRef.Rid.LastIndexOf('.');
			if (lastDot > 0)
			{
				var subRid = goRef.Rid.Substring(0, lastDot);
				instance = root.SourceTemplateInstance.GetSubInstanceByRid(subRid);
				rid = goRef.Rid.Substring(lastDot + 1);
			}
			else
			{
				instance = root.SourceTemplateInstance;
				rid = goRef.Rid;
			}

			// Only sealed templates are patched this way. A node that can't be found, reported as
			// a zero pointer, is skipped.
			if (instance == null || !instance.Template.Sealed)
			{
				return;
			}

			var ptr = instance.RootObject.FindNativeSceneNode(rid);

			if (ptr == IntPtr.Zero)
			{
				return;
			}

			// Values are passed as stored in the template, without the GetValue conversion used
			// for managed setters.
			foreach (var prop in goRef.Properties)
			{
				// Setters not found because the property is native only.
				GameObject.SetNativeSceneNodeProperty(prop.PropertyType, ptr, prop.PropertyName, prop.PropertyValue);
			}
		}

		// this method only generate a sub template if the new one is blank
		public static Template GenerateHierarchyFromObjects(TemplateInstance instance)
		{
			// Builds a non-modifiable Template mirroring a live instance at the hierarchy path
			// derived from its template's path. If a template is already loaded under that cleaned
			// path, it is returned as is and nothing is rebuilt. A null instance yields an empty
			// template.
			if (instance == null)
			{
				return new Template(false);
			}

			string path = instance.Template.FullPath;
			bool isPathValid = !string.IsNullOrEmpty(path);
			string absolutePath = null;
			string fullPath = null;
			if (isPathValid)
			{
				path = BaseTemplate.GetHierarchyPath(path);
				absolutePath = GameApplication.GetAbsolutePath(path);
				fullPath = MakeCleanPathForTemplate(path);
			}

			if (isPathValid && LoadedTemplates.ContainsKey(fullPath))
			{
				return LoadedTemplates[fullPath] as Template;
			}

			// We don't want to write the full path in the json
			var template = new Template(false);

			template.GameObjects = new List<GameObjectRef>();
			template.Components = new List<ComponentRef>();
			template.Instances = new List<TemplateRef>();

			// The setter list comes from the GameObject type itself, not from each object's
			// runtime type, and is computed once for all objects.
			var gosSetters = GetValidSetters(Template.gameObjectType).ToArray();

			// Handle GameObjects
			foreach (var go in instance.AllObjects)
			{
				var subInstance = instance.GetSubInstance(go);
				var oldRef = instance.GetRef(go);
				GameObjectRef goRef = null;

				// For a modifiable source, objects owned directly by the instance must have a ref,
				// since its Rid is read. They get a full snapshot of every valid property. Objects
				// inside a sub-instance get their old properties cloned into an override under one
				// TemplateRef per sub-instance rid. For a non-modifiable source, direct objects
				// reuse their existing ref object, and sub-instance objects are dropped.
				if (instance.Template.Modifiable)
				{
					if (subInstance == null)
					{
						goRef = new GameObjectRef();
						goRef.Rid = oldRef.Rid;
						goRef.Properties = new List<SerializedProperty>();
						foreach (var setter in gosSetters)
						{
							// Each property gets its own link creator, solved right away, so any
							// object reference in that value is turned into a rid against the
							// instance before the next property.
							var tLinkCreator = new TemplateInstance.TemplateInstanceLinkCreator(instance);
							var prop = new SerializedProperty(setter, setter.SetterType, null);
							prop.SetValue(setter.GetValue(go), tLinkCreator.ConvertValueToRidDel);
							tLinkCreator.Solve();

							goRef.Properties.Add(prop);
						}
					}
					else if (oldRef != null)
					{
						// create a new ref with only the changed properties
						var subRef = new GameObjectRef();

						subRef.Rid = oldRef.Rid;
						subRef.Properties = new List<SerializedProperty>();

						foreach (var oldProp in oldRef.Properties)
						{
							subRef.Properties.Add(oldProp.CloneProperty());
						}

						var tRef = instance.GetRef(subInstance);
						// The sub-instance TemplateRef is created the first time one of its
						// objects is seen and reused afterwards, so each sub-instance appears once
						// in Instances.
						var subTemplateRef = template.Instances.FirstOrDefault(x => x.Rid == tRef.Rid);
						if (subTemplateRef == null)
						{
							subTemplateRef = new TemplateRef();
							subTemplateRef.Rid = tRef.Rid;
							subTemplateRef.Template = tRef.Template;
							subTemplateRef.TemplatePath = tRef.TemplatePath;
							subTemplateRef.GameObjectOverrides = new List<GameObjectRef>();
							subTemplateRef.ComponentOverrides = new List<ComponentRef>();
							template.Instances.Add(subTemplateRef);
						}

						subTemplateRef.GameObjectOverrides.Add(subRef);
					}
				}
				else if (subInstance == null)
				{
					goRef = oldRef;
				}

				if (goRef != null)
				{
					template.GameObjects.Add(goRef);
				}
			}

			// Handle Components
			foreach (var c in instance.LocalComponents)
			{
				var subInstance = instance.GetSubInstance(c);
				var oldRef = instance.GetRef(c);
				ComponentRef compRef = null;

				// Same scheme as for game objects, except that setters come from each component's
				// runtime type and the component type is carried over from the old ref.
				if (instance.Template.Modifiable)
				{
					if (subInstance == null)
					{
						compRef = new ComponentRef();
						compRef.ComponentType = oldRef.ComponentType;
						compRef.Rid = oldRef.Rid;
						compRef.Properties = new List<SerializedProperty>();
						var setters = GetValidSetters(c.GetType());
						foreach (var setter in setters)
						{
							var tLinkCreator = new TemplateInstance.TemplateInstanceLinkCreator(instance);
							var prop = new SerializedProperty(setter, setter.SetterType, null);
							prop.SetValue(setter.GetValue(c), tLinkCreator.ConvertValueToRidDel);
							tLinkCreator.Solve();

							compRef.Properties.Add(prop);
						}
					}
					else if (oldRef != null)
					{
						// create a new ref with only the changed properties
						var subRef = new ComponentRef();

						subRef.ComponentType = oldRef.ComponentType;
						subRef.Rid = oldRef.Rid;
						subRef.Properties = new List<SerializedProperty>();

						foreach (var oldProp in oldRef.Properties)
						{
							subRef.Properties.Add(oldProp.CloneProperty());
						}

						var tRef = instance.GetRef(subInstance);
						var subTemplateRef = template.Instances.FirstOrDefault(x => x.Rid == tRef.Rid);
						if (subTemplateRef == null)
						{
							subTemplateRef = new TemplateRef();
							subTemplateRef.Rid = tRef.Rid;
							subTemplateRef.Template = tRef.Template;
							subTemplateRef.TemplatePath = tRef.TemplatePath;
							subTemplateRef.GameObjectOverrides = new List<GameObjectRef>();
							subTemplateRef.ComponentOverrides = new List<ComponentRef>();
							template.Instances.Add(subTemplateRef);
						}

						subTemplateRef.ComponentOverrides.Add(subRef);
					}
				}
				else if (subInstance == null)
				{
					compRef = oldRef;
				}

				if (compRef != null)
				{
					template.Components.Add(compRef);
				}
			}

			// Save(string) only registers this template as loaded from that path through
			// AddTemplateAsLoadedFromPath; no stream is written on this path.
			if (isPathValid)
			{
				template.Save(absolutePath);
			}

			return template;
		}

		// generate a blank template that reference all gameobject in a tree
		public static Template FromGameObjectRoot(GameObject go)
		{
			// Delegates to the multi-root overload with a single root.
			return FromGameObjectRoots(new[] { go });
		}

		public static Template FromGameObjectRoots(IEnumerable<GameObject> gameObjects)
		{
			// Each root is expanded with EnumerateRecursively using CanSave as the filter, and
			// components are always included.
			var gos = gameObjects.SelectMany(x => x.EnumerateRecursively(X => X.CanSave)).ToArray();
			return FromGameObjects(gos, true);
		}

		public static Template FromGameObject(GameObject go, bool includeComponents = true)
		{
			return FromGameObjects(new[] { go }, includeComponents);
		}

		public static Template FromGameObjects(GameObject[] gos, bool includeComponents = true)
		{
			// Without components, the template holds only game object refs, so a component-free
			// copy of the objects is produced.
			var comps = includeComponents ? gos.SelectMany(x => x.Components).ToArray() : new Component[0];
			return FromObjects(gos, comps);
		}

		public static Template FromComponent(Component c, bool includeContainingGo = false)
		{
			return FromComponents(new[] { c }, includeContainingGo);
		}

		public static Template FromComponents(Component[] components, bool includeContainingGos = false)
		{
			// Distinct keeps one owner when several of the given components share a game object.
			var gos = includeContainingGos ? components.Select(x => x.GameObject).Distinct().ToArray() : new GameObject[0];
			return FromObjects(gos, components);
		}

		public static Template FromObjects(GameObject[] gos, Component[] components)
		{
			// A modifiable template whose new rids follow the Guid convention, so objects that
			// already carry an OldTemplateRid keep it.
			var newTemplate = new Template();
			newTemplate.InitializeFromHierarchy(gos, components, RidNamingConvention.Guid);
			return newTemplate;
		}

		public void Save(string path)
		{
			// JSON settings with layers off, which the path-based Save then passes on.
			var serializerSettings = new SerializerJson.JsonSerializerSettings(false);
			Save(path, serializerSettings);
		}

		public void Save(string path, SerializerSettings serializerSettings)
		{
			BaseTemplate.AddTemplateAsLoadedFromPath(path, this);
		}

		/// <summary>
		/// Every layer request returns the same stream, so the output goes to it as one document.
		/// When asked, the stream is closed even if serialization throws.
		/// </summary>
		public void Save(Stream stream, bool closeStreamAfterwards = false)
		{
			try
			{
				var serializerSettings = new SerializerJson.JsonSerializerSettings(false);
				serializerSettings.StreamGetter = (string x) => stream;
				Save(serializerSettings);
			}
			finally
			{
				if (closeStreamAfterwards)
				{
					stream.Close();
				}
			}
		}

		/// <summary>
		/// The order Initialize, Serialize, FinishSerialization is required: the serializer takes
		/// its output streams from StreamGetter before any ref is written.
		/// </summary>
		public void Save(SerializerSettings serializerSettings)
		{
			Serializer serializer = null;
			switch (serializerSettings.Format)
			{
			case TemplateSavingFormat.Xml:
				serializer = new SerializerXml();
				break;
			case TemplateSavingFormat.Json:
				serializer = new SerializerJson();
				break;
			}

			serializer.InitializeSerializerFromStreamGetter(this, serializerSettings.StreamGetter, serializerSettings);
			Serialize(serializer, serializerSettings);
			serializer.FinishSerialization();
		}

		/// <summary>
		/// Saves as JSON without layers into memory. FromByteArray reads the result back, since a
		/// MemoryStream is seekable and lets the format detection work.
		/// </summary>
		public byte[] ToByteArray()
		{
			using (var stream = new MemoryStream())
			{
				Save(stream, false);
				return stream.ToArray();
			}
		}

		public static Template FromByteArray(byte[] array)
		{
			using (var stream = new MemoryStream(array))
			{
				return FromStream(stream);
			}
		}

		/// <summary>
		/// Instance refs are written first, then own game objects, then components. A TemplateRef
		/// with no override left after filtering is written as a plain reference, so the instance
		/// itself is kept. Without UseLayer, currentLayer stays "" and nothing is filtered.
		/// </summary>
		public void Serialize(Serializer s, SerializerSettings serializerSettings)
		{
			string currentLayer = "";
			if (serializerSettings.UseLayer)
			{
				// The layer cache lives only for this call, and GetLayer relies on it being set.
				InitializeLayerCache();
			}
			foreach (var tRef in Instances)
			{
				bool overrideExists = false;
				foreach (var goref in tRef.GameObjectOverrides)
				{
					if (serializerSettings.UseLayer)
					{
						currentLayer = GetLayer(goref);
						if (serializerSettings.Filter != null && !serializerSettings.ShouldKeepLayer(currentLayer))
						{
							continue;
						}
					}
					s.SerializeGameObjectOverride(goref, tRef, currentLayer);
					overrideExists = true;
				}
				foreach (var compRef in tRef.ComponentOverrides)
				{
					if (serializerSettings.UseLayer)
					{
						currentLayer = GetLayer(compRef);
						if (serializerSettings.Filter != null && !serializerSettings.ShouldKeepLayer(currentLayer))
						{
							continue;
						}
					}
					s.SerializeComponentOverride(compRef, tRef, currentLayer);
					overrideExists = true;
				}
				if (!overrideExists)
				{
					s.SerializeTemplateRef(tRef);
				}
			}
			foreach (GameObjectRef goref in GameObjects)
			{
				if (serializerSettings.UseLayer)
				{
					currentLayer = GetLayer(goref);
					if (serializerSettings.Filter != null && !serializerSettings.ShouldKeepLayer(currentLayer))
					{
						continue;
					}
				}
				s.SerializeGameObject(goref, currentLayer);
			}
			foreach (ComponentRef compRef in Components)
			{
				if (serializerSettings.UseLayer)
				{
					currentLayer = GetLayer(compRef);
					if (serializerSettings.Filter != null && !serializerSettings.ShouldKeepLayer(currentLayer))
					{
						continue;
					}
				}
				s.SerializeComponent(compRef, currentLayer);
			}

			if (serializerSettings.UseLayer)
			{
				ClearLayerCache();
			}
		}

		/// <summary>
		/// Maps a fully qualified rid to its resolved layer. It is non-null only between
		/// InitializeLayerCache and ClearLayerCache.
		/// </summary>
		private Dictionary<string, string> layerResultCache;

		protected void InitializeLayerCache()
		{
			layerResultCache = new Dictionary<string, string>();
		}

		protected void ClearLayerCache()
		{
			layerResultCache = null;
		}

		/// <summary>
		/// Walks up the Parent chain until a ref carries a non-empty TemplateLayer, then caches
		/// that result for every rid visited. If "c" has Parent "b", "b" has Parent "a", and "a"
		/// has TemplateLayer "night", all three rids cache "night". Without any layer, "" is
		/// cached. The ref must belong to this template or to one of its instances' overrides;
		/// otherwise the rid is null and the cache lookup throws.
		/// </summary>
		protected string GetLayer(GameObjectRef goRef, string baseRidForRef = null)
		{
			var computedRid = GetFullyQualifiedRid(goRef, baseRidForRef);

			string cachedResult;
			if (layerResultCache.TryGetValue(computedRid, out cachedResult))
			{
				return cachedResult;
			}

			string result = "";

			// compute and search result
			var cacheWrite = new List<string>() { computedRid };
			var qualifiedRids = GetFullyQualifiedGameObjectRef(computedRid);
			while (qualifiedRids != null)
			{
				// first, look if a layer info is available here
				var lastLayerProp = qualifiedRids.SelectMany(x => x.Item2.Properties)
					.FirstOrDefault(x => x.PropertyName == "TemplateLayer");

				if (lastLayerProp != null && lastLayerProp.PropertyValue != null && (lastLayerProp.PropertyValue as string) != "")
				{
					result = lastLayerProp.PropertyValue as string;
					break;
				}

				// else, look for a parent
				var parentPropOp = qualifiedRids.FirstOrDefault(x => x.Item2.Properties.Any(y => y.PropertyName == "Parent"));
				if (parentPropOp != null)
				{
					var theGoRef = parentPropOp.Item2;
					// The parent rid is stored relative to the template holding the ref, so it is
					// qualified with that template's prefix: parent "base" inside prefix "lamp"
					// becomes "lamp.base".
					string parentId = Convert(theGoRef.Properties.First(x => x.PropertyName == "Parent"), GetContainingTRef(theGoRef));
					if (parentId == null || parentId == "")
					{
						break;
					}
					var translatedGoRef = parentPropOp.Item1;
					var qualifiedParentId = !string.IsNullOrEmpty(translatedGoRef) ? (translatedGoRef + "." + parentId) : parentId;

					string parentResult;
					// Reusing a parent's cached layer cuts the walk short when siblings share
					// ancestors.
					if (layerResultCache.TryGetValue(qualifiedParentId, out parentResult))
					{
						result = parentResult;
						break;
					}
					cacheWrite.Add(qualifiedParentId);

					// if result is empty and we found a parent, repeat
					qualifiedRids = GetFullyQualifiedGameObjectRef(qualifiedParentId);
				}
				else
				{
					qualifiedRids = null;
				}
			}

			foreach (var cw in cacheWrite)
			{
				layerResultCache[cw] = result;
			}

			return result;
		}

		/// <summary>
		/// A component's layer is the layer of its owning game object, found through its
		/// "GameObject" property. If no owner can be found, the search list is empty and the result
		/// is "".
		/// </summary>
		protected string GetLayer(ComponentRef cRef)
		{
			var computedRid = GetFullyQualifiedRid(cRef);

			string cachedResult;
			if (layerResultCache.TryGetValue(computedRid, out cachedResult))
			{
				return cachedResult;
			}

			string result = "";

			var cParent = GetComponentParent(computedRid);
			var parentSearch = GetFullyQualifiedGameObjectRef(cParent);

			if (parentSearch.Count > 0)
			{
				result = GetLayer(parentSearch[0].Item2, parentSearch[0].Item1);
			}

			layerResultCache[computedRid] = result;
			return result;
		}

		/// <summary>
		/// Without a base, an own object yields its rid, an override yields "instanceRid.rid", and
		/// anything else yields null. With a base such as "a.b", the walk goes through instance "a"
		/// here and "b" in a's template, and the rid is qualified relative to that nested template.
		/// A missing segment returns null.
		/// </summary>
		public string GetFullyQualifiedRid(GameObjectRef goRef, string baseRidForRef = null)
		{
			if (string.IsNullOrEmpty(baseRidForRef))
			{
				if (GameObjects.Contains(goRef))
				{
					return goRef.Rid;
				}
				else
				{
					var tRef = Instances.FirstOrDefault(x => x.GameObjectOverrides.Contains(goRef));
					if (tRef != null)
					{
						return string.Join(".", new[] { tRef.Rid, goRef.Rid });
					}
				}
			}
			else
			{
				var splitBase = baseRidForRef.Split('.');
				BaseTemplate currentBase = this;
				for (int i = 0; i < splitBase.Length; ++i)
				{
					var tRef = (currentBase as Template)?.Instances.FirstOrDefault(x => x.Rid.Equals(splitBase[i]));
					if (tRef == null)
					{
						return null;
					}
					currentBase = tRef.Template;
				}
				return currentBase.GetTemplateFromBase().GetFullyQualifiedRid(goRef, null);
			}
			return null;
		}

		public string GetFullyQualifiedRid(ComponentRef cRef)
		{
			if (Components.Contains(cRef))
			{
				return cRef.Rid;
			}
			else
			{
				var tRef = Instances.FirstOrDefault(x => x.ComponentOverrides.Contains(cRef));
				if (tRef != null)
				{
					return string.Join(".", new[] { tRef.Rid, cRef.Rid });
				}
			}
			return null;
		}

		public List<Tuple<string, GameObjectRef>> GetFullyQualifiedGameObjectRef(string fullyQualifiedRid)
		{
			return GetGameObjectRefs(fullyQualifiedRid).ToList();
		}

		/// <summary>
		/// Returns pairs of (path of the template holding the ref, ref), with null or "" meaning
		/// this template. An exact match among own objects wins, so a rid containing dots can still
		/// match directly. Otherwise the rid is split at its first dot, and an override in that
		/// instance comes before a recursive lookup in its template.
		/// </summary>
		private IEnumerable<Tuple<string, GameObjectRef>> GetGameObjectRefs(string fullyQualifiedRid)
		{
			if (!string.IsNullOrEmpty(fullyQualifiedRid))
			{
				var baseGoRef = GameObjects.Find(x => x.Rid == fullyQualifiedRid);
				if (baseGoRef != null)
				{
					yield return new Tuple<string, GameObjectRef>(null, baseGoRef);
				}
				else
				{
					var cleanedIds = fullyQualifiedRid.Split(new[] { '.' }, 2);
					var tRef = Instances.FirstOrDefault(x => x.Rid == cleanedIds[0]);
					if (tRef != null && cleanedIds.Length > 1)
					{
						var goRefFromTRef = tRef.GameObjectOverrides.FirstOrDefault(x => x.Rid == cleanedIds[1]);
						if (goRefFromTRef != null)
						{
							yield return new Tuple<string, GameObjectRef>(null, goRefFromTRef);
						}
						else
						{
							// Keys are prefixed while the recursion unwinds. For "a.b.c", where
							// "c" is a base object of b's template, the result is ("a.b", c). If
							// "c" were an override in a's template on instance b, the result would
							// be ("a", c).
							foreach (var pair in tRef.Template.GetTemplateFromBase().GetGameObjectRefs(cleanedIds[1]))
							{
								var newKey = !string.IsNullOrEmpty(pair.Item1) ? (tRef.Rid + "." + pair.Item1) : tRef.Rid;
								yield return new Tuple<string, GameObjectRef>(newKey, pair.Item2);
							}
						}
					}
				}
			}
		}

		public List<Tuple<string, ComponentRef>> GetFullyQualifiedComponentRef(string fullyQualifiedRid)
		{
			return GetComponentRefs(fullyQualifiedRid).ToList();
		}

		/// <summary>
		/// Same resolution as for game objects, but only null counts as absent here; an empty
		/// string is searched like any other rid.
		/// </summary>
		private IEnumerable<Tuple<string, ComponentRef>> GetComponentRefs(string fullyQualifiedRid)
		{
			if (fullyQualifiedRid != null)
			{
				var baseGoRef = Components.Find(x => x.Rid == fullyQualifiedRid);
				if (baseGoRef != null)
				{
					yield return new Tuple<string, ComponentRef>(null, baseGoRef);
				}
				else
				{
					var cleanedIds = fullyQualifiedRid.Split(new[] { '.' }, 2);
					var tRef = Instances.FirstOrDefault(x => x.Rid == cleanedIds[0]);
					if (tRef != null && cleanedIds.Length > 1)
					{
						var goRefFromTRef = tRef.ComponentOverrides.FirstOrDefault(x => x.Rid == cleanedIds[1]);
						if (goRefFromTRef != null)
						{
							yield return new Tuple<string, ComponentRef>(null, goRefFromTRef);
						}
						else
						{
							foreach (var pair in tRef.Template.GetTemplateFromBase().GetComponentRefs(cleanedIds[1]))
							{
								var newKey = !string.IsNullOrEmpty(pair.Item1) ? (tRef.Rid + "." + pair.Item1) : tRef.Rid;
								yield return new Tuple<string, ComponentRef>(newKey, pair.Item2);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns "" for an own ref, the instance rid for an override held directly here, and null
		/// otherwise. Nested templates are not searched.
		/// </summary>
		protected string GetGameObjectRefPrefix(GameObjectRef goRef)
		{
			if (GameObjects.Contains(goRef))
			{
				return "";
			}
			else
			{
				var tRef = Instances.FirstOrDefault(x => x.GameObjectOverrides.Contains(goRef));
				if (tRef != null)
				{
					return tRef.Rid;
				}
			}
			return null;
		}

		protected string GetComponentRefPrefix(ComponentRef cRef)
		{
			if (Components.Contains(cRef))
			{
				return "";
			}
			else
			{
				var tRef = Instances.FirstOrDefault(x => x.ComponentOverrides.Contains(cRef));
				if (tRef != null)
				{
					return tRef.Rid;
				}
			}
			return null;
		}

		/// <summary>
		/// Reads the owner rid from the first matching ref carrying a "GameObject" property and
		/// qualifies it with that ref's holding-template prefix. Returns null when there is no such
		/// property or its value is empty.
		/// </summary>
		protected string GetComponentParent(string fullyQualifiedRid)
		{
			var qualifiedComponentRefs = GetFullyQualifiedComponentRef(fullyQualifiedRid);
			var componentRef = qualifiedComponentRefs.FirstOrDefault(x => x.Item2.Properties.Any(y => y.PropertyName == "GameObject"));
			if (componentRef != null)
			{
				var theGoRef = componentRef.Item2;
				string parentId = Convert(theGoRef.Properties.First(x => x.PropertyName == "GameObject"), GetContainingTRef(theGoRef));
				if (parentId == null || parentId == "")
				{
					return null;
				}
				var translatedGoRef = componentRef.Item1;
				var qualifiedParentId = !string.IsNullOrEmpty(translatedGoRef) ? (translatedGoRef + "." + parentId) : parentId;
				return qualifiedParentId;
			}
			return null;
		}

		/// <summary>
		/// Rids are stored as strings once links are solved. Any other stored value is treated as
		/// no rid.
		/// </summary>
		private string Convert(SerializedProperty prop, TemplateRef tRef)
		{
			if (prop.PropertyValue != null)
			{
				if (prop.PropertyValue != null && prop.PropertyValue is string)
				{
					return prop.PropertyValue as string;
				}
			}
			return null;
		}

		private TemplateRef GetContainingTRef(GameObjectRef goRef)
		{
			TemplateRef tRef;
			GetTRef(goRef, out tRef);
			return tRef;
		}

		/// <summary>
		/// True with a null result when the ref is one of this template's own, and true with the
		/// instance whose overrides hold it otherwise. Nested templates are searched depth-first.
		/// When a nested template reports the ref as its own base object, the outer instance is
		/// returned: a base object of a's template gives instance a. False when the ref is found
		/// nowhere.
		/// </summary>
		private bool GetTRef(GameObjectRef goRef, out TemplateRef tRef)
		{
			if (GameObjects.Contains(goRef))
			{
				tRef = null;
				return true;
			}
			else
			{
				foreach (var temp in Instances)
				{
					if (temp.GameObjectOverrides.Contains(goRef))
					{
						tRef = temp;
						return true;
					}
					else
					{
						TemplateRef result;
						if (temp.Template != null && temp.Template.GetTemplateFromBase() != null && temp.Template.GetTemplateFromBase().GetTRef(goRef, out result))
						{
							tRef = result == null ? temp : result;
							return true;
						}
					}
				}
			}
			tRef = null;
			return false;
		}

		private TemplateRef GetContainingTRef(ComponentRef cRef)
		{
			TemplateRef tRef;
			GetTRef(cRef, out tRef);
			return tRef;
		}

		private bool GetTRef(ComponentRef cRef, out TemplateRef tRef)
		{
			if (Components.Contains(cRef))
			{
				tRef = null;
				return true;
			}
			else
			{
				foreach (var temp in Instances)
				{
					if (temp.ComponentOverrides.Contains(cRef))
					{
						tRef = temp;
						return true;
					}
					else
					{
						TemplateRef result;
						if (temp.Template != null && temp.Template.GetTemplateFromBase() != null && temp.Template.GetTemplateFromBase().GetTRef(cRef, out result))
						{
							tRef = result == null ? temp : result;
							return true;
						}
					}
				}
			}
			tRef = null;
			return false;
		}

		/// <summary>
		/// Both caches are static, filled on the first request for a type, and never invalidated.
		/// </summary>
		private static Dictionary<Type, FieldOrPropertyInfo[]> validPropertiesCache = new Dictionary<Type, FieldOrPropertyInfo[]>();
		private static Dictionary<Type, BasePropertySetter[]> validSettersCache = new Dictionary<Type, BasePropertySetter[]>();

		public static IEnumerable<FieldOrPropertyInfo> GetValidProperties(Type type)
		{
			FieldOrPropertyInfo[] result;
			if (validPropertiesCache.TryGetValue(type, out result))
			{
				return result;
			}

			// Only public, settable, non-static, non-indexed properties without
			// DoNotSerializeAttribute qualify. When several share a name, only the first one
			// reported is kept.
			result = MoreReflection.GetAllProperties(type)
				.Where(x => x.IsProperty && x.IsStatic == false && x.IsGetPublic && x.Settable
					&& x.MemberInfo.GetCustomAttributes(true).OfType<DoNotSerializeAttribute>().Count() == 0
					&& !x.IsIndexedProperty)   // We ignore the "Item" property
				.GroupBy(x => x.Name)
				.Select(x => x.First())
				.ToArray();

			validPropertiesCache[type] = result;
			return result;
		}

		public static IEnumerable<BasePropertySetter> GetValidSetters(Type type)
		{
			BasePropertySetter[] result;
			if (validSettersCache.TryGetValue(type, out result))
			{
				return result;
			}

			// One PropertySetter per valid property, in the same order as GetValidProperties.
			result = GetValidProperties(type).Select(x => new PropertySetter(x)).ToArray();

			validSettersCache[type] = result;
			return result;
		}

		private void InitializeFromHierarchy(IEnumerable<GameObject> gos, IEnumerable<Component> components, RidNamingConvention namingConvention)
		{
			// Objects outside any template instance become own refs carrying their overridden
			// values. Objects inside an instance are grouped per instance and become overrides
			// under one TemplateRef each. Rids are assigned and recorded in mapObjectToRid first,
			// and SolveMissingLinks runs last, because a property can reference an object whose
			// rid is assigned later.
			List<GameObject> gosWithoutSupFolder = new List<GameObject>();
			var gosInsideTRef = new Dictionary<TemplateInstance, List<GameObject>>();
			foreach (var go in gos)
			{
				var tRef = go.TemplateInstance;
				if (tRef == null)
				{
					gosWithoutSupFolder.Add(go);
				}
				else
				{
					List<GameObject> gosChildOfTRef;
					if (!gosInsideTRef.TryGetValue(tRef, out gosChildOfTRef))
					{
						gosInsideTRef[tRef] = gosChildOfTRef = new List<GameObject>();
					}
					gosChildOfTRef.Add(go);
				}
			}

			List<Component> compsWithoutSupGo = new List<Component>();
			var compsInsideTRef = new Dictionary<TemplateInstance, List<Component>>();
			{
				foreach (var comp in components)
				{
					var tRef = comp.TemplateInstance;
					if (tRef == null)
					{
						compsWithoutSupGo.Add(comp);
					}
					else
					{
						List<Component> compsChildOfTRef;
						if (!compsInsideTRef.TryGetValue(tRef, out compsChildOfTRef))
						{
							compsInsideTRef[tRef] = compsChildOfTRef = new List<Component>();
						}
						compsChildOfTRef.Add(comp);
					}
				}
			}

			var tLinkSolver = new TemplateLinkSolver(this);
			mapObjectToRid.Clear();
			var tempMapTRef = new Dictionary<TemplateInstance, TemplateRef>();

			foreach (var go in gosWithoutSupFolder)
			{
				AddNewGameObject(go, namingConvention, tLinkSolver.ConvertValueToRidDel, true);
			}

			foreach (var go in compsWithoutSupGo)
			{
				AddNewComponent(go, namingConvention, tLinkSolver.ConvertValueToRidDel, true);
			}


			foreach (var kvp in gosInsideTRef)
			{
				var tRef = kvp.Key;
				TemplateRef tempRef;
				if (!tempMapTRef.TryGetValue(tRef, out tempRef))
				{
					tempRef = new TemplateRef();
					tempRef.Template = tRef.Template;
					// The instance rid is reused from OldTemplateRid when set, so repeated saves
					// produce the same instance rid.
					tempRef.Rid = Name(tRef);
					tempRef.GameObjectOverrides = new List<GameObjectRef>();
					tempRef.ComponentOverrides = new List<ComponentRef>();
					tempMapTRef[tRef] = tempRef;
					Instances.Add(tempRef);
				}
				foreach (var go in kvp.Value)
				{
					var parent = go.Parent;

					var newOverrides = Enumerable.Empty<PathProperty>(); // we get the new values for the parents changes
					// If an object's parent lies outside its own instance, Parent is added as an
					// override so the reparenting is saved. Union then drops it if OverridenValues
					// already holds an equal path.
					if (parent != null && ((object)tRef != parent.TemplateInstance)) // make sure parent is not same template ref instance
					{
						newOverrides = new[] { new PathProperty(new[] { EvenMoreType.GetPropertySetter(go.GetType(), "Parent") }, go.GetType()) };
					}

					var listOverrides = (go.OverridenValues != null ? newOverrides.Union(go.OverridenValues) : newOverrides).ToList();

					// Objects without overrides produce no ref, but still get a map entry such as
					// "lamp.bulb", so references to them can be turned into rids.
					if (listOverrides.Count > 0)
					{
						GameObjectRef goRef = new GameObjectRef();
						goRef.Rid = tRef.GetRid(go);
						goRef.Properties = new List<SerializedProperty>();
						// CurrentTRef tags the properties queued next with the TemplateRef they
						// belong to.
						tLinkSolver.CurrentTRef = tempRef;
						foreach (var prop in listOverrides)
						{
							var subprop = new SerializedProperty(prop.LastObjectSetter, prop.LastObjectSetter.SetterType, null, prop.GetValue(go), tLinkSolver.ConvertValueToRidDel);
							goRef.Properties.Add(subprop);
						}

						tempRef.GameObjectOverrides.Add(goRef);
						mapObjectToRid[go] = tempRef.Rid + "." + goRef.Rid;
					}
					else
					{
						mapObjectToRid[go] = tempRef.Rid + "." + tRef.GetRid(go);
					}
				}
			}

			foreach (var kvp in compsInsideTRef)
			{
				var tRef = kvp.Key;
				var compsInside = kvp.Value;
				TemplateRef tempRef;
				if (!tempMapTRef.TryGetValue(tRef, out tempRef))
				{
					tempRef = new TemplateRef();
					tempRef.Template = tRef.Template;
					tempRef.Rid = Name(tRef);
					tempRef.GameObjectOverrides = new List<GameObjectRef>();
					tempRef.ComponentOverrides = new List<ComponentRef>();
					tempMapTRef[tRef] = tempRef;
					Instances.Add(tempRef);
				}
				foreach (var c in compsInside)
				{
					// Only components that have overridden values produce an override ref. Every
					// component still gets a map entry "instanceRid.localRid".
					var listOverrides = c.OverridenValues;
					if (c.TemplateInstance != null)
					{
						if (listOverrides != null && listOverrides.Count > 0)
						{
							ComponentRef compRef = new ComponentRef();
							compRef.Rid = tRef.GetRid(c);
							compRef.ComponentType = c.GetType();
							compRef.Properties = new List<SerializedProperty>();
							tLinkSolver.CurrentTRef = tempRef;
							foreach (var prop in listOverrides)
							{
								var subprop = new SerializedProperty(prop.LastObjectSetter, prop.LastObjectSetter.SetterType, null, prop.GetValue(c), tLinkSolver.ConvertValueToRidDel);
								compRef.Properties.Add(subprop);
							}

							tempRef.ComponentOverrides.Add(compRef);
						}
						mapObjectToRid[c] = tempRef.Rid + "." + tRef.GetRid(c);
					}
					else
					{
						ComponentRef compRef = new ComponentRef();
						compRef.Rid = Name(c, RidNamingConvention.Guid);
						compRef.ComponentType = c.GetType();
						compRef.Properties = new List<SerializedProperty>();
						tLinkSolver.CurrentTRef = null;
						if (c.OverridenValues != null)
						{
							foreach (var prop in c.OverridenValues)
							{
								var subprop = new SerializedProperty(prop.LastObjectSetter, prop.LastObjectSetter.SetterType, null, prop.GetValue(c), tLinkSolver.ConvertValueToRidDel);
								compRef.Properties.Add(subprop);
							}
						}
						Components.Add(compRef);
						mapObjectToRid[c] = compRef.Rid;
					}
				}
			}
			// Conversion runs only after every object has its rid, then the map is emptied so it
			// doesn't keep live objects.
			tLinkSolver.SolveMissingLinks();
			mapObjectToRid.Clear();
		}

		/// <summary>
		/// Looks in this conversion's map first, then asks each entry of allInstances in turn.
		/// </summary>
		private bool TryFindRid(object obj, out string rid)
		{
			if (mapObjectToRid.TryGetValue(obj, out rid))
			{
				return true;
			}
			foreach (var inst in allInstances)
			{
				if (inst.TryFindRid(obj, out rid))
				{
					return true;
				}
			}
			rid = null;
			return false;
		}

		/// <summary>
		/// Under the Guid convention, an object keeps its rid across saves through OldTemplateRid,
		/// and a new GUID is generated and stored only the first time. Bdae uses the object's name.
		/// Any other value gives "".
		/// </summary>
		private string Name(GameObject go, RidNamingConvention namingConvention)
		{
			if (namingConvention == RidNamingConvention.Guid)
			{
				if (go.OldTemplateRid != null)
				{
					return go.OldTemplateRid;
				}
				else
				{
					var d = Guid.NewGuid().ToString();
					go.OldTemplateRid = d;
					return d;
				}
			}
			else if (namingConvention == RidNamingConvention.Bdae)
			{
				return go.Name;
			}
			return "";
		}

		/// <summary>
		/// Bdae combines the owner's name with the type name, for example "Lamp-Light".
		/// </summary>
		private string Name(Component c, RidNamingConvention namingConvention)
		{
			if (namingConvention == RidNamingConvention.Guid)
			{
				if (c.OldTemplateRid != null)
				{
					return c.OldTemplateRid;
				}
				else
				{
					var d = Guid.NewGuid().ToString();
					c.OldTemplateRid = d;
					return d;
				}
			}
			else if (namingConvention == RidNamingConvention.Bdae)
			{
				return c.GameObject.Name + "-" + c.GetType().Name;
			}
			return "";
		}

		/// <summary>
		/// Same reuse-or-generate rule as the Guid convention, applied to instances.
		/// </summary>
		private string Name(TemplateInstance t)
		{
			if (t.OldTemplateRid != null)
			{
				return t.OldTemplateRid;
			}
			else
			{
				var d = Guid.NewGuid().ToString();
				t.OldTemplateRid = d;
				return d;
			}
		}

		#region template edition prefab oriented methods
		/// <summary>
		/// Looks only inside the given TemplateRef, which must belong to this template, and matches
		/// the rid exactly and the property by the path's last setter name. The raw stored value is
		/// returned: a rid string for references, or a child list for composite values.
		/// </summary>
		public bool TryGetOverridenGameObjectValue(string ridFromThisTemplate, PathProperty path, TemplateRef tRef, out object value)
		{

			if (Instances.Contains(tRef) )
			{
				var goRef = tRef.GameObjectOverrides.FirstOrDefault(x => x.Rid == ridFromThisTemplate);
				if (goRef != null)
				{
					var prop = goRef.Properties.FirstOrDefault(x => x.PropertyName == path.LastObjectSetter.Name);
					if (prop != null)
					{
						value = prop.PropertyValue;
						return true;
					}
				}
			}
			value = null;
			return false;
		}

		/// <summary>
		/// Same lookup as the game object version, over component overrides.
		/// </summary>
		public bool TryGetOverridenComponentValue(string ridFromThisTemplate, PathProperty path, TemplateRef tRef, out object value)
		{

			if (Instances.Contains(tRef))
			{
				var goRef = tRef.ComponentOverrides.FirstOrDefault(x => x.Rid == ridFromThisTemplate);
				if (goRef != null)
				{
					var prop = goRef.Properties.FirstOrDefault(x => x.PropertyName == path.LastObjectSetter.Name);
					if (prop != null)
					{
						value = prop.PropertyValue;
						return true;
					}
				}
			}
			value = null;
			return false;
		}

		/// <summary>
		/// Like TryGetOverridenGameObjectValue, but returns the SerializedProperty itself, so
		/// callers can inspect or edit it in place.
		/// </summary>
		public bool TryGetOverridenGameObjectProperty(string ridFromThisTemplate, PathProperty path, TemplateRef tRef, out SerializedProperty prop)
		{

			if (Instances.Contains(tRef))
			{
				var goRef = tRef.GameObjectOverrides.FirstOrDefault(x => x.Rid == ridFromThisTemplate);
				if (goRef != null)
				{
					var thisprop = goRef.Properties.FirstOrDefault(x => x.PropertyName == path.LastObjectSetter.Name);
					if (thisprop != null)
					{
						prop = thisprop;
						return true;
					}
				}
			}
			prop = null;
			return false;
		}

		/// <summary>
		/// Component counterpart of the property lookup above.
		/// </summary>
		public bool TryGetOverridenComponentProperty(string ridFromThisTemplate, PathProperty path, TemplateRef tRef, out SerializedProperty prop)
		{

			if (Instances.Contains(tRef))
			{
				var goRef = tRef.ComponentOverrides.FirstOrDefault(x => x.Rid == ridFromThisTemplate);
				if (goRef != null)
				{
					var thisprop = goRef.Properties.FirstOrDefault(x => x.PropertyName == path.LastObjectSetter.Name);
					if (thisprop != null)
					{
						prop = thisprop;
						return true;
					}
				}
			}
			prop = null;
			return false;
		}

		/// <summary>
		/// A leading instance rid is stripped, so "lamp.bulb" with tRef "lamp" becomes "bulb", and
		/// a missing override entry is created. Without a usable tRef, the unstripped rid is looked
		/// up among own objects and nothing is created. The live value is read through the whole
		/// path and stored under the last setter's name, and references are turned into rids by
		/// Solve. Returns false when there is nothing to write into.
		/// </summary>
		public bool ApplyNewGameObjectValue(string ridFromThisTemplate, PathProperty path, TemplateRef tRef, GameObject go)
		{
			GameObjectRef goRef = null;

			if (tRef != null && Instances.Contains(tRef))
			{
				var cleanedRid = ridFromThisTemplate;
				var oldCleaning = cleanedRid.Split('.');
				if (oldCleaning.Length > 1 && oldCleaning[0] == tRef.Rid)
				{
					cleanedRid = string.Join(".", oldCleaning.Skip(1));
				}

				goRef = tRef.GameObjectOverrides.FirstOrDefault(x => x.Rid == cleanedRid);
				if (goRef == null)
				{
					goRef = new GameObjectRef();
					goRef.Rid = cleanedRid;
					goRef.Properties = new List<SerializedProperty>();
					tRef.GameObjectOverrides.Add(goRef);
				}
			}
			if (goRef == null)
			{
				goRef = GameObjects.FirstOrDefault(x => x.Rid == ridFromThisTemplate);
			}

			if (goRef != null)
			{
				var prop = goRef.Properties.FirstOrDefault(x => x.PropertyName == path.LastObjectSetter.Name);
				var val = path.GetValue(go);
				var converter = new TemplateInstance.TemplateInstanceLinkCreator(go.TemplateInstance);
				converter.tRef = tRef;
				if (prop != null)
				{
					prop.SetValue(val, converter.ConvertValueToRidDel);
				}
				else
				{
					var sprop = new SerializedProperty(path.LastObjectSetter, path.LastObjectSetter.SetterType, null);
					sprop.SetValue(val, converter.ConvertValueToRidDel);
					goRef.Properties.Add(sprop);
				}
				converter.Solve();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Same flow for components. A newly created override takes the live component's runtime
		/// type.
		/// </summary>
		public bool ApplyNewComponentValue(string ridFromThisTemplate, PathProperty path, TemplateRef tRef, Component c)
		{
			ComponentRef compRef = null;

			if (tRef != null && Instances.Contains(tRef))
			{
				var cleanedRid = ridFromThisTemplate;
				var oldCleaning = cleanedRid.Split('.');
				if (oldCleaning.Length > 1 && oldCleaning[0] == tRef.Rid)
				{
					cleanedRid = string.Join(".", oldCleaning.Skip(1));
				}

				compRef = tRef.ComponentOverrides.FirstOrDefault(x => x.Rid == cleanedRid);
				if (compRef == null)
				{
					compRef = new ComponentRef();
					compRef.Rid = cleanedRid;
					compRef.ComponentType = c.GetType();
					compRef.Properties = new List<SerializedProperty>();
					tRef.ComponentOverrides.Add(compRef);
				}
			}
			if (compRef == null)
			{
				compRef = Components.FirstOrDefault(x => x.Rid == ridFromThisTemplate);
			}

			if (compRef != null)
			{
				var prop = compRef.Properties.FirstOrDefault(x => x.PropertyName == path.LastObjectSetter.Name);
				var val = path.GetValue(c);
				var converter = new TemplateInstance.TemplateInstanceLinkCreator(c.TemplateInstance);
				converter.tRef = tRef;
				if (prop != null)
				{
					prop.SetValue(val, converter.ConvertValueToRidDel);
				}
				else
				{
					var sprop = new SerializedProperty(path.LastObjectSetter, path.LastObjectSetter.SetterType, null);
					sprop.SetValue(val, converter.ConvertValueToRidDel);
					compRef.Properties.Add(sprop);
				}
				converter.Solve();
				return true;
			}

			return false;
		}
		#endregion

		/// <summary>
		/// Adds a TemplateRef with empty override lists. With addToRids, every object and component
		/// of the instance is mapped to "instanceRid.localRid", so later link solving can reference
		/// them.
		/// </summary>
		internal TemplateRef AddNewInstance(TemplateInstance instance, bool addToRids = false)
		{
			TemplateRef tRef = new TemplateRef();
			tRef.Template = instance.Template;
			tRef.TemplatePath = instance.Template.RelativePath;
			tRef.Rid = Name(instance);
			tRef.GameObjectOverrides = new List<GameObjectRef>();
			tRef.ComponentOverrides = new List<ComponentRef>();
			Instances.Add(tRef);

			if (addToRids)
			{
				foreach (var go in instance.AllObjects)
				{
					mapObjectToRid[go] = tRef.Rid + "." + instance.GetRid(go);
				}
				foreach (var comp in instance.AllComponents)
				{
					mapObjectToRid[comp] = tRef.Rid + "." + instance.GetRid(comp);
				}
			}

			return tRef;
		}

		/// <summary>
		/// Uses a fresh solver and solves right away. The object itself isn't added to
		/// mapObjectToRid, so its references resolve only against what TryFindRid can already find.
		/// </summary>
		public GameObjectRef AddNewGameObject(GameObject go, List<object> knownObjects)
		{
			var tLinkSolver = new TemplateLinkSolver(this);
			var gRef = AddNewGameObject(go, RidNamingConvention.Guid, tLinkSolver.ConvertValueToRidDel, false);
			tLinkSolver.SolveMissingLinks();

			return gRef;
		}

		private GameObjectRef AddNewGameObject(GameObject go, RidNamingConvention namingConvention, SerializedProperty.ConvertValueToRidDelegate del, bool addToRids = false)
		{
			GameObjectRef goRef = new GameObjectRef();

			goRef.Rid = Name(go, namingConvention);
			goRef.Properties = new List<SerializedProperty>();
			if (go.OverridenValues != null)
			{
				foreach (var prop in go.OverridenValues)
				{
					// A null Parent is left out. On Create, such an object stays directly under
					// the creation parent and becomes a root, while other null values are still
					// written.
					if (prop.LastObjectSetter.Name != "Parent" || prop.GetValue(go) != null)
					{
						SerializedProperty subProp = new SerializedProperty(prop.LastObjectSetter, prop.LastObjectSetter.SetterType, null, prop.GetValue(go), del);
						goRef.Properties.Add(subProp);
					}
				}
			}

			GameObjects.Add(goRef);

			if (addToRids)
			{
				mapObjectToRid[go] = goRef.Rid;
			}

			return goRef;
		}

		/// <summary>
		/// Component counterpart of the public AddNewGameObject: a Guid rid and immediate link
		/// solving.
		/// </summary>
		public ComponentRef AddNewComponent(Component c, List<object> knownObjects)
		{
			var tLinkSolver = new TemplateLinkSolver(this);
			var cRef = AddNewComponent(c, RidNamingConvention.Guid, tLinkSolver.ConvertValueToRidDel, false);
			tLinkSolver.SolveMissingLinks();
			return cRef;
		}

		private ComponentRef AddNewComponent(Component c, RidNamingConvention namingConvention, SerializedProperty.ConvertValueToRidDelegate del, bool addToRids = false)
		{
			ComponentRef cRef = new ComponentRef();

			cRef.Rid = Name(c, namingConvention);
			cRef.ComponentType = c.GetType();
			cRef.Properties = new List<SerializedProperty>();
			if (c.OverridenValues != null)
			{
				foreach (var prop in c.OverridenValues)
				{
					SerializedProperty subProp = new SerializedProperty(prop.LastObjectSetter, prop.LastObjectSetter.SetterType, null, prop.GetValue(c), del);
					cRef.Properties.Add(subProp);
				}
			}

			Components.Add(cRef);

			if (addToRids)
			{
				mapObjectToRid[c] = cRef.Rid;
			}

			return cRef;
		}

		#region accessors
		/// <summary>
		/// Follows instance rids down to the base definition, ignoring overrides: "a.b.c" resolves
		/// "a" here, then "b.c" in a's template, then "c" among the base objects there. A plain rid
		/// is matched only when it contains no dot. An unknown instance segment returns null.
		/// </summary>
		public GameObjectRef FindBaseGameObjectRef(string Rid)
		{
			var cleaned = Rid.Split('.');

			if (cleaned.Length > 1)
			{
				var templateId = cleaned[0];
				var tRef = Instances.Find(x => x.Rid == templateId);
				if (tRef != null)
				{
					return tRef.Template.GetTemplateFromBase().FindBaseGameObjectRef(string.Join(".", cleaned.Skip(1)));
				}
			}
			else
			{
				return GameObjects.FirstOrDefault(x => x.Rid == Rid);
			}
			return null;
		}

		/// <summary>
		/// Same walk as FindBaseGameObjectRef, ending in the base components.
		/// </summary>
		public ComponentRef FindBaseComponentRef(string Rid)
		{
			var cleaned = Rid.Split('.');
			if (cleaned.Length > 1)
			{
				var templateId = cleaned[0];
				var tRef = Instances.Find(x => x.Rid == templateId);
				if (tRef != null)
				{
					return tRef.Template.GetTemplateFromBase().FindBaseComponentRef(string.Join(".", cleaned.Skip(1)));
				}
			}
			else
			{
				return Components.FirstOrDefault(x => x.Rid == Rid);
			}
			return null;
		}

		public IEnumerable<string> GetTemplatePathDependencies()
		{
			return GetTemplateDependencies().Select(x => x.FullPath);
		}

		public IEnumerable<Template> GetTemplateDependencies()
		{
			return ListDependencies().Distinct();
		}

		/// <summary>
		/// Depth-first, starting with this template. Templates that failed to load are skipped, and
		/// Distinct in the caller removes templates reached through several instances.
		/// </summary>
		private IEnumerable<Template> ListDependencies()
		{
			yield return this;
			foreach (var tid in Instances)
			{
				if (tid != null && tid.Template != null)
				{
					var subList = tid.Template.GetTemplateFromBase().ListDependencies();
					foreach (var t in subList)
					{
						yield return t;
					}
				}
			}
		}

		public List<string> GetComponentsByType(Type type)
		{
			var returnValue = new List<string>();
			EnumerateComponentsByType(type, null, ref returnValue);
			return returnValue;
		}

		/// <summary>
		/// Matches the exact component type only, not subclasses, and only base components, not
		/// overrides. Rids are prefixed by the instance chain, for example "a.b.light".
		/// </summary>
		private void EnumerateComponentsByType(Type type, string prefix, ref List<string> rids)
		{
			foreach (var cRef in Components)
			{
				if (cRef.ComponentType == type)
				{
					string rid = cRef.Rid;
					if (!string.IsNullOrEmpty(prefix))
					{
						rid = prefix + "." + rid;
					}
					rids.Add(rid);
				}
			}
			foreach (var tRef in Instances)
			{
				if (tRef.Template == null)
				{
					continue;
				}
				var currentPrefix = !string.IsNullOrEmpty(prefix) ? (prefix + "." + tRef.Rid) : tRef.Rid;
				tRef.Template.GetTemplateFromBase().EnumerateComponentsByType(type, currentPrefix, ref rids);
			}
		}

		#endregion

		#region example instance
		private TemplateInstance exampleInstance;

		/// <summary>
		/// Created at most once, headless, in the example instances scene. Remove destroys it.
		/// </summary>
		public TemplateInstance MakeExampleInstance()
		{
			if (GetExampleInstance() == null)
			{
				exampleInstance = GameObject.Create(GameApplication.Instance.ExampleInstancesScene, this, null, null, null, null, CreateOptions.Headless).TemplateInstance;
			}
			return GetExampleInstance();
		}

		public TemplateInstance GetExampleInstance()
		{
			return exampleInstance;
		}
		#endregion

		public void RemoveInstance(TemplateRef tRef)
		{
			Instances.Remove(tRef);
		}

		public void RemoveGameObject(GameObjectRef goRef)
		{
			GameObjects.Remove(goRef);
		}

		public void RemoveComponent(ComponentRef cRef)
		{
			Components.Remove(cRef);
		}

		#region serialization

		public List<TemplateRef> Instances { get; private set; }
		public List<GameObjectRef> GameObjects { get; private set; }
		public List<ComponentRef> Components { get; private set; }

		#endregion

		/// <summary>
		/// Cached Type objects that IsBaseType, IsRefType and the Create checks compare against.
		/// rangeType is the open generic definition, so it is compared to
		/// GetGenericTypeDefinition().
		/// </summary>
		internal static Type intType = typeof(int);
		internal static Type floatType = typeof(float);
		internal static Type boolType = typeof(bool);
		internal static Type charType = typeof(char);
		internal static Type stringType = typeof(string);
		internal static Type fixType = typeof(Fix);
		internal static Type vector2Type = typeof(Vector2);
		internal static Type vector3Type = typeof(Vector3);
		internal static Type colorType = typeof(Color);
		internal static Type quaternionType = typeof(Quaternion);
		internal static Type angleType = typeof(Angle);
		internal static Type timeType = typeof(Time);
		internal static Type constantTimeType = typeof(ConstantTime);
		internal static Type dateTimeType = typeof(DateTime);
		internal static Type rangeType = typeof(Range<>);
		internal static Type curveType = typeof(Curve);
		internal static Type gameObjectType = typeof(GameObject);
		internal static Type componentType = typeof(Component);
		internal static Type genericListType = typeof(IList);
		internal static Type genericDictType = typeof(IDictionary);
		internal static Type genericResourceType = typeof(IResource);

		internal static Type fixedVector2Type = typeof(FixedVector2);
		internal static Type fixedVector3Type = typeof(FixedVector3);
		internal static Type fixedQuaternionType = typeof(FixedQuaternion);

		public interface IDeSerializerSettings
		{
			bool UseLayer { get; }
			bool ShouldLoadLayer(string layer);
			bool ForceReload { get; set; }
			Func<string, bool> Filter { get; set; }
		}

		public interface ISerializerSettings
		{
			bool UseLayer { get; }
			bool ShouldKeepLayer(string layer);
			Func<string, bool> Filter { get; set; }
			TemplateSavingFormat Format { get; }
			StreamGetter StreamGetter { get; set; }
		}

		public class DeSerializerSettings : IDeSerializerSettings
		{
			/// <summary>
			/// Defaults are layers on and no forced reload. NamedStreams are added after the file
			/// layers, and FromFile closes them.
			/// </summary>
			public DeSerializerSettings(bool useLayer = true, bool forceReload = false)
			{
				UseLayer = useLayer;
				ForceReload = forceReload;
				NamedStreams = new List<Tuple<string, Stream>>();
			}

			public bool ShouldLoadLayer(string layer)
			{
				// A null Filter loads every layer.
				if (this.Filter == null)
				{
					return true;
				}

				return Filter(layer);
			}

			public bool ForceReload { get; set; }
			public bool UseLayer { get; set; }
			public Func<string, bool> Filter { get; set; }
			public List<Tuple<string, Stream>> NamedStreams;
		}

		public class SerializerSettings : ISerializerSettings
		{
			/// <summary>
			/// Format is fixed at construction. Serialize consults Filter only when UseLayer is
			/// set.
			/// </summary>
			public SerializerSettings(bool useLayer, TemplateSavingFormat format)
			{
				this.UseLayer = useLayer;
				this.format = format;
			}

			public bool ShouldKeepLayer(string layer)
			{
				// A null Filter keeps every layer.
				if (this.Filter == null)
				{
					return true;
				}

				return Filter(layer);
			}

			public bool UseLayer { get; set; }
			public Func<string, bool> Filter { get; set; }
			public StreamGetter StreamGetter { get; set; }

			TemplateSavingFormat format;
			public TemplateSavingFormat Format { get { return format; } }
		}

		/// <summary>
		/// Guid gives generated rids that stay stable through OldTemplateRid. Bdae gives rids built
		/// from names.
		/// </summary>
		public enum RidNamingConvention
		{
			Guid,
			Bdae
		}

		// stream getter
		// Note, if UseLayer is not set, the layer is passed as an empty string.
		public delegate Stream StreamGetter(string layer);

		public enum TemplateSavingFormat
		{
			Xml,
			Json
		}

		public class SerializedProperty
		{
			/// <summary>
			/// PropertyValue holds the raw value for base types, a rid string for GameObject or
			/// Component references, a resource name for IResource types, and a child list for
			/// ranges, lists, dictionaries and other objects.
			/// </summary>
			public string PropertyName { get { return PropertySetter.Name; } }
			public BasePropertySetter PropertySetter { get; private set; }
			public object PropertyValue { get; private set; }
			public Type PropertyType { get; private set; }
			public SerializedProperty ParentProperty { get; private set; }

			// Base property is the base of the if it exists, or this property if it's the top level
			public SerializedProperty BaseProperty
			{
				// Follows ParentProperty links up to the top-level property.
				get
				{
					if (ParentProperty != null)
					{
						return ParentProperty.BaseProperty;
					}
					return this;
				}
			}

			/// <summary>
			/// The hash uses name and type only. Equal properties always share both, so it stays
			/// consistent with Equals.
			/// </summary>
			public override int GetHashCode()
			{
				return PropertyName.GetHashCode() + PropertyType.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				return obj != null && obj is SerializedProperty && Equals(obj as SerializedProperty);
			}

			public bool Equals(SerializedProperty prop)
			{
				// Null and empty strings compare equal. Child lists are compared element by
				// element, in order.
				if (PropertyName == prop.PropertyName && PropertyType == prop.PropertyType)
				{
					if (IsBaseType(PropertyType) || IsRefType(PropertyType) || MoreReflection.ImplementsInterface(PropertyType, Template.genericResourceType))
					{
						if (PropertyType == Template.stringType && String.IsNullOrEmpty((string)PropertyValue) && String.IsNullOrEmpty((string)prop.PropertyValue))
						{
							return true;
						}
						if (PropertyValue != null && prop.PropertyValue != null)
						{
							return PropertyValue.Equals(prop.PropertyValue);
						}
						return (PropertyValue == null) == (prop.PropertyValue == null);
					}
					else
					{
						if (PropertyValue == null && prop.PropertyValue == null)
						{
							return true;
						}
						if ((PropertyValue == null && prop.PropertyValue != null) || (PropertyValue != null && prop.PropertyValue == null))
						{
							return false;
						}
						if (PropertyValue is List<SerializedProperty> && prop.PropertyValue is List<SerializedProperty>)
						{
							var oldList = (PropertyValue as List<SerializedProperty>);
							var newList = (prop.PropertyValue as List<SerializedProperty>);
							if (oldList.Count == newList.Count)
							{
								for (int i = 0; i < oldList.Count; i++)
								{
									if (!oldList[i].Equals(newList[i]))
									{
										return false;
									}
								}
								return true;
							}
							else
							{
								return false;
							}
						}
					}
				}
				return false;
			}

			public SerializedProperty CloneProperty()
			{
				// Base and reference values are carried over as stored. Child lists are cloned
				// recursively, so edits to the clone don't reach the original's children.
				var newProp = new SerializedProperty(PropertySetter, PropertyType, null);
				if (IsBaseType(PropertyType) || IsRefType(PropertyType))
				{
					newProp.SetValue(PropertyValue, null);
				}
				else if (PropertyValue is List<SerializedProperty>)
				{
					var oldList = PropertyValue as List<SerializedProperty>;
					var newList = new List<SerializedProperty>();
					foreach (var oldProp in oldList)
					{
						newList.Add(oldProp.CloneProperty());
					}
					newProp.SetValue(newList.AsEnumerable(), null);
				}
				return newProp;
			}

			public delegate void ConvertValueToRidDelegate(SerializedProperty prop);
			public delegate void ConvertRidToValueDelegate(string linkPath, Stack<BasePropertySetter> setters);

			public SerializedProperty(BasePropertySetter setter, Type type, SerializedProperty parent = null)
			{
				this.PropertySetter = setter;
				PropertyType = type;
				ParentProperty = parent;
				PropertyValue = null;
			}

			public SerializedProperty(BasePropertySetter setter, Type type, SerializedProperty parent, object value, ConvertValueToRidDelegate del)
				: this(setter, type, parent)
			{
				SetValue(value, del);
			}

			public string PropertyAccessName
			{
				get
				{
					return (ParentProperty != null ? ParentProperty.PropertyAccessName + "." : "") + PropertyName;
				}
			}

			public void SetValue(object value, ConvertValueToRidDelegate del = null)
			{
				// A sequence of SerializedProperty is appended to the existing child list (merged,
				// not replaced), and each item is reparented to this property.
				if (value != null && value is IEnumerable<SerializedProperty>)
				{
					var plist = PropertyValue as List<SerializedProperty>;
					if (plist == null)
					{
						plist = new List<SerializedProperty>();
					}
					var enumerable = (value as IEnumerable<SerializedProperty>);
					foreach (var v in enumerable)
					{
						v.ParentProperty = this;
						plist.Add(v);
					}

					PropertyValue = plist;
				}
				else if (IsBaseType(PropertyType))
				{
					PropertyValue = value;
				}
				else if (IsRefType(PropertyType))
				{
					// A live object is passed to del, which queues it for conversion into a rid,
					// so del must be non-null then. A string is taken as an already-solved rid and
					// skips del, which lets SolveMissingLinks pass null.
					PropertyValue = value;
					if (PropertyValue != null && !(PropertyValue is string))
					{
						del(this);
					}
				}
				else if (PropertyType.IsGenericType && PropertyType.GetGenericTypeDefinition() == rangeType)
				{
					// A Range becomes two children. GetValue later looks them up by the names
					// "Min" and "Max".
					PropertyValue = new List<SerializedProperty>();
					var t = PropertyType.GetGenericArguments()[0];
					SetSubProperty(new RangeSetter(t, RangeSetter.RangeProperty.Min), 0, t, PropertyType.GetField("Min").GetValue(value), del);
					SetSubProperty(new RangeSetter(t, RangeSetter.RangeProperty.Max), 0, t, PropertyType.GetField("Max").GetValue(value), del);
				}
				else if (MoreReflection.ImplementsInterface(PropertyType, genericListType))
				{
					PropertyValue = new List<SerializedProperty>();
					var list = value as IList;
					if (list != null)
					{
						var type = PropertyType.GetGenericArguments()[0];
						for (int i = 0; i < list.Count; ++i)
						{
							// Each list element gets its own child with its index. The element
							// type comes from the first generic argument.
							SetSubProperty(new ListPropertySetter(i, type), i, type, list[i], del);
						}
					}
				}
				else if (MoreReflection.ImplementsInterface(PropertyType, genericDictType))
				{
					PropertyValue = new List<SerializedProperty>();
					var dict = value as IDictionary;
					if (dict != null)
					{
						var kType = PropertyType.GetGenericArguments()[0];
						var vType = PropertyType.GetGenericArguments()[1];
						int i = 0;
						foreach (var key in dict.Keys)
						{
							// Keys and values become alternating children: {a:1, b:2} gives [key
							// a, value 1, key b, value 2]. GetValue pairs them back by zipping the
							// children named DictKey and DictValue in order.
							SetSubProperty(new DictionaryKeySetter(null, kType), i, kType, key, del);
							SetSubProperty(new DictionaryHandlerValueSetter(null, vType), i, vType, dict[key], del);
							++i;
						}
					}
				}
				else if (MoreReflection.ImplementsInterface(PropertyType, genericResourceType))
				{
					// A resource is stored by its ResourceName, and a string is stored as the name
					// itself. Any other value, including null, leaves PropertyValue unchanged.
					if (value is IResource)
					{
						var tempResource = value as IResource;
						PropertyValue = tempResource.ResourceName;
						return;
					}
					else
					if (value is string)
					{
						PropertyValue = value as string;
						return;
					}
				}
				else
				{
					PropertyValue = new List<SerializedProperty>();
					// Any other object becomes one child per valid setter of its runtime type,
					// plus an "__ObjectType" child holding the runtime type name. A value of a
					// different type, or a null, leaves an empty child list.
					if (value != null && PropertyType.IsInstanceOfType(value))
					{
						foreach (var setter in Template.GetValidSetters(value.GetType()))
						{
							SetSubProperty(setter, 0, setter.SetterType, setter.GetValue(value), del);
						}
						var setTypeProperty = new CustomPropertySetter("__ObjectType", value.GetType().ToString(), typeof(string));
						SetSubProperty(setTypeProperty, 0, setTypeProperty.SetterType, setTypeProperty.GetValue(value), del);
					}
				}
			}

			public object GetValue(ConvertRidToValueDelegate del, Type baseType)
			{
				// The stack holds the chain of setters from the owning object down to the current
				// nested value. When a reference is reached, del receives the rid together with
				// that path and can build a link to assign later.
				var stack = new Stack<BasePropertySetter>();
				stack.Push(EvenMoreType.GetPropertySetter(baseType, PropertyName));
				return GetValue(del, stack);
			}

			private object GetValue(ConvertRidToValueDelegate del, Stack<BasePropertySetter> setters)
			{
				if (IsBaseType(PropertyType))
				{
					return PropertyValue;
				}
				// References aren't resolved here. They are reported through del and read as null
				// for now.
				if (IsRefType(PropertyType))
				{
					del(PropertyValue as string, setters);
					return null;
				}
				if (PropertyType.IsGenericType && PropertyType.GetGenericTypeDefinition() == rangeType)
				{
					var range = SuperActivator.CreateInstance(PropertyType);
					PropertyType.GetField("Min").SetValue(range, GetSubProperty("Min").GetValue(del, setters));
					PropertyType.GetField("Max").SetValue(range, GetSubProperty("Max").GetValue(del, setters));
					return range;
				}
				// Each element's setter is pushed while it is read and popped afterwards, so a
				// reference inside element 3 gets a path ending with that element's setter.
				if (MoreReflection.ImplementsInterface(PropertyType, genericListType))
				{
					var newList = SuperActivator.CreateInstance(PropertyType) as IList;
					var type = PropertyType.GetGenericArguments()[0];
					var oldList = PropertyValue as List<SerializedProperty>;
					if (oldList != null)
					{
						for (int i = 0; i < oldList.Count; ++i)
						{
							var value = oldList[i];
							setters.Push(new ListPropertySetter(i, type));
							newList.Add(value.GetValue(del, setters));
							setters.Pop();
						}
					}
					return newList;
				}
				if (MoreReflection.ImplementsInterface(PropertyType, genericDictType))
				{
					var dict = SuperActivator.CreateInstance(PropertyType) as IDictionary;
					var keyType = PropertyType.GetGenericArguments()[0];
					var valueType = PropertyType.GetGenericArguments()[1];
					var oldDict = PropertyValue as List<SerializedProperty>;
					if (oldDict != null)
					{
						var keySerProps = oldDict.Where(x => x.PropertyName == "DictKey");
						var valueSerProps = oldDict.Where(x => x.PropertyName == "DictValue");
						foreach (var kvp in keySerProps.Zip(valueSerProps, (x, y) => new KeyValuePair<SerializedProperty, SerializedProperty>(x, y)))
						{
							// With a reference key, neither key nor value is known yet, so no
							// entry is added here. The key and value are routed through setters
							// that share one DictionaryKVPHandler instead.
							if (IsRefType(keyType))
							{
								var keyHandler = new DictionaryKVPHandler();
								setters.Push(new DictionaryKeySetter(keyHandler, keyType));

								var key = kvp.Key.GetValue(del, setters);
								setters.Pop();

								if (IsRefType(valueType))
								{
									setters.Push(new DictionaryHandlerValueSetter(keyHandler, valueType));
									kvp.Value.GetValue(del, setters);
									setters.Pop();
								}
								else
								{
									setters.Push(new DictionaryValueSetter(key, valueType));
									var dictVal = kvp.Value.GetValue(del, setters);
									setters.Pop();
									keyHandler.Value = dictVal;
								}

							}
							else
							{
								// With a value-type key, the entry is added directly. A key that
								// reads as null is skipped.
								var key = kvp.Key.GetValue(del, setters);
								if (key != null)
								{
									setters.Push(new DictionaryValueSetter(key, valueType));
									var value = kvp.Value.GetValue(del, setters);
									setters.Pop();
									dict[key] = value;
								}
							}
						}
					}
					return dict;
				}
				if (MoreReflection.ImplementsInterface(PropertyType, genericResourceType))
				{
					// Resources are loaded again by name through ResourceLoader.
					return ResourceLoader.Instanciate(PropertyType, PropertyValue as string);
				}

				// Other types are rebuilt by creating an instance and applying each child through
				// its own setter. Children without a setter are ignored.
				object o = SuperActivator.CreateInstance(PropertyType);

				var list = PropertyValue as List<SerializedProperty>;
				if (list != null)
				{
					foreach (var prop in list)
					{
						var propSetter = prop.PropertySetter;
						if (propSetter != null)
						{
							setters.Push(propSetter);
							propSetter.SetValue(o, prop.GetValue(del, setters));
							setters.Pop();
						}
					}
				}
				return o;
			}

			/// <summary>
			/// These types are stored as they are, with no child list. All enums count as base
			/// types.
			/// </summary>
			private bool IsBaseType(Type type)
			{
				return
					   type == Template.intType
					|| type == Template.floatType
					|| type == Template.boolType
					|| type == Template.charType
					|| type == Template.stringType
					|| type == Template.fixType
					|| type == Template.vector2Type
					|| type == Template.vector3Type
					|| type == Template.colorType
					|| type == Template.quaternionType
					|| type == Template.angleType
					|| type == Template.timeType
					|| type == Template.constantTimeType
					|| type == Template.dateTimeType
					|| type == Template.curveType
					|| type == Template.fixedVector2Type
					|| type == Template.fixedVector3Type
					|| type == Template.fixedQuaternionType
					|| type.IsEnum;
			}

			/// <summary>
			/// GameObject and Component references are always stored as rid strings, never as the
			/// objects themselves.
			/// </summary>
			private bool IsRefType(Type type)
			{
				return type.InheritsFrom(Template.gameObjectType) || type.InheritsFrom(Template.componentType);
			}

			public SerializedProperty GetSubProperty(string name)
			{
				var list = PropertyValue as List<SerializedProperty>;
				if (list != null)
				{
					return list.FirstOrDefault(x => x.PropertyName == name);
				}
				return null;
			}

			public SerializedProperty GetSubProperty(string name, int index)
			{
				return GetSubProperties(name).ElementAt(index);
			}

			public IEnumerable<SerializedProperty> GetSubProperties()
			{
				var list = PropertyValue as List<SerializedProperty>;
				if (list != null)
				{
					return list;
				}
				return Enumerable.Empty<SerializedProperty>();
			}

			public IEnumerable<SerializedProperty> GetSubProperties(string name)
			{
				var list = PropertyValue as List<SerializedProperty>;
				if (list != null)
				{
					return list.Where(x => x.PropertyName == name);
				}
				return Enumerable.Empty<SerializedProperty>();
			}

			public bool HasSubProperty(string name)
			{
				return GetSubPropertyCount(name) > 0;
			}

			public int GetSubPropertyCount(string name)
			{
				var list = PropertyValue as List<SerializedProperty>;
				if (list != null)
				{
					return list.Count(x => x.PropertyName == name);
				}
				return 0;
			}

			public string GetName()
			{
				if (ParentProperty != null)
				{
					// The index is the position among siblings sharing the name. With three
					// children named "Entry", the third reads "Entry[2]", and a lone child keeps
					// the bare name.
					var list = ParentProperty.PropertyValue as List<SerializedProperty>;
					if (list != null)
					{
						var properties = list.Where(x => x.PropertyName == PropertyName);
						int count = properties.Count();
						if (count == 1)
						{
							return PropertyName;
						}
						else
						{
							return PropertyName + "[" + properties.ToList().FindIndex(x => x == this) + "]";
						}
					}
				}
				return PropertyName;
			}

			/// <summary>
			/// Gets or sets the property inside the inner properties of this instance specified by path
			/// </summary>
			/// <param name="path">A path in the form name1.name2.name3</param>
			/// <returns>The SerializedProperty for the specified location</returns>
			public SerializedProperty this[string path]
			{
				// Reads through Traverse and returns null when a segment is missing.
				get
				{
					return Traverse(path);
				}
				set
				{
					// Traverses to the parent of the last segment, which must exist, then replaces
					// the child at the given index among same-named children, or appends when the
					// index is past the end. Setting "a.b[1]" replaces the second "b" inside "a".
					var splitPath = path.Split('.');
					SerializedProperty parent = null;
					if (splitPath.Length > 1)
					{
						parent = this.Traverse(string.Join(".", splitPath.Reverse().Skip(1).Reverse().ToArray()));
					}
					else
					{
						parent = this;
					}
					string propName;
					int propIndex;
					parent.SplitNameAndIndex(splitPath.Last(), out propName, out propIndex);
					parent.SetSubProperty(propName, propIndex, value);
				}
			}

			private void SplitNameAndIndex(string name, out string propName, out int propIndex)
			{
				// "b[2]" gives ("b", 2) and a plain "b" gives ("b", 0). A non-numeric index such
				// as "b[x]" gives -1, for which Traverse finds nothing.
				if (name.Contains('['))
				{
					var bracketStart = name.IndexOf('[');
					var bracketEnd = name.IndexOf(']');
					propName = name.Substring(0, bracketStart);
					var enclosed = name.Substring(bracketStart + 1, bracketEnd - bracketStart - 1);
					if (!int.TryParse(enclosed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out propIndex))
					{
						propIndex = -1;
					}

				}
				else
				{
					propName = name;
					propIndex = 0;
				}
			}

			private void SetSubProperty(string name, int index, SerializedProperty property)
			{
				//Check if the property already exists
				var list = PropertyValue as List<SerializedProperty>;
				// PropertyValue must already be a child list. An index past the last same-named
				// child appends instead of replacing.
				var subProps = list.Where(x => x.PropertyName == name);
				var subPropsCount = subProps.Count();
				if (index >= subPropsCount)
				{
					//Didnt find the prop, so we add it
					list.Add(property);
				}
				else
				{
					var oldProp = subProps.ElementAt(index);
					list[list.FindIndex(x => x == oldProp)] = property;
				}
				property.ParentProperty = this;
			}

			public void SetSubProperty(BasePropertySetter setter, int index, Type type, object value, ConvertValueToRidDelegate del)
			{
				//Check if the property already exists
				var list = PropertyValue as List<SerializedProperty>;
				var setterName = setter.Name;
				// The new child is inserted before its value is set, so nested SetValue calls see
				// the parent already in place.
				var subProps = list.Where(x => x.PropertyName == setterName).ToList();
				var subPropsCount = subProps.Count;
				var prop = new SerializedProperty(setter, type, this);
				if (index >= subPropsCount)
				{
					//Didnt find the prop, so we add it
					list.Add(prop);
				}
				else
				{
					var oldProp = subProps.ElementAt(index);
					list[list.FindIndex(x => x == oldProp)] = prop;
				}
				prop.SetValue(value, del);
			}

			// Inner implementation. in string is a path in the form name1.name2
			private SerializedProperty Traverse(string path)
			{
				// Only the first segment is split off, and the remainder is passed to the child
				// found. Index 0 uses First, which throws when no child has that name. A higher
				// index returns null when it is out of range.
				var splitPath = path.Split(new char[] { '.' }, 2);
				SerializedProperty directSubProp = null;
				var values = PropertyValue as List<SerializedProperty>;
				if (values != null)
				{
					int propIndex;
					var propName = "";

					SplitNameAndIndex(splitPath[0], out propName, out propIndex);

					if (propIndex > 0)
					{
						directSubProp = values.Where(x => x.PropertyName == propName).ElementAtOrDefault(propIndex);
					}
					else if (propIndex == 0)
					{
						directSubProp = values.First(x => x.PropertyName == propName); ;
					}
				}
				if (directSubProp != null)
				{
					if (splitPath.Length == 1)
					{
						return directSubProp;
					}
					else
					{
						return directSubProp.Traverse(splitPath[1]);
					}
				}
				return null;
			}

			// implements prefix for component naming scheme
			public SerializedProperty PropagateTemplatePrefix(string prefix)
			{
				// Returns a copy with reference rids prefixed: "bulb" with prefix "lamp" becomes
				// "lamp.bulb", while a null or empty rid stays "". Passing null for del is
				// possible because the value is already a string.
				if (IsRefType(PropertyType))
				{
					var name = PropertyValue as string;
					name = (name == null || name == "" ? "" : prefix + "." + name);
					return new SerializedProperty(PropertySetter, PropertyType, null, name, null);
				}
				else if (PropertyValue != null && PropertyValue is List<SerializedProperty>)
				{
					// Child lists are rebuilt recursively, so every nested reference gets the
					// prefix too.
					var oldList = PropertyValue as List<SerializedProperty>;
					var newProp = new SerializedProperty(PropertySetter, PropertyType, null);
					var newList = new List<SerializedProperty>();
					foreach (var oldProp in oldList)
					{
						newList.Add(oldProp.PropagateTemplatePrefix(prefix));
					}
					newProp.SetValue(newList.AsEnumerable(), null);
					return newProp;
				}
				else
				{
					return new SerializedProperty(PropertySetter, PropertyType, null, PropertyValue, null);
				}
			}
		}

		public class ObjectLinkRef
		{
			public string LinkPath { get; set; }
			public object LinkObject { get; set; }
			public PathProperty LinkProperty { get; set; }

			/// <summary>
			/// Writes the resolved object through the stored setter path into LinkObject.
			/// </summary>
			public void AssignObject(object o)
			{
				LinkProperty.SetValue(LinkObject, o);
			}

			public object GetObject()
			{
				return LinkProperty.GetValue(LinkObject);
			}
		}

		public class TemplateRef
		{
			// Look in Instances/BaseTemplate's BaseFields
			public BaseTemplate Template { get; set; }
			// path of a template on disk. Used when Template is null, thus implying that
			// the template on disk didnt exist when the template was initializing
			public string TemplatePath { get; set; }
			public string Rid { get; set; }
			/// <summary>
			/// Override rids are local to the referenced template, not prefixed with this ref's
			/// Rid.
			/// </summary>
			public List<GameObjectRef> GameObjectOverrides { get; set; }
			public List<ComponentRef> ComponentOverrides { get; set; }
		}

		public class GameObjectRef
		{
			public string Rid { get; set; }
			public List<SerializedProperty> Properties { get; set; }
		}

		public class ComponentRef
		{
			public Type ComponentType { get; set; }
			public string Rid { get; set; }
			public List<SerializedProperty> Properties { get; set; }
		}

		public class TemplateLinkCreator
		{
			/// <summary>
			/// Must be set to the object being filled before each GetValue call, because every link
			/// created next is attached to it.
			/// </summary>
			public object CurrentLinkObject { get; set; }

			public TemplateLinkCreator()
			{
			}

			public List<ObjectLinkRef> CurrentLinksToSolve = new List<ObjectLinkRef>();

			public void ConvertRidToValueDel(string linkPath, Stack<BasePropertySetter> setters)
			{
				ObjectLinkRef link = new ObjectLinkRef();
				link.LinkObject = CurrentLinkObject;
				link.LinkPath = linkPath;
				// A Stack enumerates from the most recently pushed setter, so Reverse puts the
				// owning object's property first and the deepest setter last.
				link.LinkProperty = new PathProperty(setters.Reverse(), CurrentLinkObject.GetType());
				CurrentLinksToSolve.Add(link);
			}
		}

		public class BasePathSetter
		{
			public BasePathSetter(string path, FileMode mode, FileAccess access)
			{
				basePath = path;
				fileMode = mode;
				fileAccess = access;
			}

			public Stream GetStream(string layer)
			{
				Stream returnValue;
				if (streams.TryGetValue(layer, out returnValue))
				{
					return returnValue;
				}

				// Layer "" maps to basePath itself. Any other layer is inserted before the last
				// dot segment, so "Levels/Foo.template" with "night" becomes
				// "Levels/Foo.night.template", the same naming that FromFile's layer search
				// expects.
				string path2 = basePath;
				string[] split = basePath.Split('.');
				string path = "";

				if (layer != "")
				{
					for (int i = 0; i < split.Length; ++i)
					{
						if (i != split.Length - 1)
						{
							path = path + split[i] + ".";
						}
						else
						{
							path = path + layer + "." + split[i];
						}
					}
				}
				else
				{
					path = path2;
				}

				var absolutePath = GameApplication.GetAbsolutePath(path);
				var dir = Path.GetDirectoryName(absolutePath);
				// Missing folders are created before opening. A bare file name gives an empty
				// directory and is skipped.
				if (dir.Length > 0 && !Directory.Exists(dir) )
				{
					Directory.CreateDirectory(dir);
				}

				// Streams stay open and cached per layer until CloseStreams, so repeated requests
				// for a layer share one stream.
				streams[layer] = new FileStream(absolutePath, fileMode, fileAccess);

				return streams[layer];
			}

			public void CloseStreams()
			{
				foreach (var kvp in streams)
				{
					kvp.Value.Close();
				}
				streams.Clear();
			}

			private string basePath;
			private FileMode fileMode;
			private FileAccess fileAccess;
			private Dictionary<string, Stream> streams = new Dictionary<string, Stream>();
		}

		public class DefaultStreamGetter
		{
			public DefaultStreamGetter(Stream stream)
			{
				this.defaultStream = stream;
			}

			/// <summary>
			/// Ignores the layer and always returns the same stream, so every layer is written into
			/// it.
			/// </summary>
			public Stream GetStream(string path)
			{
				return this.defaultStream;
			}

			Stream defaultStream;
		}

		public class TemplateLinkSolver
		{
			public TemplateRef CurrentTRef;
			private Template currTemplate;

			public TemplateLinkSolver(Template t)
			{
				this.currTemplate = t;
			}
			private List<Tuple<TemplateRef, SerializedProperty>> propToResolve =
					new List<Tuple<TemplateRef, SerializedProperty>>();
			/// <summary>
			/// Only queues the property. Conversion waits for SolveMissingLinks, when every rid is
			/// known.
			/// </summary>
			public void ConvertValueToRidDel(SerializedProperty prop)
			{
				propToResolve.Add(new Tuple<Template.TemplateRef, SerializedProperty>(CurrentTRef, prop));
			}

			public void SolveMissingLinks()
			{
				// Each queued value is replaced by its rid. A null or unknown object becomes "",
				// which Create later treats as no link.
				foreach (var pair in propToResolve)
				{
					var prop = pair.Item2;
					var valAsObject = prop.PropertyValue;
					string rid;
					if (valAsObject == null)
					{
						prop.SetValue("", null);
					}
					else if (currTemplate.TryFindRid(valAsObject, out rid))
					{
						prop.SetValue(rid, null);
					}
					else
					{
						prop.SetValue("", null);
					}

					if (prop.PropertyValue is GameObject || prop.PropertyValue is Component)
					{
						if (!currTemplate.TryFindRid(prop.PropertyValue, out rid))
						{
							rid = "";
						}
						prop.SetValue(rid, null);
					}
				}
			}
		}
	}
}
