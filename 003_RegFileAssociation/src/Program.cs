using System.Security.AccessControl;

namespace RegFileAssociation
{
    class Program
    {
        static void Main(string[] args)
        {
            // Every exception is swallowed, so a failed registration, for example from missing
            // rights to write under ClassesRoot, ends silently like a successful one.
            try
            {
                FileAssociation.ExecFileAssociation();
            }
            catch
            {
            }
        }
    }
}
