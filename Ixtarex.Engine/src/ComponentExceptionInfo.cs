/*
 * Describes a component failure: the component, held through a VolatileReference, along with its
 * type, the event type and the exception. GameObject starts as null.
 */
using System;

namespace Ixtarex.Engine
{
  public struct ComponentExceptionInfo
  {
    public GameObject GameObject;
		public VolatileReference<Component> Component;
    public Type ComponentType;
    public ComponentEventType FailType;
    public Exception Exception;


    public ComponentExceptionInfo(Component component, ComponentEventType failType, Exception exception)
		{
      GameObject = null;
			Component = new VolatileReference<Component>(component);
      ComponentType = component.GetType();
      FailType = failType;      
      Exception = exception;
    }
  }
}
