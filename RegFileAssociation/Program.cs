using System;
using System.Security.AccessControl;

namespace RegFileAssociation
{
    class Program
    {
        static void Main(string[] args)
        {
            // A failed registration, for example from missing rights to write under ClassesRoot, is
            // reported and ends with exit code 1.
            try
            {
                FileAssociation.ExecFileAssociation();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
