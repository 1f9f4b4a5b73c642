/*
 * Computes a scene checksum over the game objects and components whose type carries
 * KeepInHeadlessMode with Keep set. Calculate hashes each game object's world position, then walks
 * each component's public properties by reflection, hashing leaf values as text. Every hash is MD5
 * of ASCII text cut down to an int, and the per-item ints are joined as decimal text and hashed
 * again into TotalHashCode. The nested debugger can mirror everything hashed as a JSON tree, which
 * DiffJson compares. Calculate rebuilds all shared state, including the visited dictionaries and
 * level counter, on each call.
 */
using System;
using System.Linq;
using Ixtarex.Logs;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using Ixtarex;

namespace Ixtarex.Engine
{
	[KeepInHeadlessMode(true)]
	[Component("Network/Scene Checksum", false)]
	public class SceneCheckSumComponent : Component
	{
		/// <summary>
		/// PassCheckSum keeps these flags, and Debugger below, out of the walk when this component
		/// checksums itself.
		/// </summary>
		[PassCheckSum]
		public bool EnableCheckSum { get; set; }
		[PassCheckSum]
		public bool EnableDiffCheckSum { get; set; }

		/// <summary>
		/// Builds the JSON record of a checksum run. While Activated is false every Create method
		/// returns null and SetDebuggerValue does nothing, so the tree building in the walk turns
		/// into no-ops.
		/// </summary>
		public class SceneCheckSumDebugger
		{
			public bool Activated { get; set; }
			
			[PassCheckSum]
			[DoNotSerialize]
			public JsonValue Root { get; set; }
			
			public SceneCheckSumDebugger()
			{
				Activated = true;
				
				Reset();
			}
			
			public void Reset()
			{
				Root = null;
			}
			
			public string GetResult()
			{
				if (Root == null)
				{
					return "";
				}
				return Root.ToString();
			}
			
			public string GetPrettyResult()
			{
				if (Root == null)
				{
					return "";
				}
				return Root.ToPrettyString();
			}
			
			public JsonValue CreateDebuggerValue(object value)
			{
				if (!Activated)
				{
					return null;
				}
				
				return new JsonValue(value);
			}
			
			public JsonValue CreateDebuggerObject()
			{
				if (!Activated)
				{
					return null;
				}
				
				return new JsonValue(new Dictionary<string,object>());
			}
			
			public JsonValue CreateDebuggerArray()
			{
				if (!Activated)
				{
					return null;
				}
				
				return new JsonValue(new object[0]);
			}
			
			public void SetDebuggerValue(JsonValue parent, string field, JsonValue value)
			{
				if (Activated)
				{
					if (parent == null)
					{
						throw new NullReferenceException();
					}
					
					parent[field] = value;
				}
			}
		}
		
		[PassCheckSum]
		public SceneCheckSumDebugger Debugger { get; set; }
		
		/// <summary>
		/// Reset zeroes this before every walk, so when this component hashes its own properties
		/// the value read is 0 on every run.
		/// </summary>
		[DoNotSerialize]
		public int TotalHashCode { get; private set; }
		
		private IEnumerable<Component> headlessComponents
		{
			get 
			{
				foreach (var component in Scene.Root.AllComponents)
				{
					// Inherited attributes count too; an attribute with Keep set to false excludes
					// the component.
					var keepInHeadlessMode = component.GetType().GetCustomAttributes(true).OfType<KeepInHeadlessModeAttribute>().FirstOrDefault();
					if (keepInHeadlessMode != null && keepInHeadlessMode.Keep)
					{
						yield return component;
					}
				}
			}
		}
		
		private IEnumerable<GameObject> headlessGameObjects
		{
			get
			{
				// Distinct keeps a game object shared by several such components from being listed
				// twice.
				return headlessComponents.SelectMany((component) => component.Parents).Distinct();
			}
		}
		
		public SceneCheckSumComponent()
		{
			
			// Debugger must exist before Reset runs, since Reset resets it.
			Debugger = new SceneCheckSumDebugger();
			EnableCheckSum = false;
			Reset();
		}
		
		public override void OnStart ()
		{
			base.OnStart ();
			
			Scene.LoadingScene += new EventHandler(Scene_LoadingScene);
		}
		
		public override void OnStop ()
		{
			base.OnStop ();
			
			Scene.LoadingScene -= new EventHandler(Scene_LoadingScene);
		}
		
		void Scene_LoadingScene (object sender, EventArgs e)
		{
			// Any scene load switches checksumming off; it stays off until EnableCheckSum is set
			// again.
			EnableCheckSum = false;
		}
		
		private void Reset ()
		{
			allHashcodesList = new List<int>();
			gameObjectsHashCode = new Dictionary<GameObject, int>();
			componentsHashCode = new Dictionary<Component, int>();
			currentObjectLevel = 0;
			currentFirstLevelObject = 0;
			TotalHashCode = 0;
			
			Debugger.Reset();
			// A fresh MD5 instance for each run; every hash of the run goes through it.
			md5Gen =  MD5.Create();
			currentComponentHashCodes = new List<int>();
		}
		
		private List<int> allHashcodesList;
		private Dictionary<GameObject, int> gameObjectsHashCode;
		private Dictionary<Component, int> componentsHashCode;
		private int currentObjectLevel;
		private int currentFirstLevelObject;
		
		private MD5 md5Gen;//md5 instance
		private List<int> currentComponentHashCodes;
		
		public int Calculate(bool useDebugger)
		{
			var previousDebugValue = Debugger.Activated;
			
			Debugger.Activated = useDebugger;
			
			Reset();
			// Null when the debugger is inactive, which the Add calls below test for.
			Debugger.Root = Debugger.CreateDebuggerArray();
			
			//Parse first gameObjects
			foreach (var go in headlessGameObjects)
			{
				JsonValue json;
				CalculateHashCodeFromType(go, out json);
				// Game objects of excluded types get no entry, and ones that cannot be checksummed
				// store 0; neither adds a hash.
				if (gameObjectsHashCode.ContainsKey(go) && gameObjectsHashCode[go] != 0)
				{
					int hashcode = gameObjectsHashCode[go];
					
					// debugOnly: the hash is written into the JSON only, not fed back into the
					// component hash list.
					SetHashCode("Hashcode", (object)hashcode, json, true);
					allHashcodesList.Add(hashcode);
					
					if (Debugger.Root != null && json != null)
					{
						Debugger.Root.Add(json);
					}
				}
			}
			
			//Parse then mandatory components
			foreach (var component in headlessComponents)
			{
				var componentHashcode = new StringBuilder();
				// Collects the leaf hashes of this one component; SetHashCode appends to it during
				// the walk.
				currentComponentHashCodes.Clear();
				
				JsonValue json;
				CalculateHashCodeFromType(component, out json);
				
				// Empty when the component was skipped: an excluded type, already hashed, or on a
				// game object with an UnsynchronizableComponent. A walked component always has at
				// least its _ObjectType hash.
				if (currentComponentHashCodes.Count > 0)
				{
					foreach (int i in currentComponentHashCodes)
					{
						if (i != 0)
						{
							componentHashcode.Append(i);
						}
					}
					
					// Nonzero leaf hashes are joined as decimal text, e.g. 12 and -7 give "12-7",
					// and hashed again into one value.
					int hashcode = CreateHashCode(componentHashcode.ToString());
					componentsHashCode[component] = hashcode;
					
					SetHashCode("Hashcode", (object)hashcode, json, true);
					allHashcodesList.Add(hashcode);
					
					if (Debugger.Root != null && json != null)
					{
						Debugger.Root.Add(json);
					}
				}
			}
			
			//compute final hashcode
			var str = new StringBuilder();
			// Game object hashes come first, then component hashes, each in the enumeration order
			// of AllComponents, so a different order gives a different total.
			foreach (int i in allHashcodesList)
			{
				str.Append(i);
			}
			TotalHashCode = CreateHashCode(str.ToString());
			
			//Save debugger
			var debugObject = Debugger.CreateDebuggerObject();
			if (debugObject != null)
			{
				// The frame id goes into the debug output only, after the total is already
				// computed.
				debugObject["FrameId"] = new JsonValue(Scene.Commander.FrameId.ToString());
				Debugger.Root.Add(debugObject);
			}
			
			Debugger.Activated = previousDebugValue;
			
			//return final hashcode
			return TotalHashCode;
		}
		
		private void CalculateHashCodeComponent(Component componenttoCalculate, out JsonValue json)
		{
			json = null;
			
			// Level 0 means a component reached from Calculate; components found inside properties
			// at deeper levels are skipped. The 0 stored first marks it visited so it is hashed
			// only once.
			if (currentObjectLevel == 0 && !componentsHashCode.ContainsKey(componenttoCalculate))
			{
				componentsHashCode[componenttoCalculate] = 0;
				
				if (CanCheckSum(componenttoCalculate.GameObject))
				{
					json = Debugger.CreateDebuggerObject();
					CalculateHashCodeObjectFromProperties(componenttoCalculate, out json);
					
					if (json != null)
					{
						json["GameObject"] = new JsonValue(componenttoCalculate.GameObject.Name);
					}
				}
			}
		}
		
		private void CalculateHashCodeGameObject(GameObject objectToCalculate, out JsonValue json)
		{
			json = null;
			
			if (currentObjectLevel == 0 && !gameObjectsHashCode.ContainsKey(objectToCalculate))
			{
				if (CanCheckSum(objectToCalculate))
				{
					json = Debugger.CreateDebuggerObject();
					
					// The hashed position text uses the invariant culture, so regional number
					// formats do not change the hash.
					var strPos = objectToCalculate.WorldPosition.X.ToString(CultureInfo.InvariantCulture) + "," + 
								objectToCalculate.WorldPosition.Y.ToString(CultureInfo.InvariantCulture) + "," + 
								objectToCalculate.WorldPosition.Z.ToString(CultureInfo.InvariantCulture);
					
					// Rotation, name and parent go only into the debug JSON; the hash below is
					// built from the position text alone.
					var strRot = objectToCalculate.WorldRotation.X.ToString() + "," + 
								objectToCalculate.WorldRotation.Y.ToString() + "," + 
								objectToCalculate.WorldRotation.Z.ToString() + "," + 
								objectToCalculate.WorldRotation.W.ToString();
					
					var str = "(" + strPos + ") (" + strRot + ")";
					
					Debugger.SetDebuggerValue (json, "Name", Debugger.CreateDebuggerValue(objectToCalculate == Scene.Root ? "Root" : objectToCalculate.Name));
					Debugger.SetDebuggerValue (json, "Transforms", Debugger.CreateDebuggerValue(str));
					
					if (objectToCalculate.Parent != null && objectToCalculate.Parent != Scene.Root)
					{
						Debugger.SetDebuggerValue (json, "Parent", Debugger.CreateDebuggerValue(objectToCalculate.Parent.Name));
					}
					else if (objectToCalculate.Parent == null)
					{
						Debugger.SetDebuggerValue (json, "Parent", Debugger.CreateDebuggerValue("null"));
					}
					else if (objectToCalculate.Parent == Scene.Root)
					{
						Debugger.SetDebuggerValue (json, "Parent", Debugger.CreateDebuggerValue("Root"));
					}
					
					// E.g. a position of 1.5, 0, -2 is hashed as the text "1.5,0,-2".
					int res = CreateHashCode (strPos);
					gameObjectsHashCode[objectToCalculate] = res;
					return;
				}
				// A stored 0 marks a game object that cannot be checksummed; Calculate skips zero
				// entries.
				gameObjectsHashCode[objectToCalculate] = 0;
			}
		}
		
		private void CalculateHashCodeFromType(object objectToCalculate, out JsonValue json)
		{
			json = null;
			if (objectToCalculate == null) return;
			
			Type ObjectType = objectToCalculate.GetType();
			Type gameObjectType = typeof(GameObject);
			Type stringType = typeof(string);
			Type componentType = typeof(Component);
			
			// Objects of these types, or of types derived from them, are skipped entirely and add
			// no hash.
			var commandsAndRootOnly = new List<Type> { 
				typeof(TemplateInstance),
				typeof(Template),
				typeof(Scene),
				typeof(MeshComponent),
				typeof(CommanderComponent),
				typeof(NetworkComponent),
				typeof(SynchronizationComponent),
				typeof(RoomClientComponent)
			};
			
			// Strings are tested before the enumerable branch, which would otherwise walk them
			// character by character.
			if (ObjectType.Equals(stringType) || ObjectType.IsSubclassOf(stringType))
			{
				json = Debugger.CreateDebuggerObject();
			    SetHashCode( ObjectType.ToString(), (string)objectToCalculate, json);
				return;
			}
			
			if (commandsAndRootOnly.FirstOrDefault( (Type X) => X.Equals(ObjectType) || ObjectType.IsSubclassOf(X) ) != null)
			{
				return;
			}
			
			//GameObjects
			if (ObjectType.IsSubclassOf(gameObjectType) || ObjectType.Equals(gameObjectType))
			{
			    // Game objects and components are hashed only at level 0, so ones held in
			    // properties contribute nothing.
			    CalculateHashCodeGameObject((GameObject)objectToCalculate, out json);
			}
			//Components
			else if (ObjectType.IsSubclassOf(componentType) || ObjectType.Equals(componentType))
			{
				CalculateHashCodeComponent((Component)objectToCalculate, out json);
			}
			//Arrays
			else if (ObjectType.IsArray)
			{
				var objectAsArray = (Array)objectToCalculate;
				json = Debugger.CreateDebuggerObject();
				  
				// The array's type name, e.g. "System.Int32[]", is hashed, then each element in
				// index order.
				SetHashCode("ArrayType", ObjectType, json);
					
				var arrayJson = Debugger.CreateDebuggerArray();
				for (int i = 0; i < objectAsArray.Length; ++i)
			    {
					JsonValue subJson;
					CalculateHashCodeFromType(objectAsArray.GetValue(i), out subJson);
					
					if (subJson != null)
						arrayJson.Add(subJson);
				}
				if (json != null)
					json["Elements"] = arrayJson;
			}
			//Lists or enumerables
			else if (ObjectType.GetInterfaces().Contains(typeof(System.Collections.IEnumerable)))
			{
				var objectAsEnumerable = (System.Collections.IEnumerable)objectToCalculate;
				var enumerator = objectAsEnumerable.GetEnumerator();
				// Unlike arrays, only the elements are hashed, not the collection's type.
				json = Debugger.CreateDebuggerArray();
				while (enumerator.MoveNext())
				{
					JsonValue subJson;
					CalculateHashCodeFromType(enumerator.Current, out subJson);
					if (subJson != null && json != null)
						json.Add(subJson);
				}
			}
			else if (ObjectType.Equals(typeof(System.DateTime)))
			{
				json = Debugger.CreateDebuggerObject();
				
				var dateTime = (System.DateTime)objectToCalculate;
				// Dates and spans are hashed by tick count, e.g. one second as "10000000", before
				// the general value-type branch could format them as text.
				SetHashCode(ObjectType.ToString(), (object)dateTime.Ticks, json);
			}
			else if (ObjectType.Equals(typeof(System.TimeSpan)))
			{
				json = Debugger.CreateDebuggerObject();
				
				var span = (System.TimeSpan)objectToCalculate;
				SetHashCode(ObjectType.ToString(), (object)span.Ticks, json);
			}
			//Enums, primitives or value types
			else if (ObjectType.IsValueType || ObjectType.IsPrimitive || ObjectType.IsEnum || ObjectType == null || ObjectType.Namespace.StartsWith("System"))
			{
				json = Debugger.CreateDebuggerObject();
				
				// Primitives reach SetHashCode as values and are formatted there with the
				// invariant culture; other value types, enums and System types are hashed from
				// their own ToString, e.g. an enum by its member name.
				object valueToCalculate = ((ObjectType != null && ObjectType.IsPrimitive)? //is primitive
											objectToCalculate : //compute as primitive
											objectToCalculate.ToString()); //compute as string
				
				var type = ObjectType.ToString();
				if (ObjectType.Equals(typeof(System.Type).GetType())) type = "Type";
				
				SetHashCode(type , valueToCalculate, json);
			}	
			else //all the rest
			{
				CalculateHashCodeObjectFromProperties(objectToCalculate, out json);
			}
		}
		
		private void CalculateHashCodeObjectFromProperties(object objectToCalculate, out JsonValue json)
		{
			json = Debugger.CreateDebuggerObject();
			
			// The runtime type name is always the object's first hash, so objects with equal
			// property values but different types still differ.
			SetHashCode( "_ObjectType", objectToCalculate.GetType().ToString(), json);
			
			// Raising the level makes nested game objects and components skip hashing until
			// EndLevel.
			StartLevel();
			
			foreach (var prop in objectToCalculate.GetType().GetProperties())
			{
				var paramList = prop.GetIndexParameters();
				var getMethod = prop.GetGetMethod();
				var passCheckSum = prop.GetCustomAttributes(true).OfType<PassCheckSumAttribute>().FirstOrDefault(); 
				
				JsonValue propertyJson = null;
					                        
				// Properties without a getter or marked PassCheckSum get a null entry in the debug
				// JSON and no hash.
				if (getMethod != null && passCheckSum == null)
				{
					if (paramList.Length == 0) //not an indexer
					{
						//get value
						var value = prop.GetValue(objectToCalculate);
					
						//parse value
						CalculateHashCodeFromType(value, out propertyJson);
					}
					else //it's an indexer...
					{
						propertyJson = Debugger.CreateDebuggerArray();
						// Reads an indexer taking one int at each index of the object's contents; other
						// indexers, and objects that are not collections, give no entries.
						var contents = paramList.Length == 1 && paramList[0].ParameterType == typeof(int) ? objectToCalculate as System.Collections.ICollection : null;
						// Objects reaching here from the general branch cannot be collections,
						// since any ICollection takes the enumerable branch first, so entries come
						// from components implementing it; e.g. Count 3 reads indexes 0 to 2.
						for (int i = 0; i < (contents != null ? contents.Count : 0); ++i)
						{
							JsonValue subJson = null;
							
							//...get all values manually
							var value = prop.GetValue(objectToCalculate, new object[] { i } );
							
							//parse value
							CalculateHashCodeFromType(value, out subJson);
							
							if (propertyJson != null)
								propertyJson.Add(subJson);
						}
					}
				}
				
				//add it to json
				Debugger.SetDebuggerValue(json, prop.Name, propertyJson);
			}
			
			EndLevel();
		}
		
		private bool CanCheckSum(GameObject go)
		{
			// A game object with an UnsynchronizableComponent is excluded, along with all of its
			// components.
			if (go.GetComponent<UnsynchronizableComponent>() == null)
			{
				return true;
			}
			return false;
		}
		
	    private void SetHashCode (string debugKey, object valueToHash, JsonValue json, bool debugOnly = false)
	    {
			// Null property values never reach this, since CalculateHashCodeFromType returns early
			// on null. Numbers use the invariant culture, so regional formats do not change the hash.
			var hashcodeString = Convert.ToString(valueToHash, CultureInfo.InvariantCulture);
			// The debug entry below stores this text, not the hash, so diffs show readable values.
			var hashCode = CreateHashCode(hashcodeString);
			
			if (!debugOnly)
	        	currentComponentHashCodes.Add(hashCode);
	        Debugger.SetDebuggerValue(json, debugKey, Debugger.CreateDebuggerValue(hashcodeString));
	        
	        if (currentObjectLevel == 0)
		        currentFirstLevelObject++;
	    }

	    //Compute the MD5 hash code for an entire string (ascii)
	    private int CreateHashCode (string valueToHash)
	    {
	        // Characters outside ASCII are encoded as '?', so texts differing only in such
	        // characters hash alike.
	        var data = System.Text.Encoding.ASCII.GetBytes (valueToHash);
	        byte[] md5hash;
	        md5hash = md5Gen.ComputeHash (data);
	        // Only the first four of the 16 digest bytes are kept, read in the machine's byte
	        // order.
	        return System.BitConverter.ToInt32 (md5hash, 0);
	    }
		
		private void StartLevel ()
		{
			currentObjectLevel++;
		}
		
		private void EndLevel ()
		{
			currentObjectLevel--;
		}
		
		public void Diff(string client, string server)
		{
			if (!EnableDiffCheckSum) return;
			
			var results = DiffJson(client, server);
			
			// The diff goes to a file named DiffCheckSum in the current working directory,
			// replacing any earlier one.
			System.IO.File.WriteAllText("DiffCheckSum", results.ToPrettyString());
		}
	
		public JsonValue DiffJson (string client, string server)
		{
			var jsonClient = JsonValue.FromJSONString(client);
			var jsonServer = JsonValue.FromJSONString(server);
			
			return DiffJSON(jsonClient, jsonServer);
		}
		
		private JsonValue DiffJSON (JsonValue client, JsonValue server)
		{
			// Returns null for equal values, which the callers below use to drop unchanged parts.
			if (!client.Equals(server))
			{
				if (client.IsArray() && server.IsArray())
				{
					var output = new JsonValue(new object[] {});
					
					// Common indexes are compared pairwise and equal ones dropped, so positions in
					// the output need not match positions in the input.
					for (int i = 0; i < Math.Min(client.Count(), server.Count()); ++i)
					{
						var previous = DiffJSON(client[i], server[i]);
						if (previous != null)
						{
							output.Add(previous);
						}
					}
					
					// Each extra element is passed as the first argument against an empty value,
					// so it shows up whole in a client/server pair.
					for (int i = Math.Min(client.Count(), server.Count()); i < client.Count(); ++i)
					{
						output.Add(DiffJSON(client[i], new JsonValue()));
					}
					
					for (int i = Math.Min(client.Count(), server.Count()); i < server.Count(); ++i)
					{
						output.Add(DiffJSON(server[i], new JsonValue()));
					}
					
					return output;
				}
				else if (client.IsObject() && server.IsObject())
				{
					var output = new JsonValue(new Dictionary<string, object>());
					
					// Keys present on either side are compared.
					var keys = client.GetValue<Dictionary<string, object>>("").Keys.Union(server.GetValue<Dictionary<string, object>>("").Keys);
					foreach (var key in keys)
					{
						var diff = DiffJSON(client[key], server[key]);
						if (diff != null)
						{
							output[key] = diff;
						}
					}
					
					// When anything differs, the client's type name is copied in so the diff shows
					// which type changed.
					if (output.Count() > 0 && keys.Contains("_ObjectType"))
					{
						output["_ObjectType"] = client["_ObjectType"];
					}
					
					return output;
				}
				else {
					if (!client.Equals(server))
					{
						// Leaves, and pairs of different kinds such as an array against an object,
						// are reported as a client/server pair.
						var output = new JsonValue(new Dictionary<string, object>());
						output["client"] = client;
						output["server"] = server;
						
						return output;
					}
				}
			}
			
			return null;
		}
	}
}
