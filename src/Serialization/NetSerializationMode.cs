/*
 * Selects whether net serialization works at bit or byte granularity.
 */
using System;

namespace BelviFen.Serialization { 

	public enum NetSerializationMode { 
		Bit, 
		Byte, 
	} 

} 
