using System.Collections.Generic;

namespace BelviFen.Util {
  /// <summary>
  /// Pools byte[] arrays for sending and receiving packets
  /// </summary>
  internal static class PacketPool {
    static Stack<byte[]> _pool = new Stack<byte[]>();

    public static byte[] Get() {
      if (_pool.Count > 0) {
        return _pool.Pop();
      } else {
        // Fresh arrays are PACKET_SIZE bytes; pooled ones are whatever was released.
        return new byte[NetGlobal.PACKET_SIZE];
      }
    }

    public static void Release(byte[] packet) {
      // No duplicate check: an array released twice is handed out twice.
      _pool.Push(packet);
    }
  }
}
