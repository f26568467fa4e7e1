/*
 * Lets serialization pull a frame's commands and status from a queue, starting at a given frame.
 */
namespace BelviFen.Serialization { 
	internal interface ISerializableCmdQueue { 
		void PopulateCommands(CmdList cmds, int frame); 
		FrameStatus GetState(int frame); 
	} 

	internal struct SerializationCommandData { 
		public ISerializableCmdQueue cmdQueue; 
		public int startFrame; 
	} 

} 
