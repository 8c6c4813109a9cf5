/*
 * Feeds the interactive command line a scripted session through redirected console streams, with a
 * loopback module peer on port 9101, and compares everything it printed.
 */
using System;
using System.IO;
using RenbeVan;
using Xunit;

namespace Tests
{
    public class FritTests
    {
        [Fact]
        public void ConsoleTelnetsSendsLinesDisconnectsAndQuits()
        {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetIn(new StringReader("hello\ntelnet\n300.1.2.3\ntelnet\n127.0.0.3\ntelnet\n"
                + ModulePeer.Address + "\ngo\ndlVers\ndisconnect\nhello\nquit\n"));
            Console.SetOut(printed);
            try
            {
                using (new ModulePeer(ModulePeer.Console(), 9101))
                {
                    Utilities.TelnetUtilities.CommandLine();
                }
            }
            finally
            {
                // Restored in finally because the console is shared by the whole process.
                Console.SetIn(input);
                Console.SetOut(output);
            }
            Assert.Equal("Frit>Don't know how to deal with hello\n"
                + "Frit>Address: Error: An invalid IP address was specified.\n"
                + "Frit>Address: Error: Connection refused\n"
                + "Frit>Address: Say the magic word! MANUF> " + ModulePeer.Console()["dlVers"]
                + "Frit>Don't know how to deal with hello\nFrit>", printed.ToString());
        }
    }
}
