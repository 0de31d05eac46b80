/*
 * Prints whether each command-line path has a valid signature, in argument order, along with any
 * exception messages the checker reports for it.
 */
using System;
using Zenlavo.DigitalSignatureCheck;

namespace Zenlavo.DigitalSignatureCheck.Example
{
    /// <summary>
    /// Checks the signatures of each file named on the command line.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            foreach (var path in args)
            {
                // The callback prints each reported exception's message and one inner level, but
                // no deeper causes.
                var valid = DigitalSignatureChecker.IsSignatureValid(path, ex =>
                {
                    Console.WriteLine(ex.Message);
                    if (ex.InnerException != null)
                        Console.WriteLine(ex.InnerException.Message);
                });
                Console.WriteLine($"{path}: {(valid ? "valid" : "invalid")}");
            }
        }
    }
}
