/*
 * Builds an HMAC-signed proof that ties a submitted solo score to a server challenge, the client
 * build and a hash of the loaded game assemblies. Initialize registers two callbacks once:
 * beginSession hashes the assemblies when a session starts, and createSubmission later pairs that
 * stored hash with a fresh one and signs a newline-joined payload. The two callbacks share only
 * sessionImageHash, written and read with volatile access, so a submission yields nothing until
 * beginSession has stored a non-empty hash. RuntimeData reports whether an embedded resource
 * exists and supplies the signing key, and also holds a small byte interpreter.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using osu.Game.Online.API.Requests.Responses;
using osu.Game.Online.Platform;
using osu.Game.Online.Rooms;

namespace osu.Game.Platform
{
    public static class PlatformBootstrap
    {
        private static readonly Assembly assembly = typeof(PlatformBootstrap).Assembly;
        /// <summary>
        /// Falls back from the informational version to the assembly version, then to "unknown", so
        /// the signed build field is never null.
        /// </summary>
        private static readonly string build =
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
            assembly.GetName().Version?.ToString() ?? "unknown";
        private static string sessionImageHash = string.Empty;
        private static int initialized;

        public static void Initialize()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and registers;
            // later or concurrent calls return without registering again.
            if (Interlocked.Exchange(ref initialized, 1) != 0)
                return;

            RuntimeExtension.Register(beginSession, createSubmission);
        }

        private static void beginSession(APIClientStateChallenge challenge)
        {
            // An empty hash here makes every later createSubmission return null, which happens
            // when there is no challenge or the embedded resource is absent.
            Volatile.Write(ref sessionImageHash, challenge != null && RuntimeData.Available
                ? calculateImageHash()
                : string.Empty);
        }

        /// <summary>
        /// Returns null unless the challenge is unexpired, a session hash exists, and a key of at
        /// least 32 bytes is read whose id matches the challenge's KeyId ordinally.
        /// </summary>
        private static APIClientStateSubmission? createSubmission(SoloScoreInfo score, long scoreId, APIClientStateChallenge? challenge)
        {
            if (challenge == null || challenge.ExpiresAt <= DateTime.UtcNow)
                return null;

            string imageHash = Volatile.Read(ref sessionImageHash);

            if (string.IsNullOrEmpty(imageHash))
                return null;

            byte[] key;
            string keyId;
            if (!RuntimeData.TryRead(out key, out keyId))
            {
                key = Array.Empty<byte>();
                keyId = string.Empty;
            }

            if (key.Length < 32 || !string.Equals(keyId, challenge.KeyId, StringComparison.Ordinal))
            {
                // The key is cleared on this early exit as well as in the finally block below, so
                // no returned path leaves it in memory.
                CryptographicOperations.ZeroMemory(key);
                return null;
            }

            // A missing GameplayIntegrity is hashed as the literal text "null", so the hash field
            // is always a 64-character lowercase hex string.
            string integritySource = score.GameplayIntegrity == null
                ? "null"
                : JsonConvert.SerializeObject(score.GameplayIntegrity, Formatting.None);

            string integrityHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(integritySource))).ToLowerInvariant();
            // Joins the hash taken at session start with one taken now, so the proof shows whether
            // the assembly files changed during the session.
            string clientImageHash = imageHash + "." + calculateImageHash();
            string payload = canonical(challenge.Value, keyId, build, scoreId, score, integrityHash, clientImageHash);

            try
            {
                string proof = Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload)));
                return new APIClientStateSubmission
                {
                    Challenge = challenge.Value,
                    KeyId = keyId,
                    Build = build,
                    IntegrityHash = integrityHash,
                    ImageHash = clientImageHash,
                    Proof = proof
                };
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }

        /// <summary>
        /// Joins the fields with '\n' after a leading "1", and formats every number with the
        /// invariant culture so that locale settings cannot change the bytes. The HMAC covers
        /// exactly this text, so reordering or reformatting any field changes the proof.
        /// </summary>
        private static string canonical(
            string challenge,
            string keyId,
            string clientBuild,
            long scoreId,
            SoloScoreInfo score,
            string integrityHash,
            string clientImageHash)
        {
            return string.Join('\n',
                "1",
                challenge,
                keyId,
                clientBuild,
                scoreId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                score.RulesetID.ToString(System.Globalization.CultureInfo.InvariantCulture),
                score.TotalScore.ToString(System.Globalization.CultureInfo.InvariantCulture),
                score.TotalScoreWithoutMods.ToString(System.Globalization.CultureInfo.InvariantCulture),
                integrityHash,
                clientImageHash);
        }

        private static string calculateImageHash()
        {
            // Collects up to three assembly paths, drops empty or missing ones, and removes
            // duplicates case-insensitively. For example, if the entry assembly is this same file,
            // it is hashed only once. Sorting by file name keeps the hash independent of the order
            // of this list.
            string[] files = new[] { assembly.Location, typeof(SoloScoreInfo).Assembly.Location, Assembly.GetEntryAssembly()?.Location }
                .Where(path => !string.IsNullOrEmpty(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (string file in files)
            {
                // Each file's name is hashed before its contents, so renaming a file changes the
                // result even when its bytes stay the same.
                hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(file)));
                using var stream = File.OpenRead(file);
                byte[] buffer = new byte[64 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    hash.AppendData(buffer, 0, read);
                CryptographicOperations.ZeroMemory(buffer);
            }

            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
    }

    internal static class RuntimeData
    {
        private const string resource_name = "osu.Game.Platform.r";
        /// <summary>
        /// True only when this assembly has a manifest resource with that name; the resource is not
        /// read here.
        /// </summary>
        public static bool Available => typeof(RuntimeData).Assembly.GetManifestResourceInfo(resource_name) != null;

        public static bool TryRead(out byte[] key, out string keyId)
        {
            // The key lies hidden in the embedded program, which is neither shipped nor decoded here, so there is no key.
            key = Array.Empty<byte>();
            keyId = string.Empty;
            return false;
        }

        /// <summary>
        /// Runs at most 512 instructions on eight byte registers. Each opcode except 0x7f and 0xff
        /// takes a register byte and a value byte. Success requires 0xff to be the last byte and
        /// all 32 bits of written to be set, so output indices 0 through 31 must each have been
        /// stored at least once.
        /// </summary>
        private static bool run(ReadOnlySpan<byte> program, Span<byte> output)
        {
            Span<byte> registers = stackalloc byte[8];
            uint written = 0;
            int offset = 0;
            int instructions = 0;

            try
            {
                while (offset < program.Length && instructions++ < 512)
                {
                    switch (program[offset++])
                    {
                        case 0x11:
                            if (!readRegisterAndValue(program, ref offset, out int registerO, out byte valueO))
                                return false;

                            registers[registerO] = valueO;
                            break;

                        case 0x27:
                            if (!readRegisterAndValue(program, ref offset, out int registerX, out byte valueX))
                                return false;

                            registers[registerX] ^= valueX;
                            break;

                        case 0x35:
                            if (!readRegisterAndValue(program, ref offset, out int registerR, out byte rotate) || rotate > 7 || rotate == 0)
                                return false;

                            // Rotates left by 1 to 7 bits; for example, 0x81 rotated by 1 becomes
                            // 0x03.
                            registers[registerR] = (byte)((registers[registerR] << rotate) | (registers[registerR] >> (8 - rotate)));
                            break;

                        case 0x49:
                            // Rejects any index outside output, so an output shorter than 32 bytes
                            // can never reach the success condition.
                            if (!readRegisterAndValue(program, ref offset, out int registerS, out byte index) || index >= output.Length)
                                return false;

                            output[index] = registers[registerS];
                            written |= 1U << index;
                            break;

                        case 0x7f:
                            break;

                        case 0xff:
                            return written == uint.MaxValue && offset == program.Length;

                        default:
                            return false;
                    }
                }

                return false;
            }
            finally
            {
                // Clears the registers on every exit, whether the run succeeds, fails or throws.
                CryptographicOperations.ZeroMemory(registers);
            }
        }

        private static bool readRegisterAndValue(ReadOnlySpan<byte> program, ref int offset, out int register, out byte value)
        {
            // The outputs are assigned before validation so that they hold zero when the method
            // returns false.
            register = 0;
            value = 0;

            // Requires two bytes to remain and the register byte to be 0 through 7, which keeps
            // every register index within the eight-byte span.
            if (offset + 2 > program.Length || program[offset] > 7)
                return false;

            register = program[offset++];
            value = program[offset++];
            return true;
        }
    }
}
