// Stand-in for the SimHub host's game data: only what the Rev Burner plug-in reads.
namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }

        /// <summary>The latest telemetry; null while no game sends any.</summary>
        public StatusData NewData { get; set; }
    }

    public class StatusData
    {
        public double Rpms { get; set; }
    }
}
