/*
 * Holds a frame's command list with its status: not ready, fast-forwarded or ready.
 */
namespace BelviFen
{
    struct FrameCommandData
    {
        public FrameStatus state;
        public CmdList commands;
    }

    
    enum FrameStatus
    {
        NotReady = 0,
        FastForwarded = 1,
        Ready = 2
    }
}
