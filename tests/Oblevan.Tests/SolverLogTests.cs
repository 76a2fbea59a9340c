/*
 * Checks how solver log lines become typed entries. Of the ten sample lines, the empty line, the
 * line without a colon and the unknown type give no entry, leaving seven. A numeric suffix after
 * an underscore sets the verbosity, so DEBUG_3 gives Level3. The file overload is expected to
 * return all seven; the list overload depends on ProductManager.isInternalBuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Oblevan.Tests
{
    public class SolverLogTests
    {
        static readonly string[] log =
        {
            "ERR: no bone found", "WARN_1: thin cortex", "INFO: started", "STAT: 50", "DEBUG_3: internals",
            "", "no colon here", "UNKNOWN: mystery", "INFO_4: very detailed", "WARN_2: somewhat detailed",
        };

        [Fact]
        public void FileLogKeepsEveryTypedEntry()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, log);
            var parsed = SolverLogParser.CreateParsedLog(path);
            Assert.Equal(new[] { MessageType.Error, MessageType.Warning, MessageType.Information, MessageType.Status, MessageType.Debug, MessageType.Information, MessageType.Warning },
                parsed.Select(e => e.MessageType).ToArray());
            Assert.Equal("no bone found", parsed[0].Message);
            Assert.Equal(VerbosityLevel.Level3, parsed[4].VerbosityLevel);

            // Filtering keeps entries of the listed types in their log order.
            var errorsAndWarnings = SolverLogParser.FilterParsedLog(parsed, new List<MessageType> { MessageType.Error, MessageType.Warning });
            Assert.Equal(new[] { "no bone found", "thin cortex", "somewhat detailed" }, errorsAndWarnings.Select(e => e.Message));
        }

        [Fact]
        public void CustomerBuildDropsDetailedEntries()
        {
            // The build flag is a shared static, so it is set here and put back in finally,
            // whatever the assertion does.
            ProductManager.isInternalBuild = false;
            var customer = SolverLogParser.CreateParsedLog(log.ToList()).Select(e => e.Message).ToList();
            // A customer build keeps WARN_1 but drops WARN_2, INFO_4 and DEBUG_3; the internal
            // build below keeps all seven.
            Assert.Equal(new[] { "no bone found", "thin cortex", "started", "50" }, customer);

            ProductManager.isInternalBuild = true;
            try
            {
                Assert.Equal(7, SolverLogParser.CreateParsedLog(log.ToList()).Count);
            }
            finally { ProductManager.isInternalBuild = false; }
        }
    }
}
