// The recipe and station entries: parsing, and what reaches a piece when an entry is broken.
using System.Linq;
using Hourglass.Gameplay;
using Xunit;

namespace Hourglass.Tests
{
    /// <summary>
    /// Checks the recipe and station entries. Pieces.ParseRecipe is tested on its own, then the
    /// case reads what a piece's cost and crafting station become after a Cfg entry changes. A Log
    /// is open around each change so its warning lines can be matched, and every entry is set back
    /// in finally.
    /// </summary>
    public class RecipeTests
    {
        /// <summary>
        /// In the first row, empty pieces between separators are dropped with no warning, and
        /// spaces around name and amount are trimmed. In the second row the first six entries are
        /// each broken once: zero amount, no amount, two colons, empty name, a non-number and a
        /// negative amount. Only Stone:1 survives.
        /// </summary>
        [Theory]
        [InlineData("Wood:4,,Resin : 2; Stone:1 ;", "Wood:4,Resin:2,Stone:1", 0)]
        [InlineData("Wood:0,Wood,Wood:2:3, :3,Resin:x,Stone:-1,Stone:1", "Stone:1", 6)]
        [InlineData("  ", "", 0)]
        public void ParseRecipe_SplitsOnCommasAndSemicolons_AndSkipsBrokenEntries(string recipe, string parsed, int warnings)
        {
            World.Load();
            using var log = new Log();
            var result = Pieces.ParseRecipe(recipe, "test");
            // Items and amounts are joined back into one string, so a whole parse compares at
            // once.
            Assert.Equal(parsed, string.Join(",", result.Select(r => r.Item + ":" + r.Amount)));
            Assert.Equal(warnings, log.Lines.Count(l => l.StartsWith("Warning: Ignoring invalid recipe entry '")));
        }

        /// <summary>
        /// A blank or wholly invalid recipe takes the default cost. An unknown item is left out
        /// with a warning, and when it was the only entry the piece keeps its previous Stone:9.
        /// </summary>
        [Theory]
        [InlineData("", "Wood:2,Resin:4,Stone:1", "No valid entry in the recipe of piece_hourglass_wood; using the default.")]
        [InlineData("Wood:none", "Wood:2,Resin:4,Stone:1", "No valid entry in the recipe of piece_hourglass_wood; using the default.")]
        [InlineData("Gold:3,Stone:5", "Stone:5", "piece_hourglass_wood recipe: unknown item 'Gold'.")]
        [InlineData("Gold:3", "Stone:9", "piece_hourglass_wood recipe: unknown item 'Gold'.")]
        public void ABrokenRecipe_FallsBackToTheDefault_AndAnUnknownItemIsLeftOut(string recipe, string cost, string warning)
        {
            World.Load();
            var piece = World.PieceOf("piece_hourglass_wood");
            var entry = Variant.All[0].Recipe;
            try
            {
                // Stone:9 is set before the log opens, so its own messages are not counted and it
                // gives a known previous cost.
                entry.Value = "Stone:9";
                using var log = new Log();
                entry.Value = recipe;
                Assert.Equal(cost, World.Cost(piece));
                Assert.Contains("Warning: " + warning, log.Lines);
            }
            finally { entry.Value = Variant.All[0].DefaultRecipe; }
        }

        [Fact]
        public void AnUnknownStation_KeepsThePreviousOne()
        {
            World.Load();
            var piece = World.PieceOf("piece_hourglass_bronze");
            try
            {
                using var log = new Log();
                // The value is trimmed before lookup, as the warning names 'nowhere' without
                // spaces, and the forge stays as the station.
                Cfg.StationBronze.Value = " nowhere ";
                Assert.Equal("forge", piece.m_craftingStation.name);
                Assert.Contains("Warning: piece_hourglass_bronze: unknown crafting station 'nowhere'.", log.Lines);
            }
            finally { Cfg.StationBronze.Value = "forge"; }
        }
    }
}
