/*
 * Exception type that adds no data of its own and passes any message and inner exception to the
 * base class.
 */
using System;

namespace Game
{
	public class RewardException : Exception
	{
		public RewardException()
		{
		}

		public RewardException(string message) : base(message)
		{
		}

		public RewardException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
