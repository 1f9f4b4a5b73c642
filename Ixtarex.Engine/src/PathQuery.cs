/*
 * Compiles a path string such as "/a/b:Comp.prop" into chains of lazy selectors that walk a
 * GameObject tree, pick components and resolve a property reference. The constructor splits the
 * path into separator/value tokens. A bare name, or a name followed by a dot, is expanded into
 * four candidate readings, which are compiled and kept in order. Each Find method keeps only the
 * candidates that fit its starting point and result kind, applies the object selectors with
 * SelectMany, then the component selector if there is one, then the property selector. Object and
 * component searches use only the first fitting candidate, while property searches try candidates
 * in order until one yields a non-null reference.
 */
using Ixtarex.Util;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Ixtarex.Engine
{
	public class PathQuery
	{
		private static class PathQueryCompiler
		{
			/// <summary>
			/// Separator is the first character of the delimiter that came before Value, so "//" is
			/// stored as '/'; the leading token always carries '^'.
			/// </summary>
			private struct PathToken
			{
				public char Separator;

				public string Value;

				public PathToken(char separator, string value)
				{
					Separator = separator;
					Value = value;
				}
			}

			/// <summary>
			/// These three regexes are built together on the first SplitPropertyPath call; their
			/// capture groups make Regex.Split keep each delimiter in its output.
			/// </summary>
			private static Regex slashRegex;

			private static Regex colonRegex;

			private static Regex dotRegex;

			private static Dictionary<string, Func<Component, IEnumerable<PropertyReference>>> cachedPropertyFinds;

			/// <summary>
			/// For the tokens of "a.b", which are (^,a)(.,b), this yields four readings in this
			/// order: "./a.b" (child a, property b); ":a.b" (component a on the start object,
			/// property b); ".a.b" (property a.b on the start object); and ":.a.b" (property a.b on
			/// a starting component).
			/// </summary>
			private static List<List<PathToken>> Prefix(List<PathToken> tokens)
			{
				return new List<List<PathToken>>
				{
					Combine(new PathToken('^', "."), '/', tokens).ToList(),
					Combine(new PathToken('^', ""), ':', tokens).ToList(),
					Combine(new PathToken('^', ""), '.', tokens).ToList(),
					Combine(new PathToken[2]
					{
						new PathToken('^', ""),
						new PathToken(':', "")
					}, '.', tokens).ToList()
				};
			}

			/// <summary>
			/// The first token of tokens2 is re-tagged with separator, replacing its own '^' start
			/// marker, and appended to tokens1; if either side is empty, the other is returned
			/// unchanged.
			/// </summary>
			private static IEnumerable<PathToken> Combine(IEnumerable<PathToken> tokens1, char separator, IEnumerable<PathToken> tokens2)
			{
				if (!tokens1.Any())
				{
					return tokens2;
				}
				if (!tokens2.Any())
				{
					return tokens1;
				}
				List<PathToken> list = tokens1.Concat(new PathToken[0].Concat(new PathToken[1]
				{
					new PathToken(separator, tokens2.First().Value)
				}).Concat(tokens2.Skip(1))).ToList();
				return list;
			}

			/// <summary>
			/// Same as the list overload, but with a single leading token, which is returned alone
			/// when tokens2 is empty.
			/// </summary>
			private static IEnumerable<PathToken> Combine(PathToken token1, char separator, IEnumerable<PathToken> tokens2)
			{
				if (!tokens2.Any())
				{
					return new List<PathToken>
					{
						token1
					};
				}
				List<PathToken> list = new PathToken[0].Concat(new PathToken[1]
				{
					token1
				}).Concat(new PathToken[0].Concat(new PathToken[1]
				{
					new PathToken(separator, tokens2.First().Value)
				}).Concat(tokens2.Skip(1))).ToList();
				return list;
			}

			public static IEnumerable<CompiledPath> CompilePath(string path)
			{
				// The token list is never empty, because splitting even "" yields one (^,"")
				// token; the Count check below keeps tokens[1] from going out of range.
				List<PathToken> tokens = SplitPropertyPath(path);
				if (tokens.Count == 1 || (tokens[0].Value != "" && tokens[1].Separator == '.'))
				{
					List<List<PathToken>> source = Prefix(tokens);
					return source.Select(CompileExplicitPath);
				}
				return new CompiledPath[1]
				{
					CompileExplicitPath(tokens)
				};
			}

			private static CompiledPath CompileExplicitPath(List<PathToken> tokens)
			{
				// Tokens are ordered slash parts, then colon parts, then dot parts, so the first
				// colon always comes before the first dot.
				int colonIndex = tokens.FindIndex((PathToken t) => t.Separator == ':');
				int dotIndex = tokens.FindIndex((PathToken t) => t.Separator == '.');
				bool hasComponent = colonIndex != -1;
				bool hasProperty = tokens.Any((PathToken t) => t.Separator == '.');
				// A leading slash makes the first value empty and the second separator '/', as in
				// "/a" giving (^,"")(/,a).
				bool isAbsolute = tokens.Count > 1 && tokens[0].Value == "" && tokens[1].Separator == '/';
				CompiledPath result;
				result = default(CompiledPath);
				// The target is the furthest kind the path reaches: any dot means a property,
				// otherwise a colon means a component.
				result.Target = (hasProperty ? PathObjectType.Property : (hasComponent ? PathObjectType.Component : PathObjectType.Object));
				result.Source = PathObjectType.Object;
				// An empty name before the colon, as in ":.x", means the path starts at a
				// component, so no object or component selectors are built and
				// GameObjectsSelectors stays null.
				if (hasComponent && tokens[colonIndex].Value == "")
				{
					result.Source = PathObjectType.Component;
				}
				if (result.Source == PathObjectType.Object)
				{
					result.GameObjectsSelectors = new List<Func<GameObject, IEnumerable<GameObject>>>();
					if (isAbsolute)
					{
						result.GameObjectsSelectors.Add((GameObject o) => Enumerable.Repeat(o.Scene.Root, 1));
					}
					// Only tokens before the colon, or before the first dot, name objects; empty
					// values such as the start token of an absolute path add no step.
					for (int end = (hasComponent ? colonIndex : (hasProperty ? dotIndex : tokens.Count)), i = 0; i < end; i++)
					{
						if (tokens[i].Value != "")
						{
							result.GameObjectsSelectors.Add(BuildLocalFindObjects(tokens[i].Value));
						}
					}
				}
				// hasComponent is the deciding test here, since any colon already makes the target
				// something other than Object.
				if (result.Target != PathObjectType.Object && result.Source != PathObjectType.Component && hasComponent)
				{
					result.ComponentsSelector = BuildLocalFindComponents(tokens[colonIndex].Value);
				}
				if (result.Target == PathObjectType.Property)
				{
					// All dot values, in order, form the property name chain; for "a:C.x.y" that
					// is x then y.
					result.PropertySelector = BuildLocalFindProperty(from t in tokens
						where t.Separator == '.'
						select t.Value);
				}
				return result;
			}

			private static Func<GameObject, IEnumerable<GameObject>> BuildLocalFindObjects(string path)
			{
				if (path == ".")
				{
					// "." keeps the object itself, which the first Prefix reading uses to mean
					// "child of the start object".
					return (GameObject o) => new GameObject[1]
					{
						o
					};
				}
				if (path == "..")
				{
					// ".." steps to the parent; at an object without a parent the branch yields
					// nothing instead of a null.
					return delegate(GameObject o)
					{
						if (o.Parent == null)
						{
							return Enumerable.Empty<GameObject>();
						}
						return new GameObject[1]
						{
							o.Parent
						};
					};
				}
				if (path == "*")
				{
					return (GameObject o) => o.Children;
				}
				if (path == "**")
				{
					return (GameObject o) => o.AllChildren;
				}
				// Names without '*' or '?' use exact, case-sensitive string equality on direct
				// children.
				if (path.IndexOfAny(new char[2]
				{
					'*',
					'?'
				}) == -1)
				{
					return (GameObject o) => from c in o.Children
						where c.Name == path
						select c;
				}
				// Regex.Escape turns '*' into "\*" and '?' into "\?", which become ".*" and
				// ".{1}"; so "e?n*" becomes "^e.{1}n.*$". The regex is built once and captured by
				// the returned selector.
				string pattern = Regex.Escape(path);
				pattern = pattern.Replace("\\*", ".*");
				pattern = pattern.Replace("\\?", ".{1}");
				Regex cachedRegex = new Regex("^" + pattern + "$");
				return (GameObject o) => from c in o.Children
					where cachedRegex.IsMatch(c.Name)
					select c;
			}

			private static Func<GameObject, IEnumerable<Component>> BuildLocalFindComponents(string path)
			{
				if (path == "*")
				{
					return (GameObject o) => o.Components;
				}
				if (path == "**")
				{
					return (GameObject o) => o.AllComponents;
				}
				// A name wrapped in bars, like "|Light|", selects by type; the type is resolved
				// once, at compile time, and includes subclasses through IsAssignableFrom. "||" is
				// too short and falls through to name matching.
				if (path.Length > 2 && path[0] == '|' && path[path.Length - 1] == '|')
				{
					string typeName = path.Substring(1, path.Length - 2);
					Type type = ComponentAssemblies.GetComponentType(typeName);
					if (type == null)
					{
						// An unknown type name compiles to a selector that always returns no
						// components, rather than failing.
						return (GameObject o) => Enumerable.Empty<Component>();
					}
					return (GameObject o) => from c in o.Components
						where type.IsAssignableFrom(c.GetType())
						select c;
				}
				if (path.IndexOfAny(new char[2]
				{
					'*',
					'?'
				}) == -1)
				{
					return (GameObject o) => from c in o.Components
						where c.Name == path
						select c;
				}
				string pattern = Regex.Escape(path);
				pattern = pattern.Replace("\\*", ".*");
				pattern = pattern.Replace("\\?", ".{1}");
				Regex cachedRegex = new Regex("^" + pattern + "$");
				return (GameObject o) => from c in o.Components
					where cachedRegex.IsMatch(c.Name)
					select c;
			}

			private static Func<object, PropertyReference> BuildLocalFindProperty(IEnumerable<string> path)
			{
				return (object o) => PropertyReference.FromNames(o, path);
			}

			private static List<PathToken> SplitPropertyPath(string path)
			{
				if (slashRegex == null)
				{
					slashRegex = new Regex("(/+)", RegexOptions.Compiled);
					colonRegex = new Regex("(:)", RegexOptions.Compiled);
					dotRegex = new Regex("(\\.)", RegexOptions.Compiled);
				}
				// For "a/b:c.d" the parts are "^","a","/","b",":","c",".","d", giving tokens
				// (^,a)(/,b)(:,c)(.,d); only the last slash segment is split on colons, and only
				// the last colon segment on dots.
				string[] slashParts = slashRegex.Split(path);
				string[] colonParts = colonRegex.Split(slashParts.Last());
				string[] dotParts = dotRegex.Split(colonParts.Last());
				string[] parts = new string[1]
				{
					"^"
				}.Concat(slashParts.Take(slashParts.Length - 1)).Concat(colonParts.Take(colonParts.Length - 1)).Concat(dotParts)
					.ToArray();
				List<PathToken> list = new List<PathToken>();
				// Parts alternate delimiter and value, so each pair becomes one token.
				for (int i = 0; i < parts.Length / 2; i++)
				{
					list.Add(new PathToken(parts[i * 2][0], parts[i * 2 + 1]));
				}
				return list;
			}

			private static List<PathToken> SplitComponentPath(string path)
			{
				return SplitPropertyPath(path);
			}
		}

		/// <summary>
		/// Source and Target say where a compiled reading starts and what it ends at; only the
		/// selectors that reading needs are set, and the rest stay null.
		/// </summary>
		private struct CompiledPath
		{
			public PathObjectType Target;

			public PathObjectType Source;

			public List<Func<GameObject, IEnumerable<GameObject>>> GameObjectsSelectors;

			public Func<GameObject, IEnumerable<Component>> ComponentsSelector;

			public Func<object, PropertyReference> PropertySelector;
		}

		private List<CompiledPath> compiledPaths;
		public PathQuery(string path)
		{
			// All parsing and regex building happens here, once; the Find methods only apply the
			// stored selectors.
			compiledPaths = PathQueryCompiler.CompilePath(path).ToList();
		}

		public bool IsSupported(PathObjectType source, PathObjectType target)
		{
			return compiledPaths.Any((CompiledPath p) => IsSupported(p, source, target));
		}

		/// <summary>
		/// A component start accepts both component-rooted readings and object-rooted ones, since
		/// the latter can begin from the component's GameObject.
		/// </summary>
		private bool IsSupported(CompiledPath path, PathObjectType source, PathObjectType target)
		{
			if (source == PathObjectType.Object)
			{
				return path.Source == PathObjectType.Object && path.Target == target;
			}
			return source == PathObjectType.Component && path.Target == target;
		}

		private IEnumerable<CompiledPath> GetSupportedPaths(PathObjectType source, PathObjectType target)
		{
			IEnumerable<CompiledPath> result = from p in compiledPaths
				where IsSupported(p, source, target)
				select p;
			return result;
		}

		public IEnumerable<GameObject> FindObjects(GameObject fromObject)
		{
			List<CompiledPath> supportedPaths = GetSupportedPaths(PathObjectType.Object, PathObjectType.Object).ToList();
			if (supportedPaths.Count == 0)
			{
				throw new InvalidOperationException("This query can't find any object.");
			}
			// Only the first fitting reading is used; later readings are never tried, even if this
			// one finds nothing.
			CompiledPath compiledPath = supportedPaths.First();
			// The SelectMany chain is deferred, so the tree is walked each time the result is
			// enumerated, not when this method returns.
			IEnumerable<GameObject> objects = Enumerable.Repeat(fromObject, 1);
			foreach (Func<GameObject, IEnumerable<GameObject>> selector in compiledPath.GameObjectsSelectors)
			{
				objects = objects.SelectMany(selector);
			}
			return objects;
		}

		public IEnumerable<Component> FindComponents(GameObject fromObject)
		{
			List<CompiledPath> supportedPaths = GetSupportedPaths(PathObjectType.Object, PathObjectType.Component).ToList();
			if (supportedPaths.Count == 0)
			{
				throw new InvalidOperationException("This query can't find any component.");
			}
			CompiledPath compiledPath = supportedPaths.First();
			IEnumerable<GameObject> objects = Enumerable.Repeat(fromObject, 1);
			foreach (Func<GameObject, IEnumerable<GameObject>> selector in compiledPath.GameObjectsSelectors)
			{
				objects = objects.SelectMany(selector);
			}
			return objects.SelectMany(compiledPath.ComponentsSelector);
		}

		public IEnumerable<PropertyReference> FindProperties(GameObject fromGameObject)
		{
			List<CompiledPath> supportedPaths = GetSupportedPaths(PathObjectType.Object, PathObjectType.Property).ToList();
			if (supportedPaths.Count == 0)
			{
				throw new InvalidOperationException("This query can't find any component.");
			}
			IEnumerable<PropertyReference> properties = Enumerable.Empty<PropertyReference>();
			foreach (CompiledPath compiledPath in supportedPaths)
			{
				IEnumerable<GameObject> objects = Enumerable.Repeat(fromGameObject, 1);
				foreach (Func<GameObject, IEnumerable<GameObject>> selector in compiledPath.GameObjectsSelectors)
				{
					objects = objects.SelectMany(selector);
				}
				IEnumerable<object> source;
				if (compiledPath.ComponentsSelector != null)
				{
					source = objects.SelectMany(compiledPath.ComponentsSelector);
				}
				else
				{
					source = objects;
				}
				// References that PropertyReference.FromNames returns as null are dropped, so
				// readings that do not resolve contribute nothing.
				properties = source.Select(compiledPath.PropertySelector).Where((PropertyReference p) => p != null);
				// Any() runs the query once to test it, and the returned sequence runs it again
				// when enumerated; the first reading with a hit wins.
				if (properties.Any())
				{
					return properties;
				}
			}
			// When no reading finds anything, this is the empty query of the last reading tried.
			return properties;
		}

		public IEnumerable<PropertyReference> FindProperties(Component fromComponent)
		{
			List<CompiledPath> supportedPaths = GetSupportedPaths(PathObjectType.Component, PathObjectType.Property).ToList();
			if (supportedPaths.Count == 0)
			{
				throw new InvalidOperationException("This query can't find any component.");
			}
			IEnumerable<PropertyReference> properties = Enumerable.Empty<PropertyReference>();
			foreach (CompiledPath compiledPath in supportedPaths)
			{
				IEnumerable<object> source;
				if (compiledPath.Source == PathObjectType.Component)
				{
					// A component-rooted reading starts directly from the given component and has
					// no object or component selectors.
					source = Enumerable.Repeat(fromComponent, 1);
				}
				else
				{
					// Object-rooted readings start from the component's GameObject, so a path like
					// "./a.b" is relative to that object.
					IEnumerable<GameObject> objects = Enumerable.Repeat(fromComponent.GameObject, 1);
					foreach (Func<GameObject, IEnumerable<GameObject>> selector in compiledPath.GameObjectsSelectors)
					{
						objects = objects.SelectMany(selector);
					}
					if (compiledPath.ComponentsSelector != null)
					{
						source = objects.SelectMany(compiledPath.ComponentsSelector);
					}
					else
					{
						source = objects;
					}
				}
				properties = source.Select(compiledPath.PropertySelector).Where((PropertyReference p) => p != null);
				if (properties.Any())
				{
					return properties;
				}
			}
			return properties;
		}
	}
}
