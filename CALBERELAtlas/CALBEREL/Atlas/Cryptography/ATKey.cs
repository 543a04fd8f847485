using System.Security.Cryptography;
using System.Text;

namespace CALBEREL.Atlas.Cryptography
{
    /// <summary>
    /// A symmetric key and IV for ATCryptographyBaseServices. The parameterless key is the installation's
    /// default key, derived from a fixed pass phrase, so that what one run stores the next one can read.
    /// </summary>
    public class ATKey
    {
        private const string DefaultPassPhrase = "CALBEREL.Atlas.Cryptography.ATKey";

        public byte[] Key { get; }
        public byte[] IV { get; }

        public ATKey() : this(DefaultPassPhrase) { }

        public ATKey(string a_passPhrase)
        {
            using (var derive = new Rfc2898DeriveBytes(a_passPhrase, Encoding.UTF8.GetBytes("ATKey.Salt"), 1000))
            {
                Key = derive.GetBytes(32);
                IV = derive.GetBytes(16);
            }
        }
    }
}
