/*
 * Calls DorrevioUtil's size parser and console prompt in process, checking accepted and rejected
 * input.
 */
using Xunit;

using Dorrevio.Net.Utility;

namespace Dorrevio.Service.DataEraser.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ParseBytesTakesKMGSuffixesAndRefusesJunk()
        {
            Assert.Equal(512, DorrevioUtil.ParseBytes("512"));
            Assert.Equal(3 << 10, DorrevioUtil.ParseBytes("3k"));
            Assert.Equal(5L << 20, DorrevioUtil.ParseBytes("5M"));
            Assert.Equal(2L << 30, DorrevioUtil.ParseBytes("2g"));
            // Each fails in long.Parse: "" and "k" leave nothing to parse, and in "12x" and "ten"
            // the last letter is not k, m or g, so it stays in the number.
            foreach (var junk in new[] { "", "k", "12x", "ten" }) {
                Assert.Throws<FormatException>(() => DorrevioUtil.ParseBytes(junk));
            }
        }

        [Fact]
        public void ConfirmTakesEnterAndYesOnly()
        {
            // Hides the prompts that confirm writes.
            Console.SetOut(TextWriter.Null);
            foreach (var (input, yes) in new[] { ("\n", true), ("Y\n", true), ("yes\n", true),
                                                 ("n\n", false), ("sure\n", false), ("", false) }) {
                // Empty input makes ReadLine return null, which confirm takes as no.
                Console.SetIn(new StringReader(input));
                Assert.Equal(yes, DorrevioUtil.confirm("Proceed?"));
            }
        }
    }
}
