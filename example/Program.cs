using System;
using System.IO;

namespace JalroLix
{
    // The updater's part around UpdateSignature: read the manifest and its
    // signature, ask what may be done, and show the sentence for a refusal.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- MANIFEST SIGNATURE INSTALLED_VERSION [PUBLIC_KEY_BASE64]");
                return 2;
            }
            // A runtime that cannot do the arithmetic would refuse every update, so say so first.
            if (!UpdateSignature.SelfTest())
            {
                Console.Error.WriteLine("This runtime cannot check update signatures.");
                return 1;
            }

            byte[] manifest = File.ReadAllBytes(args[0]);
            // No signature file means no signature, which Decide tells apart from a bad one.
            byte[] signature = File.Exists(args[1]) ? File.ReadAllBytes(args[1]) : null;
            string key = args.Length > 3 ? args[3] : UpdateSignature.PublicKeyB64;

            string result = UpdateSignature.Decide(manifest, signature, args[2], key);
            Console.WriteLine(result);
            string sentence = Sentence(result);
            if (sentence != null)
            {
                Console.WriteLine(sentence);
            }
            return 0;
        }

        // What the user is shown for each refusal; ok and current need no sentence.
        private static string Sentence(string result)
        {
            switch (result)
            {
                case "missing_signature":
                case "bad_signature":
                    return UpdateSignature.UserUnsigned;
                case "downgrade":
                    return UpdateSignature.UserDowngrade;
                case "unconfigured":
                    return UpdateSignature.UserUnconfigured;
                default:
                    return null;
            }
        }
    }
}
