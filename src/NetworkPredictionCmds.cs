/*
 * Holds the commands queued for prediction in one CmdList, cleared by ClearCmds, and the last
 * confirmed frame, which reads int.MinValue until UpdateConfirmedFrame first sets it.
 */
namespace BelviFen
{
	internal class NetworkPredictionCmds
	{
		private int _confirmedFrame = int.MinValue;
		private CmdList _predictingCmds = new CmdList();

		public CmdList predictingCmds { get { return _predictingCmds; } }
		public int lastConfirmedFrame { get { return _confirmedFrame; } }

		public NetworkPredictionCmds(IPredictableHandler handler, NetworkSettings settings)
		{
		}

		public void UpdateConfirmedFrame(int confirmedFrame)
		{
			_confirmedFrame = confirmedFrame;
		}

		public void QueueCmd<T>(T cmd) where T : struct, INetworkCommand
		{
			_predictingCmds.AddCmd(cmd);
		}

		public void ClearCmds()
		{
			_predictingCmds.Clear();
		}
	}
}
