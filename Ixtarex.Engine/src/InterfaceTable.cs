/*
 * Builds, for each Type, the set of groups it belongs to: its interfaces, itself and its base
 * classes, and the root definitions of methods marked CachedOverride that override inherited ones.
 * Tables are cached per Type, and IsInGroup tests membership. Groups compare only by their private
 * key, so a type group and a method group never match each other.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace Ixtarex.Engine
{
  public struct InterfaceGroup
  {
    public class EqualityComparer : IEqualityComparer<InterfaceGroup>
    {
      public bool Equals(InterfaceGroup x, InterfaceGroup y)
      {
        // Only the key is compared; OverridedMethod and ImplementedType are ignored.
        return x.key == y.key;
      }
      public int GetHashCode(InterfaceGroup obj)
      {
        return obj.key.GetHashCode();
      }
    }

    public MethodInfo OverridedMethod;
    public Type ImplementedType;
    private object key;

    public static InterfaceGroup FromMethodInfo(MethodInfo methodInfo)
    {
      return new InterfaceGroup()
      {
        OverridedMethod = methodInfo,
        key = methodInfo
      };
    }

    public static InterfaceGroup FromType(Type type)
    {
      return new InterfaceGroup()
      {
        ImplementedType = type,
        key = type
      };
    }
  }

  public class InterfaceTable
  {
    private InterfaceTable(Type type)
    {
      Type = type;

      var interfaces = type.GetInterfaces().Select((i) =>
        {
					return InterfaceGroup.FromType(i);
        });
      groups = new HashSet<InterfaceGroup>(interfaces, new InterfaceGroup.EqualityComparer());

      // The type itself is included and object is excluded. For example, for B : A, this adds both
      // B and A.
      for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
      {
        groups.Add(InterfaceGroup.FromType(t));
      }

      foreach(var method in type.GetMethods())
      {
        var attr = method.GetCustomAttributes(typeof(CachedOverrideAttribute), true).Cast<CachedOverrideAttribute>().FirstOrDefault();
        // Only overrides qualify, meaning methods whose base definition is declared in another
        // type.
        if(attr != null && method.GetBaseDefinition().DeclaringType != method.DeclaringType)
        {
          groups.Add(InterfaceGroup.FromMethodInfo(GetBaseMethod(method)));
        }
    }
    }

    private MethodInfo GetBaseMethod(MethodInfo method)
    {
      // This walks the chain until GetBaseDefinition returns the method itself, so overrides at
      // any depth share the root's group key.
      while(method.GetBaseDefinition() != method)
          method = method.GetBaseDefinition();

      return method;
    }

    private HashSet<InterfaceGroup> groups;
    public Type Type { get; private set; }

    [PassCheckSum]
    public IEnumerable<InterfaceGroup> Groups
    {
      get
      {
        return groups;
      }
    }

    public bool IsInGroup(InterfaceGroup group)
    {
      return groups.Contains(group);
    }

    public static InterfaceTable FromComponent(Component component)
    {
      return FromType(component.GetType());
    }

    static Dictionary<Type, InterfaceTable> tables = new Dictionary<Type, InterfaceTable>();
    public static InterfaceTable FromType(Type type)
    {
      InterfaceTable tab;
      // The first request for a type builds its table, and later requests return that same
      // instance.
      if (!tables.TryGetValue(type, out tab))
      {
        tab = new InterfaceTable(type);
        tables.Add(type, tab);
      }
      return tab;
    }
  }
}
