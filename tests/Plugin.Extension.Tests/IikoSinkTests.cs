/*
 * Checks how IikoSink maps Serilog levels onto the plugin log by capturing standard output, which
 * the PluginContext stub writes to. Debug comes out as WARN, and an exception is appended after
 * its message.
 */
using System;
using System.IO;
using Serilog;
using Xunit;

namespace Plugin.Extension.Tests
{
    public class IikoSinkTests
    {
        [Fact]
        public void WritesEachLevelToThePluginLog()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            var logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.IikoSink().CreateLogger();

            logger.Information("Order {Number}", 7);
            logger.Error("Failed {Number}", 8);
            logger.Error(new InvalidOperationException("boom"), "Crashed {Number}", 9);
            logger.Warning("Late {Number}", 10);
            logger.Debug("Trace {Number}", 11);

            // The exception was never thrown, so its text is a single line with no stack trace.
            var lines = output.ToString().Split(Environment.NewLine);
            Assert.Equal("INFO Order 7", lines[0]);
            Assert.Equal("ERROR Failed 8", lines[1]);
            Assert.Equal("ERROR Crashed 9 System.InvalidOperationException: boom", lines[2]);
            Assert.Equal("WARN Late 10", lines[3]);
            Assert.Equal("WARN Trace 11", lines[4]);
        }
    }
}
