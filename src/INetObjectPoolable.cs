/*
 * Pool bookkeeping: an in-pool flag, a release hook and a dispose sentinel.
 */
namespace BelviFen
{
    interface INetObjectPoolable
    {
        bool isInPool { get; set; }
        void ReleasedToPool();
        GGUtil.GGDisposeSentinel sentinel { get; set; }
    }
}
