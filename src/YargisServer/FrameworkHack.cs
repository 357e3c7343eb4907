using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// <summary>
/// Reverses a byte stream keyed by data0 and by the stream's own length. data0 must hold at least
/// three bytes, even when data1 is empty.
/// </summary>
internal static class BufferCipher
{
    /// <summary>
    /// Decrypts data1 in place and returns that same array.
    /// </summary>
    public static byte[] Decrypt(byte[] data0, byte[] data1)
    {
        byte randi = data0[1];

        int datasize = data1.Length;

        // + binds tighter than ^, so this is (datasize + 11) ^ (randi + 7). With datasize 5 and
        // randi 0 it gives 16 ^ 7 = 23.
        byte data1i = (byte)(datasize + 11 ^ randi + 7);

        uint randState = unchecked((data0[0] | ((uint)data0[2] << 8)) + ((uint)data1i << 3));

        ushort randResult = 0;

        // Each generator step yields 16 bits that cover two bytes, low byte first, so the step
        // runs only on even i.
        for (int i = 0; i < datasize; i++)
        {
            if ((i & 1) == 0)
            {
                // This is the linear congruential step of the C runtime's rand(). Its constants
                // and the >> 16 must match the encoding side.
                randState = unchecked(randState * 214013U + 2531011U);

                randResult = (ushort)(randState >> 16);
            }
            byte randResultByte = (byte)randResult;
            randResult >>= 8;

            byte data1tmp = data1[i];

            // This parses as data1tmp ^ randi ^ ((data1i + 3) ^ randResultByte).
            data1[i] = (byte)(data1tmp ^ randi ^ (byte)(data1i + 3 ^ randResultByte));

            // The input byte is fed back, not the decrypted one. Output byte i therefore depends
            // on input byte i - 1.
            data1i = data1tmp;
        }

        return data1;
    }
}

internal static class IntegrityGuard
{
    private static SeedState seedState = new SeedState();

    /// <summary>
    /// Returns 0 to a caller outside this assembly or one the stack check rejects. NoInlining keeps
    /// this frame on the stack, so the fixed frame index in IsCalledFromOwnAssembly stays right.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static long GetLicenseToken() {
        if (Assembly.GetCallingAssembly() != typeof(IntegrityGuard).Assembly || !IsTrustedCaller()) {
            return 0L;
        }
        long token;

        // Holding the lock makes concurrent first calls compute and store the token once.
        Monitor.Enter(seedState);
        try {
            token = seedState.ReadSeed();

            // A stored 0 means the token is not yet computed. The SeedState constructor stores 0
            // for this reason.
            if (token == 0L) {
                var assembly = Assembly.GetExecutingAssembly();
                var bytes = new List<byte>();

                AssemblyName name;
                try {
                    name = assembly.GetName();
                } catch {
                    name = new AssemblyName(assembly.FullName);
                }

                var publicKeyToken = name.GetPublicKeyToken();
                // An empty token is treated like a missing one, so both add no bytes.
                if (publicKeyToken != null && publicKeyToken.Length == 0)
                {
                    publicKeyToken = null;
                }
                if (publicKeyToken != null)
                {
                    bytes.AddRange(publicKeyToken);
                }

                bytes.AddRange(Encoding.Unicode.GetBytes(name.Name));

                // The result depends on metadata tokens, which the compiler assigns. Any change
                // that renumbers these types changes the token.
                int typeToken = GetToken(typeof(IntegrityGuard));
                int chainValue = ChainOne.ComputeRoot();
                // The bytes of the two values are interleaved in this fixed order, and reordering
                // these lines changes the token.
                bytes.Add((byte)(typeToken >> 0x18));
                bytes.Add((byte)(chainValue >> 0x10));
                bytes.Add((byte)(typeToken >> 8));
                bytes.Add((byte)chainValue);

                bytes.Add((byte)(typeToken >> 0x10));
                bytes.Add((byte)(chainValue >> 8));
                bytes.Add((byte)typeToken);
                bytes.Add((byte)(chainValue >> 0x18));

                var count = bytes.Count;
                var hash = 0ul;
                // Each byte is cleared once it is hashed. The hash arithmetic wraps on ulong.
                for (int index = 0; index != count; index++)
                {
                    hash += bytes[index];
                    hash += hash << 20;
                    hash ^= hash >> 12;
                    bytes[index] = 0;
                }
                hash += hash << 6;
                hash ^= hash >> 0x16;
                hash += hash << 30;
                // This reinterprets the 64 bits, so hashes at or above 2^63 become negative.
                token = (long)(hash);

                token ^= 1587646711864575247L;

                seedState.WriteSeed(token);
            }
        } finally {
            Monitor.Exit(seedState);
        }

        return token;
    }

    /// <summary>
    /// NoInlining keeps this frame on the stack for the frame count in IsCalledFromOwnAssembly.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsTrustedCaller() {
        if (!IsCalledFromOwnAssembly()) {
            return false;
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsCalledFromOwnAssembly() {
        var trace = new StackTrace();
        // Frame 0 is this method, 1 is IsTrustedCaller, and 2 is the method that asked
        // (GetLicenseToken, ReadSeed or WriteSeed). Only frame 3, the caller of that method, is
        // tested.
        var frame = trace.GetFrame(3);
        var method = frame == null ? null : frame.GetMethod();
        var type = method == null ? null : method.DeclaringType;

        if (type == typeof(RuntimeMethodHandle))
        {
            return false;
        }

        // A missing frame, or a method without a declaring type, counts as outside the assembly.
        if (type == null)
        {
            return false;
        }

        if (type.Assembly != typeof(IntegrityGuard).Assembly)
        {
            return false;
        }

        return true;
    }

    private static int GetToken(Type type)
    {
        return type.MetadataToken;
    }

    /// <summary>
    /// Keeps the seed only in enciphered form, as two ints. ReadSeed and WriteSeed must share the
    /// key values and the round count to stay inverses.
    /// </summary>
    private sealed class SeedState
    {
        private int low;
        private int high;

        /// <summary>
        /// Stores an enciphered 0, so the first read yields 0 and the token gets computed.
        /// </summary>
        internal SeedState() {
            WriteSeed(0L);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal long ReadSeed() {
            if (Assembly.GetCallingAssembly() != typeof(SeedState).Assembly)
            {
                // A caller that fails either check gets this fixed value instead of the stored
                // seed.
                return 2918384L;
            }

            if (!IsTrustedCaller())
            {
                return 2918384L;
            }

            var key = new int[4];

            // The order of assignment is irrelevant, but the values must equal those in WriteSeed.
            key[0x00000003] = -954490612;
            key[0x00000001] = 243478943;
            key[0x00000002] = 139349512;
            key[0x00000000] = 90203261;

            var v0 = low;

            var v1 = high;
            // -1640531527 is 0x9E3779B9 read as an int, the round constant of the TEA cipher
            // family.
            var delta = -1640531527;

            // This is the sum after 32 rounds of adding delta. 32 * -1640531527 wraps to
            // -957401312, so the rounds run backwards from there.
            var sum = -957401312;

            for (var round = 0; round != 32; round++)
            {
                // >> on int shifts in the sign bit. Both directions do the same, so the round trip
                // still holds. This relies on wrapping int arithmetic, and a checked context would
                // throw.
                v1 -= (v0 << 4 ^ v0 >> 5) + v0 ^ sum + key[sum >> 11 & 3];
                sum -= delta;
                v0 -= (v1 << 4 ^ v1 >> 5) + v1 ^ sum + key[sum & 3];
            }

            for (int index = 0; index != 4; index++)
            {
                key[index] = 0;
            }

            // v1 becomes the high half. The uint cast keeps v0 from sign-extending into it.
            ulong result = (ulong)v1 << 32;
            result |= (uint)v0;

            return (long)result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void WriteSeed(long seed) {
            if (Assembly.GetCallingAssembly() != typeof(SeedState).Assembly)
            {
                return;
            }

            if (!IsTrustedCaller())
            {
                return;
            }

            var key = new int[4];

            key[0x00000001] = 243478943;
            key[0x00000000] = 90203261;
            key[0x00000002] = 139349512;
            key[0x00000003] = -954490612;

            var delta = -1640531527;
            // The low half goes to v0 and the high half to v1, matching how ReadSeed rebuilds the
            // long.
            int v0 = (int)seed;
            int v1 = (int)(seed >> 32);

            int sum = 0;

            for (int round = 0; round != 32; round++)
            {
                v0 += (v1 << 4 ^ v1 >> 5) + v1 ^ sum + key[sum & 3];
                sum += delta;
                v1 += (v0 << 4 ^ v0 >> 5) + v0 ^ sum + key[sum >> 11 & 3];
            }

            for (int index = 0; index != 4; index++)
            {
                key[index] = 0;
            }

            this.low = v0;
            this.high = v1;
        }
    }

    /// <summary>
    /// The calls among the chains end at ChainThree, which uses only tokens. A new call back up the
    /// chain would recurse without end.
    /// </summary>
    private sealed class ChainOne
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeRoot() {
            return MixerHelpers.MixFold(MixerHelpers.MixSub(GetToken(typeof(ChainFive)), MixerHelpers.MixFold(GetToken(typeof(ChainOne)), GetToken(typeof(ChainSix)))), ChainTwo.Compute());
        }
    }

    /// <summary>
    /// By precedence, MixXor is x ^ (k - c), MixSub is (x - a) ^ (k - b), and MixFold is x ^ ((k +
    /// c) ^ (x - k)).
    /// </summary>
    private static class MixerHelpers
    {
        internal static int MixXor(int x, int k) {
            return x ^ k - 242661572;
        }

        internal static int MixSub(int x, int k) {
            return unchecked(x - 1751775914 ^ k - 1034101409);
        }

        internal static int MixFold(int x, int k) {
            return unchecked(x ^ (k + 992509729 ^ x - k));
        }
    }

    private sealed class ChainTwo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute() {
            return MixerHelpers.MixXor(GetToken(typeof(ChainTwo)), MixerHelpers.MixFold(MixerHelpers.MixSub(GetToken(typeof(ChainSix)), GetToken(typeof(ChainOne))), MixerHelpers.MixFold(GetToken(typeof(ChainFour)) ^ -641987916, ChainSix.Compute())));
        }
    }

    private sealed class ChainThree
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute() {
            return MixerHelpers.MixFold(GetToken(typeof(ChainThree)), MixerHelpers.MixXor(GetToken(typeof(ChainOne)), MixerHelpers.MixSub(GetToken(typeof(ChainFive)), MixerHelpers.MixFold(GetToken(typeof(ChainFour)), MixerHelpers.MixXor(GetToken(typeof(ChainSix)), GetToken(typeof(ChainTwo)))))));
        }
    }

    private sealed class ChainFour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute() {
            return MixerHelpers.MixFold(MixerHelpers.MixXor(ChainFive.Compute() ^ 527758446, GetToken(typeof(ChainThree))), MixerHelpers.MixSub(GetToken(typeof(ChainOne)) ^ GetToken(typeof(ChainTwo)), 139829848));
        }
    }

    private sealed class ChainFive
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute() {
            return MixerHelpers.MixXor(GetToken(typeof(ChainFour)), GetToken(typeof(ChainThree)) ^ MixerHelpers.MixSub(GetToken(typeof(ChainFive)), MixerHelpers.MixFold(GetToken(typeof(ChainTwo)), ChainThree.Compute())));
        }
    }

    private sealed class ChainSix
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute() {
            return MixerHelpers.MixSub(MixerHelpers.MixSub(ChainFour.Compute(), MixerHelpers.MixXor(GetToken(typeof(ChainSix)), ChainFive.Compute())), GetToken(typeof(ChainTwo)));
        }
    }
}
