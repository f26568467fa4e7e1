/*
 * Steps a lockstep simulation that trails the local command frame by the input buffer size, moving
 * from LoadingWorld to CatchingUp to Running through LoadingWorld, WorldLoaded and
 * StartSimulation. FrameReceived stores each frame's received commands; while loading or catching
 * up it also copies them into a pre-start list that CatchUpFrame replays in frame order. Update
 * only reads the pause flags, which UpdatePausedState sets and clears, so the latter must run
 * first for a tick's pauses to apply. Registered callbacks do the actual command generation,
 * simulation, rollback and prediction, and the frame property tells them which frame they are
 * acting on.
 */
using System;
using System.Collections.Generic;
using BelviFen.NetDebug;
using UnityEngine;

namespace BelviFen
{
	internal class NetworkSimulationManager
	{
		private SimulationState _simulationState;

		private int _simulationFrame = ABOUT_TO_START_FRAME;
		private int _commandFrame;
		/// <summary>
		/// Value reported by frame: set to the command frame or a predicted frame while the
		/// matching callback runs, then set back to the simulation frame.
		/// </summary>
		private int _exposedFrame;
		private bool _pausedCommandsNotReady;
		private bool _pausedSimulationTooFar;
		private bool _pausedForClientJoin;
		/// <summary>
		/// Counts consecutive paused ticks; PauseSimulation zeroes it on entering a pause and
		/// UpdatePausedState then adds one, so the first paused tick reads 1.
		/// </summary>
		private int _framesPaused;

		private NetCommands _frameCommands;
		private NetCommands _predictedCommands;
		private NetworkSettings _settings;
		private Action<CmdList> _simulationUpdate;
		private Action _commandUpdate;
		private Action _rollback;
		private Action<CmdList> _predictAhead;

		private NetTracer.LocalTracer _tracer = new NetTracer.LocalTracer("Simulation");

		// Load Catchup
		private List<FrameCommandData> _preStartCmds = new List<FrameCommandData>();
		/// <summary>
		/// Frame the loaded world was at, clamped to -1; pre-start entry i holds the commands of
		/// frame _loadedWorldFrame + i + 1.
		/// </summary>
		private int _loadedWorldFrame;
		/// <summary>
		/// Highest pre-start index for which it and every lower index are filled; -1 means frame
		/// _loadedWorldFrame + 1 has not arrived yet.
		/// </summary>
		private int _latestPreStartReadyIndex = -1;
		private int _inputBufferSize;
		private const int ABOUT_TO_START_FRAME = -1;

		public SimulationState state { get { return _simulationState; } }
		public bool isPaused { get { return _pausedCommandsNotReady || _pausedSimulationTooFar || _pausedForClientJoin; } }
		public bool pausedForClientJoin { get { return _pausedForClientJoin; } }
		public int simulationFrame { get { return _simulationFrame; } }
		public int commandFrame { get { return _commandFrame; } }
		public int frame { get { return _exposedFrame; } }
		public int framesPaused { get { return _framesPaused; } }
		public int nextSimulationFrame { get { return _simulationFrame + 1; } }
		public int inputBufferSize { get { return _inputBufferSize; } }
		public NetCommands commands { get { return _frameCommands; } }

		public NetworkSimulationManager(NetworkSettings settings)
		{
			_settings = settings;
			_inputBufferSize = _settings.startInputBuffer;
			_frameCommands = new NetCommands(settings.maxInputBuffer + 1);
			_predictedCommands = new NetCommands(settings.maxInputBuffer + 1);

			_commandFrame = ABOUT_TO_START_FRAME;
			// The simulation starts a full input buffer below the commands: with startInputBuffer
			// 4 it begins at -5 while commands begin at -1, and Update keeps that gap of 4.
			_simulationFrame = ABOUT_TO_START_FRAME - _inputBufferSize;
			_exposedFrame = ABOUT_TO_START_FRAME;
		}

		public void LoadingWorld(int loadedWorldFrame, int startingCommandFrame)
		{
			_simulationState = SimulationState.LoadingWorld;
			_commandFrame = startingCommandFrame;
			_simulationFrame = loadedWorldFrame;
			// Frames below 0 have no commands, so the pre-start list always begins at frame 0 or
			// later.
			_loadedWorldFrame = Mathf.Max(loadedWorldFrame, -1);

			if (loadedWorldFrame >= 0)
			{
				// Moves the received-commands store past the frames already baked into the loaded
				// world.
				_frameCommands.FastForwardCommands(loadedWorldFrame);
			}
		}

		public void WorldLoaded()
		{
			_simulationState = SimulationState.CatchingUp;
		}

		public void StartSimulation()
		{
			_simulationState = SimulationState.Running;
			var count = _preStartCmds.Count;
			for (var x = 0; x < count; x++)
			{
				if (_preStartCmds[x].commands != null)
				{
					// Placeholder entries added for gaps carry no list, so only received frames
					// hand one back to the pool.
					NetObjectPool<CmdList>.Release(_preStartCmds[x].commands);
				}
			}
			_preStartCmds.Clear();
			// Brings the predicted-commands store up to the current command frame before
			// predictions are appended through AddFramePredicted.
			_predictedCommands.FastForwardCommands(_commandFrame);
		}

		public bool CatchUpFrame()
		{
			// Frames below 0 have no commands; the simulation only counts up to -1, and the step
			// from -1 applies frame 0.
			if (_simulationFrame < -1)
			{
				_simulationFrame++;
				_exposedFrame = _simulationFrame;
				return true;
			}

			// Index sim - loaded selects the next frame: loaded 100 and sim 102 give index 2,
			// frame 103, which runs only once the contiguous ready run reaches it; otherwise false
			// tells the caller to wait for more frames.
			var preStartIndex = _simulationFrame - _loadedWorldFrame;
			if (preStartIndex <= _latestPreStartReadyIndex)
			{
				_simulationFrame++;
				_exposedFrame = _simulationFrame;

				var frameData = _preStartCmds[preStartIndex];
				if (_simulationUpdate != null)
				{
					_simulationUpdate(frameData.commands);
				}
				return true;
			}
			return false;
		}

		public bool HasCaughtUp()
		{
			// Caught up once the gap is back to the input buffer: command frame 200, buffer 4 and
			// simulation at 196 or later.
			return _commandFrame - _simulationFrame <= _inputBufferSize;
		}

		public float GetCatchUpPercentage()
		{
			// Progress from the loaded frame toward command frame minus buffer: loaded 100,
			// command 200, buffer 4 and simulation 148 give 48 / 96 = 0.5.
			return (float)(_simulationFrame - _loadedWorldFrame) / (float)(_commandFrame - _inputBufferSize - _loadedWorldFrame);
		}

		public void UpdatePausedState()
		{
			if (_simulationState == SimulationState.LoadingWorld || _simulationState == SimulationState.CatchingUp)
			{
				// Network frame the trailing simulation needs next: command frame 20 with buffer 4
				// gives 17; frames below 0 have no commands and are not checked.
				var networkFrameToProcess = _commandFrame - _inputBufferSize + 1;
				if (networkFrameToProcess > -1)
				{
					FrameStatus status = _frameCommands.GetFrameStatus(networkFrameToProcess);
					if (!_pausedCommandsNotReady && status == FrameStatus.NotReady) { PauseSimulation(PauseType.CommandsNotReady); }
					else if (_pausedCommandsNotReady && status == FrameStatus.Ready) { _pausedCommandsNotReady = false; }
				}
			}
			else
			{
				if (_simulationFrame >= -1)
				{
					var delta = _commandFrame - _simulationFrame;
					// A gap below the buffer means the simulation is too close to the commands;
					// the pause lifts once the gap is back to at least the buffer.
					if (!_pausedSimulationTooFar && delta < _inputBufferSize) { PauseSimulation(PauseType.SimulationTooFar); }
					else if (_pausedSimulationTooFar && delta >= _inputBufferSize) { _pausedSimulationTooFar = false; }

					// The simulation waits if the commands for its next frame have not all
					// arrived.
					var status = _frameCommands.GetFrameStatus(_simulationFrame + 1);
					if (!_pausedCommandsNotReady && status == FrameStatus.NotReady) { PauseSimulation(PauseType.CommandsNotReady); }
					else if (_pausedCommandsNotReady && status == FrameStatus.Ready) { _pausedCommandsNotReady = false; }
				}
			}

			// Counts ticks only while some pause flag is set and zeroes the count once all flags
			// clear.
			if (isPaused)
			{
				_framesPaused++;
			}
			else { _framesPaused = 0; }
		}

		public void Update()
		{
			if (_simulationState == SimulationState.LoadingWorld || _simulationState == SimulationState.CatchingUp)
			{
				// While loading or catching up, Update only advances commands; simulation steps
				// come from CatchUpFrame.
				if (isPaused) { return; }
				UpdateCommands();
				return;
			}

			var delta = _commandFrame - _simulationFrame;
			if (_simulationFrame >= -1)
			{
				// Paused
				if (_pausedSimulationTooFar)
				{
					// Simulation too close to the command frame: advance commands only, widening
					// the gap by one per tick until it reaches the buffer again.
					UpdateCommands();
					return;
				}

				if (_pausedCommandsNotReady || _pausedForClientJoin)
				{
					return;
				}

				// Simulation more than a buffer behind, for instance after ResizeInputBuffer
				// shrinks the buffer: simulate one frame without new commands, closing the gap by
				// one per tick.
				if (delta > _inputBufferSize)
				{
					UpdateSimulation();
					return;
				}

				// not paused, normal path
				UpdateCommands();
				UpdateSimulation();
				return;
			}

			// Start-up before frame -1: both frames advance, keeping the gap, so -1 and -5 become
			// 3 and -1 after four ticks and the next tick makes commands for frame 4 and simulates
			// frame 0.
			UpdateCommands();
			_simulationFrame += 1;
		}

		public void RollbackPrediction()
		{
			// The rollback callback sees the last simulated frame, clamped so it never reads below
			// -1.
			var rollbackFrame = Mathf.Max(_simulationFrame, -1);
			_exposedFrame = rollbackFrame;

			if (_rollback != null)
			{
				_rollback();
			}
			_exposedFrame = _simulationFrame;
		}

		public void UpdatePrediction(int networkFrame)
		{
			// Predicts every frame after the last simulated one, no earlier than 0, up to the
			// command frame, skipping frames whose predicted commands are not Ready.
			var predictedStartFrame = Mathf.Max(_simulationFrame + 1, 0);
			for (var x = predictedStartFrame; x <= _commandFrame; x++)
			{
				_exposedFrame = x;
				if (_predictedCommands.GetFrameStatus(x) != FrameStatus.Ready)
				{
					continue;
				}
				if (_predictAhead != null)
				{
					_predictAhead(_predictedCommands.GetCommands(x));
				}
			}
			_exposedFrame = _simulationFrame;
		}

		public void FrameReceived(CmdList cmds, int frame)
		{
			_frameCommands.CommandsReceived(cmds, frame); // Store it away

			// During loading and catch-up the commands are also copied into the pre-start list,
			// since that list, not the main store, drives CatchUpFrame.
			if (_simulationState == SimulationState.CatchingUp || _simulationState == SimulationState.LoadingWorld)
			{
				if (frame <= _loadedWorldFrame)
				{
					return;
				}

				// This if-block will never trigger on LAN connections, because they always represent a new frame
				// from what is being processed. WAN connections may not be new, or may be out of order.
				// EXAMPLE: We catch up to frame 100 - in the meantime, frame 101 is processed - then when
				// we've caught up, we attempt to grab frames 100 through 101, and 101 doesn't exist anymore.
				int dataArraySpots = frame - _loadedWorldFrame - _preStartCmds.Count;
				for (var x = 0; x < dataArraySpots; x++)
				{
					_preStartCmds.Add(new FrameCommandData());
				}

				var frameData = new FrameCommandData();
				// Copies into a pooled list, which StartSimulation later returns to the pool.
				frameData.commands = NetObjectPool<CmdList>.Get();
				cmds.CopyTo(frameData.commands);
				frameData.state = FrameStatus.Ready;
				_preStartCmds[frame - _loadedWorldFrame - 1] = frameData;

				// Find largest contiguous chunk
				for (var x = _latestPreStartReadyIndex + 1; x < _preStartCmds.Count; x++)
				{
					if (_preStartCmds[x].state == FrameStatus.NotReady) { break; }
					_latestPreStartReadyIndex++;
				}
			}
		}

		public void AddFramePredicted(CmdList cmds)
		{
			// Predicted frames are appended one after another, each at the store's current frame
			// plus one.
			_predictedCommands.CommandsReceived(cmds, _predictedCommands.curFrame + 1);
		}

		public void SetSimulationUpdate(Action<CmdList> simulationUpdateFunction)
		{
			_simulationUpdate = simulationUpdateFunction;
		}

		public void SetCommandsUpdate(Action commandUpdateFunction)
		{
			_commandUpdate = commandUpdateFunction;
		}

		public void SetRollback(Action rollbackFunction)
		{
			_rollback = rollbackFunction;
		}

		public void SetPredictAhead(Action<CmdList> predictAheadFunction)
		{
			_predictAhead = predictAheadFunction;
		}

		public int GetLastReadyFrame()
		{
			return _frameCommands.GetLastReadyFrame();
		}

		public FrameStatus GetFrameStatus(int frameToCheck)
		{
			if (_simulationState == SimulationState.Running)
			{
				return _frameCommands.GetFrameStatus(frameToCheck);
			}

			// Same index mapping as FrameReceived; frames at or before the loaded frame, or not
			// yet listed, read as NotReady.
			var preStartIndex = frameToCheck - _loadedWorldFrame - 1;
			if (preStartIndex < 0 || preStartIndex >= _preStartCmds.Count)
			{
				return FrameStatus.NotReady;
			}

			return _preStartCmds[preStartIndex].state;
		}

		public bool TryGetFrameStatus(int frame, out FrameStatus status)
		{
			if (_simulationState == SimulationState.Running)
			{
				return _frameCommands.TryGetFrameStatus(frame, out status);
			}

			// Outside Running the lookup cannot fail, since an unknown frame already reads as
			// NotReady.
			status = GetFrameStatus(frame);
			return true;
		}

		public void SetPauseForClientJoin(bool paused)
		{
			_pausedForClientJoin = paused;
		}

		private void PauseSimulation(PauseType pauseType)
		{
			// Zeroes the pause counter only on the step from unpaused to paused, so adding a
			// second reason keeps the running count.
			if (!isPaused) { _framesPaused = 0; }

			if (pauseType == PauseType.CommandsNotReady) { _pausedCommandsNotReady = true; return; }
			if (pauseType == PauseType.SimulationTooFar) { _pausedSimulationTooFar = true; return; }
			if (pauseType == PauseType.ClientJoining) { _pausedForClientJoin = true; return; }
		}

		private void UpdateSimulation()
		{
			_simulationFrame++;
			_exposedFrame = _simulationFrame;
			if (_simulationUpdate != null)
			{
				_simulationUpdate(_frameCommands.GetCommands(_simulationFrame));
			}
		}

		private void UpdateCommands()
		{
			// With pauseOnClientLoading set, commands do not advance until the simulation is
			// Running.
			if (_settings.pauseOnClientLoading && _simulationState != SimulationState.Running)
			{
				return; // Waiting for client to finish loading world before updating our commands.
			}

			_commandFrame += 1;
			_exposedFrame = _commandFrame;
			if (_commandUpdate != null)
			{
				_commandUpdate();
			}
			_exposedFrame = _simulationFrame;
		}

		public void ResizeInputBuffer(int size)
		{
			// Takes effect through the gap checks in UpdatePausedState and Update: a larger buffer
			// pauses the simulation until commands pull ahead, a smaller one lets it simulate to
			// close the gap.
			if (size != _inputBufferSize)
			{
				_inputBufferSize = size;
			}
		}

		public PauseType GetPauseType()
		{
			// Reports one reason when several pauses are set, in the order too far, then commands
			// not ready, then client joining.
			if (_pausedSimulationTooFar) { return PauseType.SimulationTooFar; }
			if (_pausedCommandsNotReady) { return PauseType.CommandsNotReady; }
			if (_pausedForClientJoin) { return PauseType.ClientJoining; }
			return PauseType.None;
		}
	}
}
