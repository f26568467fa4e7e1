/*
 * Routes received commands and messages to typed handlers kept in one list indexed by NetDataType
 * id. Registration wraps each typed handler in a private adapter, so dispatch can call through one
 * interface and the adapter casts the wrapper back to NetDataWrapper<T>. Commands and messages
 * share the id space, and a command adapter throws if asked to handle a message, and the reverse.
 * Dispatch does not look for a missing slot, so callers rely on HasCommandHandler or
 * HasMessageHandler to know a handler is there.
 */
using System.Collections.Generic;

namespace BelviFen
{
	internal class NetworkDataHandler
	{
		private interface INetDataHandler
		{
			void HandleCommand(INetDataWrapper wrapper, bool predicting);
			void HandleMessage(INetDataWrapper wrapper);
		}

		/// <summary>
		/// Adapter for one command type; the cast assumes the wrapper's data type matches T, which
		/// holds when the slot was chosen by that type's id.
		/// </summary>
		private class CommandHandler<T> : INetDataHandler where T : struct, INetworkCommand
		{
			private INetworkCommandHandler<T> _handler;

			public CommandHandler(INetworkCommandHandler<T> handler)
			{
				_handler = handler;
			}

			public void HandleCommand(INetDataWrapper wrapper, bool predicting)
			{
				_handler.HandleCommand(((NetDataWrapper<T>)wrapper).data, predicting);
			}

			public void HandleMessage(INetDataWrapper wrapper)
			{
				throw new System.NotSupportedException();
			}
		}

		private class MessageHandler<T> : INetDataHandler where T : struct, INetworkMessage
		{
			private INetworkMessageHandler<T> _handler;

			public MessageHandler(INetworkMessageHandler<T> handler)
			{
				_handler = handler;
			}

			public void HandleCommand(INetDataWrapper wrapper, bool predicting)
			{
				throw new System.NotSupportedException();
			}

			public void HandleMessage(INetDataWrapper wrapper)
			{
				_handler.HandleMessage(((NetDataWrapper<T>)wrapper).data);
			}
		}

		private List<INetDataHandler> _handlers = new List<INetDataHandler>();

		public NetworkDataHandler()
		{

		}

		public void RegisterCommandHandler<T>(INetworkCommandHandler<T> handler) where T : struct, INetworkCommand
		{
			var cmdType = NetDataType.GetType<T>();
			// Number of slots still missing up to and including the id: with 2 entries and id 4,
			// diff is 3, so indices 2 to 4 are added as null before slot 4 is filled; zero or a
			// negative diff adds nothing, and registering the same type again replaces the
			// handler.
			var diff = cmdType.id - _handlers.Count + 1;
			for (var x = 0; x < diff; x++)
			{
				_handlers.Add(null);
			}
			_handlers[cmdType.id] = new CommandHandler<T>(handler);
		}

		public void RegisterMessageHandler<T>(INetworkMessageHandler<T> handler) where T : struct, INetworkMessage
		{
			var msgType = NetDataType.GetType<T>();
			var diff = msgType.id - _handlers.Count + 1;
			for (var x = 0; x < diff; x++)
			{
				_handlers.Add(null);
			}
			_handlers[msgType.id] = new MessageHandler<T>(handler);
		}

		public bool HasCommandHandler<T>() where T : struct, INetworkCommand
		{
			var cmdType = NetDataType.GetType<T>();
			// Checks the count first so an id beyond the list reads as unregistered instead of
			// indexing out of range.
			return _handlers.Count > cmdType.id && _handlers[cmdType.id] != null;
		}

		public bool HasMessageHandler<T>() where T : struct, INetworkMessage
		{
			var msgType = NetDataType.GetType<T>();
			return _handlers.Count > msgType.id && _handlers[msgType.id] != null;
		}

		public void HandleCommands(CmdList cmds, bool predicting)
		{
			var count = cmds.count;
			for (var x = 0; x < count; x++)
			{
				var cmd = cmds.GetCmd(x);
				var type = cmd.dataType;
				// Commands run in list order, each through the slot for its own data type.
				_handlers[type.id].HandleCommand(cmd, predicting);
			}
		}

		public void HandleMessage(INetDataWrapper wrapper)
		{
			var type = wrapper.dataType;
			_handlers[type.id].HandleMessage(wrapper);
		}
	}
}
