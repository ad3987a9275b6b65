// Stand-in for the key file reader of Hmg.Core.Persistence: the database password is kept in a
// key file next to the database (Elster.dd). File format of this stand-in: the Base64 text of the
// password's UTF-8 bytes; an empty file holds an empty password.
using System;
using System.IO;
using System.Text;

namespace Hmg.Core.Persistence
{
    public static class EncryptDecrypt
    {
        public static string Decrypt(string filePath)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(filePath).Trim()));
        }
    }
}
