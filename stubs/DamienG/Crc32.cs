// Stand-in for DamienG's Crc32 HashAlgorithm, which no package registry serves:
// it hands the work on to the Crc32.NET package.
namespace DamienG.Security.Cryptography
{
    public class Crc32 : Force.Crc32.Crc32Algorithm
    {
    }
}
