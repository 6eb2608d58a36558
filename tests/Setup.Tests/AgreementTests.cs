using Tachyon;
using Xunit;

namespace Setup.Tests
{
    public class AgreementTests
    {
        [Fact]
        public void TermsAreBuiltInWithTheNameFilledIn()
        {
            string terms = SetupProgram.Terms();
            Assert.True(terms.Length > 500);
            Assert.Contains("Tachyon", terms);
            Assert.DoesNotContain("{Name}", terms);
        }
    }
}
