/*
 * Protect and Unprotect work on byte arrays, and the entropy argument of each defaults to null.
 */
namespace Evdanex.AppStudio.Extensions
{
    public interface IDataProtection
    {
        byte[] Protect(byte[] userData, byte[] optionalEntropy = null);
        byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy = null);
    }
}
