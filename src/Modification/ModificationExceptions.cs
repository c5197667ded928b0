/*
 * Exception types for method edits, all derived from ModificationException, so callers can catch
 * every edit failure as one group. UnsupportedEditException derives from AbortedEditException, so
 * a handler for aborted edits also catches it; the others derive directly from the base. Each type
 * only forwards a message and an optional inner exception.
 */
using System;
using System.Linq.Expressions;

namespace AlreTro.Modification
{
	public abstract class ModificationException : Exception
	{
		protected ModificationException(string message) : base(message)
		{
		}
		
		protected ModificationException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
	
	public class AbortedEditException : ModificationException
	{
		public AbortedEditException(string message) : base(message)
		{
		}

		public AbortedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
	
	public class BadEditException : ModificationException
	{
		public BadEditException(string message) : base(message)
		{
		}

		public BadEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class UnsupportedEditException : AbortedEditException
	{
		public UnsupportedEditException(string message) : base(message)
		{
		}

		public UnsupportedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class NotImplementedEditException : ModificationException
	{
		public NotImplementedEditException(string message) : base(message)
		{
		}

		public NotImplementedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// This type is separate from NotImplementedEditException and not a subclass of it, so a catch
	/// for one does not catch the other.
	/// </summary>
	public class NonFatalNotImplementedEditException : ModificationException
	{
		public NonFatalNotImplementedEditException(string message) : base(message)
		{
		}

		public NonFatalNotImplementedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
