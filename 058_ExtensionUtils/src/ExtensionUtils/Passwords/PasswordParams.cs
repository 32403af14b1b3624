/*
 * Packs a hash record into Base64 and back. The layout is four-byte little-endian integers for the
 * algorithm and the iteration count, then a length-prefixed salt and a length-prefixed hash.
 * Param1 and Param2 are never written or read, so they do not survive a round trip.
 */
using System;
using System.IO;
using SOLLAVEX.Configuration;

namespace ExtensionUtils.Passwords
{
    public struct PasswordParams
    {
        public HashAlgorithmRef Algorithm;
        public byte[] Hash;
        public byte[] Salt;
        public int Param1;
        public int Param2;
        public int DerivedBytesIterationCount;

        public override string ToString()
        {
            // With a 32-byte salt and a 32-byte hash, the record is 16 header bytes plus 64 data
            // bytes, 80 in all, which encodes to 108 Base64 characters.
            using var stream = new MemoryStream(Hash.Length + Salt.Length + 24);
            using var writer = new BinaryWriter(stream);

            writer.Write((int)Algorithm);
            writer.Write(DerivedBytesIterationCount);

            writer.Write(Salt.Length);
            writer.Write(Salt);

            writer.Write(Hash.Length);
            writer.Write(Hash);

            writer.Flush();

            return Convert.ToBase64String(stream.ToArray());
        }


        public static PasswordParams FromString(string encoded)
        {
            using var stream = new MemoryStream(Convert.FromBase64String(encoded));
            using var reader = new BinaryReader(stream);
            PasswordParams info = new PasswordParams();
            info.Algorithm = (HashAlgorithmRef)reader.ReadInt32();
            info.DerivedBytesIterationCount = reader.ReadInt32();

            int saltLen = reader.ReadInt32();
            // ReadBytes returns fewer bytes than saltLen if the data ends early, while ReadInt32
            // throws once the data runs out.
            info.Salt = reader.ReadBytes(saltLen);

            var hashLen = reader.ReadInt32();
            info.Hash = reader.ReadBytes(hashLen);

            return info;
        }
    }
}
