using WpfDash;

namespace RaceVisor.Tests
{
    public class DialogTests
    {
        /// <summary>Without winmm (as here) the hotkey thread's poll stays empty, before and after Dispose.</summary>
        [Fact]
        public void ControllerPollIsQuietWithoutWinmm()
        {
            var pads = new DirectInputManager();
            Assert.Empty(pads.GetPressedButtons());
            Assert.Empty(pads.GetPressedButtons());   // the remembered "winmm missing" path
            pads.Dispose();
            Assert.Empty(pads.GetPressedButtons());
        }
    }
}
