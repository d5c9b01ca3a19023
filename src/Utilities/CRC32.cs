/*
 * Computes a CRC-32 of the string's StreamWriter-encoded bytes as a signed int, returning 0 for
 * null, empty or failing input.
 */
using System;
using System.IO;

namespace Utilities
{
  static class CRC32
  {
    static Stream GenerateStreamFromString(string s)
    {
      var stream = new MemoryStream();
      var writer = new StreamWriter(stream);
      writer.Write(s);
      writer.Flush();
      // Rewinds so ComputeHash reads the written bytes from the start.
      stream.Position = 0;
      return stream;
    }

    public static int Compute(string input)
    {
      if (input == null) return 0;

      if (input.Length < 1) return 0;

      try
      {
        var alg = new DamienG.Security.Cryptography.Crc32();
        byte[] hashBytes = null;
        using (var stream = GenerateStreamFromString(input))
        {
          hashBytes = alg.ComputeHash(stream);
        }

        // Reads the first four hash bytes in the machine's byte order.
        int hashCode = BitConverter.ToInt32(hashBytes, 0);

        return hashCode;
      }
      catch (Exception)
      {
      }

      return 0;
    }
  }
}
