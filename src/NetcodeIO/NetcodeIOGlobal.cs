/*
 * Holds fixed size limits for the NetcodeIO layer, plus the outcomes a reliable receive can
 * report.
 */
namespace BelviFen.NetcodeIO { 
	internal static class NetcodeIOGlobal { 

		public const int PRIVATE_KEY_LENGTH = 32;

		public const int MAX_DATA_STREAM_SIZE = 16000; 

	} 

	public enum ReliableReceiveResult { 
		SendAsNormal, 
		ReceivingLargeData, 
		SendLargeData, 
		ClientProtocolError 
	} 

} 
