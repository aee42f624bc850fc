using System.Collections.Generic;
using Aldabex.PollStudio.Helpers;
using Xunit;

namespace BackEnd.Tests
{
    public class UtilTests
    {
        [Fact]
        public void GetHash_GivesBase64OfSha256()
        {
            Assert.Equal("LPJNul+wow4m6DsqxbninhsWHlwfp0JecwQzYpOLmCQ=", Util.GetHash("hello"));
        }
    }
}
