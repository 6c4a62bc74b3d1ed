/*
 * Checks that counter-input, counter-output and AO tasks can be created on board 0. It also checks
 * that each of them throws InitializeFailed when asked for board 1.
 */
using PELDATIX;
using Xunit;

namespace PELDATIX.Tests
{
    public class BoardTests
    {
        [Fact]
        public void Board0OpensAndBoard1IsRefused()
        {
            Assert.NotNull(new PELDATIXCITask(0, 0));
            Assert.NotNull(new PELDATIXCOTask(0, 1));
            Assert.NotNull(new PELDATIXAOTask(0));

            Board.Throws(JYDriverExceptionPublic.InitializeFailed, () => new PELDATIXCITask(1, 0));
            Board.Throws(JYDriverExceptionPublic.InitializeFailed, () => new PELDATIXCOTask(1, 1));
            Board.Throws(JYDriverExceptionPublic.InitializeFailed, () => new PELDATIXAOTask(1));
        }
    }
}
