/*
 * Takes a key and a text from the command line, then prints the text encrypted with Encrypt256 and
 * that result decrypted again with the same key.
 */
using System;

namespace GalveRio
{
    public class Program
    {
        public static int Main(String[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example KEY TEXT");
                // Any arguments after the first two are ignored.
                return 1;
            }

            var security = new Security();
            String cipherText = security.Encrypt256(args[0], args[1]);
            Console.WriteLine(cipherText);
            Console.WriteLine(security.Decrypt256(args[0], cipherText));
            return 0;
        }
    }
}
