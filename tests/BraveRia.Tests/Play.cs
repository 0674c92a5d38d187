using System.Collections.Generic;
using Host;

namespace BraveRia.Tests
{
    /// <summary>Starts the mod through the host's loader and plays host commands, returning what was printed.</summary>
    public class Play
    {
        public readonly Game Game;
        public readonly Commands Cmd;
        readonly List<string> lines = new List<string>();

        public Play()
        {
            Game.Out = s => { lock (lines) lines.Add(s); };
            Game = new Game(typeof(PitchCauldronSystem).Assembly);
            Cmd = new Commands(Game);
        }

        public string Run(params string[] commands)
        {
            lines.Clear();
            foreach (var c in commands) Cmd.Run(c);
            return string.Join("\n", lines);
        }
    }
}
