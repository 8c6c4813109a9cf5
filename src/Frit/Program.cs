using RenbeVan;

namespace Frit
{
    static class Program
    {
        static void Main()
        {
            // Runs the interactive Frit> console; it returns only after the user types quit.
            Utilities.TelnetUtilities.CommandLine();
        }
    }
}
