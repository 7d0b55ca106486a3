/*
 * Checks the label creation route over HTTP. A valid size answers success with a GUID that parses,
 * and a zero width is refused with a fail status and an "Invalid width" message.
 */
using Xunit;

namespace ZebraHelper.Tests
{
    [Collection("service")]
    public class CreateLabelTests
    {
        private readonly ServiceFixture service;

        public CreateLabelTests(ServiceFixture service)
        {
            this.service = service;
            // xUnit builds a new instance for each fact, so every test starts from a reset
            // service.
            service.Reset();
        }

        [Fact]
        public void CreateAnswersAGuidAndRefusesAZeroWidth()
        {
            var created = service.GetJson("/label/create/50/30");
            Assert.Equal("success", (string)created["status"]);
            Assert.True(System.Guid.TryParse((string)created["guid"], out _));

            var refused = service.GetJson("/label/create/0/30");
            Assert.Equal("fail", (string)refused["status"]);
            Assert.StartsWith("Invalid width", (string)refused["message"]);
        }
    }
}
