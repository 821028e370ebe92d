// A caller's part: signs a declaration with a certificate from the CurrentUser "My" store,
// verifies it, sends it to the gateway and requests its UPO, printing what each call gives back.
using System;
using System.IO;
using eDeklaracje;

namespace Example
{
    public static class Program
    {
        private const int TimeOut = 30000;

        public static int Main(string[] args)
        {
            // Exit codes: 2 for wrong usage, 1 when any library call fails, 0 when every call
            // succeeds.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example.exe THUMBPRINT DECLARATION.xml GATEWAY_URL");
                return 2;
            }

            IEDeklaracje library = new EDeklaracje();
            const SignType signType = SignType.XadesBesEDeklaracjeSha256;
            int error;
            string details;

            if (!library.SignDocument(signType, File.ReadAllText(args[1]), args[0], out string signed, out error, out details))
                return Failed("SignDocument", error, details);

            // A signature that does not check still goes on to be sent; only a call that returns
            // false stops the run.
            if (!library.VerifySignedDocument(signType, signed, out bool valid, out error, out details))
                return Failed("VerifySignedDocument", error, details);
            Console.WriteLine("verified: " + valid);

            // The refId returned here is the only key RequestUpo is given for this document.
            if (!library.SendDocument(signType, args[2], TimeOut, signed, out string refId, out int status, out string description, out error, out details))
                return Failed("SendDocument", error, details);
            Console.WriteLine("sent: refId " + refId + ", status " + status + " " + description);

            if (!library.RequestUpo(args[2], TimeOut, refId, out status, out description, out string upo, out error, out details))
                return Failed("RequestUpo", error, details);
            Console.WriteLine("UPO: status " + status + " " + description);
            Console.WriteLine(upo);
            return 0;
        }

        /// <summary>
        /// Failures go to standard output, unlike the usage line, which goes to standard error.
        /// </summary>
        private static int Failed(string call, int error, string details)
        {
            Console.WriteLine(call + " failed: error " + error + ": " + details);
            return 1;
        }
    }
}
