/*
 * Checks the item finder's rules by running text scripts through a Host and asserting on the
 * printed output or on static state afterwards. A script sets up a world (names, player, chests),
 * changes settings, opens the search and feeds it keys, typed text and frames. Most tests build a
 * fresh Host. Some call Run several times on one Host, so window, inventory and guide state carry
 * over from one call to the next in that order.
 */
using System.IO;
using System.Linq;
using System.Text;
using EllaVan.ItemFinder;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ItemFinder.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void PinyinInitials_ReadTheGb2312RangesKeepAsciiAlphanumericsAndDropTheRest()
        {
            // Registering the code-pages provider makes GB2312 available on .NET, which the range
            // lookup tested here relies on.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            Assert.Equal("td", Pinyin.Initials("铁锭"));
            // 芭 and 白 are the first 'b' codes, 澳 the last 'a' and 座 the last 'z'.
            Assert.Equal("abbz", Pinyin.Initials("澳芭白座"));
            // ASCII letters and digits are kept and lowercased, while the space and '!' are
            // dropped, so "Iron 2!" yields "iron2".
            Assert.Equal("iron2", Pinyin.Initials("Iron 2!"));
            // A GB2312 symbol and a level-2 hanzi that no range or fallback resolves.
            Assert.Equal("", Pinyin.Initials("々亍"));
        }

        [Fact]
        public void Ranking_PutsExactPrefixSubstringPinyinThenNearestAndCutsAfterSorting()
        {
            // Tracing "tk": the exact name TK comes first (40 m before 50 m), then the prefix
            // TKnife, then the substring ArtKit, then 铁矿, whose initials are "tk". Six chests
            // match, but only five results are shown. The 1 m IronOre survives and the 10 m one is
            // dropped, even though the 10 m chest comes first in the script, which shows the cut
            // happens after sorting.
            var output = new Host().Run(@"
name $a 甲
name $b 乙
name $c 丙
name $d 铁矿
player 0 0 0
chest 10 0 0 IronOre:$d:1
chest 1 0 0 IronOre:$d:1
chest 20 0 0 ArtKit:$c:1
chest 30 0 0 TKnife:$b:1
chest 50 0 0 TK:$a:1
chest 40 0 0 TK:$a:1
set Search/Max Results = 5
" + Host.Open + "type tk\nshow");

            Assert.Equal(new[] { "甲  –  TK    (40 m)  x1", "甲  –  TK    (50 m)  x1", "乙  –  TKnife    (30 m)  x1",
                "丙  –  ArtKit    (20 m)  x1", "铁矿  –  IronOre    (1 m)  x1" }, Host.Results(output));
        }

        [Fact]
        public void Suggestions_AreTheFirstTenDistinctNames()
        {
            // Twelve distinct names Ax1..Ax12 sit in one chest, and a second chest repeats Ax1.
            // The result list has all 13 rows, while suggestions stop at 10 and name Ax1 only
            // once.
            var items = string.Join(" ", Enumerable.Range(1, 12).Select(i => "Ax" + i + ":$x" + i + ":1"));
            var output = new Host().Run("player 0 0 0\nchest 3 0 4 " + items + "\nchest 6 0 8 Ax1:$x1:1\n" + Host.Open + "type ax\nshow");

            Assert.Equal(10, Host.Count(output, "  label \"$x"));
            Assert.Equal(1, Host.Count(output, "  label \"$x1  –  Ax1\""));
            Assert.Equal(13, Host.Results(output).Length);
        }

        [Fact]
        public void Index_CountsStacksPerContainerAndHonoursRadiusVehiclesAndPinyin()
        {
            // The chest at (3,0,4) is 5 m away and holds two Iron stacks (5 and 7), which merge
            // into one x12 row. The ship chest is 30 m away and the cart chest 40 m.
            const string world = "name $iron 铁锭\nplayer 0 0 0\nchest 3 0 4 Iron:$iron:5 Iron:$iron:7 Wood:$wood:1\n"
                + "chest 6 0 8 Iron:$iron:2\nchest 0 0 30 ship Iron:$iron:4\nchest 0 0 -40 cart Iron:$iron:6\n";

            Assert.Equal(new[] { "铁锭  –  Iron    (5 m)  x12", "铁锭  –  Iron    (10 m)  x2", "铁锭  –  Iron    (30 m)  x4",
                "铁锭  –  Iron    (40 m)  x6" }, Host.Results(new Host().Run(world + Host.Open + "type iron\nshow")));
            // A 35 m radius drops only the 40 m cart chest.
            Assert.Equal(3, Host.Results(new Host().Run(world + "set Search/Search Radius = 35\n" + Host.Open + "type iron\nshow")).Length);
            // Excluding ships and carts drops both vehicle chests, leaving the two plain chests.
            Assert.Equal(2, Host.Results(new Host().Run(world + "set Search/Include Ships And Carts = false\n" + Host.Open + "type iron\nshow")).Length);
            // With pinyin off, "td" no longer matches 铁锭, so the not-found message appears.
            Assert.Contains("附近没有找到这个物品", new Host().Run(world + "set Search/Pinyin Search = false\n" + Host.Open + "type td\nshow"));
        }

        [Fact]
        public void Patches_ActOnlyWhileTheWindowIsOpenAndTheUseGuardOnlyOnUse()
        {
            var host = new Host();
            // While the window is open, E is kept from the game's Use button and the text input
            // stays visible.
            host.Run(Host.Chests + Host.Open + "key E");
            Assert.False(ZInput.GetButtonDown("Use"));
            Assert.True(TextInput.IsVisible());

            // The inventory key passes: it closes the window, and then the game closes the inventory.
            var output = host.Run("key Tab");
            Assert.True(ZInput.GetButtonDown("Inventory"));
            Assert.False(Plugin.WindowOpen);
            Assert.Contains("[Game] Inventory closed", output);

            // Once the window is closed, the same E key reaches the game as Use and closes the
            // inventory.
            output = host.Run("inventory\nkey E");
            Assert.True(ZInput.GetButtonDown("Use"));
            Assert.False(TextInput.IsVisible());
            Assert.Contains("[Game] Inventory closed", output);
        }

        [Fact]
        public void SearchWindow_ClosesWhenTheGameClosesTheInventory()
        {
            var host = new Host();
            host.Run(Host.Chests + Host.Open);
            // The inventory root is switched off directly, as the game would do, and one frame
            // later the search window is gone.
            InventoryGui.instance.m_inventoryRoot.gameObject.SetActive(false);

            Assert.DoesNotContain("window", host.Run("frames 1\nshow"));
            Assert.False(Plugin.WindowOpen);
        }

        [Fact]
        public void InventoryButton_FollowsItsSettingsAndIsRebuiltWhenDestroyed()
        {
            var host = new Host();
            host.Run("language Chinese\nload\ninventory");

            Assert.Contains("ui button \"查找\" at (820, 126)-(960, 170) on InventoryGui/root/Player/Bkg",
                host.Run("set UI/Button X Percent = 50\nset UI/Button Y Pixels = 10\nframes 1\nshow"));
            // Turning the anchor off moves the button onto PlayerGrid, 50 pixels lower than its
            // position on Bkg.
            Assert.Contains("ui button \"查找\" at (820, 176)-(960, 220) on InventoryGui/root/Player/PlayerGrid",
                host.Run("set UI/Anchor To Inventory = false\nframes 1\nshow"));
            // One frame after the button is destroyed it is built again.
            Object.Destroy(Object.FindObjectsOfType<Button>().First(b => b.name == "ItemFinder_SearchButton").gameObject);
            Assert.Contains("ui button \"查找\"", host.Run("frames 1\nshow"));
            Assert.DoesNotContain("查找", host.Run("set UI/Show Inventory Button = false\nframes 1\nshow"));
        }

        [Fact]
        public void Guide_PingsMediumUnder40MetresAndEndsWhenTheChestIsDestroyed()
        {
            var host = new Host();
            // Return starts the guide on the top result for "tks", and the player then moves to a
            // point where the ping is medium.
            Assert.Contains("[Effect] ping medium", host.Run(Host.Chests + Host.Open + "type tks\nkey Return\nplayer 15 0 20\nframes 1"));

            // After the chest is destroyed, no effect or chest label is left.
            var output = host.Run("destroy 1\nframes 60 1\nshow");
            Assert.DoesNotContain("[Effect]", output);
            Assert.DoesNotContain("箱子", output);
        }

        [Fact]
        public void Measure_AMissDoesNotAdvanceAndTheKeyWaitsWhileAnythingIsOpen()
        {
            var host = new Host();
            // The ground straight ahead is beyond the 60 m Place Range.
            Assert.Contains("对着地面或建筑按 P", host.Run("language Chinese\nplayer 0 0 0\nload\nlook 0 0 80\nkey P\nlook 0 0 5"));
            // P is ignored while the console, chat, menu or inventory is open.
            foreach (var part in new[] { "console", "chat", "menu", "inventory" })
                Assert.DoesNotContain("[Message", host.Run("open " + part + "\nkey P\nclose " + part));
            Assert.Contains("起点已记录", host.Run("key P"));
        }

        [Fact]
        public void LanguageFile_ReadsQuotesEscapesAnyCaseAndFallsBackToEnglish()
        {
            var file = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "ItemFinder.Test.yml");
            // The file mixes a comment line, a blank line, an indented key, escaped quotes, an
            // upper-case key, an empty value and a line with no key.
            File.WriteAllText(file, "# A comment line\n\n  button: \"Go: \\\"now\\\"\"\nTITLE: \"A\\nB\"\nEmpty:\n: no key\n");
            try
            {
                var output = new Host().Run(Host.Chests + "language Test\nload\ninventory\nclick Go\ntype xyz\nshow");
                Assert.Contains("ui button \"Go: \"now\"\"", output);
                Assert.Contains("window \"A\\nB\"", output);
                Assert.Contains("附近没有找到这个物品", output);
            }
            finally { File.Delete(file); }

            // An unknown language falls back to the English "Find".
            Assert.Contains("ui button \"Find\"", new Host().Run("language Klingon\nload\ninventory\nshow"));
        }
    }
}
