// A stand-in for the shortid package (ShortId.Generate, GenerationOptions), for builds and tests here.
// Only the members the project calls: random ids of the asked length from letters, optionally digits
// and the special characters '-' and '_'.
using System;
using System.Security.Cryptography;
using System.Text;
using shortid.Configuration;

namespace shortid.Configuration
{
    public class GenerationOptions
    {
        public GenerationOptions(bool useNumbers = false, bool useSpecialCharacters = true, int length = 8)
        {
            if (length < 1)
                throw new ArgumentOutOfRangeException(nameof(length));
            UseNumbers = useNumbers;
            UseSpecialCharacters = useSpecialCharacters;
            Length = length;
        }

        public bool UseNumbers { get; }
        public bool UseSpecialCharacters { get; }
        public int Length { get; }
    }
}

namespace shortid
{
    public static class ShortId
    {
        private const string Letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Numbers = "0123456789";
        private const string Specials = "-_";
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        public static string Generate(GenerationOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            var pool = Letters + (options.UseNumbers ? Numbers : "") + (options.UseSpecialCharacters ? Specials : "");
            var bytes = new byte[options.Length * 4];
            lock (Rng)
                Rng.GetBytes(bytes);

            var sb = new StringBuilder(options.Length);
            for (var i = 0; i < options.Length; i++)
                sb.Append(pool[(int)(BitConverter.ToUInt32(bytes, i * 4) % (uint)pool.Length)]);
            return sb.ToString();
        }
    }
}
