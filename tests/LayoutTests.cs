using System.IO;
using WpfDash;

namespace RaceVisor.Tests
{
    public class LayoutTests
    {
        [Fact]
        public void HomeMovesDocuments()
        {
            using var home = new TempHome();
            Assert.StartsWith(home.Documents, AppPaths.Root);
        }
    }
}
