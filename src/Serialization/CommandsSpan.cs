/*
 * Groups a frame number with the command data read for it, and returns each non-null pooled
 * command list once deserialized commands are no longer needed.
 */
using System.Collections.Generic;

namespace BelviFen.Serialization {
    /// <summary>
    /// Holds a range of command datas used for deserialization.
    /// </summary>
    internal class CommandsSpan {

        #region Properties/Fields

        public int frame;
        public List<FrameCommandData> cmdDatas = new List<FrameCommandData>();

        #endregion

        #region Methods

        public void ReleaseCmds() {
            int count = cmdDatas.Count;
            for(int i = 0; i < count; i++) {
                // Entries without a command list are skipped, so only pooled lists are released.
                if(cmdDatas[i].commands != null)
                    NetObjectPool<CmdList>.Release(cmdDatas[i].commands);
            }
        }
        #endregion

    }

}
