/*
 * Shared enums and a result struct used across the namespace for network role and connection
 * phase, serialization logging, debug packet noise and delivery QoS.
 */
using System;
using GGUtil;

namespace BelviFen { 

	public enum NetworkState { 
		None, 
		SinglePlayer,
		Host, 
		Connecting, 
		Client, 
		Disconnecting, 
	} 

	public enum SerializationLogMode { 
		None, 
		Serialization, 
		Deserialization, 
		Both, 
	} 

	public enum PacketDebugNoiseType { 
		Random, 
		Perlin, 
	} 

	/// <summary>
	/// Backed by byte with fixed values, so each QoS kind fits in a single byte.
	/// </summary>
	public enum NetQosType : byte { 
		Reliable = 0, 
		Unreliable = 1, 
		UnreliableOrdered = 2, 
	} 

	public struct NetConnectToResult { 
		public bool succeeded; 
	} 
} 
