/*
 * An exception type with the three usual constructors, each passing its arguments straight to
 * Exception and adding no state.
 */
using System;

namespace Ixtarex.Engine
{
	public class GameParameterSelectorNotFoundException : Exception{
		public GameParameterSelectorNotFoundException() : base () { }
		public GameParameterSelectorNotFoundException(string message) : base(message) { }
		public GameParameterSelectorNotFoundException(string message, Exception inner) :  base(message, inner) { }
	}
}
