// Stands in for the Windows Runtime (Windows.Security.Cryptography, Windows.Storage.Streams): hashing and
// Base64 are handed on to .NET.
using System;
using System.Text;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public sealed class Buffer : IBuffer
    {
        internal Buffer(byte[] data)
        {
            Data = data;
        }

        internal byte[] Data { get; }

        public uint Length
        {
            get { return (uint)Data.Length; }
        }
    }
}

namespace Windows.Security.Cryptography
{
    using Windows.Storage.Streams;

    public enum BinaryStringEncoding
    {
        Utf8 = 0
    }

    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        {
            return new Storage.Streams.Buffer(Encoding.UTF8.GetBytes(value));
        }

        public static string EncodeToBase64String(IBuffer buffer)
        {
            // A buffer that was not made by this stub fails the cast here, whereas Windows encodes
            // any IBuffer.
            return Convert.ToBase64String(((Storage.Streams.Buffer)buffer).Data);
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    using Windows.Storage.Streams;

    public static class HashAlgorithmNames
    {
        public static string Sha256
        {
            get { return "SHA256"; }
        }
    }

    public sealed class HashAlgorithmProvider
    {
        private HashAlgorithmProvider()
        {
        }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Only SHA256 opens here; Windows also opens MD5, SHA1, SHA384 and SHA512.
            if (algorithm != HashAlgorithmNames.Sha256)
                throw new ArgumentException("Unsupported algorithm: " + algorithm);
            return new HashAlgorithmProvider();
        }

        public IBuffer HashData(IBuffer data)
        {
            return new Storage.Streams.Buffer(global::System.Security.Cryptography.SHA256.HashData(((Storage.Streams.Buffer)data).Data));
        }
    }
}
