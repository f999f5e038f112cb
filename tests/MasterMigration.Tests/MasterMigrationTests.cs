/*
 * Runs the program's entry point with scripted console input. It checks that a wrong menu choice
 * is refused and that the run leaves one log file in Logs recording the chosen import and its
 * abort.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.MasterMigration.Loading.Tests
{
    public class MasterMigrationTests : Workspace
    {
        [Fact]
        public void Main_RefusesAWrongChoiceThenLogsTheAbortedImportInsideLogsDirectory()
        {
            var console = new StringWriter();
            TextWriter previousOut = Console.Out;
            Console.SetOut(console);
            // The answer 5 must draw "Enter a valid number."; the answer 1 then selects the import
            // that the log names.
            Console.SetIn(new StringReader("5\n1\n"));
            try
            {
                //Console.ReadKey at the end waits for a key in a terminal, and throws where stdin is not a console
                var ended = Assert.Throws<TargetInvocationException>(() => typeof(SalesContractLoader).Assembly.EntryPoint.Invoke(null, null));
                Assert.IsType<InvalidOperationException>(ended.InnerException);
            }
            finally
            {
                // This is restored in finally so later tests write to the real console even when
                // an assertion above fails.
                Console.SetOut(previousOut);
            }

            Assert.Contains("Insert sheet number:", console.ToString());
            Assert.Contains("Enter a valid number.", console.ToString());
            // Single fails if the run left no matching log, or more than one, in Logs.
            string log = File.ReadAllText(Directory.GetFiles("Logs", "MasterMigration Extract Log *.txt").Single());
            Assert.Contains("1 = Import Sales Contracts (Services)", log);
            Assert.Contains("Import process aborted!", log);
            Assert.Contains("MasterMigration.xlsx", log);
        }
    }
}
