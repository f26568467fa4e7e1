/*
 * Contract for UI code that starts loading a replay from a file path.
 */
using UnityEngine;

namespace BelviFen.Replay.UI { 
	public interface ILoadReplayFromFileHandler { 
		void StartLoadReplay(string replayPath); 
	} 
} 
