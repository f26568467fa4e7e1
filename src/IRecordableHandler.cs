/*
 * Supplies a replay header capturing the state to put into a recording.
 */
using BelviFen.Replay;
using BelviFen.Serialization;

namespace BelviFen
{
    public interface IRecordableHandler
    {
        ReplayHeader GetStateForRecord();
    }
}
