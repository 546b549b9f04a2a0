// Stand-in for the sync component's password scramble: a one-way SHA-256 digest of the password,
// in hex, so the component never receives the typed text.
using System;
using System.Security.Cryptography;
using System.Text;

namespace SyncRRS_New
{
    public static class Norritix32W0
    {
        public static string rrs_pwd_crypt(string password)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "");
        }
    }
}
