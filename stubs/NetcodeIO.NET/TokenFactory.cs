// Working replacement for the NetcodeIO.NET library's TokenFactory and connect token.
// Token = fields in the clear (so the client can read addresses and timeout) + HMAC-SHA256 over them
// with the 32-byte private key: only a server holding that key and protocol id accepts it.
using System;
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;

namespace NetcodeIO.NET
{
    public class TokenFactory
    {
        private readonly ulong _protocolID;
        private readonly byte[] _privateKey;

        public TokenFactory(ulong protocolID, byte[] privateKey)
        {
            if (privateKey == null || privateKey.Length != NetcodeConstants.PRIVATE_KEY_BYTES)
            {
                throw new ArgumentException("Private key must be " + NetcodeConstants.PRIVATE_KEY_BYTES + " bytes");
            }
            _protocolID = protocolID;
            _privateKey = (byte[])privateKey.Clone();
        }

        public byte[] GenerateConnectToken(IPEndPoint[] addressList, int expirySeconds, int serverTimeout,
            ulong sequence, ulong clientID, byte[] userData)
        {
            var token = new ConnectToken
            {
                ProtocolID = _protocolID,
                CreateTimestamp = Wire.UnixNow,
                TimeoutSeconds = serverTimeout,
                Sequence = sequence,
                ClientID = clientID,
                Addresses = addressList,
                UserData = userData ?? new byte[0]
            };
            token.ExpireTimestamp = token.CreateTimestamp + expirySeconds;
            return token.Write(_privateKey);
        }
    }

    internal class ConnectToken
    {
        const ulong MAGIC = 0x314E4B4F54464E42; // "BFNTOKN1"
        const int MAC_BYTES = 32;

        public ulong ProtocolID;
        public long CreateTimestamp;
        public long ExpireTimestamp;
        public int TimeoutSeconds;
        public ulong Sequence;
        public ulong ClientID;
        public IPEndPoint[] Addresses;
        public byte[] UserData;
        public byte[] Mac;           // identifies this token (for one-endpoint-per-token)
        private byte[] _signed;      // token bytes covered by Mac

        public byte[] Write(byte[] key)
        {
            // With one address and no user data this comes to 52 + 16 + 1 + 6 + 2 + 32 = 109
            // bytes, and it grows with each address and user data byte. netcode.io connect tokens,
            // as NetcodeIO.NET produces them, are always 2048 bytes.
            int size = 8 + 8 + 8 + 8 + 4 + 8 + 8 + 16 + 1 + Addresses.Length * (4 + 2) + 2 + UserData.Length + MAC_BYTES;
            var bytes = new byte[size];
            var span = bytes.AsSpan();
            int pos = 0;
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(pos), MAGIC); pos += 8;
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(pos), ProtocolID); pos += 8;
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(pos), CreateTimestamp); pos += 8;
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(pos), ExpireTimestamp); pos += 8;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos), TimeoutSeconds); pos += 4;
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(pos), Sequence); pos += 8;
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(pos), ClientID); pos += 8;
            RandomNumberGenerator.Fill(span.Slice(pos, 16)); pos += 16; // nonce: every token differs
            bytes[pos++] = (byte)Addresses.Length;
            foreach (var address in Addresses)
            {
                // Each address entry holds four address bytes and a port, so only IPv4 fits.
                // netcode.io address entries carry a type byte and can also hold IPv6.
                address.Address.GetAddressBytes().CopyTo(bytes, pos); pos += 4;
                BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(pos), (ushort)address.Port); pos += 2;
            }
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(pos), (ushort)UserData.Length); pos += 2;
            UserData.CopyTo(bytes, pos); pos += UserData.Length;
            HMACSHA256.HashData(key, span.Slice(0, pos), span.Slice(pos, MAC_BYTES));
            return bytes;
        }

        // Parses the fields; does not check the MAC (the client has no key). Null if malformed.
        public static ConnectToken Read(byte[] bytes, int offset, int size)
        {
            try
            {
                var span = new ReadOnlySpan<byte>(bytes, offset, size);
                if (size < 8 + 8 + 8 + 8 + 4 + 8 + 8 + 16 + 1 + 2 + MAC_BYTES ||
                    BinaryPrimitives.ReadUInt64LittleEndian(span) != MAGIC)
                {
                    return null;
                }
                var token = new ConnectToken();
                int pos = 8;
                token.ProtocolID = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(pos)); pos += 8;
                token.CreateTimestamp = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(pos)); pos += 8;
                token.ExpireTimestamp = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(pos)); pos += 8;
                token.TimeoutSeconds = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(pos)); pos += 4;
                token.Sequence = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(pos)); pos += 8;
                token.ClientID = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(pos)); pos += 8;
                pos += 16;
                int count = span[pos++];
                token.Addresses = new IPEndPoint[count];
                for (int i = 0; i < count; i++)
                {
                    var ip = new IPAddress(span.Slice(pos, 4)); pos += 4;
                    int port = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(pos)); pos += 2;
                    token.Addresses[i] = new IPEndPoint(ip, port);
                }
                int userDataLength = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(pos)); pos += 2;
                if (pos + userDataLength + MAC_BYTES != size)
                {
                    return null;
                }
                token.UserData = span.Slice(pos, userDataLength).ToArray(); pos += userDataLength;
                token._signed = span.Slice(0, pos).ToArray();
                token.Mac = span.Slice(pos, MAC_BYTES).ToArray();
                return token;
            }
            catch (ArgumentException)
            {
                return null; // ran past the end
            }
        }

        public bool IsExpired => Wire.UnixNow >= ExpireTimestamp;

        // Server-side check: signed with this key, for this protocol, not expired, naming this server.
        public string Validate(ulong protocolID, byte[] key, IPEndPoint serverEndPoint)
        {
            var expected = new byte[MAC_BYTES];
            HMACSHA256.HashData(key, _signed, expected);
            if (!CryptographicOperations.FixedTimeEquals(expected, Mac))
            {
                return "bad signature (another private key?)";
            }
            if (ProtocolID != protocolID)
            {
                return "protocol id " + ProtocolID + " != " + protocolID;
            }
            if (IsExpired)
            {
                return "token expired";
            }
            foreach (var address in Addresses)
            {
                if (address.Port == serverEndPoint.Port &&
                    (serverEndPoint.Address.Equals(IPAddress.Any) || address.Address.Equals(serverEndPoint.Address)))
                {
                    return null;
                }
            }
            return "token does not list this server's address";
        }
    }
}
