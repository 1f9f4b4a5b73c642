/*
 * Exception for graphics failures, with the usual constructor set, including the serialization
 * constructor that a [Serializable] exception needs.
 */
using System;
using System.Runtime.Serialization;

namespace Ixtarex.Engine
{
	[Serializable]
	public class GraphicsException : Exception
	{
		public GraphicsException()
		{
		}

		public GraphicsException(string message) : base(message)
		{
		}

		public GraphicsException(string message, Exception inner) : base(message, inner)
		{
		}

		protected GraphicsException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
