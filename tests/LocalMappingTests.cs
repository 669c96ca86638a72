/*
 * Checks that ServiceBuilder.BuildService returns a working IAdder, a plain interface without WCF
 * attributes, whose Add gives 2 + 3 = 5.
 */
using Xunit;

namespace ALNOVIK.ESB.Tests
{
    public interface IAdder
    {
        int Add(int a, int b);
    }

    public class Adder : IAdder
    {
        public int Add(int a, int b)
        {
            return a + b;
        }
    }

    public class LocalMappingTests
    {
        [Fact]
        public void BuildServiceAnswersFromTheMappedImplementation()
        {
            Assert.Equal(5, ServiceBuilder.BuildService<IAdder>().Add(2, 3));
        }
    }
}
