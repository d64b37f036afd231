// Stand-in for Unity IAP's UnityEngine.Purchasing.Security.Obfuscator. The data it would decode stays hidden: decoding
// is not supported here.
using System;

namespace UnityEngine.Purchasing.Security
{
    public static class Obfuscator
    {
        public static byte[] DeObfuscate(byte[] data, int[] order, int key) =>
            throw new NotSupportedException("Hidden store data is not decoded here.");
    }
}
