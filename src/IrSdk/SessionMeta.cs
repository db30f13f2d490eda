using System.Collections.Generic;
namespace IrSdk
{
    public class DriverInfo
    {
        public int CarIdx { get; set; }
        public string UserName { get; set; } = "";
        public string CarNumber { get; set; } = "";
        public string CarName { get; set; } = "";
        public string CarClass { get; set; } = "";
    }

    /// <summary>The session text of the sim (track, session, drivers, car setup).</summary>
    public class SessionMeta
    {
        public bool Demo { get; set; }
        public string TrackName { get; set; } = "";
        public string? TrackConfig { get; set; }
        public string? SessionType { get; set; }
        /// <summary>The player's car (the session text's DriverInfo/DriverCarIdx); -1 when unknown.</summary>
        public int PlayerCarIdx { get; set; } = -1;
        public List<DriverInfo> Drivers { get; set; } = new();
        /// <summary>The car setup flattened to "Section/Key" → value; empty when the sim gives none.</summary>
        public Dictionary<string, string> Setup { get; set; } = new();
    }
}
