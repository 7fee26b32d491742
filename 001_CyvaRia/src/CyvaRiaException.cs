/*
 * Exception type thrown by this library's own checks, with the standard constructors, including
 * the serialization constructor used when deserializing it.
 */
using System;
using System.Runtime.Serialization;

namespace CyvaRia
{
	[Serializable()]
	public class CyvaRiaException : Exception
	{
		public CyvaRiaException():base("Exception thrown in CyvaRia.BaseTools") { }
		public CyvaRiaException(string message) : base(message) { }
		public CyvaRiaException(string message, Exception innerException) : base(message, innerException) { }
		protected CyvaRiaException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
