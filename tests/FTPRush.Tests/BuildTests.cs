using Xunit;

namespace FTPRush.Tests
{
    public class BuildTests
    {
        [Fact]
        public void CoreAssemblyIsNamedForTheScriptEvaluator()
        {
            Assert.Equal("FTPRushCore", typeof(FTPRushCore.Models.TransferState).Assembly.GetName().Name);
        }
    }
}
