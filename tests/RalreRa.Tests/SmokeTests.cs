using System.Linq;
using RalreRa.Server.Db;
using RalreRa.Server.Managers;
using Xunit;

namespace RalreRa.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Smoke()
        {
            var user = TestDb.AddUser("Ann");
            Assert.Equal("Ann", UserManager.GetUser(user.Id).DisplayName);
        }
    }
}
