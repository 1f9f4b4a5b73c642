/*
 * Finds component types in the executing assembly and in a Game.dll next to it, and creates
 * component instances. The game assembly is loaded lazily, first by name and otherwise from the
 * bytes of the DLL plus its PDB when present. ReloadGameAssembly drops that assembly and the name
 * cache, then raises GameAssemblyReloaded, so the next access loads the assembly again. Instance
 * creation skips types that do not belong in headless or non-editor runs, and exposes the owning
 * game object on a shared stack while the constructor runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	public static class ComponentAssemblies
	{
		static Assembly gameAssembly = null;
		/// <summary>
		/// Maps short names to resolved types, including null for names that could not be resolved.
		/// </summary>
		static Dictionary<string, Type> componentTypesCache = new Dictionary<string, Type> ();
		static List<Component> allComponents = new List<Component> ();

		public static string GameAssemblyFullPath {
			get {
				string parentDirectory = Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location);
				return Path.Combine (parentDirectory, "Game.dll");
			}
		}

		public static Assembly GameAssembly {
			get {
				if (gameAssembly == null) {
				    // A failed load by name is ignored, and the file-based load below is tried
				    // instead.
				    try { gameAssembly = AppDomain.CurrentDomain.Load ("Game"); } catch {}
                    if (gameAssembly != null)
                        return gameAssembly;

                    if (!File.Exists(GameAssemblyFullPath))
					    return null;

				    byte[] dllData = null;
				    // A single Read call fills the buffer; the length cast to int limits the file
				    // size.
				    using (FileStream dllFile = new FileStream (GameAssemblyFullPath, FileMode.Open)) {
					    dllData = new byte[(int)dllFile.Length];
					    dllFile.Read (dllData, 0, dllData.Length);
				    }

				    byte[] pdbData = null;
				    {
					    string pdbPath = Path.ChangeExtension (GameAssemblyFullPath, ".pdb");
					    if (File.Exists (GameAssemblyFullPath) && File.Exists (pdbPath)) {
						    using (FileStream pdbFile = new FileStream (pdbPath, FileMode.Open)) {
							    pdbData = new byte[(int)pdbFile.Length];
							    pdbFile.Read (pdbData, 0, pdbData.Length);
						    }
					    }
				    }

				    // The PDB bytes are null when no PDB exists beside the DLL.
				    gameAssembly = AppDomain.CurrentDomain.Load (dllData, pdbData);
                }

				return gameAssembly;
			}
		}

		public static IEnumerable<Assembly> Assemblies {
			get {
				yield return Assembly.GetExecutingAssembly ();
				// The game assembly is skipped when none could be found.
				Assembly game = GameAssembly;
				if (game != null)
					yield return game;
			}
		}

		public static IEnumerable<Type> ComponentTypes {
			get {
				return Assemblies
					.SelectMany (X => X.GetTypes ())
					.Where (X => !(X.IsAbstract) && X.InheritsFrom (typeof(Component)));
			}
		}

		public static Type GetComponentType (string typeName)
		{
			Type cachedType;
			if (componentTypesCache.TryGetValue (typeName, out cachedType))
				return cachedType;

			// For "Foo" this tries Ixtarex.Engine.Foo, then Ixtarex.Foo, then Foo, and only then
			// Game.Foo and Foo inside the game assembly.
			Type result = Type.GetType ("Ixtarex.Engine." + typeName);
			if (result == null)
				result = Type.GetType ("Ixtarex." + typeName);
			if (result == null)
				result = Type.GetType (typeName);
			if (result == null && GameAssembly != null) {
				result = GameAssembly.GetType ("Game." + typeName);
				if (result == null)
					result = GameAssembly.GetType (typeName);
			}

			// A failed lookup is cached as null, so it is not retried until ReloadGameAssembly
			// clears the cache.
			componentTypesCache [typeName] = result;
			return result;
		}

		public static bool IsGameSpecific (Type type)
		{
			return type.Assembly == GameAssembly;
		}

		internal static Component CreateInstance (GameObject gameObject, Type type, bool headless, object[] args)
		{
			if (headless) {
				// In headless mode a type is created only when it carries this attribute with Keep
				// set to true.
				KeepInHeadlessModeAttribute keepAttribute = type.
					GetCustomAttributes (true).
					OfType<KeepInHeadlessModeAttribute> ().
					FirstOrDefault ();
				bool keep = false;
				if (keepAttribute != null)
					keep = keepAttribute.Keep;
				if (!keep)
					return null;
			}

			if (!MainLoop.IsEditor) {
				EditorOnlyAttribute editorOnlyAttribute = type.
					GetCustomAttributes (true).
					OfType<EditorOnlyAttribute> ().
					FirstOrDefault ();
				if (editorOnlyAttribute != null)
					return null;
			}

			Component result = null;
			// The owner is popped in finally, so a throwing constructor does not leave it on the
			// shared stack.
			Component.ConstructorOwnerStack.Push (gameObject);
			try {
				result = SuperActivator.CreateInstance (type, args) as Component;
			} finally {
				Component.ConstructorOwnerStack.Pop ();
			}
			return result;
		}

		public static event EventHandler GameAssemblyReloaded;

		public static void ReloadGameAssembly ()
		{
			gameAssembly = null;
			componentTypesCache.Clear ();
			if (GameAssemblyReloaded != null)
				GameAssemblyReloaded (null, EventArgs.Empty);
		}

		/// <summary>
		/// Calls to this method are removed at compile time unless ENGINE_EDITABLE is defined.
		/// </summary>
		[System.Diagnostics.Conditional ("ENGINE_EDITABLE")]
		internal static void RegisterComponent (Component component)
		{
			if (component == null)
				return;
			allComponents.Add (component);
		}

		[System.Diagnostics.Conditional ("ENGINE_EDITABLE")]
		internal static void UnregisterComponent (Component component)
		{
			allComponents.Remove (component);
		}
	}
}
