/*
 * Command-line entry point that passes its five arguments to DownloadFile and prints each progress
 * report. It exits with 0 only if the completion callback ran before Process returned, and with 1
 * otherwise.
 */
using System;

namespace TelnoVo
{
    /// <summary>
    /// Downloads one file: BaseUrl, Token, Id, Filename and Filesize from the command line.
    /// </summary>
    static class Program
    {
        internal static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("usage: Client <BaseUrl> <Token> <Id> <Filename> <Filesize>");
                return 1;
            }

            // ulong.Parse and int.Parse throw on text that is not a number, so only the argument
            // count is checked before use.
            ulong filesize = ulong.Parse(args[4]);
            bool complete = false;
            var download = new DownloadFile(args[0], args[1], int.Parse(args[2]), args[3], filesize,
                                            downloaded => Console.WriteLine($"{downloaded} of {filesize} bytes"),
                                            () => complete = true);
            download.Process();

            Console.WriteLine(complete ? "complete" : "not complete");
            return complete ? 0 : 1;
        }
    }
}
