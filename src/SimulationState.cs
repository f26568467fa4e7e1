/*
 * Enumerates the simulation's lifecycle phases and the reasons it can be paused.
 */
using GGUtil;

namespace BelviFen { 
	public enum SimulationState { 
		NotRunning, 
		LoadingWorld, 
		CatchingUp, 
		Running, 
	} 

	public enum PauseType { 
		None, 
		CommandsNotReady, 
		SimulationTooFar, 
		ClientJoining, 
	} 
} 
