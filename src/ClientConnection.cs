/*
 * Identifies a peer connection by a numeric id and carries its user data. Equality, hashing and
 * the == and != operators all compare only the id. So two values with the same id but different
 * userData are equal and collide as dictionary keys.
 */
using System;

namespace BelviFen
{
    public struct ClientConnection : IEquatable<ClientConnection>
    {
        public readonly ulong id;
        public readonly byte[] userData;

        public const ulong INVALID_ID = 0;
        public const ulong HOST_ID = 1;

        private static readonly byte[] HOST_USER_DATA = new byte[0];

        public static readonly ClientConnection HOST = new ClientConnection(HOST_ID, HOST_USER_DATA);
        /// <summary>
        /// INVALID carries null userData, unlike HOST, whose userData is an empty array.
        /// </summary>
        public static readonly ClientConnection INVALID = new ClientConnection(INVALID_ID, null);

        /// <summary>
        /// Only id 0 counts as invalid, so HOST with id 1 is valid.
        /// </summary>
        public bool isValid => id != INVALID_ID;

        public ClientConnection(ulong id, byte[] userData)
        {
            this.id = id;
            this.userData = userData;
        }

        public bool Equals(ClientConnection other)
        {
            return id == other.id;
        }

        public override bool Equals(object obj)
        {
            if (obj is ClientConnection other)
                return Equals(other);

            return false;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public static bool operator ==(ClientConnection obj1, ClientConnection obj2)
        {
            return obj1.Equals(obj2);
        }

        public static bool operator !=(ClientConnection obj1, ClientConnection obj2)
        {
            return !(obj1 == obj2);
        }
    }
}
